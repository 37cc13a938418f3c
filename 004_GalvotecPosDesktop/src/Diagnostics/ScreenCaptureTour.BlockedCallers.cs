/*
 * Drives a scripted screenshot pass through the blocked-callers admin screen. It logs in by PIN as
 * a login user picked by role, opens the blocked-callers admin section, and captures the list, a
 * selected row and a filled-in add form. It then opens the notification bell and captures it with
 * popups. Each capture name starts with a prefix chosen from the current look, and fixed delays
 * come before captures.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Galvotec.Pos.Contracts.Auth;
using Galvotec.Pos.Desktop.Infrastructure;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.Api;
using Galvotec.Pos.Desktop.ViewModels;
using Galvotec.Pos.Desktop.ViewModels.Admin;
using Microsoft.Extensions.DependencyInjection;

namespace Galvotec.Pos.Desktop.Diagnostics
{
    public sealed partial class ScreenCaptureTour
    {
        private async Task CaptureBlockedCallersTourAsync()
        {
            INavigator navigator = this._services.GetRequiredService<INavigator>();
            ShellViewModel shellViewModel = this._services.GetRequiredService<ShellViewModel>();
            IPosApi posApi = this._services.GetRequiredService<IPosApi>();
            AppLook look = LookChoice.Current;
            // Klasik and Sade each map to their own prefix string, and any other look falls to a
            // third one.
            string prefix = ((look == AppLook.Klasik) ? baa.gaz.wP() : ((look != AppLook.Sade) ? baa.gaz.wQ() : baa.gaz.wq()));
            DeviceCredentials credentials = this._services.GetRequiredService<IDeviceCredentialStore>().Current;
            PinLoginRequest req = new PinLoginRequest
            {
                DeviceId = credentials.DeviceId,
                DeviceSecret = credentials.DeviceSecret,
                Pin = baa.gaz.aVz()
            };
            IReadOnlyList<LoginUserDto> users = await posApi.GetLoginUsersAsync(credentials, default(CancellationToken));
            // First throws if no login user has a matching RoleName, so the tour stops there with
            // an exception.
            req.UserId = users.First(delegate (LoginUserDto u)
            {
                return u.RoleName == baa.gaz.aPq();
            }).Id;
            LoginResponse response = await posApi.PinLoginAsync(req, default(CancellationToken));
            await this._services.GetRequiredService<ISessionFlow>().CompleteLoginAsync(response, rememberEmployee: true);
            await DelayAsync(900);
            PrepareShell(shellViewModel);
            await navigator.ToAdminSectionAsync<BlockedCallersAdminSection>();
            await DelayAsync(1200);
            PrepareShell(shellViewModel);
            // This is null when the current page is not an AdminViewModel or its section is not
            // the blocked-callers one, and then only the first capture below is taken.
            BlockedCallersAdminSection blockedCallersAdminSection = (shellViewModel.CurrentPage as AdminViewModel)?.SelectedSection as BlockedCallersAdminSection;
            await this.CaptureAsync(prefix + baa.gaz.BcF());
            if (blockedCallersAdminSection != null)
            {
                // Prefers the first row with ReviewDue set, falls back to the first row, and
                // yields null for an empty list.
                blockedCallersAdminSection.Selected = blockedCallersAdminSection.Items.FirstOrDefault(delegate (BlockedCallerRow i)
                {
                    return i.ReviewDue;
                }) ?? blockedCallersAdminSection.Items.FirstOrDefault();
                await DelayAsync(600);
                await this.CaptureAsync(prefix + baa.gaz.Bcf());
                blockedCallersAdminSection.StartAddCommand.Execute(null);
                blockedCallersAdminSection.NewPhone = baa.gaz.BcG();
                blockedCallersAdminSection.NewReason = baa.gaz.Bcg();
                await DelayAsync(600);
                await this.CaptureAsync(prefix + baa.gaz.BcH());
                // Leaves add mode before moving on to the bell.
                blockedCallersAdminSection.CancelAddCommand.Execute(null);
            }
            // GetService returns null when no feed is registered, in which case no refresh is
            // requested.
            this._services.GetService<INotificationSummaryFeed>()?.RequestRefresh();
            await DelayAsync(1500);
            shellViewModel.Bell.IsOpen = true;
            await DelayAsync(900);
            await this.CaptureWithPopupsAsync(prefix + baa.gaz.Bch());
            // Closes the bell again after its capture.
            shellViewModel.Bell.IsOpen = false;
        }
    }
}
