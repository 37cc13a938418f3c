namespace Galvotec.Pos.Server.Integration;

/// <summary>
/// The <c>Licensing</c> configuration section: the licence and store cloud addresses, the purchase
/// link and the refresh period. The defaults point at this machine; an installation sets the
/// real cloud addresses.
/// </summary>
public sealed class LicensingOptions
{
    public const string SectionName = "Licensing";

    public static class Modes
    {
        /// <summary>Evaluation only. The licence gate does not read the mode: it never lets a refused request through.</summary>
        public const string Monitor = "Monitor";
        public const string Enforce = "Enforce";
    }

    public string Mode { get; set; } = Modes.Enforce;
    public string CloudBaseUrl { get; set; } = "https://localhost/";
    public string StoreBaseUrl { get; set; } = "https://localhost/";
    /// <summary>{0} is the licence id.</summary>
    public string PurchaseUrlTemplate { get; set; } = "https://license.example/purchase?license={0}";
    public int RefreshCheckMinutes { get; set; } = 60;
}
