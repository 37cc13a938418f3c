/*
 * Presents one order line to the POS desktop UI, built either from a server-confirmed line
 * (FromServer) or from an add request not yet sent (FromPending). A pending line keeps its
 * AddLineRequest in step with the UI: changing quantity, note or guest replaces the request with a
 * record copy, then recomputes Total or Detail. A server line takes its totals from the DTO and
 * never recalculates them. Status flags feed StatusText and StatusTag for display, and
 * CanMergeWith decides whether a new request can be folded into an existing pending line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Resources;
using Galvotec.Pos.Desktop.ViewModels.Promotions;

namespace Galvotec.Pos.Desktop.ViewModels;

public sealed partial class OrderLineViewModel : ObservableObject
{
    private bool _isWeighed;

    private OrderLineViewModel(string name)
    {
        Name = name;
    }

    public OrderLineDto? Server { get; private init; }

    public IReadOnlyList<ModifierDto> Modifiers { get; private init; } = [];

    public AddLineRequest? Pending { get; private set; }

    public ProductDto? Product { get; private init; }

    public PortionDto? Portion { get; private init; }

    public bool IsPending => Pending is not null;

    public bool HasRemoval { get; private init; }

    public Guid? LineId => Server?.Id;

    public Guid ProductId => Server?.ProductId ?? Pending?.ProductId ?? Guid.Empty;

    public string Name { get; }

    public decimal TaxRatePercent { get; private init; }

    public decimal UnitPrice { get; private init; }

    public bool IsWeighed
    {
        get => _isWeighed;
        // SetProperty returns true only on a real change, and only then is QuantityText
        // re-announced, since its format depends on this flag.
        set { if (SetProperty(ref _isWeighed, value)) OnPropertyChanged(nameof(QuantityText)); }
    }

    /// <summary>
    /// Tartılan satırda 3 ondalık + " kg"; adetli satırda gereksiz sıfırlar olmadan ("2").
    /// </summary>
    public string QuantityText => IsWeighed
        ? Quantity.ToString("0.000", Money.Turkish) + " kg"
        : Quantity.ToString("0.###", Money.Turkish);

    public decimal Gross { get; private set; }

    [ObservableProperty] public partial string? Detail { get; set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(QuantityText))]
    public partial decimal Quantity { get; set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(TotalText))]
    public partial decimal Total { get; set; }

    public string TotalText => Money.Format(Total, "TRY");

    [ObservableProperty] public partial bool IsSelected { get; set; }

    [ObservableProperty] public partial string? PendingHeader { get; set; }

    /// <summary>
    /// Kalemdeki promosyon etiketi; yalnız gösterim, hesaba katılmaz.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasPromotion))]
    public partial string? PromotionText { get; set; }

    [ObservableProperty] public partial bool IsGift { get; set; }

    [ObservableProperty] public partial bool AddedByPromotion { get; set; }

    public bool HasPromotion => PromotionText is not null;

    public LineStatus? Status { get; private init; }

    public bool IsVoided => Status == LineStatus.Voided;

    public bool IsComp => Server?.IsComplimentary == true;

    public bool IsSettled => Server?.IsSettled == true;

    public bool HasDiscount => Server?.Discount is not null && !IsComp;

    public bool IsSent => Status is LineStatus.SentToKitchen or LineStatus.Preparing
        or LineStatus.Ready or LineStatus.Served;

    public bool IsReady => Status is LineStatus.Ready or LineStatus.Served;

    /// <summary>
    /// Quantity can be edited only while the line is unsent: either pending, or on the server with
    /// status Added.
    /// </summary>
    public bool IsEditableQuantity => IsPending || Status == LineStatus.Added;

    public int? GuestNo => Pending?.GuestNo ?? Server?.GuestNo;

    /// <summary>
    /// Order decides precedence: voided beats complimentary, which beats settled. For example, a
    /// complimentary line that is also settled shows Line_Comp.
    /// </summary>
    public string StatusText =>
        IsPending ? Strings.Line_New :
        IsVoided ? Strings.Line_Voided :
        IsComp ? Strings.Line_Comp :
        IsSettled ? Strings.Line_Settled :
        Status is { } s ? DisplayNames.Of(s) : "";

    /// <summary>
    /// IsReady is tested before IsSettled, so a settled line with status Served gets "Success" here
    /// while StatusText shows the settled text.
    /// </summary>
    public string? StatusTag =>
        IsPending ? "Warning" :
        IsVoided ? "Error" :
        IsComp || IsReady ? "Success" :
        IsSettled ? "Info" :
        null;

    internal void ApplyPromotion(LinePromotionBadge? badge)
    {
        // A null badge clears all three values.
        PromotionText = badge?.Text;
        IsGift = badge?.IsGift ?? false;
        AddedByPromotion = badge?.AddedByPromotion ?? false;
    }

    /// <summary>
    /// The generated hook runs after Quantity changes. Server lines return here, so their Total
    /// stays the server amount.
    /// </summary>
    partial void OnQuantityChanged(decimal value)
    {
        if (Pending is null)
            return;

        // The request is a record and is replaced with a copy, not mutated.
        Pending = Pending with { Quantity = value };
        Recalc();
    }

    public void SetPendingNote(string? note)
    {
        if (Pending is null) return;
        // Blank notes become null, which keeps the line mergeable, since CanMergeWith requires a
        // null note.
        Pending = Pending with { Note = string.IsNullOrWhiteSpace(note) ? null : note };
        RefreshPendingDetail();
    }

    public void SetPendingGuest(int? guestNo)
    {
        if (Pending is null) return;
        Pending = Pending with { GuestNo = guestNo };
        RefreshPendingDetail();
        // GuestNo is computed from Pending, so its change has to be raised by hand.
        OnPropertyChanged(nameof(GuestNo));
    }

    /// <summary>
    /// Pending stays null, so assigning Quantity here does not trigger Recalc; Total and Gross come
    /// straight from the DTO.
    /// </summary>
    public static OrderLineViewModel FromServer(OrderLineDto l) => new(l.ProductName)
    {
        Server = l,
        Detail = BuildDetail(l.PortionName, ModifierText.Format(l.Modifiers), l.Note, l.GuestNo),
        HasRemoval = l.Modifiers.Any(m => m.Kind == ModifierKind.Remove),
        UnitPrice = l.UnitPrice,
        Total = l.TotalAmount,
        Gross = l.GrossAmount,
        Status = l.Status,
        Quantity = l.Quantity,
        TaxRatePercent = l.TaxRatePercent
    };

    public static OrderLineViewModel FromPending(AddLineRequest request, ProductDto product, PortionDto? portion, IReadOnlyList<ModifierDto> modifiers)
    {
        // The unit price combines product, portion, modifiers and any open price.
        var unit = MenuIndex.UnitPrice(product, portion, modifiers, request.OpenPrice);
        var line = new OrderLineViewModel(product.Name)
        {
            Pending = request, Product = product, UnitPrice = unit,
            Status = null, Modifiers = modifiers, Portion = portion,
            HasRemoval = modifiers.Any(m => m.Kind == ModifierKind.Remove),
            TaxRatePercent = product.TaxRatePercent,
            IsWeighed = product.IsWeighed,
            Quantity = request.Quantity
        };
        // Object-initializer assignments run in order, so Pending and UnitPrice are already set
        // when Quantity fires OnQuantityChanged. If request.Quantity is 0 the hook does not fire,
        // which is why Recalc is called explicitly.
        line.RefreshPendingDetail();
        line.Recalc();
        return line;
    }

    /// <summary>
    /// Merging is allowed only between plain lines with the same product, portion and guest, and
    /// with no modifiers, note or open price on either side. A null modifier list and an empty one
    /// count as equal.
    /// </summary>
    public bool CanMergeWith(AddLineRequest r) =>
        Pending is { } p && p.ProductId == r.ProductId
        && p.PortionId == r.PortionId
        && (p.ModifierIds is null or { Count: 0 }) && (r.ModifierIds is null or { Count: 0 })
        && p.Note == null && r.Note == null && p.OpenPrice == null && r.OpenPrice == null
        && p.GuestNo == r.GuestNo;

    private void Recalc()
    {
        Total = MenuIndex.LineTotal(UnitPrice, Quantity);
        // A pending line has no server-side discount yet, so Gross equals Total.
        Gross = Total;
    }

    private void RefreshPendingDetail()
    {
        // Sunucu satırıyla aynı biçimlendirici kullanılır.
        Detail = BuildDetail(Portion?.Name,
            ModifierText.Format(Modifiers.Select(m => (m.Name, m.Kind, 1m))),
            Pending?.Note, Pending?.GuestNo);
    }

    private static string? BuildDetail(string? portion, IEnumerable<string> modifiers, string? note, int? guestNo)
    {
        var parts = new List<string>();
        if (!string.IsNullOrEmpty(portion)) parts.Add(portion);
        parts.AddRange(modifiers);
        // Not tırnak içinde — ürün adından ayırt edilsin diye
        if (!string.IsNullOrWhiteSpace(note)) parts.Add("“" + note + "”");
        if (guestNo is { } g) parts.Add(string.Format(Strings.Line_Guest, g));
        // Parts are joined with " · " in the order portion, modifiers, quoted note, guest. When
        // there are no parts the result is null, not an empty string.
        return parts.Count == 0 ? null : string.Join(" · ", parts);
    }
}
