// Stand-in of nopCommerce's CheckPermission filter (Nop.Web.Framework.Mvc.Filters): the action runs only when the current customer has the permission.
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;
using Nop.Services.Security;

namespace Nop.Web.Framework.Mvc.Filters;

/// <summary>
/// Asks <see cref="IPermissionService"/> whether the current customer has the named permission before the action runs;
/// answers 403 when not.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
public sealed class CheckPermissionAttribute : Attribute, IAsyncAuthorizationFilter
{
    public CheckPermissionAttribute(string permissionSystemName)
    {
        PermissionSystemName = permissionSystemName;
    }

    /// <summary>System name of the permission.</summary>
    public string PermissionSystemName { get; }

    public async Task OnAuthorizationAsync(AuthorizationFilterContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        if (string.IsNullOrEmpty(PermissionSystemName))
            return;

        var permissionService = context.HttpContext.RequestServices.GetRequiredService<IPermissionService>();
        if (!await permissionService.AuthorizeAsync(PermissionSystemName))
            context.Result = new StatusCodeResult(StatusCodes.Status403Forbidden);
    }
}
