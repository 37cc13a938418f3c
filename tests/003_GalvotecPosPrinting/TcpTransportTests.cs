using System.Net;
using System.Net.Sockets;
using Galvotec.Pos.Printing.Transport;

namespace Galvotec.Tests.Printing;

public class TcpTransportTests
{
    [Fact]
    public async Task Tcp_transport_delivers_the_bytes_to_a_listener()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            var received = Task.Run(async () =>
            {
                using var client = await listener.AcceptTcpClientAsync();
                using var buffer = new MemoryStream();
                await client.GetStream().CopyToAsync(buffer);
                return buffer.ToArray();
            });
            byte[] data = [0x1B, 0x40, (byte)'O', (byte)'K', 0x0A, 0x1D, 0x56, 0x01];

            await new TcpPrinterTransport("Mutfak", "127.0.0.1", port).SendAsync(data);

            Assert.Equal(data, await received.WaitAsync(TimeSpan.FromSeconds(10)));
        }
        finally
        {
            listener.Stop();
        }
    }

    [Fact]
    public async Task Unreachable_printer_fails_with_a_transport_error_after_the_retry()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var options = new PrinterTransportOptions { ImmediateRetries = 1, RetryDelayMs = 10 };

        var ex = await Assert.ThrowsAsync<PrinterTransportException>(
            () => new TcpPrinterTransport("Bar", "127.0.0.1", port, options).SendAsync(new byte[] { 1 }));

        Assert.StartsWith("Bar:", ex.Message);
        Assert.IsType<SocketException>(ex.InnerException);
    }
}
