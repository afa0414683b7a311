// Stand-in of nopCommerce's ParameterBasedOnFormName filter (Nop.Web.Framework.Mvc.Filters): sets a bool action argument from the submit button posted.
using Microsoft.AspNetCore.Mvc.Filters;

namespace Nop.Web.Framework.Mvc.Filters;

/// <summary>
/// Sets the action's bool argument <see cref="ActionParameterName"/> to whether the posted form holds a key that
/// starts with <see cref="FormKeyName"/> (e.g. the "save-continue" button).
/// </summary>
[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
public sealed class ParameterBasedOnFormNameAttribute : Attribute, IActionFilter
{
    public ParameterBasedOnFormNameAttribute(string formKeyName, string actionParameterName)
    {
        FormKeyName = formKeyName;
        ActionParameterName = actionParameterName;
    }

    /// <summary>Start of the form key looked for.</summary>
    public string FormKeyName { get; }

    /// <summary>Name of the action's bool parameter that is set.</summary>
    public string ActionParameterName { get; }

    public void OnActionExecuting(ActionExecutingContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        var request = context.HttpContext.Request;
        var posted = request.HasFormContentType &&
            request.Form.Keys.Any(key => key.StartsWith(FormKeyName, StringComparison.OrdinalIgnoreCase));

        context.ActionArguments[ActionParameterName] = posted;
    }

    public void OnActionExecuted(ActionExecutedContext context)
    {
    }
}
