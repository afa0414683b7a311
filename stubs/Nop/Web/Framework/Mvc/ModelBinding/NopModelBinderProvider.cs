// Stand-in of nopCommerce's model binding of strings (Nop.Web.Framework.Mvc.ModelBinding): posted strings are trimmed unless the property carries [NoTrim].
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.ModelBinding.Binders;
using Microsoft.AspNetCore.Mvc.ModelBinding.Metadata;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Nop.Web.Framework.Mvc.ModelBinding;

/// <summary>
/// Gives string properties of posted models a binder that trims the value; a property marked
/// <see cref="NoTrimAttribute"/> keeps MVC's own binder. The host inserts it first in MvcOptions.ModelBinderProviders.
/// </summary>
public class NopModelBinderProvider : IModelBinderProvider
{
    public IModelBinder GetBinder(ModelBinderProviderContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        if (context.Metadata.ModelType != typeof(string) || context.Metadata.MetadataKind != ModelMetadataKind.Property)
            return null;

        if (context.Metadata is DefaultModelMetadata metadata &&
            metadata.Attributes.PropertyAttributes?.OfType<NoTrimAttribute>().Any() == true)
            return null;

        var loggerFactory = context.Services.GetRequiredService<ILoggerFactory>();

        return new NopStringTrimmingModelBinder(new SimpleTypeModelBinder(typeof(string), loggerFactory));
    }
}

/// <summary>Binds a string as MVC does, then trims it.</summary>
public class NopStringTrimmingModelBinder : IModelBinder
{
    protected readonly IModelBinder _innerBinder;

    public NopStringTrimmingModelBinder(IModelBinder innerBinder)
    {
        _innerBinder = innerBinder;
    }

    public async Task BindModelAsync(ModelBindingContext bindingContext)
    {
        await _innerBinder.BindModelAsync(bindingContext);

        if (bindingContext.Result.IsModelSet && bindingContext.Result.Model is string value)
            bindingContext.Result = ModelBindingResult.Success(value.Trim());
    }
}
