/*
 * Adds this plugin's entries to the admin menu each time the menu is built, but only for users
 * allowed to manage plugins. It finds a top-level grouping node by system name under the root, or
 * creates it. It then adds one localized node for this plugin beneath that grouping node and
 * re-sorts the grouping node's children by title. Last, it hangs five localized links under the
 * plugin node. Nothing is kept between events, so every call builds its nodes again on the menu it
 * receives.
 */
using Nop.Services.Events;
using Nop.Services.Localization;
using Nop.Services.Security;
using Nop.Web.Framework.Events;
using Nop.Web.Framework.Menu;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Infrastructure
{
    public class AdminMenuCreatedEventConsumer : IConsumer<AdminMenuCreatedEvent>
    {
        private readonly ILocalizationService _localizationService;
        private readonly IPermissionService _permissionService;

        public AdminMenuCreatedEventConsumer(ILocalizationService localizationService,
            IPermissionService permissionService)
        {
            _localizationService = localizationService;
            _permissionService = permissionService;
        }

        public async Task HandleEventAsync(AdminMenuCreatedEvent eventMessage)
        {
            var rootMenuItem = eventMessage.RootMenuItem;

            // Without a root node there is nowhere to attach entries, so the handler returns and
            // leaves the menu unchanged.
            if (rootMenuItem == null)
                return;

            //check permissions
            if (!await _permissionService.AuthorizeAsync(StandardPermission.Configuration.MANAGE_PLUGINS))
                return;

            // The match is by system name, so handlers that use the same name share one grouping
            // node instead of each adding its own; if several match, only the first is used.
            var zendatraMenuItem = rootMenuItem.ChildNodes.FirstOrDefault(x => x.SystemName == "ZENDATRA");

            if (zendatraMenuItem == null)
            {
                // The new node has a title and icon but no Url, so it serves only as a header that
                // groups its children.
                zendatraMenuItem = new AdminMenuItem
                {
                    Visible = true,
                    SystemName = "ZENDATRA",
                    Title = "ZENDATRA",
                    IconClass = "fa-firefox-browser"
                };

                rootMenuItem.ChildNodes.Add(zendatraMenuItem);
            }

            var pluginMenuItem = new AdminMenuItem
            {
                Title = await _localizationService.GetResourceAsync("Admin.Plugins.SquarespaceMigration"),
                Visible = true,
                SystemName = "SquarespaceMigration.PluginMenuItem",
                IconClass = "nav-icon fas fa-box-open"
            };

            zendatraMenuItem.ChildNodes
                .Add(pluginMenuItem);

            // The sorted result replaces the list, which puts the plugin node among its siblings
            // alphabetically; titles come from localization, so the order can change with the
            // language.
            zendatraMenuItem.ChildNodes = zendatraMenuItem.ChildNodes
                .OrderBy(p => p.Title)
                .ToList();

            // Each tuple holds a resource key suffix, an admin URL and a system name; for example,
            // "Logs" is looked up as MelveVo.SquarespaceMigration.AdminMenu.Logs.
            var subMenus = new[]
            {
                ("Dashboard", "/Admin/SquarespaceMigrationRun/Index", "SquarespaceMigration.DashboardMenuItem"),
                ("Migration", "/Admin/SquarespaceMigrationMap/List", "SquarespaceMigration.MigrationMenuItem"),
                ("Redirects", "/Admin/SquarespaceMigrationRedirect/List", "SquarespaceMigration.RedirectsMenuItem"),
                ("Configuration", "/Admin/SquarespaceMigrationSettings/Configure", "SquarespaceMigration.ConfigurationMenuItem"),
                ("Logs", "/Admin/SquarespaceMigrationLog/List", "SquarespaceMigration.LogsMenuItem")
            };

            // Child links are added in array order and are not sorted afterwards.
            foreach (var (key, url, systemName) in subMenus)
            {
                pluginMenuItem.ChildNodes.Add(new AdminMenuItem
                {
                    Title = await _localizationService.GetResourceAsync($"MelveVo.SquarespaceMigration.AdminMenu.{key}"),
                    Url = url,
                    Visible = true,
                    SystemName = systemName,
                    IconClass = "fa-circle-o"
                });
            }
        }
    }
}
