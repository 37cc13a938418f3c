using System.Text.Json.Nodes;
using Galvotec.Pos.Fiscal;
using Galvotec.Pos.Fiscal.Models;
using Galvotec.Pos.Fiscal.Simulator;
using Galvotec.Pos.Fiscal.Vendors;
using Galvotec.Pos.Fiscal.Vendors.Token;

namespace Galvotec.Tests.Fiscal;

/// <summary>Fiscal jobs run on the part's own simulator device, through the common device flow.</summary>
public sealed class SimulatorJobsTests
{
    private static SimulatorFiscalDevice NewDevice() => new(new FiscalOptions { Retry = { DelayMs = 0 } });

    private static FiscalReceipt Receipt(params FiscalPayment[] payments) => new()
    {
        ReferenceId = "A-1",
        Lines =
        [
            new FiscalLine { Name = "Çay", Quantity = 2, UnitPrice = 15m, VatRate = 10m },
            new FiscalLine { Name = "Tatlı", UnitPrice = 90m, VatRate = 20m },
        ],
        Payments = payments,
    };

    [Fact]
    public async Task Sale_prints_receipt_with_totals_and_z_report_closes_the_day()
    {
        await using var device = NewDevice();

        var sale = await device.ProcessReceiptAsync(Receipt(FiscalPayment.Cash(150m)));

        Assert.True(sale.Success, sale.ErrorMessage);
        Assert.Equal(1, sale.ReceiptNo);
        Assert.Equal(120m, sale.Totals!.Total);
        Assert.Equal(30m, sale.Totals.Change);
        Assert.Equal([(10m, 2, 30m, 2.73m), (20m, 3, 90m, 15m)],
            sale.Totals.VatBreakdown.Select(v => (v.Rate, v.DepartmentNo, v.GrossAmount, v.VatAmount)));

        var z = await device.PrintZReportAsync();
        Assert.True(z.Success, z.ErrorMessage);
        Assert.Equal(1, z.ZNo);
        Assert.Equal(1, z.Report!.ReceiptCount);
        Assert.Equal(120m, z.Report.Totals.Total);
        // Change leaves the drawer, so the day's cash is the sale amount.
        Assert.Equal(120m, z.Report.Totals.Payments.Single(p => p.Type == FiscalPaymentType.Cash).Amount);
        Assert.Equal((2, 0), (device.Snapshot.CurrentZNo, device.Snapshot.LastReceiptNo));
    }

    [Fact]
    public async Task Card_sale_returns_the_terminal_authorization()
    {
        await using var device = NewDevice();

        var sale = await device.ProcessReceiptAsync(Receipt(FiscalPayment.Card(100m), FiscalPayment.Cash(20m)));

        Assert.True(sale.Success, sale.ErrorMessage);
        var card = Assert.Single(sale.CardPayments);
        Assert.Equal((0, 100m, "100001"), (card.PaymentIndex, card.Amount, card.Authorization.AuthCode));
    }

    [Fact]
    public async Task Cancelled_receipt_is_counted_as_void_and_a_card_paid_one_is_not_voided()
    {
        await using var device = NewDevice();
        await using (var session = await device.OpenSessionAsync())
        {
            Assert.True((await session.BeginReceiptAsync()).Success);
            await session.AddLineAsync(new FiscalLine { Name = "Çorba", UnitPrice = 40m, VatRate = 10m });
            var voided = await session.VoidReceiptAsync("Müşteri vazgeçti");
            Assert.True(voided.Success, voided.ErrorMessage);

            await session.BeginReceiptAsync();
            await session.AddLineAsync(new FiscalLine { Name = "Köfte", UnitPrice = 100m, VatRate = 10m });
            Assert.True((await session.AddPaymentAsync(FiscalPayment.Card(60m))).Success);
            var refused = await session.VoidReceiptAsync("Vazgeçildi");
            Assert.Equal(FiscalErrorCode.RecoveryRequired, refused.ErrorCode);
            await session.AddPaymentAsync(FiscalPayment.Cash(40m));
            Assert.True((await session.CloseReceiptAsync()).Success);
        }

        var x = await device.PrintXReportAsync();
        Assert.Equal((1, 40m, 1), (x.Report!.VoidCount, x.Report.VoidTotal, x.Report.ReceiptCount));
    }

