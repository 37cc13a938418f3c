using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Galvotec.Pos.Contracts.Common;
namespace Galvotec.Pos.Contracts.Printing;
/// <summary>The barista cup-label printer feature. One printer; products picked per category
/// with per-product exceptions; the customer name is asked based on the order's destination.
/// Disabled until a printer is chosen.</summary>
public sealed record CupLabelSettingsDto
{
    /// <summary>Longest footer note.</summary>
    public const int MaxFooterNote = 40;

    /// <summary>Printer name; empty = feature off.</summary>
    [StringLength(40)] public string PrinterName { get; init; } = "";
    /// <summary>Product-name language on the slip.</summary>
    [EnumDataType(typeof(CupLabelLanguage))]
    public CupLabelLanguage Language { get; init; } = CupLabelLanguage.English;
    /// <summary>Edge-to-edge slip width in mm.</summary>
    [Range(20, 110)] public double WidthMm { get; init; } = 50;
    /// <summary>Slip height in mm.</summary>
    [Range(15, 100)] public double HeightMm { get; init; } = 30;
    /// <summary>Gap between slips in mm.</summary>
    [Range(0, 10)] public double GapMm { get; init; } = 2;
    /// <summary>Print resolution in dots per inch; must match the printer.</summary>
    [Range(203, 300)] public int Dpi { get; init; } = 203;
    /// <summary>Print upside down.</summary>
    public bool Rotate180 { get; init; }
    /// <summary>Clear zone at both ends, in mm, keeping the content away from the cut edge.</summary>
    [Range(0, 5)] public double MarginMm { get; init; } = 1.5;
    /// <summary>Swap print and background (black slip, white text).</summary>
    public bool InvertColors { get; init; }
    /// <summary>Label composition.</summary>
    [EnumDataType(typeof(CupLabelTemplate))]
    public CupLabelTemplate Template { get; init; } = CupLabelTemplate.Classic;
    /// <summary>Business name on the slip.</summary>
    public bool ShowBusinessName { get; init; } = true;
    /// <summary>Date and time on the slip.</summary>
    public bool ShowDateTime { get; init; } = true;
    /// <summary>Per-label counter number row.</summary>
    public bool ShowCounter { get; init; } = true;
    /// <summary>The receipt/order number line.</summary>
    public bool ShowOrderNo { get; init; } = true;
    /// <summary>Logo on the slip.</summary>
    public bool ShowLogo { get; init; } = true;
    /// <summary>Short note printed on the slip; empty = none.</summary>
    [StringLength(40)] public string FooterNote { get; init; } = "";
    /// <summary>When to ask for the customer name.</summary>
    public CustomerNamePrompt AskCustomerName { get; init; } = CustomerNamePrompt.TakeAwayAndDelivery;
    /// <summary>Logo bitmap width in dots. 0 = none.</summary>
    [Range(0, 384)] public int LogoWidth { get; init; }
    /// <summary>Logo bitmap height in dots.</summary>
    [Range(0, 240)] public int LogoHeight { get; init; }
    /// <summary>Logo bitmap data, base64.</summary>
    [StringLength(16000)] public string LogoData { get; init; } = "";
    /// <summary>Product categories that print: every product of each selected category is in the
    /// pool (new products come automatically), minus the exceptions below.</summary>
    [CountRange(0, 500)] public List<Guid> CategoryIds { get; init; } = new();
    /// <summary>Exceptions always printed even though their category is off (else never printed).</summary>
    [CountRange(0, 2000)] public List<Guid> ProductOnIds { get; init; } = new();
    /// <summary>Exceptions never printed (else included by their category).</summary>
    [CountRange(0, 2000)] public List<Guid> ProductOffIds { get; init; } = new();

    /// <summary>True when a printer is chosen — the feature is on everywhere.</summary>
    public bool Enabled => !string.IsNullOrWhiteSpace(PrinterName);
    /// <summary>True when a logo is stored to draw.</summary>
    public bool HasOwnLogo => LogoWidth > 0 && LogoHeight > 0 && !string.IsNullOrEmpty(LogoData);

    /// <summary>The item pool rule, on product id: exception wins, else category membership.</summary>
    public bool IsLabeled(Guid productId, Guid categoryId) =>
        ProductOnIds.Contains(productId) || (!ProductOffIds.Contains(productId) && CategoryIds.Contains(categoryId));
}

/// <summary>What the serving screens need, without the logo bitmap or the category lists.</summary>
public sealed record CupLabelRuntimeDto(
    bool Enabled,
    CustomerNamePrompt AskCustomerName,
    IReadOnlyList<Guid> ProductIds)
{
    /// <summary>Feature off.</summary>
    public static readonly CupLabelRuntimeDto Disabled = new(false, CustomerNamePrompt.Never, Array.Empty<Guid>());
}

/// <summary>Settings-screen print test of the operator's unsaved draft.</summary>
public sealed record CupLabelTestRequest
{
    /// <summary>The draft being tested, unsaved.</summary>
    [Required] public CupLabelSettingsDto Settings { get; init; } = new();
}

/// <summary>Name save from the serving screens' name dialog.</summary>
// No Required on Name: empty is the explicit "clear this slot" action, not a validation error.
public sealed record SetCustomerLabelRequest
{
    /// <summary>The customer name; empty clears it.</summary>
    [StringLength(30)] public string Name { get; init; } = "";
}

/// <summary>Manual cup-label reprint for an order line.</summary>
public sealed record CupLabelReprintRequest
{
    /// <summary>The sale's order-line id.</summary>
    [NotEmptyGuid] public Guid? LineId { get; init; }
}
