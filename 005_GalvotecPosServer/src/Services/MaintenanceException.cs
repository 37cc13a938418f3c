using Galvotec.Pos.Core.Common;

namespace Galvotec.Pos.Server.Services;

/// <summary>
/// <see cref="DomainException"/> carrying the structured maintenance <see cref="Kind"/> +
/// <see cref="Version"/> so the exception handling can hand them to the client without
/// reparsing the reason string.
/// </summary>
public sealed class MaintenanceException : DomainException
{
    private readonly string _kind;

    public MaintenanceException(string kind, string? version)
        : base(I18nKeys.Maintenance.Active)
    {
        // A null kind falls back to restore, so Kind is never null even though the parameter is
        // not checked.
        _kind = kind ?? MaintenanceMode.KindRestore;
        Version = version;
    }

    public string Kind => _kind;
    public string? Version { get; }

    /// <summary>
    /// Only update maintenance gets the version-specific text. A null version formats with an empty
    /// string, and every other kind keeps the base message key.
    /// </summary>
    public override string Message => Kind == MaintenanceMode.KindUpdate
        ? DomainMessages.Format("maintenance.update_version", Version ?? "")
        : base.Message;
}
