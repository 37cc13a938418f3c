using Galvotec.Pos.Delivery.Model;
using Galvotec.Pos.Delivery.Pos;

namespace Galvotec.Tests.Delivery;

public class CallerIdTests
{
    [Fact]
    public void Generic_parser_reads_line_and_number_from_card_output()
    {
        var parser = new CallerIdLineParser();
        Assert.Equal(new CallerIdLine(2, "05321234567"), parser.Parse("LINE 2  0532 123 45 67"));
        Assert.Equal(new CallerIdLine(3, "02161234567"), parser.Parse("03 02161234567 10/03"));
        Assert.Equal(new CallerIdLine(1, "05321234567"), parser.Parse("CID,\"(0532) 123-4567\""));
        Assert.Equal(new CallerIdLine(1, string.Empty), parser.Parse("L1 PRIVATE"));
        Assert.Null(parser.Parse("RING"));
        Assert.Null(parser.Parse("   "));
    }

    [Fact]
    public void Custom_pattern_uses_named_groups_and_ignore_pattern_skips_lines()
    {
        var parser = new CallerIdLineParser(@"^#(?<line>\d+)\*(?<number>[\d ]+)$", "^#9");
        Assert.Equal(new CallerIdLine(4, "5321234567"), parser.Parse("#4*532 123 45 67"));
        Assert.Equal(new CallerIdLine(1, "5321234567"), parser.Parse("#0*5321234567"));
        Assert.Null(parser.Parse("#9*5321234567"));
        Assert.Null(parser.Parse("garbage"));
        Assert.NotNull(CallerIdLineParser.Validate("(?<x>\\d+)", requireNumberGroup: true));
        Assert.NotNull(CallerIdLineParser.Validate("(", requireNumberGroup: false));
    }

    [Fact]
    public async Task A_card_line_reaches_the_call_screen_with_customer_and_zone_and_repeats_are_dropped()
    {
        var time = new ManualTime(new DateTimeOffset(2025, 3, 10, 12, 0, 0, TimeSpan.Zero));
        var home = new GeoLocation(40.99, 29.03);
        var store = new Store(new CustomerContact
        {
            Id = "c-1",
            Phone = "+905321234567",
            Name = "Ayşe",
            Addresses = [new SavedAddress { Id = "a", Address = new DeliveryAddress { Line1 = "Moda", Location = home } }],
        });
        var zones = new DeliveryZoneResolver([new DeliveryZone { Name = "Kadıköy", Center = home, RadiusKm = 2 }]);
        await using var source = new UdpCallerIdSource(0, new CallerIdLineParser(), time);
        await using var reception = new CallReceptionService(source, new AddressBook(store, time), zones);
        var shown = new TaskCompletionSource<CallScreenInfo>();
        reception.CallIdentified += info => { shown.TrySetResult(info); return Task.CompletedTask; };

        Assert.NotNull(source.OnLine("L1 0532 123 45 67"));
        var screen = await shown.Task.WaitAsync(TimeSpan.FromSeconds(5));

        Assert.Equal("+905321234567", screen.NormalizedPhone);
        Assert.Equal("Ayşe", screen.Contact?.Name);
        Assert.True(screen.Zone?.InZone);
        Assert.Equal(1, screen.Call.Line);

        time.Advance(TimeSpan.FromSeconds(29));
        Assert.Null(source.OnLine("L1 0532 123 45 67"));
        time.Advance(TimeSpan.FromSeconds(1));
        Assert.NotNull(source.OnLine("L1 0532 123 45 67"));
    }

    [Fact]
    public async Task Hidden_or_unknown_numbers_reach_the_screen_without_a_customer()
    {
        var store = new Store();
        await using var reception = new CallReceptionService(new SimulatedCallerIdSource(), new AddressBook(store));
        var hidden = await reception.HandleAsync(new IncomingCall(1, string.Empty, DateTimeOffset.UtcNow));
        Assert.Null(hidden.NormalizedPhone);
        Assert.Null(hidden.Contact);
        Assert.Equal(0, store.Lookups);

        var unknown = await reception.HandleAsync(new IncomingCall(2, "00 44 20 7946 0018", DateTimeOffset.UtcNow));
        Assert.Equal("+442079460018", unknown.NormalizedPhone);
        Assert.Null(unknown.Contact);
        Assert.Null(unknown.Zone);
    }

    private sealed class Store(params CustomerContact[] contacts) : IAddressBookStore
    {
        public int Lookups { get; private set; }

        public Task<CustomerContact?> FindByPhoneAsync(string e164Phone, CancellationToken ct = default)
        {
            Lookups++;
            return Task.FromResult(contacts.FirstOrDefault(c => c.Phone == e164Phone));
        }

        public Task SaveAsync(CustomerContact contact, CancellationToken ct = default) => throw new NotSupportedException();

        public Task<IReadOnlyList<CustomerContact>> SearchAsync(string text, int max = 20, CancellationToken ct = default) => throw new NotSupportedException();
    }

    private sealed class ManualTime(DateTimeOffset now) : TimeProvider
    {
        public void Advance(TimeSpan by) => now += by;
        public override DateTimeOffset GetUtcNow() => now;
    }
}
