namespace Galvotec.Pos.Desktop.Domain;

/// <summary>Result of checking a tax id (VKN) or citizen id (TCKN).</summary>
public enum TaxIdCheck
{
    Ok,
    Empty,
    NotDigits,
    InvalidLength,
    ChecksumFailed
}
