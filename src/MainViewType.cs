/// <summary>
/// Layouts of the main screen that MainView.FreshView switches between.
/// </summary>
public enum MainViewType
{
    None,
    PauseDownload,
    StartDownload,
    WaitInstall,
    Installing,
    Patch,
    PatchFinish
}
