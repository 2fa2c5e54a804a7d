using System.IO;

/// <summary>
/// URLs set at run time, the report paths appended to httpUrl, and flags shared by the launcher's
/// parts.
/// </summary>
public static class ConstData
{
    // From StreamingAssets/config64.json or config32.json.
    public static string serverManiUrl = string.Empty;
    public static string win32HashUrlBase = string.Empty;
    public static string httpUrl = string.Empty;
    public static string lanveviaMainPage = string.Empty;

    // From the manifest (64-bit) or win32HashUrlBase (32-bit).
    public static string versionUrl = string.Empty;
    public static string hashUrl = string.Empty;
    public static string host = string.Empty;

    public const string launcherStart = "launcher/start";
    public const string launcherDownload = "launcher/download";
    public const string launcherInitialize = "launcher/initialize";
    public const string launcherPatch = "launcher/patch";
    public const string launcherPatchDownload = "launcher/patchDownload";

    public static string launchAppName = string.Empty;
    /// <summary>
    /// The XML launch settings file, read from the working directory.
    /// </summary>
    public const string configFile = "LaunchSettings.xml";

    public static bool hasInfoFromServer = false;
    public static string upgradeTitle = string.Empty;
    public static string upgradeContent = string.Empty;
    public static bool isForceUpdate = false;
    public static bool useLocalFile = true;
    public static bool threadStop = false;

    /// <summary>
    /// The installed game's own entries under the install root: its executable, its data folder
    /// and its version file.
    /// </summary>
    public static string[] LocalGameFiles
    {
        get { return new string[] { launchAppName, Path.GetFileNameWithoutExtension(launchAppName) + "_Data", "version" }; }
    }
}
