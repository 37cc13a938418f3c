using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Galvotec.Pos.Desktop.Services.Sound;

/// <summary>Registers the order sound alarms and what they play through.</summary>
public static class SoundServiceRegistration
{
    public static IServiceCollection AddOrderSounds(IServiceCollection services)
    {
        services.TryAddSingleton(TimeProvider.System);
        services.AddSingleton<ISoundSettingsStore, SoundSettingsStore>();
        services.AddSingleton<ISoundLibrary, SoundLibrary>();
        services.AddSingleton<ISoundOutput, WpfSoundOutput>();
        services.AddSingleton<ISpeechAnnouncer, SpeechAnnouncer>();
        services.AddSingleton<IWindowAttention, WindowAttention>();
        services.AddSingleton<OrderSoundService>();
        services.AddSingleton<IOrderSoundService>(sp => sp.GetRequiredService<OrderSoundService>());
        return services;
    }
}
