namespace Galvotec.Pos.Desktop.Services;

/// <summary>A page or screen that takes typed text (keyboard or barcode scanner).</summary>
public interface ITextInputTarget
{
    bool HandleText(string text);
}
