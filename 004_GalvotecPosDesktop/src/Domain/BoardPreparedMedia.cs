namespace Galvotec.Pos.Desktop.Domain;

/// <summary>
/// Ett för matsedelstavlan förberett media: antingen innehållet i minnet (<see cref="Bytes"/>)
/// eller en fil (<see cref="Path"/>, ev. temporär), alternativt ett fel (<see cref="Error"/>).
/// </summary>
public sealed record BoardPreparedMedia
{
    /// <summary>
    /// At most one of Bytes and Path is set on success; on failure both are null and Error is set.
    /// </summary>
    public byte[]? Bytes { get; init; }
    public string FileName { get; init; }
    public string? ContentType { get; init; }
    public string? Error { get; init; }
    public string? Path { get; init; }
    public bool IsTemporary { get; init; }
    public string? Note { get; init; }
    public BoardPreparedMedia(byte[]? Bytes, string FileName, string? ContentType, string? Error)
    {
        this.Bytes = Bytes;
        this.FileName = FileName;
        this.ContentType = ContentType;
        this.Error = Error;
    }

    /// <summary>
    /// Deconstructs only the four constructor values; Path, IsTemporary and Note are left out.
    /// </summary>
    public void Deconstruct(out byte[]? Bytes, out string FileName, out string? ContentType, out string? Error)
    {
        Bytes = this.Bytes;
        FileName = this.FileName;
        ContentType = this.ContentType;
        Error = this.Error;
    }
}
