/*
 * Searches customers by phone or name and returns the chosen summary as the dialog result; a
 * cashier can also create a customer inline when nothing matches. Each change to Search starts a
 * debounced search that cancels the one before it, so only the latest query fills Results. In
 * account mode, picking a customer whose account is off first updates their card to switch it on.
 * Creating a customer in account mode keeps the dialog open with an error if the returned customer
 * has no account enabled.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts.Customers;
using Galvotec.Pos.Desktop.Resources;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.Api;

namespace Galvotec.Pos.Desktop.ViewModels.Dialogs;

/// <summary>
/// Telefon / isimle müşteri ara-seç + <b>inline yeni müşteri</b>:
/// müşteri bulunamazsa kasiyer telefon girip bu ekrandan yeni müşteri açar,
/// dönen müşteri özeti sonuç olarak döner.
/// </summary>
public sealed partial class CustomerPickerDialogViewModel : DialogViewModel<CustomerSummaryDto>
{
    private readonly IPosApi _api;
    /// <summary>
    /// Holds the token source of the latest search; replacing it on each search lets the next
    /// search cancel this one.
    /// </summary>
    private CancellationTokenSource? _searchCts;

    public CustomerPickerDialogViewModel(IPosApi api, string? initialSearch, bool forAccount = false)
        : base(forAccount ? "Veresiye müşterisi seç" : Strings.Customer_PickTitle)
    {
        _api = api;
        ForAccount = forAccount;
        _search = initialSearch ?? string.Empty;
        // Starts a search immediately, with an empty query when no initial text is given.
        SearchTask = SearchAsync();
    }

    /// <summary>Veresiye hesabı açmak için seçim modu.</summary>
    public bool ForAccount { get; }

    public ObservableCollection<CustomerSummaryDto> Results { get; } = new();
    [ObservableProperty] private string _search;
    [ObservableProperty] private bool _isCreating;
    [ObservableProperty] private string _newName = string.Empty;
    [ObservableProperty] private string _newPhone = string.Empty;
    [ObservableProperty] private string _newAddress = string.Empty;

    /// <summary>Testler arama bitişini bu göreve bekler.</summary>
    public Task SearchTask { get; private set; }

    /// <summary>
    /// Each keystroke replaces SearchTask, so awaiting it always waits for the latest query.
    /// </summary>
    partial void OnSearchChanged(string value) => SearchTask = SearchAsync();

    private async Task SearchAsync()
    {
        _searchCts?.Cancel();
        // The local cts keeps this call's token valid even after a newer search replaces
        // _searchCts.
        var cts = _searchCts = new CancellationTokenSource();
        try
        {
            // If Search changes within 250 ms, the cancel throws here and this search ends
            // silently without touching Results or Error.
            await Task.Delay(250, cts.Token);   // tuşlarken her karakterde aramayı önler
            var page = await _api.SearchCustomersAsync(Search.Trim(), cts.Token);
            // Results are replaced wholesale by the items of the returned page.
            Results.Clear();
            foreach (var c in page.Items)
                Results.Add(c);
            Error = null;
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Error = ErrorTranslator.Translate(ex); }
    }

    [RelayCommand]
    private async Task PickAsync(CustomerSummaryDto c)
    {
        // This pick leaves the dialog open on failure, with Error set.
        if (ForAccount && !c.IsAccountEnabled)
        {
            // Veresiye hesabı olmayan müşteri seçilince müşteri kartında
            // hesap açılır (IsAccountEnabled=true) ve güncel özet döner.
            IsBusy = true;
            try
            {
                // The full record is loaded so the update can resend its name, phone, email, note,
                // credit limit and active flag along with IsAccountEnabled = true.
                var full = await _api.GetCustomerAsync(c.Id);
                var updated = await _api.UpdateCustomerAsync(full.Id, new CustomerRequest
                {
                    Name = full.Name, Phone = full.Phone, Email = full.Email, Note = full.Note,
                    IsAccountEnabled = true, CreditLimit = full.CreditLimit, IsActive = full.IsActive
                });
                // The masked phone from the original summary is reused in the result.
                Close(new CustomerSummaryDto(updated.Id, updated.Name, c.PhoneMasked,
                    updated.AccountBalance, updated.IsAccountEnabled));
            }
            catch (Exception ex) { Error = ErrorTranslator.Translate(ex); }
            finally { IsBusy = false; }
            return;
        }
        Close(c);
    }

    [RelayCommand]
    private void StartCreate()
    {
        IsCreating = true;
        // Text with any digit counts as a phone, so "0532" fills NewPhone and "Ayşe" fills
        // NewName.
        if (Search.Any(char.IsDigit))
            NewPhone = Search;
        else
            NewName = Search;
    }

    [RelayCommand]
    private async Task CreateAsync()
    {
        if (string.IsNullOrWhiteSpace(NewName))
        {
            Error = Strings.Customer_NameRequired;
            return;
        }
        IsBusy = true;
        try
        {
            // A blank phone is sent as null, and the account is requested only in account mode.
            var c = await _api.CreateCustomerAsync(new CustomerRequest
            {
                Name = NewName.Trim(),
                Phone = string.IsNullOrWhiteSpace(NewPhone) ? null : NewPhone.Trim(),
                IsAccountEnabled = ForAccount
            });
            // The address goes in a second call, and its response replaces c as the latest
            // customer state.
            if (!string.IsNullOrWhiteSpace(NewAddress))
                c = await _api.AddCustomerAddressAsync(c.Id, new() { Title = Strings.Customer_DefaultAddressTitle, AddressLine = NewAddress.Trim() });
            // The customer already exists at this point, so the create form is closed instead of
            // retried.
            if (ForAccount && !c.IsAccountEnabled)
            {
                Error = "Müşteri kaydedildi ama veresiye hesabı açılamadı: veresiye açma yetkiniz yok. Yönetici ya da kasiyer girişiyle açın.";
                IsCreating = false;
                return;
            }
            Close(new CustomerSummaryDto(c.Id, c.Name, c.Phone, c.AccountBalance, c.IsAccountEnabled));
        }
        catch (Exception ex) { Error = ErrorTranslator.Translate(ex); }
        finally { IsBusy = false; }
    }

    /// <summary>Enter: oluşturma modundaysa oluştur; değilse tek sonuç varsa onu seç.</summary>
    public override void Accept()
    {
        // Going through the command lets CanExecute gate the create.
        if (IsCreating) { if (CreateCommand.CanExecute(null)) CreateCommand.Execute(null); return; }
        // Enter picks only when exactly one result is shown.
        if (Results.Count == 1) _ = PickAsync(Results[0]);
    }
}
