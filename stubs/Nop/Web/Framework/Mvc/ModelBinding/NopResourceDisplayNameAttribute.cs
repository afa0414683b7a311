// Stand-in of nopCommerce's NopResourceDisplayName attribute (Nop.Web.Framework.Mvc.ModelBinding): a display name read from the locale resources.
using System.ComponentModel;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Nop.Services.Localization;

namespace Nop.Web.Framework.Mvc.ModelBinding;

/// <summary>
/// Display name whose value is the locale resource of <see cref="ResourceKey"/>, looked up through the current
/// request's <see cref="ILocalizationService"/>; without a request or service it is the key itself.
/// </summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Event)]
public sealed class NopResourceDisplayNameAttribute : DisplayNameAttribute
{
    public NopResourceDisplayNameAttribute(string resourceKey) : base(resourceKey)
    {
        ResourceKey = resourceKey;
    }

    /// <summary>Key of the locale resource.</summary>
    public string ResourceKey { get; }

    /// <summary>The resource's text for the current request's language, else the key.</summary>
    public override string DisplayName
    {
        get
        {
            // HttpContextAccessor keeps the current context in a static async-local, so a new instance sees it
            // wherever the host registered IHttpContextAccessor.
            var services = new HttpContextAccessor().HttpContext?.RequestServices;
            var localizationService = services?.GetService<ILocalizationService>();
            if (localizationService == null)
                return ResourceKey;

            var text = localizationService.GetResourceAsync(ResourceKey).GetAwaiter().GetResult();

            return string.IsNullOrEmpty(text) ? ResourceKey : text;
        }
    }
}
