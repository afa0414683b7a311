// Stand-in of nopCommerce's MimeTypes (Nop.Core): the MIME type names the plug-in uses.
namespace Nop.Core;

/// <summary>MIME type names.</summary>
public static partial class MimeTypes
{
    public const string ImageSvg = "image/svg+xml";
}
