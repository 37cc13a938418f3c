namespace Galvotec.Pos.Desktop.ViewModels.Inventory;

/// <summary>Sayım ekranının çalışma aşaması (mod).</summary>
public enum CountMode
{
    /// <summary>
    /// Members are declared in the order the count screen moves through them, from start to entry
    /// to done.
    /// </summary>
    Start,
    Entry,
    Done
}
