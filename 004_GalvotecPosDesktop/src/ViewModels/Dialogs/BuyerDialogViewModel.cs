/*
 * Collects the buyer details for a fiscal document and checks the tax ID as it is typed. An
 * optional earlier request pre-fills the fields. Each TaxId change reruns Validate, which updates
 * a live message, a validity flag and IsCompany. Accept applies TaxIdValidator.ValidateBuyer's
 * separate rules: on an error it stays open and shows it, otherwise it closes with a trimmed
 * FiscalDocumentRequest.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Desktop.Domain;
using Strings = Galvotec.Pos.Desktop.Resources.Strings;

namespace Galvotec.Pos.Desktop.ViewModels.Dialogs;

/// <summary>
/// Alıcı bilgisi paneli — e-Arşiv ya da e-Fatura. VKN/TC biçimi anlık
/// denetlenir.
/// </summary>
public sealed partial class BuyerDialogViewModel : DialogViewModel<FiscalDocumentRequest>
{
    public BuyerDialogViewModel(
        FiscalDocumentType type, FiscalDocumentRequest? initial)
        : base(Strings.Doc_BuyerTitle)
    {
        DocumentType = type;
        // With a null initial request every field starts empty. The backing fields are written
        // directly, so the generated change hook does not fire here.
        _taxId = initial?.BuyerTaxId ?? string.Empty;
        _buyerName = initial?.BuyerName ?? string.Empty;
        _taxOffice = initial?.BuyerTaxOffice ?? string.Empty;
        _address = initial?.BuyerAddress ?? string.Empty;
        _email = initial?.BuyerEmail ?? string.Empty;
        // This call is needed because the field writes above skip OnTaxIdChanged; without it a
        // pre-filled tax ID would show no message or validity flag.
        Validate();
    }

    public FiscalDocumentType DocumentType { get; }

    /// <summary>Belge türünün okunur adı (e-Arşiv / e-Fatura).</summary>
    public string DocumentText => DocumentType == FiscalDocumentType.EReceipt
        ? Strings.Doc_EInvoice
        : Strings.Doc_EArchive;

    /// <summary>10 haneli giriş (VKN) kurumsal alıcı demektir.</summary>
    public bool IsCompany => TaxId.Trim().Length == 10;

    /// <summary>
    /// The generated TaxId setter calls this after a change. IsCompany is computed, so its change
    /// has to be raised by hand.
    /// </summary>
    partial void OnTaxIdChanged(string value)
    {
        Validate();
        OnPropertyChanged(nameof(IsCompany));
    }

    private void Validate()
    {
        var check = TaxIdValidator.Check(TaxId);
        TaxIdValid = check is TaxIdCheck.Ok;
        // Only Ok sets TaxIdValid. For example, "123456789" (9 digits) gives InvalidLength with no
        // message, while 12 digits shows the length error.
        TaxIdMessage = check switch
        {
            TaxIdCheck.Ok => Strings.Doc_TaxIdOk,
            TaxIdCheck.Empty => null,
            TaxIdCheck.NotDigits => Strings.Doc_TaxIdDigits,
            // Yarım girişte kırmızı hata yerine hiçbir şey — 9 haneyken
            // uyarmak yazarken bağırmak demek.
            TaxIdCheck.InvalidLength => TaxId.Trim().Length < 10 ? null : Strings.Doc_TaxIdLength,
            _ => Strings.Doc_TaxIdChecksum,
        };
    }

    public override void Accept()
    {
        // Only ValidateBuyer's result decides whether Accept succeeds; the live TaxIdValid flag
        // does not. A non-null error keeps the dialog open.
        var error = TaxIdValidator.ValidateBuyer(DocumentType, TaxId, BuyerName, Email);
        if (error is not null)
        {
            Error = error;
            return;
        }
        // Blank or whitespace optional fields become null, e.g. a TaxOffice of "  " is sent as
        // null.
        Close(new FiscalDocumentRequest
        {
            DocumentType = DocumentType,
            BuyerTaxId = TaxId.Trim(),
            BuyerName = BuyerName.Trim(),
            BuyerTaxOffice = string.IsNullOrWhiteSpace(TaxOffice) ? null : TaxOffice.Trim(),
            BuyerAddress = string.IsNullOrWhiteSpace(Address) ? null : Address.Trim(),
            BuyerEmail = string.IsNullOrWhiteSpace(Email) ? null : Email.Trim(),
        });
    }

    [ObservableProperty] private string _taxId;
    [ObservableProperty] private string _buyerName;
    [ObservableProperty] private string _taxOffice;
    [ObservableProperty] private string _address;
    [ObservableProperty] private string _email;
    [ObservableProperty] private string? _taxIdMessage;
    [ObservableProperty] private bool _taxIdValid;
}
