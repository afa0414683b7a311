// Stand-in of nopCommerce's picture service (Nop.Services.Media): pictures kept as files under the web root's
// images folder ("{id:0000000}_0.{ext}"), thumbnails under images/thumbs, URLs from the host's base URL.
using System.Globalization;
using Microsoft.AspNetCore.Http;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Media;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Seo;
using Nop.Services.Stores;

namespace Nop.Services.Media;

/// <summary>Pictures: their rows, their files and their URLs.</summary>
public interface IPictureService
{
    Task<Picture> GetPictureByIdAsync(int pictureId);

    Task<string> GetPictureSeNameAsync(string name);

    Task<Picture> InsertPictureAsync(byte[] pictureBinary, string mimeType, string seoFilename,
        string altAttribute = null, string titleAttribute = null, bool isNew = true, bool validateBinary = true);

    Task<Picture> UpdatePictureAsync(int pictureId, byte[] pictureBinary, string mimeType, string seoFilename,
        string altAttribute = null, string titleAttribute = null, bool isNew = true, bool validateBinary = true);

    Task<Picture> SetSeoFilenameAsync(int pictureId, string seoFilename);

    Task DeletePictureAsync(Picture picture);

    Task<string> GetPictureUrlAsync(int pictureId, int targetSize = 0, bool showDefaultPicture = true);

    Task<bool> IsStoreInDbAsync();
}

public class PictureService : IPictureService
{
    /// <summary>Longest SEO file name a picture keeps.</summary>
    protected const int SeoFilenameMaxLength = 100;

    protected readonly IRepository<Picture> _pictureRepository;
    protected readonly IRepository<ProductPicture> _productPictureRepository;
    protected readonly IRepository<ProductAttributeCombinationPicture> _combinationPictureRepository;
    protected readonly INopFileProvider _fileProvider;
    protected readonly IHttpContextAccessor _httpContextAccessor;
    protected readonly IStoreService _storeService;
    protected readonly IUrlRecordService _urlRecordService;

    public PictureService(IRepository<Picture> pictureRepository,
        IRepository<ProductPicture> productPictureRepository,
        IRepository<ProductAttributeCombinationPicture> combinationPictureRepository,
        INopFileProvider fileProvider,
        IHttpContextAccessor httpContextAccessor,
        IStoreService storeService,
        IUrlRecordService urlRecordService)
    {
        _pictureRepository = pictureRepository;
        _productPictureRepository = productPictureRepository;
        _combinationPictureRepository = combinationPictureRepository;
        _fileProvider = fileProvider;
        _httpContextAccessor = httpContextAccessor;
        _storeService = storeService;
        _urlRecordService = urlRecordService;
    }

    #region Utilities

    /// <summary>The file extension of a MIME type ("image/jpeg" → "jpeg", "image/svg+xml" → "svg").</summary>
    protected static string GetFileExtension(string mimeType)
    {
        var subtype = (mimeType ?? string.Empty).Split(';')[0].Trim().ToLowerInvariant();
        subtype = subtype.Contains('/') ? subtype[(subtype.IndexOf('/') + 1)..] : subtype;
        // nopCommerce maps pjpeg to jpg. Here both pjpeg and jpg become jpeg, and a missing or
        // empty type also gives jpeg, so "image/pjpeg" is stored as "…_0.jpeg".
        return subtype switch
        {
            "pjpeg" or "jpg" => "jpeg",
            "x-png" => "png",
            "svg+xml" => "svg",
            "x-icon" or "vnd.microsoft.icon" => "ico",
            "" => "jpeg",
            _ => new string(subtype.Where(char.IsLetterOrDigit).ToArray())
        };
    }

    /// <summary>The MIME type the picture bytes show by their signature, or null when they show none known.</summary>
    protected static string DetectMimeType(byte[] bytes)
    {
        if (bytes == null || bytes.Length < 4)
            return null;
        bool StartsWith(params byte[] signature) => bytes.Length >= signature.Length && bytes.AsSpan(0, signature.Length).SequenceEqual(signature);
        if (StartsWith(0xFF, 0xD8, 0xFF))
            return "image/jpeg";
        if (StartsWith(0x89, 0x50, 0x4E, 0x47))
            return "image/png";
        if (StartsWith(0x47, 0x49, 0x46, 0x38))
            return "image/gif";
        if (StartsWith(0x42, 0x4D))
            return "image/bmp";
        if (bytes.Length >= 12 && StartsWith(0x52, 0x49, 0x46, 0x46) && bytes.AsSpan(8, 4).SequenceEqual("WEBP"u8))
            return "image/webp";
        if (StartsWith(0x49, 0x49, 0x2A, 0x00) || StartsWith(0x4D, 0x4D, 0x00, 0x2A))
            return "image/tiff";
        if (StartsWith(0x00, 0x00, 0x01, 0x00))
            return "image/x-icon";
        return null;
    }

