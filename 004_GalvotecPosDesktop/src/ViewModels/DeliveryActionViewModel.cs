namespace Galvotec.Pos.Desktop.ViewModels;

using Galvotec.Pos.Contracts.Delivery;

/// <summary>Delivery order action button.</summary>
public sealed record DeliveryActionViewModel(DeliveryOrderStatus Status, string Text, bool IsPrimary);
