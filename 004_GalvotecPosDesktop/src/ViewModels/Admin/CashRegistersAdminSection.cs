/*
 * Manages the cash register list, the withdrawal approval limit and the owner accounts in one
 * admin section. LoadAsync fills registers first, then the limit, and fetches accounts only when
 * the session has the owner cash permission. Each command gathers input through dialogs, sends a
 * complete request through Run, and refills the bound list from the list the save call returns.
 * Updates resend every field, so values that are not being changed are copied from the selected
 * item.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts.Cash;
using Galvotec.Pos.Desktop.Domain;

namespace Galvotec.Pos.Desktop.ViewModels.Admin
{
    public sealed partial class CashRegistersAdminSection : AdminSection
    {
        // Para çekme onay sınırı: bu tutarın üstü için yönetici PIN'i istenir.
        // null/0 = sınır yok.
        [ObservableProperty, NotifyPropertyChangedFor(nameof(LimitText))]
        private decimal? _limit;

        /// <summary>
        /// Replaced wholesale by Fill after loading and after each register save.
        /// </summary>
        public ObservableCollection<CashRegisterDto> Registers { get; } = new();

        /// <summary>
        /// Stays empty for sessions without CanOwnerCash, because LoadAsync skips the account fetch
        /// for them.
        /// </summary>
        public ObservableCollection<OwnerAccountDto> Accounts { get; } = new();

        public CashRegistersAdminSection(PageContext ctx, Func<Func<CancellationToken, Task>, Task<bool>> run)
            : base("Kasalar", "\uE8EF", ctx, run)
        {
        }

        /// <summary>
        /// Recomputed whenever Limit changes, through NotifyPropertyChangedFor on the field.
        /// </summary>
        public string LimitText => CashOpsTexts.LimitText(Limit);

        /// <summary>Hesaplar bölümü cash:owner yetkisi olanlara gösterilir.</summary>
        public bool CanOwnerCash => Ctx.Session.Has(Galvotec.Pos.Contracts.Permission.OwnerCash);

        protected override async Task LoadAsync(CancellationToken ct)
        {
            Fill(Registers, await Ctx.Api.GetCashRegistersAsync(ct));
            Limit = (await Ctx.Api.GetCashWithdrawalSettingsAsync(ct)).ApprovalLimit;
            if (CanOwnerCash)
                Fill(Accounts, await Ctx.Api.GetOwnerAccountsAsync(ct));
        }

        /// <summary>
        /// Clears and re-adds items in the same collection instance, so bindings to the get-only
        /// properties stay attached.
        /// </summary>
        private static void Fill<TItem>(ObservableCollection<TItem> target, IEnumerable<TItem> items)
        {
            target.Clear();
            foreach (var item in items) target.Add(item);
        }

        /// <summary>
        /// A null id creates a register. Every field is sent, so callers pass the current values
        /// for anything they are not changing.
        /// </summary>
        private Task SaveRegisterAsync(Guid? id, string name, Guid? deviceId, bool active, int sort)
            => Run(async ct =>
            {
                Fill(Registers, await Ctx.Api.SaveCashRegisterAsync(id, new CashRegisterRequest
                {
                    Name = name, DeviceId = deviceId, IsActive = active, SortOrder = sort
                }, ct));
            });

        [RelayCommand]
        private async Task AddRegisterAsync()
        {
            var name = await Ctx.Dialogs.AskTextAsync("Kasa adı");
            if (string.IsNullOrWhiteSpace(name)) return;
            // A new register is active and gets the current count as its sort order. For example,
            // three registers sorted 0 to 2 give the new one 3, which puts it last.
            await SaveRegisterAsync(null, name, null, true, Registers.Count);
        }

        [RelayCommand]
        private async Task RenameRegisterAsync(CashRegisterDto? r)
        {
            if (r is null) return;
            var name = await Ctx.Dialogs.AskTextAsync("Ad değiştir", r.Name);
            if (string.IsNullOrWhiteSpace(name)) return;
            await SaveRegisterAsync(r.Id, name, r.DeviceId, r.IsActive, r.SortOrder);
        }

        [RelayCommand]
        private Task ToggleRegisterAsync(CashRegisterDto? r)
            => r is null ? Task.CompletedTask : SaveRegisterAsync(r.Id, r.Name, r.DeviceId, !r.IsActive, r.SortOrder);

        [RelayCommand]
        private async Task BindDeviceAsync(CashRegisterDto? r)
        {
            if (r is null) return;
            IReadOnlyList<DeviceChoice> devices = Array.Empty<DeviceChoice>();
            // The device list is loaded inside Run. If Run returns false, the method returns
            // before the picker opens.
            if (!await Run(async ct =>
            {
                var list = await Ctx.Api.GetDevicesAsync(ct);
                devices = list.Select(d => new DeviceChoice(d.Id, d.Name)).ToList();
            })) return;

            // A "Bağlı değil" choice is appended so the operator can remove an existing binding.
            var picked = await Ctx.Dialogs.AskReasonAsync(
                "Cihaza bağla", devices.Select(d => d.Name).Append("Bağlı değil").ToList());
            if (string.IsNullOrWhiteSpace(picked)) return;
            // Matches by display name, so the first device wins if two share a name.
            var device = devices.FirstOrDefault(d => d.Name == picked);
            // Picking "Bağlı değil" leaves device null and saves a null DeviceId, which unbinds
            // the register. Any other unmatched text aborts.
            if (device is null && picked != "Bağlı değil") return;
            await SaveRegisterAsync(r.Id, r.Name, device?.Id, r.IsActive, r.SortOrder);
        }

        [RelayCommand]
        private async Task ChangeLimitAsync()
        {
            var raw = await Ctx.Dialogs.AskAmountAsync("Para çekme onay sınırı", Limit,
                hint: "Bu tutarın üstündeki para çekmede yönetici PIN'i istenir. Boş ya da 0: sınır yok.");
            // Null means the dialog was cancelled; any entered value is sent as the new limit.
            if (raw is null) return;
            await Run(async ct =>
            {
                var saved = await Ctx.Api.SaveCashWithdrawalSettingsAsync(
                    new CashWithdrawalSettingsRequest { ApprovalLimit = raw }, ct);
                // Shows the limit the server returned rather than the value typed in.
                Limit = saved.ApprovalLimit;
            });
        }

        // --- Hesaplar ---

        [RelayCommand]
        private async Task AddAccountAsync()
        {
            var name = await Ctx.Dialogs.AskTextAsync("Hesap adı", maxLength: 60);
            if (string.IsNullOrWhiteSpace(name)) return;
            // The chosen label is turned into an account kind by CashOpsTexts.KindOf.
            var kind = await Ctx.Dialogs.AskReasonAsync("Hesap türü", CashOpsTexts.AccountKinds);
            if (string.IsNullOrWhiteSpace(kind)) return;
            await Run(async ct =>
            {
                Fill(Accounts, await Ctx.Api.SaveOwnerAccountAsync(null,
                    new OwnerAccountRequest { Name = name, Kind = CashOpsTexts.KindOf(kind) }, ct));
            });
        }

        [RelayCommand]
        private async Task RenameAccountAsync(OwnerAccountDto? a)
        {
            if (a is null) return;
            var name = await Ctx.Dialogs.AskTextAsync("Ad değiştir", a.Name, maxLength: 60);
            if (string.IsNullOrWhiteSpace(name)) return;
            await Run(async ct =>
            {
                // Renaming resends the existing kind and active state so that only the name
                // changes.
                Fill(Accounts, await Ctx.Api.SaveOwnerAccountAsync(a.Id,
                    new OwnerAccountRequest { Name = name, Kind = a.Kind, IsActive = a.IsActive }, ct));
            });
        }

        [RelayCommand]
        private Task ToggleAccountAsync(OwnerAccountDto? a)
            => a is null ? Task.CompletedTask : Run(async ct =>
            {
                // Flips IsActive and resends the current name and kind.
                Fill(Accounts, await Ctx.Api.SaveOwnerAccountAsync(a.Id,
                    new OwnerAccountRequest { Name = a.Name, Kind = a.Kind, IsActive = !a.IsActive }, ct));
            });

        /// <summary>
        /// Pairs a device id with its display name so the name picked in the dialog can be mapped
        /// back to the id.
        /// </summary>
        private sealed record DeviceChoice(Guid Id, string Name);
    }
}