    protected virtual string ImagesPath => _fileProvider.GetAbsolutePath(NopMediaDefaults.ImagesPath);

    protected virtual string ThumbsPath => _fileProvider.GetAbsolutePath(NopMediaDefaults.ImageThumbsPath);

    protected virtual string GetOriginalFilePath(int pictureId, string mimeType) =>
        _fileProvider.Combine(ImagesPath, $"{pictureId.ToString("0000000", CultureInfo.InvariantCulture)}_0.{GetFileExtension(mimeType)}");

    protected virtual void SaveOriginalFile(int pictureId, byte[] bytes, string mimeType)
    {
        _fileProvider.CreateDirectory(ImagesPath);
        File.WriteAllBytes(GetOriginalFilePath(pictureId, mimeType), bytes ?? Array.Empty<byte>());
    }

    /// <summary>Deletes the files of a picture: its thumbnails, and its original too when asked.</summary>
    protected virtual void DeletePictureFiles(int pictureId, bool original)
    {
        var prefix = pictureId.ToString("0000000", CultureInfo.InvariantCulture) + "_";
        var folders = original ? new[] { ThumbsPath, ImagesPath } : new[] { ThumbsPath };
        foreach (var folder in folders.Where(_fileProvider.DirectoryExists))
        {
            foreach (var file in _fileProvider.GetFiles(folder, prefix + "*"))
            {
                var name = _fileProvider.GetFileName(file);
                if (folder == ImagesPath && !name.StartsWith(prefix + "0.", StringComparison.Ordinal))
                    continue;
                _fileProvider.DeleteFile(file);
            }
        }
    }

    /// <summary>The store's base URL with a trailing slash: the current request's, else the store's.</summary>
    protected virtual async Task<string> GetStoreLocationAsync()
    {
        var request = _httpContextAccessor.HttpContext?.Request;
        if (request != null && request.Host.HasValue)
            return $"{request.Scheme}://{request.Host.Value}{request.PathBase.Value}/";

        var url = (await _storeService.GetAllStoresAsync()).FirstOrDefault()?.Url;
        if (string.IsNullOrEmpty(url))
            return "/";
        return url.EndsWith('/') ? url : url + "/";
    }

    protected virtual async Task<string> NormalizeSeoFilenameAsync(string seoFilename)
    {
        var name = await _urlRecordService.GetSeNameAsync(seoFilename ?? string.Empty, true, false);
        return name.Length > SeoFilenameMaxLength ? name[..SeoFilenameMaxLength].TrimEnd('-') : name;
    }

    #endregion

    #region Methods

    public virtual Task<Picture> GetPictureByIdAsync(int pictureId) => _pictureRepository.GetByIdAsync(pictureId);

    /// <summary>A file-name-safe SEO name for a picture.</summary>
    public virtual Task<string> GetPictureSeNameAsync(string name) => NormalizeSeoFilenameAsync(name);

    /// <summary>Inserts the picture row and writes its file; with validateBinary the MIME type follows the bytes' own signature.</summary>
    public virtual async Task<Picture> InsertPictureAsync(byte[] pictureBinary, string mimeType, string seoFilename,
        string altAttribute = null, string titleAttribute = null, bool isNew = true, bool validateBinary = true)
    {
        // With validateBinary, nopCommerce shrinks an oversized picture to its configured maximum
        // size. Here the bytes are always stored unchanged, and only their signature may replace
        // the given MIME type: PNG bytes sent as "image/jpeg" are stored as "image/png".
        mimeType = (validateBinary ? DetectMimeType(pictureBinary) : null) ?? (string.IsNullOrEmpty(mimeType) ? "image/jpeg" : mimeType.Trim());

        var picture = new Picture
        {
            MimeType = mimeType.Length > 40 ? mimeType[..40] : mimeType,
            SeoFilename = await NormalizeSeoFilenameAsync(seoFilename),
            AltAttribute = altAttribute,
            TitleAttribute = titleAttribute,
            IsNew = isNew
        };
        await _pictureRepository.InsertAsync(picture);
        SaveOriginalFile(picture.Id, pictureBinary, picture.MimeType);
        return picture;
    }

