namespace Galvotec.Pos.Contracts.Connections;

/// <summary>One field of a delivery channel.</summary>
public sealed record DeliveryChannelFieldDto(
    string Key, string Label, bool Secret, bool Required, string Hint, bool Saved);
