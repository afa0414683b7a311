// Stand-in of nopCommerce's FormValueRequired selector (Nop.Web.Framework.Mvc.Filters): picks the action by the submit button the form posted.
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.ActionConstraints;
using Microsoft.AspNetCore.Routing;

namespace Nop.Web.Framework.Mvc.Filters;

/// <summary>
/// The action can be selected only for a posted form that holds one of the named keys (the name of the submit
/// button pressed). Several actions can share one action name and differ by button.
/// </summary>
[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
public sealed class FormValueRequiredAttribute : ActionMethodSelectorAttribute
{
    public FormValueRequiredAttribute(params string[] submitButtonNames)
    {
        SubmitButtonNames = submitButtonNames ?? [];
    }

    /// <summary>Form keys, one of which must be posted.</summary>
    public string[] SubmitButtonNames { get; }

    public override bool IsValidForRequest(RouteContext routeContext, ActionDescriptor action)
    {
        var request = routeContext.HttpContext.Request;
        if (!HttpMethods.IsPost(request.Method) || !request.HasFormContentType)
            return false;

        var form = request.Form;

        return SubmitButtonNames.Any(name => form.Keys.Any(key => string.Equals(key, name, StringComparison.OrdinalIgnoreCase)));
    }
}
