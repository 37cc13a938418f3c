/*
 * Stores and loads QR menu images as single files under dataDirectory/qrmenu/images, one file per
 * target name, with the extension taken from the content type. Target names come from the static
 * builders and are checked before any path is formed. SaveAsync first deletes every extension
 * variant of a target, so Read, which probes webp, then jpeg, then png, finds at most the file the
 * last save left.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Galvotec.Pos.Server.QrMenu;

public sealed class QrMenuImageFiles
{
    private readonly string _dir;
    public QrMenuImageFiles(string dataDirectory)
    {
        _dir = Path.Combine(dataDirectory, "qrmenu", "images");
    }
    public const string LogoTarget = "logo";
    public static string Target(Guid productId) => productId.ToString("N");
    public static string CategoryTarget(Guid categoryId) => "c_" + categoryId.ToString("N");
    public static string CategoryThumbTarget(Guid categoryId) => "t_" + categoryId.ToString("N");
    /// <summary>
    /// Accepts only "logo", a 32-digit N-format Guid, or such a Guid after a c_ or t_ prefix, so a
    /// target name holds only letters, digits and underscores.
    /// </summary>
    private static bool TargetOk(string target)
    {
        if (target == LogoTarget || Guid.TryParseExact(target, "N", out _)) return true;
        if (target.StartsWith("c_", StringComparison.Ordinal)
            && Guid.TryParseExact(target[2..], "N", out _)) return true;
        if (target.StartsWith("t_", StringComparison.Ordinal)
            && Guid.TryParseExact(target[2..], "N", out _)) return true;
        return false;
    }
    /// <summary>
    /// Any type other than jpeg or png, including an unknown one, is stored with the .webp
    /// extension.
    /// </summary>
    private static string Ext(string contentType) => contentType switch
    {
        "image/jpeg" => ".jpg",
        "image/png" => ".png",
        _ => ".webp",
    };
    public string PathOf(string target, string contentType)
    {
        if (!TargetOk(target)) throw new ArgumentException("Gecersiz hedef.", nameof(target));
        return Path.Combine(_dir, target + Ext(contentType));
    }
    public async Task SaveAsync(string target, string contentType, byte[] bytes, CancellationToken ct)
    {
        Directory.CreateDirectory(_dir);
        Delete(target);
        var path = PathOf(target, contentType);
        // Writing to a .tmp sibling and then moving it over the final name means a reader never
        // finds a half-written image at that path.
        var tmp = path + ".tmp";
        await File.WriteAllBytesAsync(tmp, bytes, ct);
        File.Move(tmp, path, overwrite: true);
    }
    public (byte[] Bytes, string ContentType)? Read(string target)
    {
        foreach (var ct in new[] { "image/webp", "image/jpeg", "image/png" })
        {
            var path = PathOf(target, ct);
            if (File.Exists(path)) return (File.ReadAllBytes(path), ct);
        }
        return null;
    }
    public void Delete(string target)
    {
        foreach (var ct in new[] { "image/webp", "image/jpeg", "image/png" })
        {
            var path = PathOf(target, ct);
            if (File.Exists(path)) File.Delete(path);
        }
    }
}
