namespace Galvotec.Pos.Desktop.Infrastructure;

public interface IClipboardService
{
    bool TrySetText(string text);
}