    /// <summary>Replaces the picture's bytes and attributes; its old files go.</summary>
    public virtual async Task<Picture> UpdatePictureAsync(int pictureId, byte[] pictureBinary, string mimeType, string seoFilename,
        string altAttribute = null, string titleAttribute = null, bool isNew = true, bool validateBinary = true)
    {
        var picture = await GetPictureByIdAsync(pictureId);
        if (picture == null)
            return null;

        mimeType = (validateBinary ? DetectMimeType(pictureBinary) : null) ?? (string.IsNullOrEmpty(mimeType) ? picture.MimeType : mimeType.Trim());

        DeletePictureFiles(picture.Id, true);
        picture.MimeType = mimeType.Length > 40 ? mimeType[..40] : mimeType;
        picture.SeoFilename = await NormalizeSeoFilenameAsync(seoFilename);
        picture.AltAttribute = altAttribute;
        picture.TitleAttribute = titleAttribute;
        picture.IsNew = isNew;
        await _pictureRepository.UpdateAsync(picture);
        SaveOriginalFile(picture.Id, pictureBinary, picture.MimeType);
        return picture;
    }

    /// <summary>Sets the picture's SEO file name; its thumbnails (named after it) go.</summary>
    public virtual async Task<Picture> SetSeoFilenameAsync(int pictureId, string seoFilename)
    {
        var picture = await GetPictureByIdAsync(pictureId);
        if (picture == null)
            return null;

        seoFilename = await NormalizeSeoFilenameAsync(seoFilename);
        if (seoFilename != picture.SeoFilename)
        {
            DeletePictureFiles(picture.Id, false);
            picture.SeoFilename = seoFilename;
            await _pictureRepository.UpdateAsync(picture);
        }

        return picture;
    }

    /// <summary>Deletes the picture's files, its row and the product and combination links to it.</summary>
    public virtual async Task DeletePictureAsync(Picture picture)
    {
        ArgumentNullException.ThrowIfNull(picture);
        DeletePictureFiles(picture.Id, true);
        await _productPictureRepository.DeleteAsync(pp => pp.PictureId == picture.Id);
        await _combinationPictureRepository.DeleteAsync(cp => cp.PictureId == picture.Id);
        await _pictureRepository.DeleteAsync(picture);
    }

    /// <summary>
    /// The URL of the picture's thumbnail of the given size ("{id}_{seo}_{size}.{ext}" under images/thumbs), written
    /// from the original when missing (the stand-in has no image library, so a thumbnail keeps the original's pixels).
    /// A missing picture gives the default image's URL, or an empty string without showDefaultPicture.
    /// </summary>
    public virtual async Task<string> GetPictureUrlAsync(int pictureId, int targetSize = 0, bool showDefaultPicture = true)
    {
        var picture = await GetPictureByIdAsync(pictureId);
        var originalPath = picture == null ? null : GetOriginalFilePath(picture.Id, picture.MimeType);
        if (picture == null || !_fileProvider.FileExists(originalPath))
        {
            if (!showDefaultPicture || !_fileProvider.FileExists(_fileProvider.Combine(ImagesPath, NopMediaDefaults.DefaultImageFileName)))
                return string.Empty;
            // nopCommerce gives a thumbnail of the default image resized to targetSize. This stub
            // gives the default image's own URL at every size.
            return await GetStoreLocationAsync() + NopMediaDefaults.ImagesPath + "/" + NopMediaDefaults.DefaultImageFileName;
        }

        if (picture.IsNew)
        {
            DeletePictureFiles(picture.Id, false);
            picture.IsNew = false;
            await _pictureRepository.UpdateAsync(picture);
        }

        // nopCommerce leaves the size out of the name when targetSize is 0. This always appends
        // it, so picture 12 with SEO name "red-shoe", type image/png and size 0 gives
        // "0000012_red-shoe_0.png".
        var thumbName = picture.Id.ToString("0000000", CultureInfo.InvariantCulture)
            + (string.IsNullOrEmpty(picture.SeoFilename) ? string.Empty : "_" + picture.SeoFilename)
            + "_" + Math.Max(targetSize, 0).ToString(CultureInfo.InvariantCulture)
            + "." + GetFileExtension(picture.MimeType);
        var thumbPath = _fileProvider.Combine(ThumbsPath, thumbName);
        if (!_fileProvider.FileExists(thumbPath))
        {
            _fileProvider.CreateDirectory(ThumbsPath);
            _fileProvider.FileCopy(originalPath, thumbPath, true);
        }

        return await GetStoreLocationAsync() + NopMediaDefaults.ImageThumbsPath + "/" + Uri.EscapeDataString(thumbName);
    }

    /// <summary>Whether picture bytes are kept in the database: this stand-in keeps them as files.</summary>
    public virtual Task<bool> IsStoreInDbAsync() => Task.FromResult(false);

    #endregion
}
