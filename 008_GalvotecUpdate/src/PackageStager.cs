using System.IO.Compression;

namespace Galvotec.Update;

/// <summary>
/// Paketi sahne dizinine çıkarır. Paketteki her dosya manifestin dosya listesinde olmalı ve boyutu tutmalıdır;
/// güvensiz yol, listede olmayan ya da yinelenen dosya reddedilir. Sonunda sahne, Dosya Ağacı doğrulamasıyla
/// listeye karşı tam olarak denetlenir.
/// </summary>
public static class PackageStager
{
    /// <summary>Manifest + paket dosyasını sahneye çıkarır. Paket listede olmayan dosya içerirse reddeder.</summary>
    public static void Stage(VerifiedManifest manifest, string packageZip, string stageDir, string? baseDir = null)
    {
        // Only file-list manifests are extracted here; any other package kind is rejected before
        // the stage directory is touched.
        if (!manifest.IsFiles)
            throw new UpdateRejectedException("bad_package", "Bu paket türü açılarak uygulanmaz (bundle).");

        // Lookup is case-insensitive, so two manifest paths differing only in case make
        // ToDictionary throw rather than stage.
        var listed = manifest.Payload.Files.ToDictionary(f => f.Path, f => f, StringComparer.OrdinalIgnoreCase);
        // The stage starts empty every time, so leftovers from an earlier attempt can never pass
        // the final exact-tree check.
        if (Directory.Exists(stageDir)) Directory.Delete(stageDir, recursive: true);
        Directory.CreateDirectory(stageDir);

        var extracted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (var zip = ZipFile.OpenRead(packageZip))
        {
            // 20.000 kaydın üstü zip bombası sayılır. Çıkarmaya başlamadan hepsini say.
            if (zip.Entries.Count > 20000)
                throw new UpdateRejectedException("bad_package", "Pakette çok fazla girdi.");
            foreach (var ze in zip.Entries)
            {
                // A zero-length entry ending in '/' is a directory record; a slash-ended entry
                // with content still goes through the checks below.
                if (ze.FullName.EndsWith('/') && ze.Length == 0) continue; // dizin kaydı
                var rel = ze.FullName;
                if (!SafePath.IsSafeRelative(rel))
                    throw new UpdateRejectedException("bad_package", "Pakette güvensiz yol: " + rel);
                // The zip name must match a listed path (case aside); target paths are built from
                // the manifest spelling, not the zip spelling.
                if (!listed.TryGetValue(rel, out var entry))
                    throw new UpdateRejectedException("bad_package", "Pakette listede olmayan dosya: " + rel);
                // Case-insensitive set, so "A.dll" and "a.dll" in one zip count as a duplicate.
                if (!extracted.Add(rel))
                    throw new UpdateRejectedException("bad_package", "Pakette yinelenen dosya: " + rel);
                // Declared entry size is checked before writing; content hashes are left to
                // FileTree.VerifyExact.
                if (ze.Length != entry.Size)
                    throw new UpdateRejectedException("hash_mismatch", "Dosya boyutu tutmuyor: " + rel);
                var target = SafePath.Combine(stageDir, entry.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // overwrite is false, so an unexpected existing target throws instead of being
                // silently replaced.
                ze.ExtractToFile(target, overwrite: false);
            }
        }

        // Fark paketinde olmayan dosyalar kurulu tabandan getirilir; son karar yine Dosya Ağacı
        // doğrulamasındadır.
        var missing = manifest.Payload.Files.Where(f => !extracted.Contains(f.Path)).ToList();
        // Listed files absent from the zip are treated as a delta package and must come from the
        // installed base.
        if (missing.Count > 0)
        {
            // Without a usable base directory, any missing file means an incomplete full package.
            if (baseDir is null || !Directory.Exists(baseDir))
                throw new UpdateRejectedException("bad_package", "Tam pakette eksik dosya: " + missing[0].Path);
            foreach (var f in missing)
            {
                var source = SafePath.Combine(baseDir, f.Path);
                if (!File.Exists(source))
                    throw new UpdateRejectedException("bad_package",
                        $"Fark paketi tabanında dosya yok: {f.Path} (tam paket gerekir).");
                var target = SafePath.Combine(stageDir, f.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // Copied base files are not trusted here; VerifyExact at the end still compares
                // them against the manifest.
                File.Copy(source, target, overwrite: false);
            }
        }

        // Korunan dosyalar sahnede yoksa her zaman kurulu tabandan alınır.
        if (baseDir is not null && Directory.Exists(baseDir))
            foreach (var name in FileTree.PreservedFileNames)
            {
                // Preserved names are combined directly, without SafePath, so they are relative
                // names fixed in FileTree.
                var source = Path.Combine(baseDir, name);
                var target = Path.Combine(stageDir, name);
                // An existing staged copy wins; the installed one only fills a gap.
                if (File.Exists(source) && !File.Exists(target))
                    File.Copy(source, target);
            }

        // Final gate: the stage must match the manifest file list exactly, whatever came from zip,
        // base or preserved files.
        FileTree.VerifyExact(stageDir, manifest.Payload.Files);
    }

    /// <summary>Paket boyutu + SHA-256 doğrulaması.</summary>
    public static void VerifyPackageFile(string path, long size, string sha256)
    {
        var info = new FileInfo(path);
        if (!info.Exists) throw new UpdateRejectedException("bad_package", "Paket yok: " + path);
        // The size check is cheap and runs first, so a wrong-sized package is rejected without
        // hashing it.
        if (info.Length != size)
            throw new UpdateRejectedException("hash_mismatch", $"Paket boyutu tutmuyor (beklenen {size}, gerçek {info.Length}).");
        // The expected hash is compared case-insensitively, so upper- or lower-case hex both
        // match.
        if (!string.Equals(Hex.Sha256File(path), sha256, StringComparison.OrdinalIgnoreCase))
            throw new UpdateRejectedException("hash_mismatch", "Paket SHA-256 tutmuyor (bozuk ya da değiştirilmiş paket).");
    }
}
