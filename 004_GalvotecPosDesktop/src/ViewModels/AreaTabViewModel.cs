/*
 * Wraps one floor area from an AreaDto for display, copying its id and name and building tile view
 * models for its active tables only, listed in ascending SortOrder.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts.Floor;
using Galvotec.Pos.Contracts.Orders;

namespace Galvotec.Pos.Desktop.ViewModels;

public sealed class AreaTabViewModel
{
    public AreaTabViewModel(AreaDto area)
    {
        Id = area.Id;
        Name = area.Name;
        // The query runs once here, so tables added to or changed in the DTO later do not appear.
        Tables = new ObservableCollection<TableTileViewModel>(
            area.Tables.Where(t => t.IsActive).OrderBy(t => t.SortOrder).Select(t => new TableTileViewModel(t)));
    }

    public Guid Id { get; }
    public string Name { get; }
    public ObservableCollection<TableTileViewModel> Tables { get; }
}
