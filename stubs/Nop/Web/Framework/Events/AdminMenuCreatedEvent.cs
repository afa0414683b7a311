// Stand-in of nopCommerce's admin menu event (Nop.Web.Framework.Events): published once the admin menu is built, so consumers can add nodes.
using Nop.Web.Framework.Menu;

namespace Nop.Web.Framework.Events;

/// <summary>The admin menu has been built; consumers may add nodes to <see cref="RootMenuItem"/>.</summary>
public class AdminMenuCreatedEvent
{
    public AdminMenuCreatedEvent(AdminMenuItem rootMenuItem)
    {
        RootMenuItem = rootMenuItem;
    }

    /// <summary>Root node of the menu.</summary>
    public AdminMenuItem RootMenuItem { get; }
}
