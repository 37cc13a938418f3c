namespace Galvotec.Pos.Server.Security;

/// <summary>
/// Severity the PIN recovery flow files its security events under (the audit row's entity type),
/// so a reader can pick out the critical ones.
/// </summary>
public static class SecurityEvent
{
    public const string SeverityCritical = "security.critical";
    public const string SeverityWarning = "security.warning";
    public const string SeverityNormal = "security.normal";
}

/// <summary>Entity names used as audit row ids.</summary>
public static class AuditEvent
{
    public static class Entities
    {
        public const string Setting = "Setting";
    }
}
