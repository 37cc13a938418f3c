using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using Galvotec.Pos.Contracts.Backup;

namespace Galvotec.Pos.Server.Services;

/// <summary>
/// Encrypted backup files. A file starts with the magic "GVBK", its format (2: key derived from a
/// password, 3: the key ring's master key) and the key kind, then the salt and iteration count the
/// key comes from; the content follows in AES-GCM chunks, each with its own nonce, and ends with
/// an empty chunk so a cut-off file is refused.
/// </summary>
public static class BackupCrypto
{
    /// <summary>Name of the device-held key that machine backups are written with.</summary>
    public const string WriteKeyName = "backup-write";

    private static readonly byte[] Magic = "GVBK"u8.ToArray();
    private const int FormatPassword = 2;
    private const int FormatMasterKey = 3;
    private const int PasswordIterations = 200_000;
    private const int SaltSize = 16;
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private const int ChunkSize = 1 << 20;

    private sealed record Header(int Format, BackupKeyKind? KeyKind, byte[] Salt, int Iterations);

    public static BackupMasterKey DeriveMasterKey(string passphrase, byte[]? salt, int iterations)
    {
        salt ??= RandomNumberGenerator.GetBytes(SaltSize);
        return new BackupMasterKey(salt, iterations, Derive(passphrase, salt, iterations));
    }

    public static Task EncryptAsync(Stream input, Stream output, string password, CancellationToken ct)
    {
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        return WriteAsync(input, output, new Header(FormatPassword, BackupKeyKind.Password, salt, PasswordIterations),
            Derive(password, salt, PasswordIterations), ct);
    }

    public static Task EncryptWithMasterKeyAsync(Stream input, Stream output, BackupMasterKey master, CancellationToken ct)
        => WriteAsync(input, output, new Header(FormatMasterKey, BackupKeyKind.Passphrase, master.Salt, master.Iterations), master.Key, ct);

    public static async Task DecryptAsync(Stream input, Stream output, string password, CancellationToken ct)
    {
        var header = await ReadHeaderAsync(input, ct) ?? throw new CryptographicException("not a backup");
        if (header.Format != FormatPassword)
            throw new BackupKeyNotFoundException();
        await DecryptBodyAsync(input, output, Derive(password, header.Salt, header.Iterations), ct);
    }

    /// <summary>Decrypts a master-key file with the key <paramref name="find"/> gives for its salt and iterations.</summary>
    public static async Task DecryptWithMasterKeyAsync(Stream input, Stream output, Func<byte[], int, byte[]?> find, CancellationToken ct)
    {
        var header = await ReadHeaderAsync(input, ct) ?? throw new CryptographicException("not a backup");
        if (header.Format != FormatMasterKey)
            throw new BackupKeyNotFoundException();
        var key = find(header.Salt, header.Iterations) ?? throw new BackupKeyNotFoundException();
        await DecryptBodyAsync(input, output, key, ct);
    }

    /// <summary>The file's format, or 0 when it is not an encrypted backup.</summary>
    public static async Task<int> ReadFormatAsync(string path, CancellationToken ct)
    {
        await using var input = File.OpenRead(path);
        return (await ReadHeaderAsync(input, ct))?.Format ?? 0;
    }

    public static async Task<BackupKeyKind?> ReadKeyKindAsync(string path, CancellationToken ct)
    {
        await using var input = File.OpenRead(path);
        return (await ReadHeaderAsync(input, ct))?.KeyKind;
    }

    /// <summary>Salt and iterations of a master-key file; null for any other file.</summary>
    public static async Task<(byte[] Salt, int Iterations)?> ReadMasterKeyParamsAsync(string path, CancellationToken ct)
    {
        await using var input = File.OpenRead(path);
        return await ReadHeaderAsync(input, ct) is { Format: FormatMasterKey } h ? (h.Salt, h.Iterations) : null;
    }

