using Microsoft.Extensions.DependencyInjection;

namespace Production.Infrastructure.DI;

/// <summary>Process-wide service access.</summary>
public static class ServiceLocator
{
    private static IServiceProvider? _provider;

    /// <summary>
    /// A later call replaces the provider; there is no guard against initializing twice.
    /// </summary>
    public static void Initialize(IServiceProvider provider)
    {
        _provider = provider;
    }

    public static T GetService<T>() where T : class
    {
        var p = _provider;
        // GetRequiredService throws on its own if T is unregistered, so the message below only
        // applies when the provider was never set.
        T? s = p is null ? null : ServiceProviderServiceExtensions.GetRequiredService<T>(p);
        if (s is null)
            throw new InvalidOperationException("ServiceLocator not initialized.");

        return s;
    }

    /// <summary>Like <see cref="GetService{T}"/>, but returns null when the provider
    /// is uninitialized or the service is not registered.</summary>
    public static T? GetServiceOrDefault<T>() where T : class
    {
        // Reads the field once so a concurrent Initialize cannot swap the provider between the
        // check and the lookup.
        var p = _provider;
        return p is null ? null : ServiceProviderServiceExtensions.GetService<T>(p);
    }
}
