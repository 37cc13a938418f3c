namespace Galvotec.Pos.Contracts.CustomerDisplay;

/// <summary>
/// Müşteri ekranına yüklenen bir medya (resim/video) kaydı. Yanıtta
/// dosya içeriği (byte[]) taşınmaz.
/// </summary>
public sealed record CustomerDisplayMediaDto(
    Guid Id,
    CustomerDisplayMediaKind Kind,
    string FileName,
    string ContentType,
    long SizeBytes,
    int Order);
