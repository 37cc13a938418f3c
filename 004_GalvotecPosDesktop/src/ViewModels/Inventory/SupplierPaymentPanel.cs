/*
 * Records and records a payment to a supplier, and undoes one. The row records wrap server DTOs
 * and format amounts, dates and status for display. Open must run before a payment: it stores the
 * supplier, the document and a fresh idempotency token, which PayAsync reads. PayAsync and
 * UndoAsync each run an approval-gated API call inside the context's Run, then await the caller's
 * refresh callback. They turn a cash_session_required error into an error message with an
 * open-cash button.
 */
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.Api;

namespace Galvotec.Pos.Desktop.ViewModels.Inventory;

/// <summary>Tedarikçinin borç, ödenen ve kalan tutarları.</summary>
public sealed record SupplierBalanceRow(SupplierBalanceDto Dto)
{
    public string DebtText => Money.Format(Dto.Debt, "TRY");

    public string PaidText => Money.Format(Dto.Paid, "TRY");

    public string RemainingText => Money.Format(Dto.Remaining, "TRY");
}

/// <summary>
/// Satıra yazılabilen, sonradan geri alınabilen ödeme kaydıyla aynı veriyi
/// gösterir.
/// </summary>
public sealed record SupplierPaymentRow(SupplierPaymentRowDto Dto)
{
    /// <summary>
    /// Converts the stored time to local time and formats it with Money.Turkish, so the date and
    /// clock shown follow the machine's time zone.
    /// </summary>
    public string DateText => Dto.PaidAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm", Money.Turkish);

    public string AmountText => Money.Format(Dto.Amount, "TRY");

    public string MethodText => Dto.Method == SupplierPaymentMethod.Cash ? "Nakit" : "Banka / kart";

    /// <summary>
    /// Reversed wins over day-closed; a row that is neither shows an empty status.
    /// </summary>
    public string StatusText => Dto.IsReversed
        ? "Geri alındı"
        : Dto.IsDayClosed ? "Gün kapandı" : string.Empty;

    /// <summary>Geri alınmış ya da günü kapanmışsa satır olduğu gibi kalır.</summary>
    public bool CanUndo => !Dto.IsReversed && !Dto.IsDayClosed;
}

/// <summary>
/// Tedarikçiye ödeme kartı: ödeme yazma, geri alma ve kasa kapalı uyarısı
/// tek yerde toplanır.
/// </summary>
public sealed partial class SupplierPaymentPanel : ObservableObject
{
    /// <summary>Verilen tutar tedarikçiye ödendi: ekranı yeniden çiz.</summary>
    private readonly Func<CancellationToken, Task> _paid;
    /// <summary>
    /// Set only by Open and copied into every payment request built after it.
    /// </summary>
    private Guid? _supplierId;
    private Guid? _documentId;
    /// <summary>
    /// Created by Open and reused by every attempt of PayAsync until a payment succeeds, when it is
    /// cleared.
    /// </summary>
    private IdempotencyToken? _token;

    public SupplierPaymentPanel(InventoryContext c, Func<CancellationToken, Task> paid)
    {
        _c = c;
        _paid = paid;
    }

    private readonly InventoryContext _c;

    [ObservableProperty] private bool _isOpen;
    [ObservableProperty] private bool _allowLater;
    [ObservableProperty] private string _titleText = string.Empty;
    [ObservableProperty] private string _amount = string.Empty;
    [ObservableProperty] private string? _message;
    [ObservableProperty] private bool _messageIsError;
    [ObservableProperty] private bool _showOpenCash;

    [RelayCommand]
    private Task OpenCashAsync() => _c.Ctx.Navigator.ToCashAsync();

    /// <summary>
    /// Son ödenen ya da geri alınan kaydın sonucu (kalan ve kullanılan veresiye).
    /// </summary>
    public SupplierPaymentDto? Last { get; private set; }

    /// <summary>Satırda kaydı sonradan geri al.</summary>
    public async Task UndoAsync(SupplierPaymentRow row)
    {
        // A null row, or one that is reversed or day-closed, returns at once without showing a
        // dialog.
        if (row is null || !row.CanUndo)
        {
            return;
        }
        var dto = row.Dto;
        // In both message templates, {0} takes the formatted amount and {1} takes the supplier
        // name.
        var confirmed = await _c.Ctx.Dialogs.ConfirmAsync(
            "Ödemeyi geri al",
            string.Format(Money.Turkish,
                dto.Method == SupplierPaymentMethod.Cash
                    ? "{1} için yapılan {0} nakit ödeme geri alınsın mı? Tutar kasaya girer, tedarikçi borcu artar."
                    : "{1} için yapılan {0} banka / kart ödemesi geri alınsın mı? Tedarikçi borcu artar. Bankadaki parayı ayrıca kontrol edin.",
                row.AmountText, dto.SupplierName));
        if (!confirmed)
        {
            return;
        }
        SupplierPaymentDto? reversed = null;
        var noCash = false;
        // Clears the previous outcome before the call, so an old error or open-cash button is not
        // left showing.
        Message = null;
        ShowOpenCash = false;
        await _c.Run(async ct =>
        {
            try
            {
                var done = await _c.Ctx.Approvals.RunAsync(Permission.StockManage,
                    "Ödemeyi geri al", pin =>
                        _c.Ctx.Api.ReverseSupplierPaymentAsync(dto.Id, pin, ct), true);
                // An approval that did not complete leaves reversed null, so the method ends below
                // without a message.
                if (!done.Completed)
                {
                    return;
                }
                reversed = done.Value;
                // The refresh callback runs only after the reversal has returned a value.
                await _paid(ct);
            }
            catch (ApiException ex) when (ex.Code == "cash_session_required")
            {
                noCash = true;
            }
        });
        // Checked before the null test, because a cash error also leaves reversed null.
        if (noCash)
        {
            MessageIsError = true;
            Message = "Kasa açık değil, ödeme geri alınmadı: önce kasayı açın.";
            ShowOpenCash = true;
            return;
        }
        if (reversed is null)
        {
            return;
        }
        Last = reversed;
        MessageIsError = false;
        // Shows the document's remaining amount when the server sends one. Otherwise it uses the
        // supplier's remaining amount, or 0 when both are null.
        Message = string.Format("{0} ödeme geri alındı. Kalan {1}.",
            row.AmountText, Money.Format(reversed.DocumentRemaining ?? reversed.SupplierRemaining.GetValueOrDefault(), "TRY"));
    }

