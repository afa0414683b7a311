/*
 * Stores only the showDebugInfo flag from the form, always under store 0 whatever store scope is
 * active, and then clears the settings cache.
 */
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Areas.Admin.Models;
using Microsoft.AspNetCore.Mvc;
using Nop.Services.Configuration;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Controllers;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Areas.Admin.Controllers
{
    public partial class SquarespaceMigrationSettingsController : BaseAdminController
    {
        /// <summary>
        /// Method to save configuration data
        /// </summary>
        [HttpPost]
        [AuthorizeAdmin]
        [AdminAntiForgery]

        protected async Task SaveDebugSettingsAsync(ConfigurationModel model)
        {
            //save settings
            var settings = await _migrationSettingsService.LoadAsync();
            settings.showDebugInfo = model.showDebugInfo;
            // clearCache: false skips the reset inside this call; the ClearSettingsCacheAsync call
            // below performs it once.
            await _settingService.SaveSettingAsync(settings, configuration => configuration.showDebugInfo, 0, clearCache: false);
            await ClearSettingsCacheAsync();

        }
    }
}
