using Nop.Core.Infrastructure;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Logger;

/// <summary>
/// Plugin logger
/// </summary>
public class ZENDATRALogger
{
    #region Constants

    /// <summary>
    /// Maximum size of the log file in bytes (10 MB). When the current file exceeds this value it is archived and a new file is started.
    /// </summary>
    private const long LogMaxSizeBytes = 10L * 1024 * 1024;

    #endregion

    #region Fields

    private readonly bool _showDebugInfo;
    private static string? _logFilePath;
    private static readonly SemaphoreSlim _logLock = new(1, 1);

    #endregion

    #region Ctor

    /// <summary>
    /// Creates an instance of <see cref="ZENDATRALogger"/>
    /// </summary>
    /// <param name="showDebugInfo">Show debug info</param>
    public ZENDATRALogger(bool showDebugInfo = false)
    {
        _showDebugInfo = showDebugInfo;
    }

    #endregion

    #region Methods

    private static string ResolveLogFilePath()
    {
        if (_logFilePath is not null) return _logFilePath;
        var systemName = PluginLog.SystemName.Replace(PluginLog.AppNamePrefix, string.Empty);
        if (systemName.Length == 0) systemName = "app";
        _logFilePath = EngineContext.Current.Resolve<INopFileProvider>().MapPath(PluginLog.DirectoryPath + "/log-" + systemName + PluginLog.Extension);
        Directory.CreateDirectory(Path.GetDirectoryName(_logFilePath));
        return _logFilePath;
    }

    private static string GetBackupLogFilePath()
    {
        return Path.ChangeExtension(ResolveLogFilePath(), PluginLog.BackupExtension);
    }

    /// <summary>
    /// Writes a line in the plugin log
    /// </summary>
    /// <param name="message">Message</param>
    public async Task LogMessageAsync(string message)
    {
        try
        {
            // Skip disk I/O for outputs the plugin does not want to record
            if (!_showDebugInfo)
                return;

            message = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}]{Environment.NewLine}{message}";

            await _logLock.WaitAsync();
            try
            {
                // When the log file is too large, archive it and start a new one
                var info = new FileInfo(ResolveLogFilePath());
                if (info.Exists && info.Length > LogMaxSizeBytes)
                    File.Move(info.FullName, GetBackupLogFilePath(), true);

                using var fs = new FileStream(info.FullName, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
                using var sw = new StreamWriter(fs);
                await sw.WriteLineAsync(message);
            }
            finally
            {
                _logLock.Release();
            }
        }
        catch
        {
            // The disk may be full, the file may be readonly or in use by the antivirus;
            // a logging failure must never break the import it observes
        }
    }

    /// <summary>
    /// Clears the log file
    /// </summary>
    /// <returns>Task with error message if something wrong</returns>
    public async Task<string> ClearLogFileAsync()
    {
        await _logLock.WaitAsync();
        try
        {
            foreach (var filePath in new[] { ResolveLogFilePath(), GetBackupLogFilePath() })
                if (File.Exists(filePath))
                    File.Delete(filePath);
            return string.Empty;
        }
        catch (Exception exc)
        {
            return exc.Message;
        }
        finally
        {
            _logLock.Release();
        }
    }

    /// <summary>
    /// Gets the log file name
    /// </summary>
    /// <returns>File name</returns>
    public string GetFileName()
    {
        return Path.GetFileName(ResolveLogFilePath());
    }

    /// <summary>
    /// Gets the log file path
    /// </summary>
    /// <returns>File path</returns>
    public string GetLogFilePath()
    {
        return ResolveLogFilePath();
    }

    /// <summary>
    /// Reads the log file raw bytes
    /// </summary>
    /// <returns>Byte array and error message if any</returns>
    public async Task<(byte[] Bytes, string Error)> ReadAllBytesAsync()
    {
        await _logLock.WaitAsync();
        try
        {
            var filePath = ResolveLogFilePath();
            if (!File.Exists(filePath))
                return (null, string.Empty);

            await using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var ms = new MemoryStream();
            await fs.CopyToAsync(ms);
            return (ms.ToArray(), string.Empty);
        }
        catch (Exception exc)
        {
            return (null, exc.Message);
        }
        finally
        {
            _logLock.Release();
        }
    }

    #endregion
}
