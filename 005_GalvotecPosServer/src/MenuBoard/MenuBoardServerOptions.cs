namespace Galvotec.Pos.Server.MenuBoard
{
    /// <summary>
    /// Appsettings MenuBoard section.
    /// </summary>
    public sealed class MenuBoardServerOptions
    {
        /// <summary>
        /// Bound as the "MenuBoard" configuration section. The MonitorMinutes limits are applied by
        /// the monitor's clamp when it waits, not by this class.
        /// </summary>
        public const string Section = "MenuBoard";

        /// <summary>License module, as the name of a LicenseModule value.</summary>
        public string LicenseModule { get; set; } = Galvotec.Pos.Licensing.LicenseModule.QrMenu.ToString();

        /// <summary>In the free plan should the menu screen run?</summary>
        public bool AllowFreePlan { get; set; } = false;

        /// <summary>Is the long offline monitor running.</summary>
        public bool MonitorEnabled { get; set; } = true;

        /// <summary>Monitor cycle in minutes. At least 1, at most 240.</summary>
        public int MonitorMinutes { get; set; } = 15;
    }
}
