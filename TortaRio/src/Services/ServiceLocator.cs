/*
 * Static holder for the app's dependency-injection container, either built by Configure or
 * supplied through SetProvider, for code that resolves services by type.
 */
using System;
using Microsoft.Extensions.DependencyInjection;

namespace TortaRio.Services;

public static class ServiceLocator
{
    private static IServiceProvider _provider = null!;

    public static IServiceProvider Configure(Action<IServiceCollection> configureServices)
    {
        var services = new ServiceCollection();
        configureServices(services);
        // Scope validation makes resolving scoped services from this root provider throw.
        _provider = services.BuildServiceProvider(validateScopes: true);
        return _provider;
    }

    public static void SetProvider(IServiceProvider provider)
    {
        _provider = provider ?? throw new ArgumentNullException(nameof(provider));
    }

    public static T Get<T>() where T : notnull
    {
        if (_provider == null)
            throw new InvalidOperationException("ServiceLocator가 초기화되지 않았습니다. App.OnStartup()에서 Configure()를 호출하세요.");
        // Throws if T is not registered; GetOptional returns null instead.
        return _provider.GetRequiredService<T>();
    }

    public static T? GetOptional<T>() where T : class
    {
        return _provider?.GetService<T>();
    }

    public static IServiceProvider? Provider => _provider;
}
