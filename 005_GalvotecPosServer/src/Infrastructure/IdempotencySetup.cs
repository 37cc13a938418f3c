using Microsoft.Extensions.Hosting;

namespace Galvotec.Pos.Server.Infrastructure;

/// <summary>
/// Rejestracja SQL-owego magazynu idempotentności i usługi sprzątającej,
/// żeby <c>Program.cs</c> nie musiał znać szczegółów.
/// </summary>
public static class IdempotencySetup
{
    public static IServiceCollection AddPosIdempotency(this IServiceCollection services)
    {
        // Singleton, so the store must not hold request-scoped state such as a DbContext.
        services.AddSingleton<IIdempotencyStore, SqlIdempotencyStore>();
        // The cleanup service receives this same singleton store.
        services.AddHostedService<IdempotencyCleanupService>();
        return services;
    }
}
