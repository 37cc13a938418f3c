using System.Windows.Input;

namespace Galvotec.Pos.Desktop.Services;

/// <summary>A page or screen that handles keyboard shortcuts.</summary>
public interface IShortcutHandler
{
    bool HandleShortcut(Key key, ModifierKeys modifiers);
}
