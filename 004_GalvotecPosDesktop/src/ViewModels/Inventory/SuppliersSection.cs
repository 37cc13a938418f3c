/*
 * Keeps the supplier list, the edit form for one supplier and, for users allowed to post
 * documents, supplier balances and the selected supplier's payments. LoadAsync fetches suppliers
 * filtered by Search, then balances, and loading balances also reloads payments for whatever
 * supplier is selected at that moment. Choosing a supplier closes the payment panel, starts a
 * payment reload and copies the supplier into a fresh edit model. Saving validates the form, sends
 * it, refreshes the list and catalog, then selects the saved supplier again, which rebuilds the
 * form from the server copy.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Resources;

namespace Galvotec.Pos.Desktop.ViewModels.Inventory;

/// <summary>Faturalı mal alımı + tip 4A tedarikçi borç/ödeme.</summary>
public sealed partial class SuppliersSection : StockSection
{
    [ObservableProperty] private SupplierDto? _selected;
    [ObservableProperty] private SupplierEditModel? _editing;
    [ObservableProperty] private IReadOnlyList<SupplierBalanceRow> _balances = Array.Empty<SupplierBalanceRow>();
    [ObservableProperty] private IReadOnlyList<SupplierPaymentRow> _payments = Array.Empty<SupplierPaymentRow>();
    [ObservableProperty] private string _search = string.Empty;
    [ObservableProperty] private IReadOnlyList<SupplierDto> _suppliers = Array.Empty<SupplierDto>();

    /// <summary>
    /// Holds the payment reload most recently started by a selection change so it can be awaited;
    /// it starts as an already completed task.
    /// </summary>
    internal Task PaymentsLoadTask { get; private set; } = Task.CompletedTask;

    /// <summary>
    /// The payment panel shares this context and is handed LoadBalancesAsync as a callback.
    /// </summary>
    public SuppliersSection(InventoryContext c) : base(StockSectionKind.Suppliers, Strings.Stk_SecSuppliers, "\uE77B", c)
        => Payment = new SupplierPaymentPanel(c, LoadBalancesAsync);

    /// <summary>Yapılan ödeme kayıt paneli.</summary>
    public SupplierPaymentPanel Payment { get; }

    /// <summary>4A bakiyesi/ödeme KAYIT panelleri yalnız belge işleme yetkisiyle;
    /// faturalı mal alımı/liste herkese açık kalır.</summary>
    public bool ShowBalances => Access.CanPostDocuments;

    /// <summary>
    /// CanPay has no change notification of its own, so OnSelectedChanged raises one for it.
    /// </summary>
    public bool CanPay => ShowBalances && Selected is not null;

    private async Task LoadBalancesAsync(CancellationToken ct)
    {
        // Without posting permission no request is made, and Balances keeps whatever it already
        // held.
        if (!ShowBalances) return;
        var balances = await Ctx.Api.GetSupplierBalancesAsync(ct);
        Balances = balances.Select(b => new SupplierBalanceRow(b)).ToList();
        await LoadPaymentsAsync(ct);
    }

    private async Task LoadPaymentsAsync(CancellationToken ct)
    {
        if (!ShowBalances) return;
        // Selected is read once before any await, so the request and its result belong to one
        // supplier; with none selected, Payments is emptied.
        var sel = Selected;
        IReadOnlyList<SupplierPaymentRow> rows;
        if (sel is not null)
            rows = (await Ctx.Api.GetSupplierPaymentsAsync(sel.Id, ct)).Select(p => new SupplierPaymentRow(p)).ToList();
        else
            rows = Array.Empty<SupplierPaymentRow>();
        Payments = rows;
    }

    /// <summary>
    /// Runs on every selection change. When the selection becomes null, Editing is left unchanged,
    /// and New replaces it right afterwards.
    /// </summary>
    partial void OnSelectedChanged(SupplierDto? value)
    {
        OnPropertyChanged(nameof(CanPay));
        Payment.Close();
        PaymentsLoadTask = C.Run(LoadPaymentsAsync);
        if (value is null) return;
        Editing = new SupplierEditModel
        {
            Id = value.Id,
            Name = value.Name,
            TaxNumber = value.TaxNumber,
            PhoneMasked = value.PhoneMasked,
            Note = value.Note,
            IsActive = value.IsActive
        };
    }

    [RelayCommand]
    private Task UndoPaymentAsync(SupplierPaymentRow row) => Payment.UndoAsync(row);

    /// <summary>Seçili tedarikçi için ödeme panelini kalan borçla (negatifse 0) açar.</summary>
    [RelayCommand] private void Pay()
    {
        var sel = Selected;
        if (sel is null || !ShowBalances) return;
        // A supplier with no balance row counts as 0. A remaining balance of -150 opens the panel
        // with 0, and 320 opens it with 320.
        var rem = Balances.FirstOrDefault(b => b.Dto.SupplierId == sel.Id)?.Dto.Remaining ?? 0m;
        Payment.Open(sel.Id, sel.Name, null, null, Math.Max(rem, 0m), false);
    }

    protected override async Task LoadAsync(CancellationToken ct)
    {
        Suppliers = await Ctx.Api.GetSuppliersAsync(Search, true, ct);
        // Balances load after the list and in turn reload payments.
        await LoadBalancesAsync(ct);
    }

    [RelayCommand]
    private async Task ApplyFilterAsync() => await C.Run(LoadAsync);

    [RelayCommand]
    private void New()
    {
        // Clearing the selection closes the panel and empties payments before the blank model is
        // set.
        Selected = null;
        Editing = new SupplierEditModel();
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        var m = Editing;
        if (m is null) return;
        if (!CanWrite)
        {
            Error(Strings.Stk_ReadOnly);
            return;
        }
        if (string.IsNullOrWhiteSpace(m.Name))
        {
            Error(Strings.Stk_NameRequired);
            return;
        }
        var tax = string.IsNullOrWhiteSpace(m.TaxNumber) ? null : m.TaxNumber.Trim();
        // The check runs after Trim: "1234567890" passes, while "12345" or "12345678AB" is
        // rejected.
        if (tax != null && (tax.Length is not (10 or 11) || !tax.All(char.IsAsciiDigit)))
        {
            Error(Strings.Stk_TaxFormat);
            return;
        }

        var request = new SupplierRequest
        {
            Name = m.Name.Trim(),
            TaxNumber = tax,
            Phone = string.IsNullOrWhiteSpace(m.Phone) ? null : m.Phone.Trim(),
            Note = string.IsNullOrWhiteSpace(m.Note) ? null : m.Note.Trim(),
            IsActive = m.IsActive
        };
        SupplierDto? saved = null;
        // saved is set inside the lambda. The supplier is reselected only when the run reports
        // success.
        if (await C.Run(async ct =>
            {
                saved = await Ctx.Api.SaveSupplierAsync(m.Id, request, ct);
                Suppliers = await Ctx.Api.GetSuppliersAsync(Search, true, ct);
                await Catalog.EnsureAsync(ct, true);
            }))
        {
            // If the refreshed list lacks the saved Id, Selected becomes null. Otherwise the form
            // is rebuilt and payments reload.
            Selected = Suppliers.FirstOrDefault(s => s.Id == saved?.Id);
            Saved();
        }
    }
}
