namespace Galvotec.Pos.Delivery.Channels.Trendyol;

/// <summary>Kanal çağrısı normalize hatayla bittiğinde fırlatılır; <see cref="Result"/> tam detayı taşır.</summary>
public sealed class ChannelCallException : Exception
{
    public ChannelResult Result { get; }
}
