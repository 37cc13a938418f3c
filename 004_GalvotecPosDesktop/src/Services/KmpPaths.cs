namespace Galvotec.Pos.Desktop.Services;

/// <summary>Addresses of the settlement cloud that the reachability probe asks.</summary>
public static class KmpPaths
{
    public const string DefaultBase = "https://kmp.example/";

    public const string FiscalDocuments = "api/fiscal/documents";
}
