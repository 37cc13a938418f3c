/*
 * Records and a row view model for admin screens that set how each table's time charge is billed.
 * TableRentRow picks its starting choice from the table's stored mode and product, then passes
 * itself to the supplied save callback whenever the selection changes afterwards.
 */
using System;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Galvotec.Pos.Contracts.Floor;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Desktop.Domain;

namespace Galvotec.Pos.Desktop.ViewModels.Admin
{
    public sealed record TimeChargeProductChoice(ProductDto Product)
    {
        public Guid Id => Product.Id;
        public string Text => Product.Name + " · " + Money.Format(Product.Price, "TRY");
    }

    public sealed record TableRentChoice(TableTimeChargeMode Mode, Guid? ProductId, string Text);

    public sealed partial class TableRentRow : ObservableObject
    {
        private readonly Func<TableRentRow, System.Threading.Tasks.Task> _save;
        private bool _loading;

        [ObservableProperty] private TableRentChoice _selected;

        public TableRentRow(TableDto dto, System.Collections.Generic.IReadOnlyList<TableRentChoice> choices, Func<TableRentRow, System.Threading.Tasks.Task> save)
        {
            // _loading stays true while the constructor assigns Selected, so the initial pick does
            // not trigger a save.
            Dto = dto; Choices = choices; _save = save; _loading = true;
            // Custom choices must also match the stored product id, while other modes match on
            // mode alone; with no match the first choice is used, so choices must not be empty.
            Selected = choices.FirstOrDefault(c => c.Mode == dto.TimeChargeMode && (c.Mode != TableTimeChargeMode.Custom || c.ProductId == dto.TimeChargeProductId)) ?? choices[0];
            _loading = false;
        }

        public TableDto Dto { get; internal set; }
        public string Name => Dto.Name;
        public System.Collections.Generic.IReadOnlyList<TableRentChoice> Choices { get; }
        /// <summary>
        /// The save task is started but not awaited here.
        /// </summary>
        partial void OnSelectedChanged(TableRentChoice value) { if (!_loading && value is not null) _ = _save(this); }
    }

    public sealed record EnumOption<T>(T Value, string Text);

    public sealed record InfoRow(string Name, string Value, bool IsWarning = false);
}
