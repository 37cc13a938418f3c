using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Galvotec.Pos.Contracts.CallerId;

/// <summary>The central Caller ID feature toggles and adapter configuration, one row.</summary>
public sealed record CallerIdSettingsDto
{
    /// <summary>
    /// Single source for the RetentionDays default, so the property initializer and any callers
    /// stay in step.
    /// </summary>
    public const int DefaultRetentionDays = 30;
    /// <summary>
    /// Upper bound for RetentionDays; nothing in this record enforces it, so validation must
    /// compare against this value.
    /// </summary>
    public const int MaxRetentionDays = 365;
    /// <summary>
    /// A still-ringing call counts as missed once 45 seconds pass with no answer.
    /// </summary>
    public const int DefaultMissedAfterSeconds = 45;

    /// <summary>Master switch - off by default. While off nothing is read and no incoming-call screen appears.</summary>
    public bool Enabled { get; init; }

    /// <summary>Which universal adapter delivers events (PBX connector, CTI / ASTERISK-AMI connector, serial reader, or UDP listener).</summary>
    public CallerIdSourceKind Source { get; init; }

    /// <summary>Which PBX lines count as a customer CALLING. Empty = any.</summary>
    public List<string> LineNames { get; init; } = [];

    /// <summary>Days to keep Caller_ID_Log + Call_Inbox rows (default 30, max 365).</summary>
    public int RetentionDays { get; init; } = DefaultRetentionDays;

    /// <summary>Grace window before a still-RINGING call registers in Call_Inbox as MISSED.</summary>
    public int MissedAfterSeconds { get; init; } = DefaultMissedAfterSeconds;

    /// <summary>Serial port name for the generic serial reader adapter.</summary>
    public string SerialPort { get; init; }

    /// <summary>Serial baud rate for the generic serial reader adapter (default 1200).</summary>
    public int BaudRate { get; init; } = 1200;

    /// <summary>Port the generic UDP listener adapter binds (default 3520).</summary>
    public int UdpPort { get; init; } = 3520;

    /// <summary>Regex a PORT NAME must match to count as a customer line. Empty = any line.</summary>
    public string LinePattern { get; init; }

    /// <summary>Regex matching port names to ignore outright, e.g. DVT/CTI ports.</summary>
    public string IgnorePattern { get; init; }

    /// <summary>Served customer districts the restaurant actually delivers to.
    /// Empty = no delivery-area restriction.</summary>
    public List<string> ServedDistricts { get; init; } = [];
}

/// <summary>One open INCOMING TELEPHONE delivery - the call's basket. Summary lets the answering
/// cashier/waiter confirm which call it is before opening it.</summary>
public sealed record IncomingCallOrderDto(
    Guid OrderId,
    int OrderNo,
    DateTimeOffset OpenedAt,
    OrderType Type,
    decimal TotalAmount,
    string Summary);
