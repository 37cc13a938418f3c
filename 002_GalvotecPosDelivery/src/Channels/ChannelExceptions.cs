/*
 * Defines two exceptions for channel adapters. The first marks a wrongly configured channel
 * connection. The second is thrown when an operation has no channel contract yet, and it carries
 * the channel and the operation name.
 */
using Galvotec.Pos.Delivery.Model;

namespace Galvotec.Pos.Delivery.Channels;

/// <summary>Kanal bağlantısı yanlış kurulmuş (eksik kimlik bilgisi, hatalı URL).</summary>
public sealed class ChannelConfigurationException : Exception
{
    public ChannelConfigurationException(string message) : base(message)
    {
    }
}

public sealed class ChannelContractPendingException : NotSupportedException
{
    /// <summary>
    /// The message contains the channel enum name and the quoted operation name.
    /// </summary>
    public ChannelContractPendingException(DeliveryChannelKind channel, string operation)
        : base($"{channel}: '{operation}' için kanal sözleşmesi henüz yok.")
    {
        Channel = channel;
        Operation = operation;
    }

    public DeliveryChannelKind Channel { get; }
    public string Operation { get; }
}
