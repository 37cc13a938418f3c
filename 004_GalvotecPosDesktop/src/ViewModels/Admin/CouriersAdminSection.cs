/*
 * Maintains the delivery courier pool: it loads the list through the API, fills an editor from a
 * courier's detail, and creates, updates or deactivates couriers. EditId is the shared switch:
 * null means a new courier, and a value means the next save updates that courier; IsEditing
 * follows it. Choosing a row in Selected fetches its detail in the background and shows it. Every
 * write goes through the Run delegate, whose boolean result decides whether a success message
 * appears. After each write the list is reloaded and the editor shows the detail the server
 * returned.
 */
using System.Collections.ObjectModel;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using Galvotec.Pos.Contracts.Delivery;
using Galvotec.Pos.Desktop.Infrastructure;
using Galvotec.Pos.Desktop.Resources;
using Galvotec.Pos.Desktop.Services;

namespace Galvotec.Pos.Desktop.ViewModels.Admin;

/// <summary>Paket servis kurye havuzu — ad, telefon ve araç; pasife alma destekli.</summary>
public sealed partial class CouriersAdminSection : AdminSection
{
    /// <summary>
    /// The run delegate executes API work with a cancellation token; its boolean result is what
    /// SaveAsync and DeactivateAsync check.
    /// </summary>
    public CouriersAdminSection(PageContext ctx, Func<Func<CancellationToken, Task>, Task<bool>> run)
        : base(Strings.Cour_Title, "\uE806", ctx, run)
    {
    }

    public ObservableCollection<DeliveryCourierDto> Couriers { get; } = [];

    /// <summary>Araç seçimi için sabit liste (Text = lokalize görünen ad).</summary>
    public IReadOnlyList<CourierVehicleChoice> Vehicles { get; } = Enum.GetValues<CourierVehicleType>()
        .Select(v => new CourierVehicleChoice(v, VehicleText(v))).ToList();

    [ObservableProperty]
    private DeliveryCourierDto? _selected;

    [ObservableProperty]
    private Guid? _editId;

    [ObservableProperty]
    private string _courierName = string.Empty;

    [ObservableProperty]
    private string? _phone;

    [ObservableProperty]
    private CourierVehicleChoice? _vehicle;

    [ObservableProperty]
    private bool _isActive = true;

    [ObservableProperty]
    private string? _activeOrdersText;

    /// <summary>
    /// Any value outside the four named cases gets the Other text.
    /// </summary>
    public static string VehicleText(CourierVehicleType v) => v switch
    {
        CourierVehicleType.Motorcycle => Strings.CourierVehicleType_Motorcycle,
        CourierVehicleType.Bicycle => Strings.CourierVehicleType_Bicycle,
        CourierVehicleType.Car => Strings.CourierVehicleType_Car,
        CourierVehicleType.OnFoot => Strings.CourierVehicleType_OnFoot,
        _ => Strings.CourierVehicleType_Other
    };

    /// <summary>
    /// Replaces the items in place so bindings keep the same collection instance.
    /// </summary>
    protected override async Task LoadAsync(CancellationToken ct)
    {
        var list = await Ctx.Api.GetDeliveryCouriersAsync(ct);
        Couriers.Clear();
        foreach (var c in list)
        {
            Couriers.Add(c);
        }

        // The editor is reset only when it holds no courier, so a reload after an update keeps the
        // edited courier on screen.
        if (EditId is null)
        {
            New();
        }
    }

    private void Show(DeliveryCourierDetailDto d)
    {
        EditId = d.Id;
        CourierName = d.Name;
        Phone = d.Phone;
        // Yields null if the returned vehicle type is not in the list.
        Vehicle = Vehicles.FirstOrDefault(v => v.Value == d.VehicleType);
        IsActive = d.IsActive;
        // The active-order note is shown only when the courier has at least one active order.
        ActiveOrdersText = d.ActiveOrderCount > 0
            ? string.Format(Strings.Cour_ActiveOrders, d.ActiveOrderCount)
            : null;
    }

    [RelayCommand]
    private void New()
    {
        // Clearing Selected also calls OnSelectedChanged, which does no fetch when the value is
        // null.
        Selected = null;
        EditId = null;
        CourierName = string.Empty;
        Phone = null;
        // The default vehicle is the first declared enum member.
        Vehicle = Vehicles[0];
        IsActive = true;
        ActiveOrdersText = null;
    }

