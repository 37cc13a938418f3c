namespace Galvotec.Pos.Desktop.Services.Update;

/// <summary>State of one update step on the progress screen.</summary>
public enum UpdateStepState
{
    Pending,
    Active,
    Done
}