    [Fact]
    public async Task Paper_out_is_reported_and_the_next_receipt_goes_through_once_cleared()
    {
        await using var device = NewDevice();
        device.InjectFault(SimulatedFault.PaperOut, persistent: true);

        var failed = await device.ProcessReceiptAsync(Receipt(FiscalPayment.Cash(120m)));
        Assert.Equal(FiscalErrorCode.PaperOut, failed.ErrorCode);
        Assert.True((await device.GetStatusAsync()).PaperOut);

        device.ClearFaults();
        var sale = await device.ProcessReceiptAsync(Receipt(FiscalPayment.Cash(120m)));
        Assert.True(sale.Success, sale.ErrorMessage);
        Assert.Equal(1, sale.ReceiptNo);
    }

    [Fact]
    public async Task Lost_link_is_retried_when_brief_and_reconnected_after_a_fault()
    {
        await using var device = NewDevice();
        device.InjectFault(SimulatedFault.ConnectionLost);
        Assert.True((await device.ProcessReceiptAsync(Receipt(FiscalPayment.Cash(120m)))).Success);

        device.InjectFault(SimulatedFault.ConnectionLost, persistent: true);
        await device.DisconnectAsync();
        var failed = await device.ProcessReceiptAsync(Receipt(FiscalPayment.Cash(120m)));
        Assert.Equal(FiscalErrorCode.ConnectionLost, failed.ErrorCode);
        Assert.Equal(FiscalConnectionState.Faulted, device.ConnectionState);

        device.ClearFaults();
        var sale = await device.ProcessReceiptAsync(Receipt(FiscalPayment.Cash(120m)));
        Assert.True(sale.Success, sale.ErrorMessage);
        Assert.Equal(FiscalConnectionState.Connected, device.ConnectionState);
    }

    [Fact]
    public async Task Declined_card_voids_the_open_receipt()
    {
        await using var device = NewDevice();
        device.InjectFault(SimulatedFault.CardDeclined);

        var result = await device.ProcessReceiptAsync(Receipt(FiscalPayment.Card(120m)));

        Assert.Equal(FiscalErrorCode.CardDeclined, result.ErrorCode);
        Assert.EndsWith("(fiş iptal edildi)", result.ErrorMessage);
        Assert.Equal((1, false), (device.Snapshot.VoidCount, device.Snapshot.ReceiptOpen));
    }

    [Fact]
    public async Task Receipts_that_cannot_print_are_refused_before_reaching_the_device()
    {
        await using var device = NewDevice();

        var unpaid = await device.ProcessReceiptAsync(Receipt(FiscalPayment.Cash(100m)));
        var cardOverpaid = await device.ProcessReceiptAsync(Receipt(FiscalPayment.Card(130m)));
        var unmapped = await device.ProcessReceiptAsync(Receipt(FiscalPayment.Cash(120m)) with
        {
            Lines = [new FiscalLine { Name = "Su", UnitPrice = 10m, VatRate = 8m }],
        });
        var wrongTaxId = await device.ProcessReceiptAsync(Receipt(FiscalPayment.Cash(120m)) with
        {
            Customer = new FiscalCustomer { TaxId = "1234567891", Name = "Firma" },
        });

        Assert.Equal(
            [FiscalErrorCode.PaymentIncomplete, FiscalErrorCode.PaymentExceedsTotal, FiscalErrorCode.VatRateNotMapped, FiscalErrorCode.ValidationError],
            new[] { unpaid, cardOverpaid, unmapped, wrongTaxId }.Select(r => r.ErrorCode));
        Assert.Equal(FiscalConnectionState.Disconnected, device.ConnectionState);
    }

