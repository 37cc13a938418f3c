/*
 * Backs an admin screen for customer credit accounts: searching customers, opening an account,
 * viewing a dated account statement and taking payments. Searches fill Customers, and picking one
 * sets Selected, which clears the old state, fetches the customer's Detail and then loads the
 * statement into Entries. Setting Detail raises change notices for the balance, limit and
 * available-credit texts. The _statementSeq counter and the Selected id check drop replies that
 * arrive after the selection has moved on. The _quietFilter flag lets code change the balance
 * filter without starting a second search.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Customers;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Resources;

namespace Galvotec.Pos.Desktop.ViewModels.Admin;

/// <summary>
/// Veresiye hesapları — bakiye, limit, hesap ekstresi ve tahsilat.
/// </summary>
public sealed partial class CustomerAccountsAdminSection : AdminSection
{
    public CustomerAccountsAdminSection(PageContext ctx, Func<Func<CancellationToken, Task>, Task<bool>> run)
        : base(Strings.Acc_Title, "\uE8C7", ctx, run) { }

    protected override bool AffectedByLicense => false;

    public bool CanTakePayment => Ctx.Session.Has(Permission.TakePayment);
    public bool CanOpenAccount => Ctx.Session.Has(Permission.ManageCustomers);

    public string BalanceText => Detail is null ? "—" : Money.Format(Detail.AccountBalance);
    public string LimitText => Detail?.CreditLimit is { } l ? Money.Format(l) : Strings.Acc_NoLimit;
    /// <summary>
    /// Gives the credit still available, floored at zero: a limit of 1000 with a balance of 300
    /// shows 700, and a balance of 1200 shows 0 rather than a negative figure.
    /// </summary>
    public string AvailableText => Detail is null || Detail.CreditLimit is not { } l2
        ? "—" : Money.Format(Math.Max(0, l2 - Detail.AccountBalance));

    protected override Task LoadAsync(CancellationToken ct) => SearchCoreAsync(ct);

    private async Task SearchCoreAsync(CancellationToken ct)
    {
        // The list is cleared only after this call returns, so a failed search leaves the previous
        // results on screen.
        var page = await Ctx.Api.SearchAccountCustomersAsync(Search, OnlyWithBalance, ct);
        Customers.Clear();
        // Customers with the highest balance come first, and ties are ordered by name using a
        // case-insensitive Turkish comparison.
        foreach (var c in page.Items.OrderByDescending(x => x.AccountBalance)
            .ThenBy(x => x.Name, StringComparer.Create(Money.Turkish, ignoreCase: true)))
            Customers.Add(c);
    }

    /// <summary>
    /// Hesap açmak için müşteri seçilir; bakiyesi sıfırsa bakiye filtresi kaldırılıp liste yeniden aranır.
    /// </summary>
    [RelayCommand]
    private async Task NewAccountAsync()
    {
        if (!CanOpenAccount) { Message = Strings.Error_PermissionDenied; return; }
        var picked = await Ctx.Dialogs.PickAccountCustomerAsync(Search);
        if (picked is null) return;

        Search = string.Empty;
        // With the balance filter on, a customer whose balance is zero would be missing from the
        // results, and the lookup below would then select nothing.
        if (OnlyWithBalance && picked.AccountBalance == 0)
        {
            _quietFilter = true; // filtre temizliği aramayı tekrar tetiklemez; aşağıda elle yeniden aranır
            OnlyWithBalance = false;
            _quietFilter = false;
        }
        await Run(SearchCoreAsync);
        // If the customer is not in the new results, this sets Selected to null, which clears the
        // detail panel.
        Selected = Customers.FirstOrDefault(c => c.Id == picked.Id);
        Message = string.Format("{0} için veresiye hesabı açıldı.", picked.Name);
    }

    [RelayCommand]
    private Task SearchAsync() => Run(SearchCoreAsync);

    [RelayCommand]
    private async Task LoadStatementAsync()
    {
        if (Detail is not { } c) return;
        await Run(ct => LoadStatementCoreAsync(c.Id, ct));
    }

    /// <summary>Seçim değiştiğinde farklı müşteriye ait eski cevap geç gelirse yazmayı engeller.</summary>
    private int _statementSeq;

    private async Task LoadStatementCoreAsync(Guid customerId, CancellationToken ct)
    {
        // Each call takes a new number, so the check after the API call drops this reply if a
        // later load has started.
        var seq = ++_statementSeq;
        // A null picker date becomes a null bound, which leaves that end of the range open.
        var from = StatementFrom is { } f ? DateOnly.FromDateTime(f) : (DateOnly?)null;
        var to = StatementTo is { } t ? DateOnly.FromDateTime(t) : (DateOnly?)null;
        // For example, a start of the 10th and an end of the 5th only shows an error, and no
        // request is sent.
        if (from is not null && to is not null && from > to)
        {
            Message = Strings.Acc_StatementRangeInvalid;
            return;
        }

        var statement = await Ctx.Api.GetAccountStatementAsync(customerId, from, to, ct);
        if (Selected?.Id != customerId || seq != _statementSeq) return;

        Entries.Clear();
        foreach (var e in statement.Entries.OrderByDescending(e => e.At))
            Entries.Add(new StatementRow(e));
        OpeningText = string.Format(Strings.Acc_StatementOpening, Money.Format(statement.OpeningBalance));
        // For example, if the service reports 250 entries in total but returns 100, the message
        // shows both counts.
        if (statement.HasMore)
            Message = string.Format(Strings.Acc_StatementHasMore, statement.TotalEntries, statement.Entries.Count);
        StatementEmpty = statement.Entries.Count == 0;
    }

    [RelayCommand]
    private async Task TakePaymentAsync()
    {
        if (Detail is not { } c) return;
        if (!CanTakePayment) { Message = Strings.Error_PermissionDenied; return; }
        // Input such as "0", "-5" or text that cannot be parsed is rejected before any dialog is
        // shown.
        if (!Money.TryParse(Amount, out var amount) || amount <= 0) { Message = Strings.Acc_AmountInvalid; return; }
        // Paying 200 against a balance of 150 needs confirmation, and declining stops the payment.
        if (amount > c.AccountBalance
            && !await Ctx.Dialogs.ConfirmAsync(Strings.Acc_Title,
                string.Format(Strings.Acc_OverpayConfirm, Money.Format(amount), Money.Format(c.AccountBalance))))
            return;

        // The result is captured through the lambda because Run reports only success as a bool.
        CustomerDto? updated = null;
        var request = new AccountPaymentRequest
        {
            Amount = amount,
            Note = string.IsNullOrWhiteSpace(Note) ? null : Note.Trim(),
            Method = ByCard ? PaymentType.CreditCard : PaymentType.Cash,
        };
        var ok = await Run(async ct => updated = await Ctx.Api.TakeAccountPaymentAsync(c.Id, request, ct));
        // On failure the amount and note stay filled in, so the user can try again.
        if (!ok || updated is null) return;

        Detail = updated;
        Message = string.Format(Strings.Acc_PaymentTaken, Money.Format(amount), updated.Name, Money.Format(updated.AccountBalance));
        Amount = string.Empty;
        Note = null;
        // The statement and the customer list are reloaded together so that both show the new
        // balance.
        await Run(async ct => { await LoadStatementCoreAsync(updated.Id, ct); await SearchCoreAsync(ct); });
    }

    [ObservableProperty] private string _search = string.Empty;
    [ObservableProperty] private bool _onlyWithBalance;
    [ObservableProperty] private string _amount = string.Empty;
    [ObservableProperty] private string? _note;
    [ObservableProperty] private bool _byCard;
    [ObservableProperty] private DateTime? _statementFrom = DateTime.Today.AddDays(-30);
    [ObservableProperty] private DateTime? _statementTo = DateTime.Today;
    [ObservableProperty] private string? _openingText;
    [ObservableProperty] private bool _statementEmpty;
    private bool _quietFilter;

    partial void OnOnlyWithBalanceChanged(bool value)
    {
        // Runs only once the section has loaded, so the initial filter value does not start a
        // search.
        if (IsLoaded && !_quietFilter) _ = Run(SearchCoreAsync);
    }

    [ObservableProperty]
    private CustomerSummaryDto? _selected;

    partial void OnSelectedChanged(CustomerSummaryDto? value)
    {
        Detail = null;
        Entries.Clear();
        OpeningText = null;
        StatementEmpty = false;
        // The amount is prefilled with the full balance, so 1250.5 becomes "1250,5" in Turkish
        // format; a zero or negative balance leaves it empty.
        Amount = value is not null && value.AccountBalance > 0 ? value.AccountBalance.ToString("0.##", Money.Turkish) : string.Empty;
        if (value is not null)
            _ = Run(async ct =>
            {
                var detail = await Ctx.Api.GetCustomerAsync(value.Id, ct);
                // Drops the detail if the user picked another customer while it was loading.
                if (Selected?.Id != value.Id) return;
                Detail = detail;
                await LoadStatementCoreAsync(value.Id, ct);
            });
    }

    [ObservableProperty]
    private CustomerDto? _detail;

    partial void OnDetailChanged(CustomerDto? value)
    {
        OnPropertyChanged(nameof(BalanceText));
        OnPropertyChanged(nameof(LimitText));
        OnPropertyChanged(nameof(AvailableText));
    }

    public ObservableCollection<CustomerSummaryDto> Customers { get; } = new();
    public ObservableCollection<StatementRow> Entries { get; } = new();
}
