/*
 * Rewrites matching IHostedService registrations in place as keyed singletons under fresh keys.
 * Once moved out of the unkeyed registrations, the host no longer finds them to start
 * automatically. Defer must run on the collection before the provider is built, and Resolve is
 * called on that built provider to get the same services back.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Galvotec.Pos.Server.Services;

/// <summary>Seçilen <see cref="IHostedService"/> kayıtlarını anahtarlı kayıtlara çevirerek host'un
/// otomatik başlatmasından çıkarır; bu servisler daha sonra <see cref="Resolve"/> ile alınıp başlatılabilir.</summary>
public sealed class DeferredHostedServices
{
    /// <summary>
    /// Keys in registration order; each is a distinct object, so keys compare only by reference.
    /// </summary>
    private readonly List<object> _keys = new();

    public bool Blocking { get; init; }

    public int Count => _keys.Count;

    public static DeferredHostedServices Defer(IServiceCollection services, Func<ServiceDescriptor, bool> predicate)
    {
        var deferred = new DeferredHostedServices();
        for (var i = 0; i < services.Count; i++)
        {
            var descriptor = services[i];
            // Keyed registrations, other service types and entries the predicate rejects are left
            // unchanged.
            if (descriptor.ServiceType != typeof(IHostedService) || descriptor.IsKeyedService || !predicate(descriptor))
            {
                continue;
            }

            var key = new object();
            ServiceDescriptor replacement;
            // Instance, factory and type registrations are each carried over, but all become
            // singletons whatever their earlier lifetime.
            if (descriptor.ImplementationInstance is { } instance)
            {
                replacement = ServiceDescriptor.KeyedSingleton(typeof(IHostedService), key, instance);
            }
            else if (descriptor.ImplementationFactory is { } factory)
            {
                // The factory receives only the provider, so the key argument is discarded.
                replacement = ServiceDescriptor.KeyedSingleton<IHostedService>(key, (sp, _) => (IHostedService)factory(sp));
            }
            else
            {
                replacement = new ServiceDescriptor(typeof(IHostedService), key, descriptor.ImplementationType!, ServiceLifetime.Singleton);
            }

            // Replacing at the same index keeps the collection's order.
            services[i] = replacement;
            deferred._keys.Add(key);
        }

        return deferred;
    }

    /// <summary>Kaydın uygulamanın kendi derlemelerinden gelip gelmediğini belirler.</summary>
    public static bool IsApplicationService(ServiceDescriptor descriptor)
    {
        // The factory fallback uses the declaring type of the factory's method.
        var type = descriptor.ImplementationType
            ?? descriptor.ImplementationInstance?.GetType()
            ?? descriptor.ImplementationFactory?.Method.DeclaringType;
        if (type is null)
        {
            return false;
        }

        // An ordinal, case-sensitive prefix check; a null assembly name yields false.
        return type.Assembly.GetName().Name?.StartsWith("Galvotec.Pos", StringComparison.Ordinal) ?? false;
    }

    public IEnumerable<IHostedService> Resolve(IServiceProvider sp)
    {
        // The Select is lazy, so each enumeration resolves again, yielding the same singleton
        // instances.
        return _keys.Select(k => sp.GetRequiredKeyedService<IHostedService>(k));
    }
}
