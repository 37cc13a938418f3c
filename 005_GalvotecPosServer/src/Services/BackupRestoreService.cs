/*
 * Holds a key with its salt and iteration count, an exception for a missing key, and result
 * records for file backup and restore.
 */
using System.Security.Cryptography;

namespace Galvotec.Pos.Server.Services;

public sealed record BackupMasterKey(byte[] Salt, int Iterations, byte[] Key)
{
    public bool Matches(byte[] salt, int iterations)
    {
        // Compares the salt bytes by content rather than by array reference, so a newly read salt
        // with equal bytes still matches.
        return iterations == Iterations && salt.AsSpan().SequenceEqual(Salt);
    }
}

public sealed class BackupKeyNotFoundException : CryptographicException
{
    public BackupKeyNotFoundException()
        : base(Strings.BackupKeyNotFound())
    {
    }
}

public sealed record BackupFilesResult(string FileName, long SizeBytes, int FileCount, bool Reused);

public sealed record RestoreFilesResult(int FileCount, IReadOnlyList<string> Warnings);
