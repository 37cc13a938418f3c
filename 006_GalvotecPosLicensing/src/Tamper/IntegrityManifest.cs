using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Galvotec.Pos.Licensing.Crypto;

namespace Galvotec.Pos.Licensing.Tamper;

/// <summary>
/// Integrity manifest — every shipped file path mapped to a base64url SHA-256 content hash —
/// signed and wrapped in a detached signed document. A tamper that flips a hash to match a
/// modified file fails the signature.</summary>
public static class IntegrityManifest
{
    public const string DefaultFileName = "galvotec.integrity.json";

    /// <summary>App-private <c>Data</c> directory name excluded from the manifest so files written
    /// at runtime do not falsify a startup integrity check.</summary>
    private const string AppDataFolderName = "Data";

    /// <summary>
    /// The document format tag identifies this document kind; signing and verifying both use
    /// CanonicalJson.IntegrityManifestFormat.
    /// </summary>
    public const string DocumentFormat = "GALVOTEC-MAN-1";

    /// <summary>Cap on detail strings collected during one check.</summary>
    private const int MaxUnexpectedDetails = 20;

    /// <summary>
    /// Relative paths excluded from the manifest payload: everything under the private
    /// <c>Data</c> directory (case-insensitive, either separator).
    /// </summary>
    public static bool IsExcluded(string relativePath) =>
        relativePath.StartsWith(AppDataFolderName + "/", StringComparison.OrdinalIgnoreCase)
        || relativePath.StartsWith(AppDataFolderName + "\\", StringComparison.OrdinalIgnoreCase);

