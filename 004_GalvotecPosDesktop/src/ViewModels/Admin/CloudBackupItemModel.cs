using Galvotec.Pos.Contracts.Connections;
using Galvotec.Pos.Desktop.Domain;

namespace Galvotec.Pos.Desktop.ViewModels.Admin;

/// <summary>Yedeklerde başa gelen bulutu / son yedeği gösteren satır (model uzayı).</summary>
public sealed record CloudBackupItemModel(CloudBackupItemDto Item)
{
    /// <summary>
    /// Shows the completion date and size joined by a middle dot.
    /// </summary>
    public string Text => ConnectionsTexts.Date(Item.CompletedAt) + " · " + ConnectionsTexts.Size(Item.SizeBytes);
    public string FileName => Item.FileName;
}