    private static byte[] Derive(string password, byte[] salt, int iterations)
        => Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, iterations, HashAlgorithmName.SHA256, 32);

    private static async Task WriteAsync(Stream input, Stream output, Header header, byte[] key, CancellationToken ct)
    {
        var head = new byte[Magic.Length + 2 + SaltSize + 4];
        Magic.CopyTo(head, 0);
        head[4] = (byte)header.Format;
        head[5] = (byte)(header.KeyKind is { } kind ? (int)kind : 0);
        header.Salt.CopyTo(head, 6);
        BinaryPrimitives.WriteInt32LittleEndian(head.AsSpan(6 + SaltSize), header.Iterations);
        await output.WriteAsync(head, ct);

        using var gcm = new AesGcm(key, TagSize);
        var plain = new byte[ChunkSize];
        while (true)
        {
            var read = await ReadFullAsync(input, plain, ct);
            await WriteChunkAsync(gcm, output, plain.AsMemory(0, read), ct);
            // The empty chunk closes the file.
            if (read == 0)
                break;
        }
    }

    private static async Task WriteChunkAsync(AesGcm gcm, Stream output, ReadOnlyMemory<byte> plain, CancellationToken ct)
    {
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var cipher = new byte[plain.Length];
        var tag = new byte[TagSize];
        var length = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(length, plain.Length);
        // The length is authenticated with the chunk, so a chunk cannot be cut or moved unnoticed.
        gcm.Encrypt(nonce, plain.Span, cipher, tag, length);
        await output.WriteAsync(nonce, ct);
        await output.WriteAsync(length, ct);
        await output.WriteAsync(cipher, ct);
        await output.WriteAsync(tag, ct);
    }

    private static async Task DecryptBodyAsync(Stream input, Stream output, byte[] key, CancellationToken ct)
    {
        using var gcm = new AesGcm(key, TagSize);
        var nonce = new byte[NonceSize];
        var length = new byte[4];
        var tag = new byte[TagSize];
        while (true)
        {
            if (await ReadFullAsync(input, nonce, ct) != NonceSize || await ReadFullAsync(input, length, ct) != 4)
                throw new CryptographicException("backup is cut off");
            var size = BinaryPrimitives.ReadInt32LittleEndian(length);
            if (size is < 0 or > ChunkSize)
                throw new CryptographicException("backup is damaged");
            var cipher = new byte[size];
            if (await ReadFullAsync(input, cipher, ct) != size || await ReadFullAsync(input, tag, ct) != TagSize)
                throw new CryptographicException("backup is cut off");
            var plain = new byte[size];
            // A wrong key or changed bytes fail the tag check here.
            gcm.Decrypt(nonce, cipher, tag, plain, length);
            if (size == 0)
                break;
            await output.WriteAsync(plain, ct);
        }
        await output.FlushAsync(ct);
    }

    private static async Task<Header?> ReadHeaderAsync(Stream input, CancellationToken ct)
    {
        var head = new byte[Magic.Length + 2 + SaltSize + 4];
        if (await ReadFullAsync(input, head, ct) != head.Length || !head.AsSpan(0, Magic.Length).SequenceEqual(Magic))
            return null;
        int format = head[4];
        if (format is not (FormatPassword or FormatMasterKey))
            return null;
        var kind = head[5] == 0 ? (BackupKeyKind?)null : (BackupKeyKind)head[5];
        return new Header(format, kind, head.AsSpan(6, SaltSize).ToArray(),
            BinaryPrimitives.ReadInt32LittleEndian(head.AsSpan(6 + SaltSize)));
    }

    private static async Task<int> ReadFullAsync(Stream input, Memory<byte> buffer, CancellationToken ct)
    {
        var total = 0;
        while (total < buffer.Length)
        {
            var read = await input.ReadAsync(buffer[total..], ct);
            if (read == 0)
                break;
            total += read;
        }
        return total;
    }
}
