using Galvotec.Pos.Fiscal;
using Galvotec.Pos.Fiscal.EInvoice;
using Galvotec.Pos.Fiscal.Models;
using Galvotec.Pos.Fiscal.Vendors;

namespace Galvotec.Tests.Fiscal;

public sealed class RoutingAndLinkTests
{
    /// <summary>Answers recipient queries from a fixed list; no documents are issued.</summary>
    private sealed class Registry(params (string TaxId, EInvoiceRecipientStatus Status)[] users) : IEInvoiceProvider
    {
        public int Queries { get; private set; }
        public string Name => "Test";
        public bool IsConfigured => true;

        public Task<EInvoiceRecipientQuery> QueryRecipientAsync(string taxId, CancellationToken ct = default)
        {
            Queries++;
            var status = users.FirstOrDefault(u => u.TaxId == taxId).Status;
            return Task.FromResult(new EInvoiceRecipientQuery(taxId, status));
        }

        public Task<EInvoiceResult> IssueAsync(EInvoiceRequest request, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<EInvoiceResult> GetStatusAsync(string documentId, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<EInvoiceResult> CancelAsync(string documentId, string reason, CancellationToken ct = default) => throw new NotSupportedException();
    }

    private static FiscalCustomer Buyer(string taxId) => new() { TaxId = taxId, Name = "Alıcı" };

    [Fact]
    public async Task Router_picks_the_document_kind_from_the_buyer_registration()
    {
        var router = new FiscalDocumentRouter(new Registry(
            ("1234567890", EInvoiceRecipientStatus.EInvoiceUser), ("10000000146", EInvoiceRecipientStatus.NotEInvoiceUser)));

        var registered = await router.DecideAsync(Buyer("1234567890"), 500m);
        var person = await router.DecideAsync(Buyer("10000000146"), 500m);
        var unanswered = await router.DecideAsync(Buyer("23456789138"), 500m);

        Assert.Equal((FiscalDocumentKind.EInvoice, InfoReceiptKind.EInvoice), (registered.Kind, registered.InfoReceiptKind));
        Assert.Equal((FiscalDocumentKind.EArchiveInvoice, InfoReceiptKind.EArchiveInvoice), (person.Kind, person.InfoReceiptKind));
        Assert.Equal(FiscalDocumentKind.EArchiveInvoice, unanswered.Kind);
        Assert.Single(unanswered.Warnings);
    }

    [Fact]
    public async Task Router_keeps_an_okc_receipt_without_a_usable_buyer_or_provider()
    {
        var registry = new Registry(("1234567890", EInvoiceRecipientStatus.EInvoiceUser));
        var router = new FiscalDocumentRouter(registry, new FiscalRoutingOptions { InvoiceRequiredAbove = 1000m });

        var anonymous = await router.DecideAsync(null, 1500m);
        var invalid = await router.DecideAsync(Buyer("1234567891"), 100m);
        var byDevice = await router.DecideAsync(Buyer("1234567890"), 100m, deviceIssuesDocument: true);
        var noProvider = await new FiscalDocumentRouter(new NoOpEInvoiceProvider()).DecideAsync(Buyer("1234567890"), 100m);

        Assert.Equal((FiscalDocumentKind.OkcReceipt, 1), (anonymous.Kind, anonymous.Warnings.Count));
        Assert.True(invalid.IsError);
        Assert.Equal((FiscalDocumentKind.OkcReceipt, 0), (byDevice.Kind, registry.Queries));
        Assert.Equal((FiscalDocumentKind.OkcReceipt, 1), (noProvider.Kind, noProvider.Warnings.Count));
    }

    [Fact]
    public void Gmp_link_walks_the_session_states_and_refuses_skipped_steps()
    {
        var link = new GmpSessionStateMachine();
        var moves = new List<(GmpLinkState, GmpLinkState)>();
        link.Changed += (from, to) => moves.Add((from, to));

        foreach (var state in new[] { GmpLinkState.TransportOpen, GmpLinkState.Pairing, GmpLinkState.Paired,
                     GmpLinkState.SessionOpen, GmpLinkState.Busy, GmpLinkState.SessionOpen, GmpLinkState.SessionOpen })
            link.TransitionTo(state);

        Assert.Equal(6, moves.Count);
        Assert.Throws<InvalidOperationException>(() => link.TransitionTo(GmpLinkState.Pairing));

        link.TransitionTo(GmpLinkState.Faulted);
        Assert.Equal(FiscalErrorCode.InvalidState,
            Assert.Throws<FiscalException>(() => link.Require(GmpLinkState.SessionOpen)).Code);
        Assert.False(link.CanTransition(GmpLinkState.SessionOpen));
        Assert.Throws<InvalidOperationException>(() => link.TransitionTo(GmpLinkState.SessionOpen));
        link.TransitionTo(GmpLinkState.Disconnected);
        Assert.Equal(GmpLinkState.Disconnected, link.State);
    }
}
