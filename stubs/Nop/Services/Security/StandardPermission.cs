// Stand-in of nopCommerce's standard permissions (Nop.Services.Security): the permission names the plug-in checks.
namespace Nop.Services.Security;

/// <summary>System names of the standard permissions.</summary>
public static partial class StandardPermission
{
    /// <summary>Permissions of the configuration area.</summary>
    public static partial class Configuration
    {
        public const string MANAGE_PLUGINS = "Configuration.ManagePlugins";
    }
}
