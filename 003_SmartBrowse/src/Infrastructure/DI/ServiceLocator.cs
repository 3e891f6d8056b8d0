using Microsoft.Extensions.DependencyInjection;

namespace SmartBrowse.Infrastructure.DI;

/// <summary>
/// Small service locator over the host IServiceProvider.
/// Safe to call from any context (commands, event handlers).
/// SAFETY: read-only after Initialize; never blocks.
/// </summary>
public static class ServiceLocator
{
    private static IServiceProvider _provider;

    public static void Initialize(IServiceProvider provider) => _provider = provider;

    public static T GetService<T>() where T : class
    {
        // GetRequiredService throws by itself when the type is not registered; the null check here
        // only catches the case where Initialize never ran.
        var svc = _provider?.GetRequiredService<T>();
        if (svc == null) throw new InvalidOperationException("ServiceLocator not initialized.");
        return svc;
    }

    /// <summary>
    /// Returns null both before Initialize and for unregistered types, so callers cannot tell those
    /// two cases apart.
    /// </summary>
    public static T GetServiceOrDefault<T>() where T : class => _provider?.GetService<T>();
}
