// Stand-in of nopCommerce's media defaults and image path helper (Nop.Services.Media).
using Nop.Core.Domain.Media;
using Nop.Core.Infrastructure;

namespace Nop.Services.Media;

/// <summary>Where pictures live, relative to the web root.</summary>
public static partial class NopMediaDefaults
{
    /// <summary>Folder of the original picture files.</summary>
    public static string ImagesPath => "images";

    /// <summary>Folder of the picture thumbnails.</summary>
    public static string ImageThumbsPath => "images/thumbs";

    /// <summary>File name of the image shown for a missing picture.</summary>
    public static string DefaultImageFileName => "default-image.png";
}

/// <summary>Picture paths on disk.</summary>
public static class NopFileProviderExtensions
{
    /// <summary>The absolute path of the folder of the original picture files.</summary>
    public static string GetLocalImagesPath(this INopFileProvider fileProvider, MediaSettings mediaSettings) =>
        fileProvider.GetAbsolutePath(NopMediaDefaults.ImagesPath);
}
