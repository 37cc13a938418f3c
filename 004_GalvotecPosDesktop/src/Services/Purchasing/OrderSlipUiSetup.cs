using Microsoft.Extensions.DependencyInjection;

namespace Galvotec.Pos.Desktop.Services.Purchasing;

/// <summary>Sipariş fişinin PDF, dosya ve yazdırma hizmetini kaydeder.</summary>
public static class OrderSlipUiSetup
{
   /// <summary>Sipariş fişi hizmetini tekil olarak kaydeder. ViewModel'lar PDF, dosya ve yazıcıya
   /// bu hizmet üzerinden ulaşır.</summary>
   public static IServiceCollection AddOrderSlipUi(this IServiceCollection services)
   {
      // Registered as a singleton. Its only state is the shell launcher, so one instance is shared
      // by all view models.
      services.AddSingleton<IOrderSlipUiServices, OrderSlipUiServices>();
      return services;
   }
}
