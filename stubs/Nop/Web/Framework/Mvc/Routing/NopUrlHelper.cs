// Stand-in of nopCommerce's URL helper (Nop.Web.Framework.Mvc.Routing): the path of a named route, through ASP.NET Core's LinkGenerator.
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Nop.Web.Framework.Mvc.Routing;

/// <summary>Builds URLs of named routes.</summary>
public interface INopUrlHelper
{
    /// <summary>Path of the route named <paramref name="routeName"/> with the given values; null when no route matches.</summary>
    string RouteUrl(string routeName, object values = null);
}

/// <summary>Builds URLs through <see cref="LinkGenerator"/>, with the current request's path base and ambient values when there is a request.</summary>
public class NopUrlHelper : INopUrlHelper
{
    protected readonly IHttpContextAccessor _httpContextAccessor;
    protected readonly LinkGenerator _linkGenerator;

    public NopUrlHelper(IHttpContextAccessor httpContextAccessor, LinkGenerator linkGenerator)
    {
        _httpContextAccessor = httpContextAccessor;
        _linkGenerator = linkGenerator;
    }

    public virtual string RouteUrl(string routeName, object values = null)
    {
        var httpContext = _httpContextAccessor.HttpContext;

        return httpContext != null
            ? _linkGenerator.GetPathByRouteValues(httpContext, routeName, values)
            : _linkGenerator.GetPathByRouteValues(routeName, values);
    }
}
