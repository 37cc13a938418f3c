namespace Galvotec.Pos.Desktop.ViewModels.Dialogs;

/// <summary>Bekleyen güncelleme hatırlatmasında seçilen yol.</summary>
public enum UpdateReminderChoice
{
    InstallNow,
    Tonight,
    Later
}
