namespace Galvotec.Pos.Desktop.Services.Update;

/// <summary>Outcomes in the server's last update result that settle the progress screen.</summary>
public static class UpdateOutcomes
{
    public const string Success = "installed";
    public const string RolledBack = "rolled_back";
}
