namespace Galvotec.Pos.Data;

/// <summary>How the restore gate treats a backup whose schema differs from this build's.</summary>
public enum SchemaPolicy
{
    /// <summary>Schema differences refuse the restore.</summary>
    Strict = 0,

    /// <summary>Differences an administrator accepted let the restore go on.</summary>
    AcceptIncompatible = 1
}
