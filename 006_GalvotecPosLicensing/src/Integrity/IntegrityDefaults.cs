using System.IO;

namespace Galvotec.Pos.Licensing.Integrity;

/// <summary>
/// Holds the file names the integrity check works with. Every comparison below uses
/// OrdinalIgnoreCase, so letter case never matters.
/// </summary>
internal static class IntegrityDefaults
{
    /// <summary>Bütünlük manifestinin dosya adı.</summary>
    public const string ManifestFileName = "galvotec.integrity.json";

    /// <summary>Sürüm dosyasının adı.</summary>
    public const string VersionFileName = "galvotec-version.txt";

    /// <summary>İmzasız test sürümünü işaretleyen dosyanın adı.</summary>
    public const string UnsignedTestMarkerFileName = "IMZASIZ-TEST-SURUMU.txt";

    /// <summary>
    /// Lisans ve cihaz kimliği dosyalarını tanır; bunlar manifest denetiminde
    /// eksik dosya olarak sayılmaz.
    /// </summary>
    public static bool IsExcludedFromManifest(string path)
    {
        // Only the file name is compared. A matching file is excluded whatever directory it sits
        // in.
        string name = Path.GetFileName(path);

        if (string.Equals(name, ht.jo.D(), StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (name.EndsWith(ht.jo.d(), StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // This rule needs both the prefix and the suffix to match. Either one alone does not
        // exclude the file.
        if (name.StartsWith(ht.jo.E(), StringComparison.OrdinalIgnoreCase) &&
            name.EndsWith(ht.jo.e(), StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (string.Equals(name, ht.jo.F(), StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (string.Equals(name, ht.jo.f(), StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return false;
    }
}