    /// <summary>A Token device whose basket sends all end uncertain; a query later finds the basket sold.</summary>
    private sealed class UncertainTokenDevice() : TokenAdapterBase(new FiscalOptions { Retry = { DelayMs = 0 } }, null!, TimeProvider.System)
    {
        public override string VendorName => "Token";
        public override string RequiredSdk => "-";
        protected override Task OpenTransportAsync(CancellationToken ct) => Task.CompletedTask;
        protected override Task CloseTransportAsync(CancellationToken ct) => Task.CompletedTask;
        protected override Task PairAsync(CancellationToken ct) { ApplyFiscalInfo(new TokenFiscalInfo()); return Task.CompletedTask; }
        protected override Task OpenGmpSessionAsync(CancellationToken ct) => Task.CompletedTask;
        protected override Task CloseGmpSessionAsync(CancellationToken ct) => Task.CompletedTask;
        protected override Task<FiscalStatus> QueryStatusAsync(CancellationToken ct) =>
            Task.FromResult(new FiscalStatus { ConnectionState = FiscalConnectionState.Connected, Timestamp = Now });
        protected override Task<TokenSaleResult> SubmitBasketAsync(TokenBasket basket, CancellationToken ct) =>
            throw Uncertain(basket.BasketId, "Bağlantı koptu.");
        protected override Task<TokenSaleResult?> QuerySaleAsync(string basketId, CancellationToken ct) =>
            Task.FromResult<TokenSaleResult?>(new TokenSaleResult { BasketId = basketId, ReceiptNo = 7 });
    }

    [Fact]
    public async Task Token_close_settles_the_uncertain_sale_but_not_for_a_new_unpaid_receipt()
    {
        await using var device = new UncertainTokenDevice();

        var first = await device.ProcessReceiptAsync(Receipt(FiscalPayment.Cash(120m)));
        Assert.Equal(FiscalErrorCode.RecoveryRequired, first.ErrorCode);

        await using (var session = await device.OpenSessionAsync())
        {
            await session.BeginReceiptAsync(new FiscalReceiptHeader { ReferenceId = "A-2" });
            await session.AddLineAsync(new FiscalLine { Name = "Çay", UnitPrice = 15m, VatRate = 10m });
            await session.AddPaymentAsync(FiscalPayment.Cash(5m));
            var closed = await session.CloseReceiptAsync();
            Assert.Equal((false, FiscalErrorCode.PaymentIncomplete, null), (closed.Success, closed.ErrorCode, closed.ReceiptNo));
        }

        // With no receipt open, Close recovers the first sale's uncertain basket.
        await using (var session = await device.OpenSessionAsync())
        {
            var recovered = await session.CloseReceiptAsync();
            Assert.Equal((true, 7), (recovered.Success, recovered.ReceiptNo));
        }
    }

    /// <summary>A 300TR on the Token hub that reports the basket sold before the first payment step's status.</summary>
    private sealed class EarlyResult300Hub : ITokenIntegrationHub
    {
        private Func<int, string, int> _serial = (_, _) => 1;
        private string _basketId = "";
        private int _payments;
        public void SetDeviceStateCallback(Action<bool, string> callback) => callback(true, "TK1");
        public void SetSerialInCallback(Func<int, string, int> callback) => _serial = callback;
        public string GetFiscalInfo() => "{}";
        public int GetActiveDeviceIndex() => 1;
        public int SendBasket(string json)
        {
            _basketId = JsonNode.Parse(json)!["basketID"]!.GetValue<string>();
            _serial(1, "{\"status\":0}");
            return 1;
        }
        public int SendPayment(string json)
        {
            if (_payments++ == 0) _serial(3, $"{{\"basketID\":\"{_basketId}\",\"status\":0,\"receiptNo\":9}}");
            _serial(10, "{\"status\":0}");
            return 1;
        }
        public void DeleteCommunication() { }
        public void ReConnect() { }
        public void Dispose() { }
    }

    [Fact]
    public async Task Token_300tr_split_payment_keeps_a_sale_result_that_comes_before_the_steps()
    {
        await using var device = new TokenFiscalAdapter(
            new FiscalOptions { Timeouts = { CommandTimeoutMs = 2000 } }, hubFactory: () => new EarlyResult300Hub());

        var sale = await device.ProcessReceiptAsync(Receipt(FiscalPayment.Cash(100m), FiscalPayment.Cash(20m)));

        Assert.True(sale.Success, sale.ErrorMessage);
        Assert.Equal(9, sale.ReceiptNo);
    }
}
