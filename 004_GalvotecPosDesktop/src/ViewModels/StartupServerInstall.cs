using Galvotec.Pos.Desktop.Services.Update;

namespace Galvotec.Pos.Desktop.ViewModels;

/// <summary>Açılışta sunucu güncellemesi kurulurken gösterilen adım metinleri.</summary>
public static class StartupServerInstall
{
    public static string StepText(UpdateStep step) => step switch
    {
        UpdateStep.Backup => "Eski sürüm yedekleniyor",
        UpdateStep.Files => "Yeni sürüm uygulanıyor",
        UpdateStep.Database => "Veritabanı güncelleniyor",
        UpdateStep.Restart => "Servis yeniden başlatılıyor",
        UpdateStep.Verify => "Doğrulanıyor",
        _ => step.ToString(),
    };
}
