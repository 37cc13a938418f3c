namespace Galvotec.Pos.Desktop.ViewModels.Dialogs;

/// <summary>Salt okunur önizleme penceresi: başlık ve metin gösterir; Tamam kapatır.</summary>
public sealed class PreviewDialogViewModel : DialogViewModel<bool>
{
    public PreviewDialogViewModel(string title, string text)
        : base(title) => Text = text;

    public string Text { get; }

    /// <summary>
    /// OK is the only action; the result is always true since the dialog changes nothing.
    /// </summary>
    public override void Accept() => Close(true);
}
