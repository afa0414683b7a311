// Stand-in of nopCommerce's HTTP client setup (Nop.Web.Framework.Infrastructure.Extensions): the host has no proxy settings, so clients go direct.
using Microsoft.Extensions.DependencyInjection;

namespace Nop.Web.Framework.Infrastructure.Extensions;

public static class HttpClientBuilderExtensions
{
    /// <summary>Applies the host's proxy settings to the client: the stand-in host has none, so the builder is returned as it is.</summary>
    public static IHttpClientBuilder WithProxy(this IHttpClientBuilder httpClientBuilder)
    {
        return httpClientBuilder;
    }
}
