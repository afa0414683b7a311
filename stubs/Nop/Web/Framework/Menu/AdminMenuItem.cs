// Stand-in of nopCommerce's admin menu item (Nop.Web.Framework.Menu): one node of the admin menu tree.
namespace Nop.Web.Framework.Menu;

/// <summary>A node of the admin menu.</summary>
public class AdminMenuItem
{
    /// <summary>System name that identifies the node.</summary>
    public string SystemName { get; set; }

    /// <summary>Text shown.</summary>
    public string Title { get; set; }

    /// <summary>Link of the node, if any.</summary>
    public string Url { get; set; }

    /// <summary>Whether the node is shown.</summary>
    public bool Visible { get; set; }

    /// <summary>CSS class of the node's icon.</summary>
    public string IconClass { get; set; }

    /// <summary>Child nodes.</summary>
    public List<AdminMenuItem> ChildNodes { get; set; } = new();
}
