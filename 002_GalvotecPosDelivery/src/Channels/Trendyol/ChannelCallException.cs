namespace Galvotec.Pos.Delivery.Channels.Trendyol;

/// <summary>Kanal çağrısı normalize hatayla bittiğinde fırlatılır; <see cref="Result"/> tam detayı taşır.</summary>
public sealed class ChannelCallException : Exception
{
    public ChannelCallException(ChannelResult result) : base(result.Error) => Result = result;

    public ChannelResult Result { get; }
}
