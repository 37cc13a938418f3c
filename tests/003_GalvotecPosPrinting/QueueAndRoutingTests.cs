using Galvotec.Pos.Contracts.Printing;
using Galvotec.Pos.Printing;
using Galvotec.Pos.Printing.Documents;
using Galvotec.Pos.Printing.Preview;
using Galvotec.Pos.Printing.Queue;
using Galvotec.Pos.Printing.Routing;
using Galvotec.Pos.Printing.Templates;
using Galvotec.Pos.Printing.Transport;

namespace Galvotec.Tests.Printing;

public class QueueAndRoutingTests
{
    [Fact]
    public async Task Kitchen_order_is_split_by_station_and_each_part_goes_to_its_printer()
    {
        var printers = new Dictionary<string, FakePrinter>();
        var options = new PrintingOptions
        {
            Printers = [new PrinterDefinition { Name = "K1" }, new PrinterDefinition { Name = "B1" }],
            Routing = new PrinterRoutingOptions
            {
                ReceiptPrinter = "K1",
                Stations = { ["Mutfak"] = "K1", ["Bar"] = "B1" },
                CategoryStations = { ["İÇECEK"] = "Bar" },
            },
        };
        await using var service = new PrintService(options, transportFactory: d => printers[d.Name] = new FakePrinter(0));
        var order = new KitchenTicketModel
        {
            Station = "",
            TableName = "3",
            Items = [new KitchenItem { Name = "Adana" }, new KitchenItem { Name = "Ayran" }],
        };

        var jobs = await service.PrintKitchenOrderAsync(order, i => i.Name == "Ayran" ? "İçEcEk" : "Kebap");
        await service.Queue.ProcessPendingAsync();

        Assert.Equal(["K1", "B1"], jobs.Select(j => j.PrinterName));
        var kitchen = EscPosPreview.Render(printers["K1"].Received.Single());
        var bar = EscPosPreview.Render(printers["B1"].Received.Single());
        Assert.Contains("MUTFAK", kitchen);
        Assert.Contains("Adana", kitchen);
        Assert.DoesNotContain("Ayran", kitchen);
        Assert.Contains("Ayran", bar);
        Assert.DoesNotContain("Adana", bar);
    }

    [Fact]
    public async Task Failed_job_is_retried_after_its_delay_and_its_status_is_stored()
    {
        var dir = Directory.CreateTempSubdirectory("galvotec-pq").FullName;
        var clock = new Clock();
        var printer = new FakePrinter(failures: 1);
        await using (var queue = new PrintQueue(new FilePrintJobStore(dir), _ => printer, new PrintQueueOptions(), clock))
        {
            await queue.EnqueueAsync("Mutfak", [1, 2, 3], "fiş");

            await queue.ProcessPendingAsync();
            var failed = (await queue.GetJobsAsync()).Single();
            Assert.Equal((PrintJobStatus.Pending, 1, "kağıt yok"), (failed.Status, failed.Attempts, failed.LastError));
            Assert.Equal(clock.Now.AddSeconds(1), failed.NextAttemptAt);

            await queue.ProcessPendingAsync();
            Assert.Equal(1, printer.Calls);

            clock.Now = clock.Now.AddSeconds(1);
            await queue.ProcessPendingAsync();
        }

        // A queue started over the same folder (after a restart) sees the recorded outcome.
        await using var reloaded = new PrintQueue(new FilePrintJobStore(dir), _ => printer, null, clock);
        var printed = (await reloaded.GetJobsAsync()).Single();
        Assert.Equal((PrintJobStatus.Printed, 2, null), (printed.Status, printed.Attempts, printed.LastError));
        Assert.Equal(new byte[] { 1, 2, 3 }, printer.Received.Single());
        Directory.Delete(dir, true);
    }

    [Fact]
    public async Task Job_gives_up_after_max_attempts_and_holds_back_later_jobs_until_then()
    {
        var clock = new Clock();
        var printer = new FakePrinter(failures: 2);
        var printedEvents = new List<PrintJob>();
        await using var queue = new PrintQueue(new InMemoryPrintJobStore(), _ => printer, new PrintQueueOptions { MaxAttempts = 2 }, clock);
        queue.JobPrinted += (_, e) => printedEvents.Add(e.Job);
        var first = await queue.EnqueueAsync("Bar", [1]);
        var second = await queue.EnqueueAsync("Bar", [2]);

        await queue.ProcessPendingAsync();
        clock.Now = clock.Now.AddSeconds(1);
        await queue.ProcessPendingAsync();
        Assert.Equal(2, printer.Calls);
        await queue.ProcessPendingAsync();

        var jobs = (await queue.GetJobsAsync()).ToDictionary(j => j.Id);
        Assert.Equal((PrintJobStatus.Failed, 2), (jobs[first.Id].Status, jobs[first.Id].Attempts));
        Assert.Equal(PrintJobStatus.Printed, jobs[second.Id].Status);
        Assert.Equal([second.Id], printedEvents.Select(j => j.Id));
        Assert.Equal(new byte[] { 2 }, printer.Received.Single());
    }

    [Fact]
    public async Task Job_for_an_undefined_printer_is_held()
    {
        await using var service = new PrintService(new PrintingOptions());

        var job = await service.PrintAsync("Yok", new PrintDocument("Hesap").Text("x"));
        await service.Queue.ProcessPendingAsync();

        var held = (await service.Queue.GetJobsAsync(PrintJobStatus.Held)).Single();
        Assert.Equal(job.Id, held.Id);
        Assert.Equal("Hesap", held.Description);
        Assert.Contains("Yok", held.LastError);
    }

    [Fact]
    public async Task Expired_job_is_dropped_and_reported()
    {
        var clock = new Clock();
        await using var queue = new PrintQueue(new InMemoryPrintJobStore(), _ => new FakePrinter(int.MaxValue), null, clock);
        PrintJobsDroppedEventArgs? dropped = null;
        queue.JobsDropped += (_, e) => dropped = e;
        var job = await queue.EnqueueAsync("Etiket", [7], "bardak", new PrintJobPolicy(TimeSpan.FromMinutes(10)));

        await queue.ProcessPendingAsync();
        clock.Now = clock.Now.AddMinutes(10);
        await queue.ProcessPendingAsync();

        Assert.Empty(await queue.GetJobsAsync());
        Assert.Equal("Etiket", dropped!.PrinterName);
        Assert.Equal(job.Id, dropped.Jobs.Single().Id);
        Assert.Equal(1, dropped.Jobs.Single().Attempts);
    }

    private sealed class Clock : TimeProvider
    {
        public DateTimeOffset Now { get; set; } = new(2025, 3, 14, 9, 0, 0, TimeSpan.Zero);

        public override DateTimeOffset GetUtcNow() => Now;
    }

    private sealed class FakePrinter(int failures) : IPrinterTransport
    {
        public int Calls { get; private set; }
        public List<byte[]> Received { get; } = [];
        public string Name => "fake";

        public Task SendAsync(ReadOnlyMemory<byte> data, CancellationToken ct = default)
        {
            if (++Calls <= failures) throw new PrinterTransportException("kağıt yok");
            Received.Add(data.ToArray());
            return Task.CompletedTask;
        }
    }
}
