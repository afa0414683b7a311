// Stand-in of nopCommerce's route provider contract (Nop.Web.Framework.Mvc.Routing): a plug-in maps its routes; the host calls every one by Priority.
using Microsoft.AspNetCore.Routing;

namespace Nop.Web.Framework.Mvc.Routing;

/// <summary>Maps routes of a plug-in. The host calls each provider's <see cref="RegisterRoutes"/>, higher <see cref="Priority"/> first.</summary>
public interface IRouteProvider
{
    /// <summary>Maps the routes.</summary>
    void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder);

    /// <summary>Priority of the provider.</summary>
    int Priority { get; }
}
