// Stand-in of nopCommerce's admin: a plain page listing the plug-in (configure link, install, uninstall, update)
// and the admin menu that the event consumers build.
using System.Net;
using System.Text;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit;
using Nop.Services.Events;
using Nop.Web.Framework.Events;
using Nop.Web.Framework.Menu;

namespace Nop.Web.Host;

public static class AdminPage
{
    public static async Task<IResult> RenderAsync(HttpContext httpContext, PluginManager pluginManager)
    {
        var services = httpContext.RequestServices;
        var html = new StringBuilder("<!DOCTYPE html><html><head><title>Administration</title></head><body><h1>Administration</h1>");

        var installed = await pluginManager.IsInstalledAsync();
        if (installed)
        {
            // The root menu starts empty, so only items added by event consumers are shown.
            // nopCommerce fills the root with its own admin sitemap before it raises
            // AdminMenuCreatedEvent.
            var root = new AdminMenuItem { SystemName = "Home", Title = "Home", Visible = true };
            var menuEvent = new AdminMenuCreatedEvent(root);
            foreach (var consumer in services.GetServices<IConsumer<AdminMenuCreatedEvent>>())
                await consumer.HandleEventAsync(menuEvent);
            html.Append("<nav id=\"admin-menu\">");
            AppendMenu(html, root.ChildNodes);
            html.Append("</nav>");
        }

        html.Append("<h2>Plugins</h2><table id=\"plugins\"><tr><th>System name</th><th>Version</th><th>Installed</th><th></th></tr>");
        html.Append($"<tr><td>{PluginManager.SystemName}</td><td>{PluginManager.TargetVersion}</td><td>{installed}</td><td>");
        if (installed)
        {
            var url = services.GetRequiredService<SquarespaceMigrationPlugin>().GetConfigurationPageUrl();
            html.Append($"<a id=\"configure\" href=\"{WebUtility.HtmlEncode(url)}\">Configure</a> ");
            html.Append(ActionForm("uninstall", "Uninstall")).Append(ActionForm("update", "Update"));
        }
        else
            html.Append(ActionForm("install", "Install"));
        html.Append("</td></tr></table></body></html>");
        return Results.Content(html.ToString(), "text/html");
    }

    /// <summary>
    /// The action is applied at once, followed by a redirect to /Admin. nopCommerce instead marks
    /// the plugin and applies the change when the application restarts.
    /// </summary>
    public static async Task<IResult> PluginActionAsync(string action, PluginManager pluginManager)
    {
        var installed = await pluginManager.IsInstalledAsync();
        switch (action.ToLowerInvariant())
        {
            case "install" when !installed:
                await pluginManager.InstallAsync();
                break;
            case "uninstall" when installed:
                await pluginManager.UninstallAsync();
                break;
            case "update" when installed:
                await pluginManager.UpdateAsync();
                break;
            default:
                return Results.BadRequest($"Can't {action} the plug-in now.");
        }
        return Results.Redirect("/Admin");
    }

    private static string ActionForm(string action, string title) =>
        $"<form method=\"post\" action=\"/Admin/Plugin/{action}\" style=\"display:inline\"><button type=\"submit\" name=\"{action}\">{title}</button></form>";

    private static void AppendMenu(StringBuilder html, IEnumerable<AdminMenuItem> items)
    {
        html.Append("<ul>");
        foreach (var item in items.Where(i => i.Visible))
        {
            html.Append("<li>");
            html.Append(string.IsNullOrEmpty(item.Url)
                ? WebUtility.HtmlEncode(item.Title)
                : $"<a href=\"{WebUtility.HtmlEncode(item.Url)}\" data-system-name=\"{WebUtility.HtmlEncode(item.SystemName)}\">{WebUtility.HtmlEncode(item.Title)}</a>");
            if (item.ChildNodes?.Count > 0)
                AppendMenu(html, item.ChildNodes);
            html.Append("</li>");
        }
        html.Append("</ul>");
    }
}
