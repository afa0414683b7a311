// Stand-in of nopCommerce's EngineContext (Nop.Core.Infrastructure): service resolution for code that has no injection.
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Nop.Core.Infrastructure;

/// <summary>Resolves services from the host's service provider.</summary>
public interface IEngine
{
    /// <summary>The host's root service provider; the host sets it at start.</summary>
    IServiceProvider ServiceProvider { get; set; }

    T Resolve<T>(IServiceScope scope = null) where T : class;

    object Resolve(Type type, IServiceScope scope = null);
}

/// <summary>The engine over the host's service provider.</summary>
public class NopEngine : IEngine
{
    public IServiceProvider ServiceProvider { get; set; }

    /// <summary>
    /// The provider of the current request when there is one (scoped services then are the request's), else a new scope
    /// of the root provider.
    /// </summary>
    protected virtual IServiceProvider GetServiceProvider(IServiceScope scope = null)
    {
        if (scope != null)
            return scope.ServiceProvider;

        if (ServiceProvider == null)
            throw new InvalidOperationException("EngineContext.Current.ServiceProvider is not set: the host sets it at start.");

        var context = ServiceProvider.GetService<IHttpContextAccessor>()?.HttpContext;

        return context?.RequestServices ?? ServiceProvider.CreateScope().ServiceProvider;
    }

    public T Resolve<T>(IServiceScope scope = null) where T : class => (T)Resolve(typeof(T), scope);

    public object Resolve(Type type, IServiceScope scope = null) => GetServiceProvider(scope).GetRequiredService(type);
}

/// <summary>Access to the engine.</summary>
public static class EngineContext
{
    private static readonly Lazy<IEngine> _engine = new(() => new NopEngine());

    /// <summary>The one engine of the application.</summary>
    public static IEngine Current => _engine.Value;
}
