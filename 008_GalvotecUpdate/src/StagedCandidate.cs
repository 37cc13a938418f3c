namespace Galvotec.Update;

/// <summary>Sahneye hazırlanmış güncelleme adayı: bileşen, sürüm, manifest ve paket dosyası, fark tabanı sürümü.</summary>
public sealed record StagedCandidate(
    string Component,
    string Version,
    string ManifestFile,
    string PackageFile,
    string? DeltaBaseVersion = null);
