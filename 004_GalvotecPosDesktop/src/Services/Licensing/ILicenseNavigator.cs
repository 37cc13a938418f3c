/*
 * Declares the navigation steps that licensing screens can ask for, with default bodies so
 * implementers may skip the key-entry step and the full-name overload.
 */
using System.Threading.Tasks;

namespace Galvotec.Pos.Desktop.Services.Licensing
{
    public interface ILicenseNavigator
    {
        Task ToSetupChoiceAsync();

        Task ToTrialSignupAsync();

        Task ToFirstSetupAsync(string businessName, bool trial);

        Task ToCloseOutAsync();

        Task ToLicenseKeyEntryAsync() => Task.CompletedTask;

        /// <summary>
        /// By default the full name is dropped and the call falls through to the two-argument
        /// overload, so implementers that ignore the name need not override this.
        /// </summary>
        Task ToFirstSetupAsync(string businessName, bool trial, string? fullName) => ToFirstSetupAsync(businessName, trial);
    }
}
