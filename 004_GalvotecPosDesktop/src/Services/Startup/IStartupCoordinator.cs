using System.Net.Http;
using System.Windows;
using System.Windows.Threading;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.SystemInfo;
using Galvotec.Pos.Desktop.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace Galvotec.Pos.Desktop.Services.Startup;

/// <summary>
/// Desktop açılışında sunucu erişim durumu.
/// </summary>
public sealed record ServerCheck(
    ServerReach Reach,
    ServerInfoDto? Info = null,
    string? Phase = null,
    int? RetryAfterSeconds = null,
    bool DatabaseOk = false,
    string? ServerVersion = null,
    string? Technical = null,
    string? Message = null);

/// <summary>
/// Eşleşme sonucu.
/// </summary>
public sealed record LocalPairResult(
    bool Success,
    string? ServerUrl,
    string? CertificateSha256,
    ServerReach Reach,
    string? Technical = null);
