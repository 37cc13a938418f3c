namespace Galvotec.Pos.Desktop.Services.CustomerDisplay;

/// <summary>Customer screen layout: order only, or order beside the slides.</summary>
public enum CustomerDisplayLayout
{
    Classic,
    Split
}
