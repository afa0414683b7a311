// Stands in for nopCommerce's media domain types (Nop.Core.Domain.Media).
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Media;

/// <summary>A picture.</summary>
public partial class Picture : BaseEntity
{
    public string MimeType { get; set; }
    public string SeoFilename { get; set; }
    public string AltAttribute { get; set; }
    public string TitleAttribute { get; set; }
    public bool IsNew { get; set; }
}

/// <summary>A downloadable file (or a link to one).</summary>
public partial class Download : BaseEntity
{
    public Guid DownloadGuid { get; set; }
    public bool UseDownloadUrl { get; set; }
    public string DownloadUrl { get; set; }
    public byte[] DownloadBinary { get; set; }
    public string ContentType { get; set; }
    public string Filename { get; set; }
    public string Extension { get; set; }
    public bool IsNew { get; set; }
}

/// <summary>A video of a product.</summary>
public partial class Video : BaseEntity
{
}

/// <summary>Media settings.</summary>
public partial class MediaSettings : ISettings
{
    public bool AllowSvgUploads { get; set; }
}
