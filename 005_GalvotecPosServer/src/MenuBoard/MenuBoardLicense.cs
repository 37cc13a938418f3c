using Galvotec.Pos.Server.Integration.Licensing;
using Microsoft.Extensions.Options;
using LM = Galvotec.Pos.Licensing.LicenseModule;

namespace Galvotec.Pos.Server.MenuBoard
{
    /// <summary>
    /// Menu screen's license guard, based on ServerLicense and the MenuBoard options.
    /// </summary>
    public sealed class MenuBoardLicense
    {
        private readonly ServerLicense license;
        private readonly IOptionsMonitor<MenuBoardServerOptions> options;

        /// <summary>
        /// The options are read through CurrentValue on every access, so configuration changes
        /// apply without rebuilding this guard.
        /// </summary>
        public MenuBoardLicense(ServerLicense license, IOptionsMonitor<MenuBoardServerOptions> options)
        {
            this.license = license;
            this.options = options;
        }

        /// <summary>
        /// Module read from options as a LicenseModule.
        /// Null when name is wrong.
        /// </summary>
        public LM? Module =>
            Enum.TryParse(options.CurrentValue.LicenseModule, ignoreCase: true, out LM m) && Enum.IsDefined(m)
                ? m
                : null;

        /// <summary>Free plan blocks the menu screen when this is set.</summary>
        public bool FreePlanBlocked => license.IsFreePlan &&
                                       !license.Current.IsTrialFullStage &&
                                       !options.CurrentValue.AllowFreePlan;

        /// <summary>
        /// Menu screen module licensed and not blocked by the free plan.
        /// </summary>
        public bool Enabled => Module is LM m && license.Has(m) && !FreePlanBlocked;

        /// <summary>Machine readable values for the screen response.</summary>
        public const string DefaultModule = "QrMenu";

        /// <summary>
        /// Machine readable code sent with ModuleDisabledMessage; keep the code stable when the
        /// message text changes.
        /// </summary>
        public const string ModuleDisabledCode = "menuboard_module_disabled";

        public const string ModuleDisabledMessage = "Menü ekranı lisansınızda açık değil.";
    }
}
