using Galvotec.Pos.Desktop.Services.Realtime;
using Galvotec.Pos.Desktop.Services.Sound;
using Galvotec.Pos.Desktop.ViewModels.Reports;

using Microsoft.Extensions.DependencyInjection;

namespace Galvotec.Pos.Desktop.Services.QrMenu;

/// <summary>
/// QR Menü'nün istemci parçaları: masa isteklerinin merkezi, istek uyarısı ve raporlardaki QR sekmesi.
/// Merkez canlı olayları <see cref="IRealtimeService"/>'ten alır.
/// </summary>
public static class QrMenuUiSetup
{
   public static IServiceCollection AddQrMenuUi(IServiceCollection services)
   {
      services.AddSingleton<IQrMenuUiServices, QrMenuUiServices>();
      // GetService returns null when no IWindowAttention is registered, and the alert then only
      // plays the sound.
      services.AddSingleton<IQrRequestAlert>(sp => new SystemQrRequestAlert(sp.GetService<IWindowAttention>()));
      services.AddSingleton<QrRequestCenter>();
      // Transient, so each resolve of the report tabs gets a fresh tab instance.
      services.AddTransient<IExecReportTab, QrMenuReportTab>();

      return services;
   }
}

/// <summary>
/// İstek geldiğinde çalan uyarı sesi ve pencere uyarısı.
/// </summary>
public sealed class SystemQrRequestAlert : IQrRequestAlert
{
   private readonly IWindowAttention? _attention;

   public SystemQrRequestAlert(IWindowAttention? attention = null) => _attention = attention;

   /// <inheritdoc/>
   public void Notify(Galvotec.Pos.Contracts.QrMenu.QrTableRequestKind kind, string tableName)
   {
      // Play can throw on a machine with no sound device. The exception is swallowed so the window
      // attention request still runs and the caller is not interrupted.
      try { System.Media.SystemSounds.Exclamation.Play(); }
      catch (System.Exception) { /* Hoparlörsüz makine: zil sessiz kalır, iş yürür. */ }

      // Sesin yanında pencere de dikkat ister.
      _attention?.Request();
   }
}
