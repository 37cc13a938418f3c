namespace Galvotec.Pos.Contracts.Printing;

/// <summary>
/// The server casts this to and from the print queue's status, so the numbers must stay aligned
/// with it.
/// </summary>
public enum PrintJobStatus
{
    Pending = 0,
    Printed = 1,
    Failed = 2,
    Held = 3
}

public enum PrintTestKind
{
    Plain = 1,
    TurkishLetters = 2
}

/// <summary>Character table; Auto lets the printer profile choose.</summary>
public enum PrinterCodePage
{
    Auto = 0,
    Cp857 = 1,
    Pc1254 = 2
}

public enum PrinterCutMode
{
    None = 0,
    Partial = 1,
    Full = 2
}

public enum PrinterBeepStyle
{
    Off = 0,
    Standard = 1,
    Custom = 2
}

public enum PrinterKind
{
    UsbVirtualCom = 1,
    Label = 2,
    CustomerDisplay = 3,
    Logical = 4
}

/// <summary>Command language of the cup-label printer.</summary>
public enum CupLabelLanguage
{
    English = 1,
    EscPos = 2,
    Tspl = 3,
    Zpl = 4
}

public enum CupLabelTemplate
{
    Classic = 1,
    Modern = 2,
    /// <summary>Çerçevesiz etiket.</summary>
    Simple = 3
}

/// <summary>When the cashier is asked for the name printed on the cup label.</summary>
public enum CustomerNamePrompt
{
    Never = 0,
    TakeAwayAndDelivery = 1,
    Always = 2
}
