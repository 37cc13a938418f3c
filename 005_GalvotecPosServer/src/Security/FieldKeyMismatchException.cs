namespace Galvotec.Pos.Server.Security;

/// <summary>Alan sırrı mevcut anahtarla açılamadığında fırlatılır.</summary>
public sealed class FieldKeyMismatchException : Exception
{
    /// <summary>
    /// Only the message is carried; there is no inner exception.
    /// </summary>
    public FieldKeyMismatchException(string message) : base(message)
    {
    }
}
