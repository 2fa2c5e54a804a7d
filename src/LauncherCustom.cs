/*
 * Runs a patch check through MHLab's LauncherManager and then starts the game. StartUpdate first
 * checks write access, network and free disk space. It then copies URLs and paths into
 * SettingsManager, registers callbacks and runs the update check on a worker thread. The patcher
 * calls those callbacks off the main thread, so they pass UI and server reporting to the main
 * thread through UnityThreadHelper.Dispatcher. When the task completes, a coroutine waits two
 * seconds and launches the game. quitEvent, sendStartPatch, startVersion and restart_when_closing
 * are the state that links the quit, error and completion paths.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Threading;
using MHLab.PATCH;
using MHLab.PATCH.Debugging;
using MHLab.PATCH.Settings;
using MHLab.PATCH.Utilities;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityThreading;
using Debug = UnityEngine.Debug;
using Debugger = MHLab.PATCH.Debugging.Debugger;
using NetData = NetworkController.NetData;

public class LauncherCustom : MonoBehaviour {
    /// <summary>
    /// A new manager is built on each StartUpdate call, and RestartDownload and RestartUpdate set
    /// this to null.
    /// </summary>
    private LauncherManager m_launcher;

    [Header("Patcher & Patches")]
    [Tooltip("If enabled your launcher will provide to check and apply patches to your current build.")] public bool ActivatePatcher = true;

    /// <summary>
    /// This field and the next are private without SerializeField, so Unity does not serialize
    /// them. LoadUrlConfig replaces both values before OverrideSettings copies them into
    /// SettingsManager.
    /// </summary>
    [Tooltip("Your versions.txt file remote URL")] private string VersionsFileDownloadURL = "http://your/url/to/versions.txt";
    [Tooltip("Your patches directory remote URL")] private string PatchesDirectoryURL = "http://your/url/to/patches/directory/";
    [Tooltip("Determines if your launcher will be closed after your game starts!")] public bool CloseLauncherOnStart = true;
    [Tooltip("If enabled your argument will be sent as raw text, if not your argument will be sent as \"YourGame.exe --LaunchArgs=YourArgument\"")] public bool UseRawArgument;

    [Tooltip("This argument will be attached to your game running command!")] public string Argument = "default";

    [Space(10)]
    [Header("Installer & Repairer")]
    [Tooltip("If enabled your installer will install locally your game, if not your installer will install your game in Program Files/ProgramFilesDirectoryToInstall directory")] public bool InstallInLocalPath;
    [Tooltip("Your builds directory remote URL")] public string BuildsDirectoryURL = "http://your/url/to/builds/directory/";
    [Tooltip("Your launcher name!")] public string LauncherName = "PATCH.exe";
    [Tooltip("If your installer have to install your game under Program Files folder, this will be the name of your game directory!")] public string ProgramFilesDirectoryToInstall = "MHLab";
    [Tooltip("If enabled your installer will create a shortcut to your patcher on desktop")] public bool CreateDesktopShortcut = true;

    [Space(10)]
    [Header("Common settings")]
    [Tooltip("How many times downloader can retry to download a file, if an error occurs?")] public ushort DownloadRetryAttempts;
    [Tooltip("Enables WebRequests or FTPRequests with credentials. Generally, you need this when your remote directories are proteted by login or your remote URLs are FTP ones!")]
    private bool EnableCredentials;
    [Tooltip("Username for your requests")] public string Username = "YourUsernameHere";
    [Tooltip("Password for your requests")] public string Password = "YourPasswordHere";
    
    [Space(10)]
    [Header("GUI Components")]
    public MainView mainView;
    /// <summary>
    /// lastSize and lastTime hold the last download-speed sample taken by OnDownloadProgress.
    /// </summary>
    private long lastSize;
    private int downloadSpeed;
    private DateTime lastTime = DateTime.UtcNow;
    /// <summary>
    /// Compared with minDiskSpace in whatever unit Util.GetDiskSpace returns.
    /// </summary>
    private ulong diskSpace;
    private ulong minDiskSpace = 2000;
    /// <summary>
    /// Handle to the worker thread running CheckForUpdates; quitting and both restart paths abort
    /// it.
    /// </summary>
    private UnityThreading.ActionThread updateCheckingThread;

    /// <summary>
    /// Set only by OnSendStartData. It decides whether OnTaskCompleted reports success and whether
    /// OnApplicationQuit kills the process.
    /// </summary>
    private bool sendStartPatch = false;

    [Header("GUI Components")]
    public ProgressBarCustom bar;

    /// <summary>
    /// Set on application quit and polled by the patcher's tick action to stop patching.
    /// </summary>
    private ManualResetEvent quitEvent = new ManualResetEvent(false);
    /// <summary>
    /// Version read before patching starts; OnFatalError compares it with the current version to
    /// tell whether any patch was already applied.
    /// </summary>
    private string startVersion = string.Empty;

    /// <summary>
    /// Read in OnApplicationQuit to relaunch the launcher after it quits.
    /// </summary>
    private bool restart_when_closing = false;


    /// <summary>
    /// Probes write access by writing a file relative to the working directory. Only the two caught
    /// exceptions give false; any other I/O exception propagates to the caller.
    /// </summary>
    bool CheckRight() {
        try {
            File.WriteAllText("dummy.test", "OK");
        } catch (UnauthorizedAccessException) {
            return false;
        } catch (System.Security.SecurityException) {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Must run before OverrideSettings, because OverrideSettings copies the two URL fields set
    /// here.
    /// </summary>
    public void LoadUrlConfig() {
        LaunchSettingsManager.Init(this);
        VersionsFileDownloadURL = ConstData.versionUrl;
        PatchesDirectoryURL = ConstData.host;
        Debug.Log("Change Url TO Target baseUrl");
    }

    /// <summary>
    /// The object stays inactive until StartUpdate activates it.
    /// </summary>
    void Awake() {
        gameObject.SetActive(false);
    }
    
    /// <summary>
    /// Retry buttons call this again, so it can run several times; each run repeats every check and
    /// builds a fresh LauncherManager.
    /// </summary>
    public void StartUpdate() {
        mainView.SetState(DownloadState.StartUpdater);
        mainView.FreshView(MainViewType.Patch);
        gameObject.SetActive(true);
        Debug.Log("StartUpdate");

        //增加提升管理员权限的方法
        if (!CheckRight()) {
            // Without write access, starts another instance of this executable with the "runas"
            // verb. This instance still shows DownloadRightErr and returns without patching.
            var exeName = Process.GetCurrentProcess().MainModule.FileName;
            var startInfo = new ProcessStartInfo(exeName);
            startInfo.Verb = "runas";
            try {
                Process.Start(startInfo);
            } catch (System.ComponentModel.Win32Exception  ex) {
                mainView.ShowTipView("InstallFail", ()=>{
                        Application.Quit();
                    }, ()=> {
                        Application.Quit();
                    },"Confirm","Exit");
                // Error 1223 is reported to the server; any other Win32 error is rethrown, which
                // skips the report and tip below.
                if (ex.NativeErrorCode == 1223) {
                    NetworkController.manager.SendDataToServerWithParam(ConstData.launcherPatchDownload,new NetData("error","600","System.ComponentModel.Win32Exception"));
                } else {
                    throw;
                }
            }
        
            Debug.Log("No Right to write！！！");
            NetworkController.manager.SendDataToServerWithParam(ConstData.launcherPatchDownload,new NetData("error","600","No Right to write"));
            mainView.ShowTipView("DownloadRightErr", ()=>{
                    Application.Quit();
                }, ()=>{
                    Application.Quit();
                },"Confirm","Exit");

            return;
        }

        // CheckNet shows its own tip, whose Retry button calls StartUpdate again.
        if(!CheckNet()) {
            return;
        }

        diskSpace = Util.GetDiskSpace();

        // Retry calls OnContinueBtnClick, which reruns the whole StartUpdate sequence.
        if (diskSpace < minDiskSpace) {
            mainView.ShowTipView("DiskFull",()=>{
                    Application.Quit();
                }, ()=> {
                    OnContinueBtnClick();
                } , "Exit", "Retry");

            NetworkController.manager.SendDataToServerWithParam(ConstData.launcherPatchDownload,new NetData("error","600","The disk space is full"));

            return; //Can't perform patching because disk space is full
        }

        Debug.Log("BEFORE LOAD");
        LoadUrlConfig();
        Debug.Log("Setting Loaded....");
        OverrideSettings();

        // Every callback must be registered before the worker thread starts, because the manager
        // raises them during CheckForUpdates.
        m_launcher = new LauncherManager();
        m_launcher.SetOnLogAction(OnLog);
        m_launcher.SetOnErrorAction(OnError);
        m_launcher.SetOnFatalErrorAction(OnFatalError);
        m_launcher.SetOnTaskStartedAction(OnTaskStarted);
        m_launcher.SetOnTaskCompletedAction(OnTaskCompleted);
        m_launcher.SetOnDownloadProgressAction(OnDownloadProgress);
        m_launcher.SetOnDownloadCompletedAction(OnDownloadCompleted);
        m_launcher.SetOnSetDetailProgressBarAction(OnSetDetailProgressBar);
        m_launcher.SetOnIncreaseDetailProgressBarAction(OnIncreaseDetailProgressBar);
        m_launcher.SetSendStartDataAction(OnSendStartData);
        // WaitOne(0) tests the event without blocking, so each tick checks whether the application
        // is quitting.
        m_launcher.SetTickAction(() => {
            if (quitEvent.WaitOne(0))
                m_launcher.QuitPatching();
        });

        // Captured before the worker thread starts, so it is the version from before this patch
        // run.
        startVersion = m_launcher.GetCurrentVersion();

        Debug.Log("Check game update");
        // From here the manager's callbacks arrive on this thread, not on Unity's main thread.
        updateCheckingThread = UnityThreadHelper.CreateThread(() => {
            CheckForUpdates();
        });
    }

    /// <summary>
    /// Advances the detail bar by one step and redraws the percentage text on the main thread.
    /// </summary>
    private void OnIncreaseDetailProgressBar() {
        UnityThreadHelper.Dispatcher.Dispatch(() => {
            bar.PerformStep();
            // GetPercent is a fraction, for example 0.456 shows as "45.6%".
            bar.ShowPatchState( LanguageMgr.manager.GetTextByKey("Updating") + " " + (bar.GetPercent() * 100).ToString("0.0") + "%");
        });
    }
    /// <summary>
    /// Sets the flag on the main thread, so OnTaskCompleted and OnApplicationQuit read it there.
    /// </summary>
    private void OnSendStartData() {
        UnityThreadHelper.Dispatcher.Dispatch(() => {
            sendStartPatch = true;
            NetworkController.manager.SendDataToServerWithParam(ConstData.launcherPatchDownload,new NetData("start","200",string.Empty));
        });
    }

    /// <summary>
    /// Resets the bar to the new range; the label uses the percentage right after the reset.
    /// </summary>
    private void OnSetDetailProgressBar(int min, int max) {
        UnityThreadHelper.Dispatcher.Dispatch(() => {
            bar.Reset(min,max);
            bar.ShowPatchState(LanguageMgr.manager.GetTextByKey("Updating")+" " + (bar.GetPercent() * 100).ToString("0.0") + "%");
        });
    }   

    /// <summary>
    /// Order matters: setting quitEvent lets the tick action stop patching before the thread is
    /// aborted. The restart runs before a possible Kill, and Kill happens only if patching never
    /// reported its start.
    /// </summary>
    private void OnApplicationQuit() {
        Debug.Log("OnApplicationQuit LaunchCustom");
        quitEvent.Set();
        if (updateCheckingThread != null) {
            updateCheckingThread.Abort();
        }

        if (restart_when_closing == true) {
            Restart_Routine();
        }

        if (!sendStartPatch) {
            Process.GetCurrentProcess().Kill();
        }
    }

    private void OnContinueBtnClick() {
        StartUpdate();
    }
    
    /// <summary>
    /// The tip is dispatched to the main thread, while the log line is written on the calling
    /// thread.
    /// </summary>
    private void OnLog(string main, string detail) {
        UnityThreadHelper.Dispatcher.Dispatch(() => {
            mainView.ShowPatchTip(detail);
        });

        Debugger.Log(main + " - " + detail);
    }

    /// <summary>
    /// Offline, the handler returns after CheckNet shows its tip. Otherwise it reports the error
    /// and offers RestartDownload as the first callback and RestartUpdate as the second.
    /// </summary>
    private void OnError(string main, string detail, Exception e) {
        UnityThreadHelper.Dispatcher.Dispatch(() => {
            //没网重连
            if(!CheckNet()) {
                return;
            }
            NetworkController.manager.SendDataToServerWithParam(ConstData.launcherDownload, new NetData("error","600", (main + detail + e.Message)));
            mainView.ShowTipView("UpdateFail", ()=>{
                    RestartDownload();
                }, ()=> {
                    RestartUpdate();
                } , "downloadnow", "canceldownload");
        });

        Debugger.Log(e.Message);

        bar.Reset(0, 0);
    }

    /// <summary>
    /// Picks the report to send. A version change since startVersion means partial progress and
    /// triggers RestartButton_click. A detail containing "Local version checking error" replaces
    /// that report. Only if neither matched is the generic FatalError text sent.
    /// </summary>
    private void OnFatalError(string main, string detail, Exception e) {
        Debug.Log("OnFatalError" + " main:" +main + " - " + detail);

        UnityThreadHelper.Dispatcher.Dispatch(() => {
            //没网重连
            if(!CheckNet()) {
                return;
            }
            NetData data = null;
            if (startVersion != m_launcher.GetCurrentVersion()) {
                data = new NetData("error","600","Have progressed in updating");
                RestartButton_click();
            }
            if(detail.Contains("Local version checking error")) 
            {
                data = new NetData("error","600", "localVersionCheckFailed");
            }
            mainView.ShowTipView("UpdateFail", ()=>{
                    RestartDownload();
            }, ()=> {
                    RestartUpdate();
            } , "downloadnow", "canceldownload");
            if(data == null) {
                data = new NetData("error","600", "FatalError:" +main + detail + e.Message);
            }
            NetworkController.manager.SendDataToServerWithParam(ConstData.launcherPatchDownload, data);
        }); 

        Debugger.Log(e.Message);
        // Called after the UI work is dispatched, so patching stops whether or not the network
        // check passes.
        m_launcher.QuitPatching();
    }

    private void OnTaskStarted(string message) {
        Debugger.Log(message);
    }

    /// <summary>
    /// When the start was reported, two success reports are chained through callbacks, and the
    /// launch waits for both. Otherwise the delayed launch starts at once. The coroutine runs on
    /// NetworkController.manager.
    /// </summary>
    private void OnTaskCompleted(string message) {
        UnityThreadHelper.Dispatcher.Dispatch(() => {
            Debug.Log("Enter Game");
            if(sendStartPatch) {
                NetworkController.manager.SendDataToServerWithParam(ConstData.launcherPatchDownload,new NetData("success","200",string.Empty), ()=>{
                    NetworkController.manager.SendDataToServerWithParam(ConstData.launcherPatch,new NetData("success","200",string.Empty),()=> {                        
                        NetworkController.manager.StartCoroutine(DelayRun());           
                    });
                });
            } else {
                NetworkController.manager.StartCoroutine(DelayRun());
            }       
        });
        Debugger.Log(message);
    }

    /// <summary>
    /// Speed is sampled at most once per second. Example: lastSize 1,000,000 and currentFileSize
    /// 3,000,000 after 1.6 s give 2,000,000 / 1.6 = 1,250,000 per second.
    /// </summary>
    private void OnDownloadProgress(long currentFileSize, long totalFileSize, int percentageCompleted) {
        if (lastTime.AddSeconds(1) <= DateTime.UtcNow) {
            downloadSpeed = (int) ((currentFileSize - lastSize) / (DateTime.UtcNow - lastTime).TotalSeconds);
            lastSize = currentFileSize;
            lastTime = DateTime.UtcNow;

            UnityThreadHelper.Dispatcher.Dispatch(() => {
                if(!CheckNet()) {
                    return;
                }
                // Converts the whole percentage to a fraction, e.g. 45 becomes 0.45.
                bar.SetDirectly(percentageCompleted/100f);
                bar.ShowPatchState(LanguageMgr.manager.GetTextByKey("Downloading") + " " + percentageCompleted + "% - (" + Utility.FormatSizeBinary(currentFileSize, 2) + "/" + Utility.FormatSizeBinary(totalFileSize, 2) + ")  " + Utility.FormatSizeBinary(downloadSpeed, 2) + "/s");
            });
        }
    }

    private void OnDownloadCompleted() {
        // The next file's speed is measured from its own start.
        lastSize = 0;
        UnityThreadHelper.Dispatcher.Dispatch(() => {
            bar.SetDirectly(0);
        });
    }

    /// <summary>
    /// With ActivatePatcher off, the worker thread ends at once and no callback fires, so the game
    /// is never launched from here.
    /// </summary>
    private void CheckForUpdates() {
        if (ActivatePatcher) {
            CheckForPatches();
        }   
    }

    private void CheckForPatches() {
        Debug.Log("CheckForPatches");
        m_launcher.CheckForUpdates();
    }

    /// <summary>
    /// Waits two seconds before launching the game.
    /// </summary>
    public IEnumerator DelayRun () {
        yield return new WaitForSeconds(2);
        LaunchLanveviaClient();
    }

    /// <summary>
    /// Starts the game with the raw argument or SettingsManager.LAUNCH_COMMAND, chosen by
    /// USE_RAW_LAUNCH_ARG. The local version is saved to PlayerPrefs only on a successful start
    /// with CloseLauncherOnStart on. If the start throws, a failure is reported and a Restart tip
    /// is shown.
    /// </summary>
    public void LaunchLanveviaClient() {
        try {
            Process process = new Process();
            process.StartInfo.FileName = SettingsManager.LAUNCH_APP;
            process.StartInfo.Arguments = SettingsManager.USE_RAW_LAUNCH_ARG ? SettingsManager.LAUNCH_ARG : SettingsManager.LAUNCH_COMMAND;
            process.StartInfo.UseShellExecute = false;
            process.Start();
            
            if (CloseLauncherOnStart) {
                Debug.Log("Started match And Quit");
                PlayerPrefs.SetString("localVersion",mainView.version);
                Application.Quit();
            }
        } catch(Exception e) 
        {
            Debug.Log("Started match And Quit catchcatchcatchcatchcatchcatch  catch" + e.Message);
            NetworkController.manager.SendDataToServerWithParam(ConstData.launcherPatch, new NetData("error","600","startLanveviaClientFailed"));
            mainView.ShowTipView("Restart", ()=>{
                    Application.Quit();
                }, ()=> {
                    Application.Quit();
                },"Confirm","Exit");

            if (CloseLauncherOnStart) {
                Debug.Log("Started match And Quit catchcatchcatchcatchcatchcatch  catch1111111");
                Application.Quit();
            }
        }
        
    }

    /// <summary>
    /// Sets the flag before quitting, so OnApplicationQuit runs Restart_Routine.
    /// </summary>
    public void RestartButton_click() {
        restart_when_closing = true;
        Application.Quit();
    }


    //退出的时候Restart
    void Restart_Routine() {

        //Create new process and store its handle
        Process process = new Process();
        // Starts the current executable again, with the same argument choice as the game launch
        // and the "runas" verb.
        process.StartInfo.FileName = Process.GetCurrentProcess().MainModule.FileName;
        process.StartInfo.Arguments = SettingsManager.USE_RAW_LAUNCH_ARG ? SettingsManager.LAUNCH_ARG : SettingsManager.LAUNCH_COMMAND;
        process.StartInfo.UseShellExecute = false;
        process.StartInfo.Verb = "runas";  
        process.Start();
    
    }

    /// <summary>
    /// APP_PATH is the parent of Application.dataPath, e.g. ".../Game/Launcher_Data" becomes
    /// ".../Game". RegeneratePaths runs right after it so SettingsManager's derived paths use it.
    /// The later paths here are built from APP_PATH too.
    /// </summary>
    public void OverrideSettings(bool overrideAppPath = true) {
        // ================ All the patcher related I/O will be done here (override SettingsManager) ================
        // IN THIS WAY YOU WON'T NEED TO DIG AROUND THIS CODE (Just modify public vars on this class.
        
        // UNITY PATHS COMPATIBILITY
        if(overrideAppPath) {
            SettingsManager.APP_PATH = Directory.GetParent(Application.dataPath).FullName;
            SettingsManager.RegeneratePaths();
        }
        
        SettingsManager.VERSIONS_FILE_DOWNLOAD_URL = VersionsFileDownloadURL;
        SettingsManager.PATCHES_DOWNLOAD_URL = PatchesDirectoryURL;
        SettingsManager.BUILDS_DOWNLOAD_URL = BuildsDirectoryURL;
        SettingsManager.PATCH_DOWNLOAD_RETRY_ATTEMPTS = DownloadRetryAttempts;

        SettingsManager.LAUNCH_APP = SettingsManager.APP_PATH + Path.DirectorySeparatorChar + ConstData.launchAppName;
        SettingsManager.LAUNCHER_NAME = LauncherName;
        SettingsManager.LAUNCH_ARG = Argument;
        SettingsManager.USE_RAW_LAUNCH_ARG = UseRawArgument;

        SettingsManager.ENABLE_FTP = EnableCredentials;
        SettingsManager.FTP_USERNAME = Username;
        SettingsManager.FTP_PASSWORD = Password;

        SettingsManager.INSTALL_IN_LOCAL_PATH = InstallInLocalPath;
        SettingsManager.PROGRAM_FILES_DIRECTORY_TO_INSTALL = ProgramFilesDirectoryToInstall;
        // The install path always sits under the 32-bit Program Files folder, joined with
        // ProgramFilesDirectoryToInstall.
        SettingsManager.PROGRAM_FILES_DIRECTORY_TO_INSTALL_ABS_PATH = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), ProgramFilesDirectoryToInstall);

        // PATCH_VERSION_PATH and VERSION_FILE_LOCAL_PATH both point to the same "version" file
        // under APP_PATH.
        SettingsManager.PATCH_VERSION_PATH = SettingsManager.APP_PATH + Path.DirectorySeparatorChar + "version";
        SettingsManager.VERSION_FILE_LOCAL_PATH = SettingsManager.APP_PATH + Path.DirectorySeparatorChar + "version";

    }

    protected void EnsureExecutePrivileges() {
    }

    /// <summary>
    /// Stops the worker, drops the manager and hands control back to mainView.RestartDownload; it
    /// does not call StartUpdate.
    /// </summary>
    void RestartDownload() {
        updateCheckingThread.Abort();
        m_launcher = null;
        mainView.RestartDownload();
        gameObject.SetActive(false);
        Debug.LogError("RestartDownload====");
    }


    /// <summary>
    /// Stops the worker and drops the manager, then reruns StartUpdate, which reactivates the
    /// object.
    /// </summary>
    void RestartUpdate() {
        updateCheckingThread.Abort();
        m_launcher = null;
        Debug.LogError("RestartUpdate====");
        gameObject.SetActive(false);
        StartUpdate();
    }

    /// <summary>
    /// On failure it shows a BadNet tip and pauses mainView, so callers only need to return. Its
    /// Retry button calls StartUpdate again.
    /// </summary>
    bool CheckNet() {
        if(!Util.IsNetOk()) {
            mainView.ShowTipView("BadNet", ()=>{
                    Application.Quit();
                }, ()=> {
                    OnContinueBtnClick();
                } , "Exit", "Retry");
            mainView.OnPauseBtnClick();
            return false;
        }
        return true;
    }
}
