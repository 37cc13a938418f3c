using System.Buffers.Binary;
using System.Text;

using Galvotec.Pos.Server.Security;

namespace Galvotec.Pos.Server.Services;

/// <summary>
/// The keys a backup carries in front of its database stream, inside the encryption, so a copy
/// restored on another computer still reads its encrypted fields (customer phones and addresses).
/// Layout: "GVKB", a version byte, an entry count, then per entry a name and its key bytes; the
/// SQL Server backup follows. A stream that does not start with "GVKB" carries no keys (older
/// copies) and is all database.
/// </summary>
public static class BackupKeyBundle
{
    private static readonly byte[] Magic = "GVKB"u8.ToArray();

    private const byte Version = 1;

    /// <summary>A bundle is a few small keys; anything larger is not a bundle.</summary>
    private const int MaxHeaderBytes = 64 * 1024;

    /// <summary>The key-store entries a backup carries and a restore installs.</summary>
    public static IReadOnlyList<string> KeyNames { get; } = [KeyStore.FieldKeyName, KeyStore.FieldSearchKeyName];

    /// <summary>
    /// The plaintext a backup encrypts: the bundle of <paramref name="keys"/> followed by the
    /// database stream, read once from start to end. The database stream is disposed with it.
    /// </summary>
    public static Stream Prepend(IReadOnlyDictionary<string, byte[]> keys, Stream database)
    {
        var head = new MemoryStream();
        head.Write(Magic);
        head.WriteByte(Version);
        Span<byte> number = stackalloc byte[4];
        Span<byte> shortNumber = stackalloc byte[2];
        BinaryPrimitives.WriteInt32LittleEndian(number, keys.Count);
        head.Write(number);
        foreach (var (name, value) in keys)
        {
            var nameBytes = Encoding.UTF8.GetBytes(name);
            BinaryPrimitives.WriteUInt16LittleEndian(shortNumber, (ushort)nameBytes.Length);
            head.Write(shortNumber);
            head.Write(nameBytes);
            BinaryPrimitives.WriteInt32LittleEndian(number, value.Length);
            head.Write(number);
            head.Write(value);
        }

        head.Position = 0;
        return new Joined(head, database);
    }

    /// <summary>Reads the bundle, then the database.</summary>
    private sealed class Joined(MemoryStream head, Stream database) : Stream
    {
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

        public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));

        public override int Read(Span<byte> buffer)
        {
            var read = head.Read(buffer);
            return read > 0 ? read : database.Read(buffer);
        }

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        {
            var read = head.Read(buffer.Span);
            return read > 0 ? read : await database.ReadAsync(buffer, cancellationToken);
        }

        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
            => ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                head.Dispose();
                database.Dispose();
            }

            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Write-only stream that takes a decrypted backup: the leading key bundle is kept in
    /// <see cref="Keys"/>, everything after it goes on to the output. <see cref="Complete"/> must
    /// run after the last write and before <see cref="Keys"/> is read. The output is not disposed.
    /// </summary>
    public sealed class Splitter(Stream output) : Stream
    {
        private readonly MemoryStream head = new();
        private bool passing;
        private bool completed;
        private Dictionary<string, byte[]>? keys;

        /// <summary>The carried keys, or null when the backup carried none.</summary>
        public IReadOnlyDictionary<string, byte[]>? Keys =>
            completed ? keys : throw new InvalidOperationException("Complete the splitter before reading its keys.");

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

        public override void Write(byte[] buffer, int offset, int count) => Write(buffer.AsSpan(offset, count));

        public override void Write(ReadOnlySpan<byte> buffer)
        {
            if (passing)
            {
                output.Write(buffer);
                return;
            }

            head.Write(buffer);
            TryParse(final: false);
        }

        public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
        {
            if (passing)
            {
                await output.WriteAsync(buffer, cancellationToken);
                return;
            }

            head.Write(buffer.Span);
            TryParse(final: false);
        }

        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
            => WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

        public override void Flush() => output.Flush();

        public override Task FlushAsync(CancellationToken cancellationToken) => output.FlushAsync(cancellationToken);

        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();

        /// <summary>Ends the split: a stream too short to hold a bundle is all database.</summary>
        public void Complete()
        {
            if (!passing)
                TryParse(final: true);
            output.Flush();
            completed = true;
        }

        private void TryParse(bool final)
        {
            var data = head.GetBuffer().AsSpan(0, (int)head.Length);
            var prefix = Math.Min(data.Length, Magic.Length);
            if (!data[..prefix].SequenceEqual(Magic.AsSpan(0, prefix)) || final && data.Length < Magic.Length)
            {
                // No bundle: an older copy, all of it database.
                PassRest(data);
                return;
            }

            if (data.Length < Magic.Length)
                return;

            var consumed = ReadBundle(data, out var parsed);
            if (consumed < 0)
            {
                if (final || data.Length > MaxHeaderBytes)
                    throw new InvalidDataException("The backup's key bundle is truncated.");
                return;
            }

            keys = parsed;
            PassRest(data[consumed..]);
        }

        private void PassRest(ReadOnlySpan<byte> rest)
        {
            passing = true;
            output.Write(rest);
            head.SetLength(0);
        }

        /// <returns>Bytes the bundle takes, or -1 while it is not all there yet.</returns>
        private static int ReadBundle(ReadOnlySpan<byte> data, out Dictionary<string, byte[]> parsed)
        {
            parsed = new Dictionary<string, byte[]>(StringComparer.Ordinal);
            var at = Magic.Length;
            if (data.Length < at + 1 + 4) return -1;
            if (data[at] != Version)
                throw new InvalidDataException($"Unknown key bundle version {data[at]}.");
            at++;
            var count = BinaryPrimitives.ReadInt32LittleEndian(data[at..]);
            at += 4;
            if (count is < 0 or > 64)
                throw new InvalidDataException("The backup's key bundle is damaged.");
            for (var i = 0; i < count; i++)
            {
                if (data.Length < at + 2) return -1;
                var nameLength = BinaryPrimitives.ReadUInt16LittleEndian(data[at..]);
                at += 2;
                if (data.Length < at + nameLength + 4) return -1;
                var name = Encoding.UTF8.GetString(data.Slice(at, nameLength));
                at += nameLength;
                var valueLength = BinaryPrimitives.ReadInt32LittleEndian(data[at..]);
                at += 4;
                if (valueLength is < 0 or > 4096)
                    throw new InvalidDataException("The backup's key bundle is damaged.");
                if (data.Length < at + valueLength) return -1;
                parsed[name] = data.Slice(at, valueLength).ToArray();
                at += valueLength;
            }

            return at;
        }
    }
}