    /// <summary>Açılış tedarikçiyi belirler, tutar alır; tutar sonradan değişebilir.</summary>
    public void Open(Guid? supplierId, string supplierName, Guid? documentId,
        string? documentCode, decimal amount, bool allowLater)
    {
        _supplierId = supplierId;
        _documentId = documentId;
        // Each opening starts a new token, so a payment made after reopening is not mistaken for a
        // retry.
        _token = IdempotencyToken.New();
        AllowLater = allowLater;
        // Blank parts are skipped: a null document code gives "Öde: " followed by the supplier
        // name alone.
        TitleText = "Öde: " + string.Join(" · ",
            new[] { supplierName, documentCode }.Where(x => !string.IsNullOrWhiteSpace(x)));
        // A zero or negative amount leaves the field empty. "0.##" drops trailing zeros, so
        // 1250.50 is shown as 1250.5 in that culture's decimal mark.
        Amount = amount > 0 ? amount.ToString("0.##", Money.Turkish) : string.Empty;
        Message = null;
        IsOpen = true;
    }

    [RelayCommand]
    public void Close()
    {
        // Closing does not touch the token; only Open or a successful payment replaces it.
        IsOpen = false;
        Message = null;
    }

    [RelayCommand]
    private Task PayCashAsync() => PayAsync(SupplierPaymentMethod.Cash);

    [RelayCommand]
    private Task PayBankAsync() => PayAsync(SupplierPaymentMethod.Bank);

    [RelayCommand]
    private void PayLater()
    {
        // Closes the panel and makes no server call, so the amount stays as supplier debt.
        IsOpen = false;
        MessageIsError = false;
        Message = "Veresiye: tutar tedarikçi borcunda kalır.";
    }

    private async Task PayAsync(SupplierPaymentMethod method)
    {
        // A text that cannot be parsed, or an amount of zero or less, stops here with an error and
        // sends no request.
        if (!Money.TryParse(Amount, out var amount) || amount <= 0)
        {
            MessageIsError = true;
            Message = "Tutar eksik: ödediğiniz tutarı yazın.";
            return;
        }
        // Deneme yemiş bir öğeyi yeni bir kimlikle göndermek mükerrer ödemeye
        // açılır; kimlik yalnız panel açılınca ya da bir ödeme başarıyla
        // bitince değişir.
        var token = _token ??= IdempotencyToken.New();
        // The request is built once, outside the retry, so every attempt sends the same content
        // under the same token.
        var request = new SupplierPaymentRequest
        {
            SupplierId = _supplierId,
            DocumentId = _documentId,
            Amount = amount,
            Method = method,
        };
        SupplierPaymentDto? dto = null;
        var noCash = false;
        Message = null;
        ShowOpenCash = false;
        await _c.Run(async ct =>
        {
            try
            {
                // Each attempt of IdempotentRetry sends the shared token, so a repeat the server
                // has already applied is not booked twice.
                var done = await _c.Ctx.Approvals.RunAsync(Permission.StockManage, TitleText, pin =>
                    IdempotentRetry.RunAsync(token, t =>
                        _c.Ctx.Api.PaySupplierAsync(request, pin, t, ct), ct: ct), false);
                if (!done.Completed)
                {
                    return;
                }
                dto = done.Value;
                await _paid(ct);
            }
            catch (ApiException ex) when (ex.Code == "cash_session_required")
            {
                noCash = true;
            }
        });
        if (noCash)
        {
            MessageIsError = true;
            Message = "Kasa açık değil, ödeme kaydedilmedi: kasayı açın ya da Banka / kart seçin.";
            ShowOpenCash = true;
            return;
        }
        // With no result the panel stays open and the token is kept for the next try.
        if (dto is null)
        {
            return;
        }
        Last = dto;
        // Clearing the token makes the next PayAsync create a fresh one through the ??= above.
        _token = null;
        IsOpen = false;
        MessageIsError = false;
        Message = string.Format("{0} ödendi. Kalan {1}.",
            Money.Format(dto.Amount, "TRY"), Money.Format(dto.DocumentRemaining ?? dto.SupplierRemaining.GetValueOrDefault(), "TRY"));
    }
}
