using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts.Fiscal;
using Strings = Galvotec.Pos.Desktop.Resources.Strings;

namespace Galvotec.Pos.Desktop.ViewModels.Dialogs;

/// <summary>Fiscal commit takılı kalan siparişin elle kapatma bilgisi.</summary>
public sealed record FiscalRecoveryInfo(
    Guid OrderId,
    int OrderNo,
    string? TableName,
    string Message,
    string? CardAuthCode,
    string? CardMaskedPan,
    decimal Amount);

/// <summary>
/// Kararsız fiscal kaydındaki siparişi el ile kapatma. Yapılan işlem
/// seçilir, gerekirse belge numarası girilir ve not zorunludur.
/// </summary>
public sealed partial class FiscalRecoveryDialogViewModel : DialogViewModel<ResolveFiscalRecoveryRequest>
{
    public FiscalRecoveryDialogViewModel(FiscalRecoveryInfo info)
        : base(string.Format(Strings.Recovery_Title, info.OrderNo))
    {
        Info = info;
        // Starts from the default note of the starting action, so the first action change can
        // recognise it as untouched and swap it.
        _note = DefaultNote(FiscalRecoveryAction.CardRefunded);
    }

    public FiscalRecoveryInfo Info { get; }

    /// <summary>Kartlı işlemde doğrulama için maskeli PAN + onay kodu.</summary>
    public string CardText => string.Format(Strings.Recovery_Card, Info.CardMaskedPan ?? "-", Info.CardAuthCode ?? "-");
    public bool HasCard => Info.CardAuthCode is not null || Info.CardMaskedPan is not null;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NeedsReceiptNo))]
    private FiscalRecoveryAction _action = FiscalRecoveryAction.CardRefunded;

    [ObservableProperty] private string _receiptNo = string.Empty;
    [ObservableProperty] private string _note;

    public bool NeedsReceiptNo => Action == FiscalRecoveryAction.VoidRecorded;

    /// <summary>
    /// The resource key is built from the enum name, for example
    /// Recovery_DefaultNote_CardRefunded; if the key is missing, the enum name itself becomes the
    /// note.
    /// </summary>
    public static string DefaultNote(FiscalRecoveryAction a) =>
        Strings.ResourceManager.GetString($"Recovery_DefaultNote_{a}", Strings.Culture) ?? a.ToString();

    [RelayCommand]
    private void Choose(FiscalRecoveryAction action) => Action = action;

    partial void OnActionChanged(FiscalRecoveryAction oldValue, FiscalRecoveryAction newValue)
    {
        // Kullanıcı not metnini elle değiştirdiyse üzerine yazma — sadece
        // default'taysa eski action'ın default notu, yenisiyle değiştir.
        if (Note == DefaultNote(oldValue)) Note = DefaultNote(newValue);
        // A stale error from the previous action, such as a missing receipt number, is cleared
        // when the choice changes.
        Error = null;
    }

    public override void Accept()
    {
        if (NeedsReceiptNo && string.IsNullOrWhiteSpace(ReceiptNo))
        {
            Error = Strings.Recovery_ReceiptRequired;
            return;
        }
        // A note of one visible character is rejected; at least two characters are needed after
        // trimming.
        if (string.IsNullOrWhiteSpace(Note) || Note.Trim().Length < 2)
        {
            Error = Strings.Recovery_NoteRequired;
            return;
        }
        Close(new ResolveFiscalRecoveryRequest
        {
            Action = Action,
            ReceiptNo = NeedsReceiptNo ? ReceiptNo.Trim() : null,
            Note = Note.Trim(),
        });
    }

    /// <summary>Yalnızca Esc tabana iletilir; diğer tuşlar (Enter dahil)
    /// işlenmez.</summary>
    public override bool HandleKey(Key key) => key == Key.Escape && base.HandleKey(key);
}
