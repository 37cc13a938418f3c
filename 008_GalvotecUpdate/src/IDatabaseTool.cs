namespace Galvotec.Update;

/// <summary>Veritabanı işleri, kurulu sunucu programının kendi komutlarıyla.</summary>
public interface IDatabaseTool
{
    /// <summary>Restores the backup with the server program found in installDir.</summary>
    Task RestoreAsync(string installDir, string backupFile, CancellationToken ct);
}

/// <summary>Yetkili veritabanı isteğini sunucu programına çalıştırtır; sonuç dosyasını o yazar.</summary>
public interface IDatabaseRequestRunner
{
    Task ExecuteRequestAsync(string serverDir, string requestFile, string resultFile, CancellationToken ct);
}
