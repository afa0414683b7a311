namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Logger;

/// <summary>
/// Names and place of the plugin log file
/// </summary>
public static class PluginLog
{
    /// <summary>
    /// Gets the system name the log file is named after
    /// </summary>
    public static string SystemName => SquarespaceMigrationDefaults.SystemName;

    /// <summary>
    /// Gets the prefix left out of the system name in the log file name
    /// </summary>
    public static string AppNamePrefix => "MelveVo.";

    /// <summary>
    /// Gets the folder of the log file (mapped under the host's folder)
    /// </summary>
    public static string DirectoryPath => "~/App_Data";

    /// <summary>
    /// Gets the extension of the log file
    /// </summary>
    public static string Extension => ".log";

    /// <summary>
    /// Gets the extension of the archived log file
    /// </summary>
    public static string BackupExtension => ".bak";
}
