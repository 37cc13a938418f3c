namespace Galvotec.Pos.Desktop.Services.Update;

/// <summary>What one look at the server during an update saw.</summary>
public enum UpdateObservation
{
    Unreachable,
    Starting,
    Maintenance,
    Status
}
