// Console entry of the licence and trial cloud stand-in (LicenseCloudStandIn.cs), which refuses
// every request. Usage: dotnet run --project stubs/LicenseCloud -- <port>
using Galvotec.Stubs.LicenseCloud;

if (args.Length < 1 || !int.TryParse(args[0], out var port))
{
    Console.Error.WriteLine("usage: LicenseCloud <port>");
    return 2;
}

using var cloud = new LicenseCloudStandIn(port);
cloud.Start();
Console.WriteLine($"Licence cloud stand-in refusing every request on {cloud.BaseAddress}");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
return 0;
