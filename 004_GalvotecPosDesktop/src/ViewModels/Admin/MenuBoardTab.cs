namespace Galvotec.Pos.Desktop.ViewModels.Admin;

/// <summary>Menü ekranları bölümünün sekmeleri.</summary>
public enum MenuBoardTab
{
    Screens,
    Playlists,
    Schedule,
    Media
}
