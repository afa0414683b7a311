// Stand-in of nopCommerce's file provider (Nop.Core.Infrastructure): file and directory access under the app's folders.
using System.Text;
using Microsoft.AspNetCore.Hosting;

namespace Nop.Core.Infrastructure;

/// <summary>File and directory access; virtual paths map under the app's content root.</summary>
public interface INopFileProvider
{
    /// <summary>The web root (where public files such as images live).</summary>
    string WebRootPath { get; }

    string Combine(params string[] paths);

    void CreateDirectory(string path);

    void DeleteDirectory(string path);

    void DeleteFile(string filePath);

    bool DirectoryExists(string path);

    void FileCopy(string sourceFileName, string destFileName, bool overwrite = false);

    bool FileExists(string filePath);

    long FileLength(string path);

    string GetAbsolutePath(params string[] paths);

    string GetFileName(string path);

    string[] GetFiles(string directoryPath, string searchPattern = "", bool topDirectoryOnly = true);

    DateTime GetLastWriteTimeUtc(string path);

    string MapPath(string path);

    Task<string> ReadAllTextAsync(string path, Encoding encoding);

    Task WriteAllTextAsync(string path, string contents, Encoding encoding);
}

/// <summary>File provider over the local disk, rooted at the app's content root.</summary>
public class NopFileProvider : INopFileProvider
{
    protected readonly string _root;

    public NopFileProvider(IWebHostEnvironment webHostEnvironment)
    {
        _root = webHostEnvironment.ContentRootPath;
        WebRootPath = string.IsNullOrEmpty(webHostEnvironment.WebRootPath)
            ? Path.Combine(_root, "wwwroot")
            : webHostEnvironment.WebRootPath;
    }

    public string WebRootPath { get; }

    public virtual string Combine(params string[] paths)
    {
        var path = Path.Combine(paths.Where(p => !string.IsNullOrEmpty(p)).ToArray());
        return Path.DirectorySeparatorChar == '/' ? path.Replace('\\', '/') : path;
    }

    public virtual void CreateDirectory(string path)
    {
        if (!Directory.Exists(path))
            Directory.CreateDirectory(path);
    }

    public virtual void DeleteDirectory(string path)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        if (Directory.Exists(path))
            Directory.Delete(path, true);
    }

    public virtual void DeleteFile(string filePath)
    {
        if (File.Exists(filePath))
            File.Delete(filePath);
    }

    public virtual bool DirectoryExists(string path) => Directory.Exists(path);

    public virtual void FileCopy(string sourceFileName, string destFileName, bool overwrite = false) =>
        File.Copy(sourceFileName, destFileName, overwrite);

    public virtual bool FileExists(string filePath) => File.Exists(filePath);

    public virtual long FileLength(string path) => File.Exists(path) ? new FileInfo(path).Length : -1;

    public virtual string GetAbsolutePath(params string[] paths)
    {
        var parts = paths.Where(p => !string.IsNullOrEmpty(p)).ToList();
        if (parts.Count == 0 || !Path.IsPathRooted(parts[0]))
            parts.Insert(0, WebRootPath);

        return Combine(parts.ToArray());
    }

    public virtual string GetFileName(string path) => Path.GetFileName(path);

    public virtual string[] GetFiles(string directoryPath, string searchPattern = "", bool topDirectoryOnly = true) =>
        Directory.GetFiles(directoryPath, string.IsNullOrEmpty(searchPattern) ? "*" : searchPattern,
            topDirectoryOnly ? SearchOption.TopDirectoryOnly : SearchOption.AllDirectories);

    public virtual DateTime GetLastWriteTimeUtc(string path) => File.GetLastWriteTimeUtc(path);

    /// <summary>Maps a virtual path ("~/App_Data/x", "/x" or "x") to a physical path under the content root.</summary>
    public virtual string MapPath(string path)
    {
        // A trailing slash in the virtual path is dropped here, whereas nopCommerce's MapPath adds
        // a directory separator to the result when the path ends with a slash.
        path = (path ?? string.Empty).Replace("~/", string.Empty).TrimStart('~', '/', '\\');
        return Combine(_root, path.Replace('/', Path.DirectorySeparatorChar));
    }

    public virtual Task<string> ReadAllTextAsync(string path, Encoding encoding) => File.ReadAllTextAsync(path, encoding);

    public virtual Task WriteAllTextAsync(string path, string contents, Encoding encoding) =>
        File.WriteAllTextAsync(path, contents, encoding);
}
