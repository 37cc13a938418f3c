/*
 * Holds the editable fields of a supplier for data binding and derives a live verdict on the tax
 * number. A change to TaxNumber also raises change notices for TaxCheckText and TaxCheckOk, so
 * indicators bound to them refresh as the user types.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Resources;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.ViewModels;

namespace Galvotec.Pos.Desktop.ViewModels.Inventory;

public sealed partial class SupplierEditModel : ObservableObject
{
    public Guid? Id { get; init; }
    public string? PhoneMasked { get; init; }
    [ObservableProperty] private string _name = string.Empty;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(TaxCheckText), nameof(TaxCheckOk))] private string? _taxNumber;
    [ObservableProperty] private string? _phone;
    [ObservableProperty] private string? _note;
    [ObservableProperty] private bool _isActive = true;

    /// <summary>
    /// Calls the validator again on every read instead of caching a result.
    /// </summary>
    public bool TaxCheckOk => TaxIdValidator.Check(TaxNumber) == TaxIdCheck.Ok;
    /// <summary>
    /// Blank input shows no message at all. Any result other than Ok or ChecksumFailed falls back
    /// to the format message.
    /// </summary>
    public string? TaxCheckText => string.IsNullOrWhiteSpace(TaxNumber) ? null :
        TaxIdValidator.Check(TaxNumber) switch
        {
            TaxIdCheck.Ok => Strings.Doc_TaxIdOk,
            TaxIdCheck.ChecksumFailed => Strings.Stk_TaxChecksum,
            _ => Strings.Stk_TaxFormat,
        };
}
