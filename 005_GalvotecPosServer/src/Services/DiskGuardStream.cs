using Galvotec.Pos.Data;

namespace Galvotec.Pos.Server.Services;

/// <summary>
/// Write stream for a decrypted restore copy that stops with <see cref="RestoreSpaceException"/>
/// instead of filling the disk: a full disk would stop SQL Server and everything else on the
/// computer too. Space is checked up front and again as the copy grows.
/// </summary>
public sealed class DiskGuardStream(Stream inner, string path) : Stream
{
    /// <summary>Room left on the disk after the copy, for SQL Server and the system.</summary>
    public const long Reserve = 512L * 1024 * 1024;

    /// <summary>Free space is checked again after each this many bytes.</summary>
    private const long CheckEvery = 64L * 1024 * 1024;

    private long written;
    private long nextCheck = CheckEvery;

    /// <summary>Throws when the disk of <paramref name="path"/> cannot take <paramref name="bytes"/> more and the reserve.</summary>
    public static void EnsureFree(string path, long bytes)
    {
        var free = FreeBytes(path);
        if (free is { } f && f - Math.Max(0, bytes) < Reserve)
            throw new RestoreSpaceException(Messages.Problem.RestoreSpace);
    }

    /// <summary>Null when the drive cannot be read; the check is then left to the write itself.</summary>
    private static long? FreeBytes(string path)
    {
        try
        {
            var root = Path.GetPathRoot(Path.GetFullPath(path));
            return string.IsNullOrEmpty(root) ? null : new DriveInfo(root).AvailableFreeSpace;
        }
        catch (Exception exception) when (exception is IOException or ArgumentException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private void Count(int count)
    {
        written += count;
        if (written < nextCheck)
            return;
        nextCheck = written + CheckEvery;
        EnsureFree(path, 0);
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
        inner.Write(buffer, offset, count);
        Count(count);
    }

    public override void Write(ReadOnlySpan<byte> buffer)
    {
        inner.Write(buffer);
        Count(buffer.Length);
    }

    public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
    {
        await inner.WriteAsync(buffer, cancellationToken);
        Count(buffer.Length);
    }

    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        => WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

    public override bool CanRead => false;
    public override bool CanSeek => false;
    public override bool CanWrite => true;
    public override long Length => inner.Length;
    public override long Position { get => inner.Position; set => throw new NotSupportedException(); }
    public override void Flush() => inner.Flush();
    public override Task FlushAsync(CancellationToken cancellationToken) => inner.FlushAsync(cancellationToken);
    public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        if (disposing)
            inner.Dispose();
        base.Dispose(disposing);
    }

    public override async ValueTask DisposeAsync()
    {
        await inner.DisposeAsync();
        await base.DisposeAsync();
    }
}