    /// <summary>All shippable files under <paramref name="baseDirectory"/>, sorted ordinal
    /// case-insensitively for a stable manifest, excluding the app-private
    /// <see cref="AppDataFolderName"/> directory.</summary>
    public static IReadOnlyList<string> CollectFiles(string baseDirectory)
    {
        // Normalising the root once makes Rel strip the same prefix from every enumerated file.
        var root = Path.GetFullPath(baseDirectory);
        return Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
            .Where(f => !IsExcluded(Rel(root, f)))
            .OrderBy(static f => f, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Build an UNSIGNED manifest over a shipped file tree.
    /// When <paramref name="filePaths"/> is provided the manifest covers exactly those paths
    /// (base-relative, forward-slash keys); otherwise every file from <see cref="CollectFiles"/>.
    /// A path outside the tree is rejected.
    /// </summary>
    public static Manifest BuildForDirectory(
        string version,
        string baseDirectory,
        string component,
        IEnumerable<string>? filePaths = null)
    {
        var root = Path.GetFullPath(baseDirectory);
        // Keys compare case-insensitively. Two inputs that differ only in case map to one entry,
        // and the later hash wins.
        var files = new SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var source = filePaths ?? CollectFiles(root);
        foreach (var f in source)
        {
            var full = Path.GetFullPath(f);
            var rel = Rel(root, full);
            // GetRelativePath yields a ".."-prefixed path for a file above the root, which is
            // refused here. Such a path is never hashed into the manifest.
            if (rel.StartsWith("..", StringComparison.Ordinal))
                throw new ArgumentException("[INTEGRITY] File is outside the install tree: " + f);
            // The key is the forward-slash relative path, for example "bin/app.dll", matching what
            // Check looks up.
            files[rel] = HashOfFile(full);
        }
        return new Manifest
        {
            Component = component,
            Version = version,
            BuiltAt = CanonicalJson.ToUtcSeconds(DateTime.UtcNow),
            Files = new Dictionary<string, string>(files, StringComparer.OrdinalIgnoreCase),
        };
    }

    /// <summary>Sign a manifest with the release private seed → a detached
    /// <see cref="SignedDocument"/> ready to be written as <see cref="DefaultFileName"/>.</summary>
    public static string Sign(Manifest manifest, string kid, byte[] privateSeed)
    {
        return SignedDocument.Create(CanonicalJson.IntegrityManifestFormat, kid, privateSeed, manifest);
    }

    /// <summary>
    /// Verify a signed manifest and hash every listed file against <paramref name="baseDirectory"/>.
    /// <para/>
    /// Also detects unexpected binaries: every <c>.dll</c>/<c>.exe</c> file under
    /// <paramref name="baseDirectory"/> that is <em>not</em> listed in the manifest under its
    /// base-relative forward-slash path triggers <see cref="ManifestStatus.Mismatch"/>.
    /// </summary>
    public static ManifestCheck Check(
        string? signedManifest,
        string baseDirectory,
        LicenseKeyRing keys,
        string? expectedComponent = null,
        bool detectUnexpectedBinaries = true)
    {
        if (string.IsNullOrWhiteSpace(signedManifest))
            return new ManifestCheck(ManifestStatus.Missing, null, null, [CanonicalJson.MissingManifestDetail]);

        var kid = PeekKid(signedManifest);
        if (kid == null)
            return new ManifestCheck(ManifestStatus.Invalid, null, null, [CanonicalJson.ParseFailureDetail]);
        // The key id is checked before the signature so that an unknown signer is reported as
        // UnknownKey, apart from a bad signature on a known key.
        if (!keys.TryGetKey(kid, out _))
            return new ManifestCheck(ManifestStatus.UnknownKey, kid, null, [CanonicalJson.UnknownSigningKeyDetail + kid + CanonicalJson.ExpectedSuffix]);

        var verify = SignedDocument.Verify(signedManifest, CanonicalJson.IntegrityManifestFormat, keys);
        if (!verify.IsValid)
            return new ManifestCheck(ManifestStatus.Invalid, kid, null, [CanonicalJson.SignatureFailureDetail]);

        Manifest? manifest;
        // The payload has already passed signature verification. Any deserialisation error,
        // including a null result dereferenced later, is treated as Invalid.
        try { manifest = CanonicalJson.Deserialize<Manifest>(verify.Payload)!; }
        catch (Exception)
        {
            return new ManifestCheck(ManifestStatus.Invalid, kid, null, [CanonicalJson.PayloadParseFailureDetail]);
        }

        // Components are compared only when both are non-empty. A manifest with an empty Component
        // passes any expected component.
        if (!string.IsNullOrEmpty(expectedComponent) &&
            !string.IsNullOrEmpty(manifest.Component) &&
            !string.Equals(manifest.Component, expectedComponent, StringComparison.OrdinalIgnoreCase))
        {
            return new ManifestCheck(ManifestStatus.Invalid, kid, manifest.Version,
                [CanonicalJson.ComponentMismatchDetail + manifest.Component + CanonicalJson.ExpectedSuffix]);
        }

        var full = Path.GetFullPath(baseDirectory);
        // The trailing separator makes the prefix test match whole directory names. Root "C:\app"
        // becomes "C:\app\", so a resolved "C:\app-old\x.dll" fails containment instead of passing
        // as a plain string prefix.
        var rootForContainment = full.EndsWith(Path.DirectorySeparatorChar)
            ? full
            : full + Path.DirectorySeparatorChar;
        RunState state;
        // RunState is a struct, so it is passed by ref to AddFail. Otherwise the failed flag would
        // be set on a copy and lost.
        state.details = new List<string>();
        state.failed = false;
        foreach (var (rel, expectedHash) in manifest.Files)
        {
            // Manifest keys use '/', so they are converted to the platform separator before
            // resolving. GetFullPath collapses any ".." segments so the containment test sees the
            // real target.
            var abs = Path.GetFullPath(Path.Combine(full,
                rel.Replace('/', Path.DirectorySeparatorChar)));
            // Reject path traversal ("..") and rooted entries so a signed manifest cannot
            // direct file I/O outside the shipping directory.
            if (Path.IsPathRooted(rel)
                || !abs.StartsWith(rootForContainment, StringComparison.OrdinalIgnoreCase))
            {
                return new ManifestCheck(ManifestStatus.Invalid, kid, manifest.Version,
                    [CanonicalJson.TraversalDetail + rel]);
            }
            try
            {
                if (!File.Exists(abs)) { AddFail(CanonicalJson.MissingFilePrefix + rel, ref state); continue; }
                var actual = HashOfFile(abs);
                // FixedTimeEquals returns false when the lengths differ, so a truncated or padded
                // expected hash counts as a mismatch.
                if (!CryptographicOperations.FixedTimeEquals(
                        Encoding.ASCII.GetBytes(actual), Encoding.ASCII.GetBytes(expectedHash)))
                    AddFail(CanonicalJson.HashMismatchPrefix + rel, ref state);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A read failure adds a detail but does not set failed. A locked or unreadable
                // listed file alone still ends as Verified, with the detail attached.
                if (state.details.Count < MaxUnexpectedDetails)
                    state.details.Add($"{CanonicalJson.IoReadFailedPrefix}{rel}{CanonicalJson.ExceptionSeparator}{ex.GetType().Name}{CanonicalJson.ExceptionClose}");
            }
        }

        // Unexpected binary detection: walk every .dll/.exe under the install tree; any file
        // whose base-relative forward-slash path is NOT in the manifest is an unexpected binary.
        if (detectUnexpectedBinaries)
        {
            try
            {
                // The walk does not apply IsExcluded. A .dll or .exe under Data is reported as
                // unexpected unless it is listed.
                foreach (var absPath in Directory.EnumerateFiles(full, "*", SearchOption.AllDirectories))
                {
                    var ext = Path.GetExtension(absPath);
                    if (!ext.Equals(CanonicalJson.DllExtension, StringComparison.OrdinalIgnoreCase) &&
                        !ext.Equals(CanonicalJson.ExeExtension, StringComparison.OrdinalIgnoreCase))
                        continue;

                    var relPath = Rel(full, absPath);
                    // The lookup key is the forward-slash relative path from Rel, so manifest keys
                    // must use the same form that BuildForDirectory writes.
                    if (!manifest.Files.ContainsKey(relPath))
                    {
                        AddFail(CanonicalJson.UnexpectedFilePrefix + relPath, ref state);
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Detection walk is best-effort; a short-lived IOException does not fail the check.
            }
        }

        // details can hold read-failure entries even when the status is Valid.
        return new ManifestCheck(state.failed ? ManifestStatus.Mismatch : ManifestStatus.Valid, kid, manifest.Version, state.details);
    }

    /// <summary>
    /// Convenience overload: verify a signed manifest and hash every listed file against
    /// <paramref name="baseDirectory"/> using a single trusted <paramref name="publicKey"/> —
    /// without constructing a full <see cref="LicenseKeyRing"/>.
    /// Delegates to <see cref="Check"/> with a ring built from <paramref name="kid"/> →
    /// <paramref name="publicKey"/>.
    /// </summary>
    public static ManifestCheck CheckWithKey(
        string? signedManifest,
        string baseDirectory,
        string kid,
        byte[] publicKey,
        string? expectedComponent = null,
        bool detectUnexpectedBinaries = true)
    {
        // The ring holds exactly this one key, so a manifest signed under any other kid ends as
        // UnknownKey.
        var ring = new LicenseKeyRing([new KeyValuePair<string, byte[]>(kid, publicKey)]);
        return Check(signedManifest, baseDirectory, ring, expectedComponent, detectUnexpectedBinaries);
    }

    /// <summary>
    /// Read the signed-manifest document from <paramref name="baseDirectory"/>.
    /// Returns null when the manifest FILE is absent and also when the file is present
    /// but unreadable (e.g. a live write lock). Both cases flow into
    /// <see cref="ManifestStatus.Missing"/> via <see cref="Check"/> — never a thrown
    /// exception that would crash the host during the startup integrity path.
    /// A file larger than <c>1 MB</c> is not read; an oversized placeholder is returned instead,
    /// which <see cref="Check"/>'s 256 KB cap rejects as <see cref="ManifestStatus.Invalid"/>.
    /// </summary>
    public static string? ReadManifestFile(string baseDirectory, string fileName = DefaultFileName)
    {
        try
        {
            var path = Path.Combine(baseDirectory, fileName);
            var info = new FileInfo(path);
            // An absent file returns null, which Check reports as Missing.
            if (!info.Exists) return null;
            // Oversized files are not read; the placeholder exceeds Check's 256 KB guard.
            const long MaxReadableBytes = 1024L * 1024L; // 1 MB — larger than Check's 256 KB cap
            // Placeholder length is 262,145 characters, one more than MaxManifestBytes, so PeekKid
            // returns null and Check reports Invalid with the parse-failure detail. An oversized
            // file is not reported as Missing.
            if (info.Length > MaxReadableBytes) return new string('x', 256 * 1024 + 1);
            return File.ReadAllText(path, Encoding.UTF8);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Signal "absent" so Check returns ManifestStatus.Missing rather than
            // crashing the host during the startup integrity path.
            return null;
        }
    }

    internal static string HashOfFile(string path)
    {
        // FileShare.Read | FileShare.Delete lets hashing proceed while other processes read the
        // file or hold it open for deletion or rename.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.Read | FileShare.Delete, bufferSize: 64 * 1024, FileOptions.SequentialScan);
        // A SHA-256 digest is 32 bytes, giving a 43-character unpadded base64url string.
        return Base64Url.Encode(SHA256.HashData(fs));
    }

    private static string Rel(string baseAbs, string fileAbs)
        => Path.GetRelativePath(baseAbs, fileAbs).Replace(Path.DirectorySeparatorChar, '/');

    /// <summary>Maximum serialised manifest size accepted before PeekKid bails, so oversized
    /// input is rejected before any parsing or cryptographic verification.</summary>
    private const int MaxManifestBytes = 256 * 1024;

    private static string? PeekKid(string doc)
    {
        // Guard against oversized input to prevent allocation before crypto verification.
        if (doc.Length > MaxManifestBytes) return null;
        try
        {
            // Only the key id is read here. The document is still unverified, so nothing else from
            // it is used.
            using var probe = JsonDocument.Parse(doc);
            return probe.RootElement.ValueKind == JsonValueKind.Object
                && probe.RootElement.TryGetProperty(CanonicalJson.KidPropertyName, out var k)
                && k.ValueKind == JsonValueKind.String
                    ? k.GetString() : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>The integrity payload — a sorted <c>path → sha256</c> map.</summary>
    public sealed record Manifest
    {
        /// <summary>
        /// V defaults to 1 when the payload omits it.
        /// </summary>
        public int V { get; init; } = 1;
        public string Product { get; init; } = CanonicalJson.DefaultSignedDocumentProduct;
        public string Component { get; init; } = CanonicalJson.EmptyComponent;
        public string Version { get; init; } = CanonicalJson.EmptyVersion;
        public DateTime BuiltAt { get; init; }
        /// <summary>
        /// The default is an empty map, so a manifest with no files checks nothing except
        /// unexpected binaries.
        /// </summary>
        public IReadOnlyDictionary<string, string> Files { get; init; } =
            new Dictionary<string, string>();
    }

    /// <summary>
    /// Build an UNSIGNED manifest from an explicit list of file paths, keyed by bare file name.
    /// Callers sign the result explicitly via <see cref="Sign"/>.
    /// </summary>
    public static Manifest Build(string version, IEnumerable<string> filePaths)
    {
        var files = new SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in filePaths)
            files[Path.GetFileName(p)] = Base64Url.Encode(SHA256.HashData(File.ReadAllBytes(p)));
        return new Manifest
        {
            Version = version,
            BuiltAt = CanonicalJson.ToUtcSeconds(DateTime.UtcNow),
            Files = new Dictionary<string, string>(files, StringComparer.OrdinalIgnoreCase),
        };
    }

    /// <summary>Verify a signed manifest + every listed file hash, reporting the outcome as
    /// <see cref="TamperSignals"/>. The signature is verified before any listed file is read,
    /// so a forged manifest cannot direct file reads.</summary>
    public static TamperSignals Verify(string signedManifest, string baseDirectory, LicenseKeyRing keys,
        Microsoft.Extensions.Logging.ILogger? logger = null)
    {
        var log = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;
        var details = new List<string>();
        if (string.IsNullOrWhiteSpace(signedManifest))
            return new TamperSignals { Details = [CanonicalJson.MissingManifestDetail] };

        var verify = SignedDocument.Verify(signedManifest, CanonicalJson.IntegrityManifestFormat, keys);
        // A signature failure sets IntegrityFailed before any listed file is read.
        if (!verify.IsValid)
            return new TamperSignals { IntegrityFailed = true, Details = [CanonicalJson.SignatureFailureDetail] };

        Manifest? manifest;
        try { manifest = CanonicalJson.Deserialize<Manifest>(verify.Payload)!; }
        catch (Exception)
        {
            // An unreadable payload counts as an integrity failure, as a bad signature does.
            return new TamperSignals { IntegrityFailed = true, Details = [CanonicalJson.PayloadParseFailureDetail] };
        }

        var failed = false;
        foreach (var (rel, expected) in manifest.Files)
        {
            try
            {
                var abs = Path.Combine(baseDirectory, rel);
                // A listed file that is absent is a failure. Unlike in Check, there is no cap on
                // the number of details.
                if (!File.Exists(abs)) { failed = true; details.Add(CanonicalJson.MissingFilePrefix + rel); continue; }
                var actual = Base64Url.Encode(SHA256.HashData(File.ReadAllBytes(abs)));
                if (!CryptographicOperations.FixedTimeEquals(
                        System.Text.Encoding.ASCII.GetBytes(actual),
                        System.Text.Encoding.ASCII.GetBytes(expected))) { failed = true; details.Add(CanonicalJson.HashMismatchPrefix + rel); }
            }
            catch (IOException ex) { Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(log, ex, CanonicalJson.VerifyReadFaultTemplate, rel); }
        }

        return new TamperSignals { IntegrityFailed = failed, Details = details };
    }

    /// <summary>Records a failure in <paramref name="runState"/> and appends the detail string,
    /// capped at <see cref="MaxUnexpectedDetails"/> entries.</summary>
    private static void AddFail(string msg, ref RunState runState)
    {
        runState.failed = true;
        // failed is set even after the detail cap is reached. The final status reflects every
        // failure, while details keep only the first 20.
        if (runState.details.Count < MaxUnexpectedDetails) runState.details.Add(msg);
    }

    /// <summary>Mutable run-state for the <see cref="Check"/> manifest walk.</summary>
    [StructLayout(LayoutKind.Auto)]
    private struct RunState
    {
        public bool failed;
        public List<string> details;
    }
}
