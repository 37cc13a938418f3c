/*
 * Holds the mutable in-memory records the demo API works with: orders, their lines, and cash
 * sessions. An order owns its lines and payments as lists, and a cash session owns its cash
 * movements and counts. All fields are public and unguarded, so other code sets and reads them
 * directly. CloneWithId is the only behaviour and copies a line under a new id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Cash;
using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Desktop.Services.Api;

namespace Galvotec.Pos.Desktop.Services.Demo
{
    public sealed partial class DemoPosApi : IPosApi, IMenuBoardApi
    {
        internal sealed partial class DemoOrderLine
        {
            public Guid Id;

            public ProductDto Product;

            public PortionDto Portion;

            public decimal Quantity;

            public decimal UnitPrice;

            public string Note;

            /// <summary>
            /// Null when the line has no course assigned.
            /// </summary>
            public int? Course;

            public LineStatus Status;

            public bool IsVoided;

            /// <summary>
            /// Together with VoidedBy and VoidedByName, this only has meaning when IsVoided is set.
            /// </summary>
            public string VoidReason;

            public Guid? VoidedBy;

            public DiscountDto Discount;

            public bool IsGift;

            public DateTimeOffset AddedAt;

            /// <summary>
            /// Null until a value is set; nothing in these records sets it.
            /// </summary>
            public DateTimeOffset? SentAt;

            public string AddedBy;

            public string VoidedByName;

            public List<OrderLineModifierDto> Modifiers = new List<OrderLineModifierDto>();

            public DateTimeOffset? ReadyAt;

            public string Station = baa.gaz.pX();

            public bool IsPrinted;

            /// <summary>
            /// Returns a copy of this line under the given id. The copy shares the same Product,
            /// Portion and Discount objects, but gets its own Modifiers list.
            /// </summary>
            public DemoOrderLine CloneWithId(Guid newId)
            {
                // MemberwiseClone makes a shallow copy, so every reference field still points at
                // the same object as the original.
                DemoOrderLine copy = (DemoOrderLine)MemberwiseClone();
                copy.Id = newId;
                // Without a new list, adding or removing modifiers on the copy would also change
                // the original line. ToList copies the list but keeps the same entries in it.
                copy.Modifiers = Modifiers.ToList();
                return copy;
            }
        }

        internal sealed partial class DemoOrder
        {
            public Guid Id;

            public int Number;

            public DateOnly BusinessDate;

            /// <summary>
            /// Starts at one, so a new order counts one guest until a value is set.
            /// </summary>
            public int GuestCount = 1;

            public OrderType Type;

            public OrderStatus Status;

            public Guid? TableId;

            public string TableName;

            public Guid? CustomerId;

            public string CustomerName;

            public string CustomerPhone;

            public string DeliveryAddress;

            public string Note;

            public Guid CreatedById;

            public DateTimeOffset CreatedAt;

            public DateTimeOffset UpdatedAt;

            public DateTimeOffset? ClosedAt;

            public DiscountDto Discount;

            public decimal? ServiceChargePercent;

            public string CreatedByName;

            public string Currency = baa.gaz.pX();

            public int? TransferredFromNumber;

            public string CancelReason;

            public bool IsFiscalized;

            public string FiscalError;

            public DateTimeOffset? FiscalizedAt;

            public List<DemoOrderLine> Lines = new List<DemoOrderLine>();

            public FiscalDocumentType DocumentType;

            public string FiscalNumber;

            public string BuyerTaxId;

            public string BuyerName;

            /// <summary>
            /// Null unless a value is set; these records set none.
            /// </summary>
            public Guid? MergedIntoOrderId;

            public List<PaymentDto> Payments = new List<PaymentDto>();

            public bool IsPrinted;

            public string ExternalReference;

            public int Version;
        }

        internal sealed partial class DemoCashSession
        {
            public string OpenedBy = baa.gaz.pX();

            public string RegisterName = baa.gaz.pX();

            public Guid Id;

            public DateOnly BusinessDate;

            /// <summary>
            /// A new session starts out Open.
            /// </summary>
            public CashSessionStatus Status = CashSessionStatus.Open;

            public decimal OpeningFloat;

            public DateTimeOffset OpenedAt;

            public DateTimeOffset? ClosedAt;

            public string ClosedBy;

            /// <summary>
            /// Null until a cash count is recorded, so an empty value differs from a count of zero.
            /// </summary>
            public decimal? CountedCash;

            public List<CashMovementDto> Movements = new List<CashMovementDto>();

            public List<CashCountDto> Counts = new List<CashCountDto>();
        }
    }
}