    internal string? Validate()
    {
        if (string.IsNullOrWhiteSpace(CourierName))
        {
            return Strings.Cour_NameRequired;
        }

        if (!string.IsNullOrWhiteSpace(Phone))
        {
            // Accepts 10 to 15 ASCII digits with spaces, brackets, plus and minus as the only
            // other characters; "(555) 123-4567" has 10 digits and passes, and "555-1234" has 7
            // and fails.
            var digits = Phone.Count(char.IsAsciiDigit);
            var charsOk = Phone.All(c => char.IsAsciiDigit(c) || c is ' ' or '(' or ')' or '+' or '-');
            if (digits < 10 || digits > 15 || !charsOk)
            {
                return Strings.Cour_PhoneInvalid;
            }
        }

        return null;
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // CanWrite comes from the base section; when it is false, the license read-only message is
        // shown and nothing is sent.
        if (!CanWrite)
        {
            Message = Strings.Lic_ReadOnly;
            return;
        }

        if (Validate() is { } error)
        {
            Message = error;
            return;
        }

        // A blank phone is sent as an empty string on update but as null on create; a missing
        // vehicle falls back to Motorcycle.
        var request = new CourierRequest
        {
            Name = CourierName.Trim(),
            Phone = string.IsNullOrWhiteSpace(Phone) ? (IsEditing ? string.Empty : null) : Phone.Trim(),
            VehicleType = Vehicle?.Value ?? CourierVehicleType.Motorcycle,
            IsActive = IsActive
        };

        // Set inside the lambda and read after Run, so a failed or cancelled run leaves it null
        // and nothing is shown.
        DeliveryCourierDetailDto? saved = null;
        var ok = await Run(async ct =>
        {
            saved = EditId is { } id
                ? await Ctx.Api.UpdateCourierAsync(id, request, ct)
                : await Ctx.Api.CreateCourierAsync(request, ct);

            // After a create, EditId is still null, so this reload calls New and clears the
            // editor; Show(saved) below fills it again and sets EditId.
            await LoadAsync(ct);
        });

        if (!ok || saved is null)
        {
            return;
        }

        Show(saved);
        Message = string.Format(Strings.Cour_Saved, saved.Name);
    }

    [RelayCommand]
    private async Task DeactivateAsync()
    {
        // Only an existing, still-active courier can be deactivated.
        if (EditId is not { } id || !IsActive)
        {
            return;
        }

        if (!await Ctx.Dialogs.ConfirmAsync(
            Strings.Cour_Deactivate,
            string.Format(Strings.Cour_ConfirmDeactivate, CourierName),
            Strings.Cour_Deactivate,
            Strings.Common_Cancel,
            danger: true))
        {
            return;
        }

        // The name is captured first because Show inside the run rewrites the editor fields.
        var name = CourierName;
        var ok = await Run(async ct =>
        {
            await Ctx.Api.DeactivateCourierAsync(id, ct);
            await LoadAsync(ct);
            // The detail is fetched again so the editor shows the server's new active flag and
            // order count.
            var fresh = await Ctx.Api.GetCourierAsync(id, ct);
            Show(fresh);
        });

        if (ok)
        {
            Message = string.Format(Strings.Cour_Deactivated, name);
        }
    }

    /// <summary>
    /// Runs without awaiting; the check at the end drops a late response if the user picked another
    /// row meanwhile.
    /// </summary>
    partial void OnSelectedChanged(DeliveryCourierDto? value) =>
        _ = value?.Id is { } id ? Run(async ct =>
        {
            var d = await Ctx.Api.GetCourierAsync(id, ct);
            if (Selected?.Id != id) return;
            Show(d);
        }) : Task.CompletedTask;

    /// <summary>
    /// IsEditing is computed from EditId, so its change notice is raised here.
    /// </summary>
    partial void OnEditIdChanged(Guid? value) => OnPropertyChanged(nameof(IsEditing));

    public bool IsEditing => EditId is not null;

}

/// <summary>Araç seçimi listesi için (Text = lokalize).</summary>
public sealed record CourierVehicleChoice(CourierVehicleType Value, string Text);
