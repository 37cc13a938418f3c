namespace Galvotec.Pos.Desktop.Services.Setup;

/// <summary>Prints a plain text document on a Windows printer; false when it was not printed.</summary>
public interface IDocumentPrinter
{
    bool PrintText(string title, string text);
}
