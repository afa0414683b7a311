// Stand-in of nopCommerce's area names (Nop.Web.Framework.AreaNames): the admin area's name.
namespace Nop.Web.Framework;

/// <summary>Names of the host's MVC areas.</summary>
public static class AreaNames
{
    /// <summary>The admin area.</summary>
    public const string ADMIN = "Admin";
}
