using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Galvotec.Pos.Contracts.Update;

/// <summary>Sugestão pendente (armazenada e não expirada).</summary>
public sealed record UpdatePendingDto(
    string Component,
    string Version,
    string Label,
    bool Mandatory,
    string Notes,
    bool Downloaded,
    bool Delta);

/// <summary>Resultado da última instalação (GET /v1/update/results).</summary>
public sealed record UpdateResultDto(
    string Component,
    string FromVersion,
    string ToVersion,
    string Outcome,
    string Detail,
    DateTimeOffset At);

/// <summary>Pedido de adiamento (NotesOnly): segue adiada por N horas, default 24.</summary>
public sealed record UpdateDeferRequest
{
    /// <summary>
    /// Allowed values are 1 to 72 hours inclusive. The attribute only rejects a value when
    /// DataAnnotations validation runs on the request, such as ASP.NET Core model binding. If the
    /// client leaves Hours out, the initializer keeps 24. An explicit 0, a negative value or
    /// anything above 72 fails validation rather than falling back to the default.
    /// </summary>
    [Range(1, 72)]
    public int Hours { get; init; } = 24;
}

/// <summary>Oferta de update vinda da central (proxy do GET /v1/offer).</summary>
public sealed record UpdateOfferDto(
    bool Available,
    string Component,
    string Version,
    string Label,
    bool Mandatory,
    string Manifest,
    UpdatePackageRefDto? Package,
    IReadOnlyList<UpdateDeltaRefDto> Deltas,
    string Message);

/// <summary>Referência do pacote COMPLETO.</summary>
public sealed record UpdatePackageRefDto(
    string FileName,
    long Size,
    string Sha256,
    string Url);

/// <summary>Referência de um pacote DELTA escolhido para o cliente.</summary>
public sealed record UpdateDeltaRefDto(
    string BaseVersion,
    string FileName,
    long Size,
    string Sha256,
    string Url);
