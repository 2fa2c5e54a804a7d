/// <summary>
/// Stage of the first install, shared by MainView and DownloadLauncher.
/// </summary>
public enum DownloadState
{
    None,
    Downloading,
    DownloadDecompress,
    DownloadFinish,
    StartUpdater
}
