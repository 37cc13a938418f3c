namespace Galvotec.Pos.Desktop.Services.Update;
public interface IUpdateTaskTrigger
{
    /// <summary>Güncelleme görevini derhal tetikler; görev yoksa false döner.</summary>
    bool Trigger();

    /// <summary>Güncelleme manifestini yerel sürüme göre doğrular.</summary>
    Task<bool> VerifyAsync(string manifestJson, string currentVersion, CancellationToken ct);

    /// <summary>Güncelleyici kasayı yeniden başlatabilir mi.</summary>
    public bool CanRelaunch => false;

    /// <summary>Güncelleyiciyi yeniden başlatma moduyla başlatır.</summary>
    bool StartRelaunch(string fromVersion) => false;

    /// <summary>Yeniden başlatma yeteneğini sorgular.</summary>
    Task<bool> CanRelaunchAsync(TimeSpan wait) => Task.FromResult(CanRelaunch);
}
