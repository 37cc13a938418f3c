namespace Galvotec.Pos.Desktop.Services.CustomerDisplay;

/// <summary>What the customer screen shows.</summary>
public enum CustomerDisplayMode
{
    Idle,
    Order,
    Payment,
    Thanks
}
