using System;
using System.Buffers.Binary;
using System.Collections.Generic;

namespace Galvotec.Pos.Contracts.QrMenu;

/// <summary>
/// The compiled menu snapshot a device publishes to the cloud.
/// </summary>
public sealed record QrMenuPublishRequest
{
    /// <summary>The current schema version.</summary>
    public const int CurrentSchema = 1;

    /// <summary>
    /// Defaults to the current schema, so a request built without setting it claims version 1.
    /// </summary>
    public int Schema { get; init; } = CurrentSchema;
    /// <summary>Outlet tenant key.</summary>
    public string Slug { get; init; } = "";

    /// <summary>ISO currency code, e.g. "TRY".</summary>
    public string Currency { get; init; } = "TRY";
    /// <summary>
    /// Collections default to empty arrays rather than null, so a snapshot with no products still
    /// serialises as empty lists.
    /// </summary>
    public QrMenuProfile Profile { get; init; } = new();
    public IReadOnlyList<QrMenuCategory> Categories { get; init; } = Array.Empty<QrMenuCategory>();
    public IReadOnlyList<QrMenuProduct> Products { get; init; } = Array.Empty<QrMenuProduct>();
    public IReadOnlyList<QrMenuModifierGroup> ModifierGroups { get; init; } = Array.Empty<QrMenuModifierGroup>();

    public IReadOnlyList<QrMenuTable> Tables { get; init; } = Array.Empty<QrMenuTable>();

    /// <summary>
    /// TableKey and Requests have no initialiser and may be null.
    /// </summary>
    public string TableKey { get; init; }
    public QrMenuRequestOptions Requests { get; init; }

    /// <summary>
    /// Null leaves the choice unstated, distinct from an explicit true or false.
    /// </summary>
    public bool? PublicMenu { get; init; } = null;
}
