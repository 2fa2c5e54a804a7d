/*
 * Drives a Unity launcher that decides whether a full game package must be fetched. When it must,
 * the launcher downloads the package as a zip on a worker thread, retrying up to five times,
 * checks it by size and MD5, extracts it and copies it over the application folder. It then hands
 * control to launcherCustom for patching. Messages from the view arrive through Util.tinyMsgHub:
 * an init message starts CheckResumeDownload, pause and continue messages stop or restart the
 * transfer, and an install message starts extraction on its own thread. Worker threads, download
 * callbacks and the main thread share curState, userPause, curDownloadedSize and the downloader,
 * and most view calls go through UnityThreadHelper.Dispatcher.
 */
using MHLab.PATCH;
using MHLab.PATCH.Compression.ZIP;
using MHLab.PATCH.Downloader;
using MHLab.PATCH.Settings;
using MHLab.PATCH.Utilities;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using TinyMessenger;
using UnityEngine;
using UnityThreading;

public class DownloadLauncher : MonoBehaviour
{
    public LauncherCustom launcherCustom;
    List<TinyMessageSubscriptionToken> tokens;
    public MainView mainView;
    /// <summary>
    /// Read and written by the main thread, the download thread and the extraction thread.
    /// OnException and CheckDiskSpace branch on it, StartUpdater ends the disk-space coroutine, and
    /// StartUpdater also keeps OnApplicationQuit from killing the process.
    /// </summary>
    private DownloadState curState = DownloadState.None;

    /// <summary>
    /// Remote path appended to ConstData.host, taken from the second comma-separated field of the
    /// hash data.
    /// </summary>
    private string downloadFileName = string.Empty;
    /// <summary>
    /// Formed from the raw MD5 field plus ".zip", so a package with a different hash gets a
    /// different local file name.
    /// </summary>
    private string compressFileName = string.Empty; //压缩文件名 

    /// <summary>
    /// Content length reported for the remote zip by GetRemoteFileLenState; the local zip is judged
    /// complete only when its length equals this.
    /// </summary>
    private long remoteZipSize;

    [HideInInspector]
    public string appPath;
    /// <summary>
    /// Compared against byte counts divided by 1,000,000; lowered by the zip size in the same units
    /// once the zip is fully on disk.
    /// </summary>
    public ulong minDiskSpace = 15000;

    /// <summary>
    /// These folder names are relative until InitSetting prefixes them with appPath.
    /// </summary>
    public string downloadPath = "download"; //download path 

    public string decompressPath = "decompress"; //解压缩之后的文件路径
    private ulong diskSpace; //磁盘空闲空间

    /// <summary>
    /// One-second ticks counted by CheckDiskSpace; disk checks run on multiples of freshSpaceTime
    /// while extracting and on multiples of 5 while downloading.
    /// </summary>
    private int secondCount;
    private int freshSpaceTime = 10;
    /// <summary>
    /// Cleared by a pause or a disk-full prompt so CheckDiskSpace stops prompting again; set again
    /// on continue or on the prompt's retry.
    /// </summary>
    private bool needCheck = true;

    /// <summary>
    /// Attempts left in the download retry loop; the value 5 also marks the first attempt, which
    /// keeps any existing local zip.
    /// </summary>
    private int tryTime = 5;

    /// <summary>
    /// Length of the local zip as judged by CheckLocalDownloadedFile, or 0 when the file is missing
    /// or rejected.
    /// </summary>
    private long curDownloadedSize;

    System.Threading.Thread decompressThread;
    long decompressedFileLength;
    ActionThread downloadThread;

    public void InitSetting()
    {
        // The parent of Application.dataPath; both working folders are created under it and the
        // extracted files are copied into it.
        appPath = Directory.GetParent(Application.dataPath).FullName;

        if (!Directory.Exists(appPath))
        {
            Debug.LogError("    Awake  " + appPath);
            Directory.CreateDirectory(appPath);
        }

        downloadPath = appPath + Path.DirectorySeparatorChar + downloadPath;
        decompressPath = appPath + Path.DirectorySeparatorChar + decompressPath;

        //init thread

        UnityThreadHelper.EnsureHelper();

    }

    /// <summary>
    /// Current downloader; each new attempt, pause or continue cancels and drops the previous one
    /// before another is made.
    /// </summary>
    FileDownloader downloader;
    bool userPause = false;
    string remoteMd5 = string.Empty;

    /// <summary>
    /// Speed sample state for OnDownloadProgress: the byte count and UTC time of the last
    /// one-second sample.
    /// </summary>
    long lastSize = 0;
    int downloadSpeed=0;
    DateTime lastTime = DateTime.UtcNow;

	// Use this for initialization
	public void Start () {

        // Only subscribes here; the version check begins when an InitedMessage arrives.
        HandleMsg(); 
	}

    public  void StartOp()
    {
        Debug.Log("Invoke.........................");
        CheckResumeDownload();
    }

    /// <summary>
    /// Checks the network, reads the hash data and picks a path: start the installed launcher, run
    /// the 32-bit launcherCustom, or fetch the full package. For a full package it validates files,
    /// write rights and the remote zip before resuming the download or offering the install.
    /// </summary>
    public  void CheckResumeDownload()
    {
        gameObject.SetActive(true);
        if (!Util.IsNetOk())
        {
            Debug.Log("No Net Connect！！！");
            mainView.ShowTipView("BadNet", () => { Application.Quit(); }, () => { CheckResumeDownload(); }, "Exit", "Retry");    
            return;
        }

        Debug.Log("hash: " + ConstData.hashUrl);
        string returnData = Util.GetRemoteData(ConstData.hashUrl);
        Debug.Log("hash: " + returnData);
        // An empty reply while the network works is shown as server maintenance, and both of its
        // buttons quit.
        if (returnData == string.Empty)
        {
            if (!Util.IsNetOk())
            {
                Debug.Log("No Net Connect！！！");
                mainView.ShowTipView("BadNet", () => { Application.Quit(); }, () => { CheckResumeDownload(); }, "Exit", "Retry");
            }
            else
            {
                mainView.ShowTipView("ServerMaintain", () => { Application.Quit(); }, () => { Application.Quit(); },"Exit", "Retry");
            }
                        
            return;
        }

        // Fields are MD5, remote file name and version, in that order; the MD5 is lowered so it
        // compares equal to the lowered local hash.
        string[] dataArray = returnData.Split(',');
        remoteMd5            = dataArray[0].ToLower();
        compressFileName  = dataArray[0] + ".zip";
        mainView.InitVersion(dataArray[2].Trim());

        downloadFileName = dataArray[1];
  
        NetworkController.manager.SendDataToServerWithoutParam(ConstData.launcherStart);

      
        Debug.Log("OS 64bit is ++++++++ "+ Util.Is64BitOperatingSystem());
        // A 64-bit system whose launcher and version file exist and are no more than three
        // versions behind skips the full download. A 32-bit system with no newer version runs
        // launcherCustom with overridden settings instead.
        if (Util.Is64BitOperatingSystem() && !CheckNeedDownload())
        {
            StartLanveviaLauncher();
            return;
        }
        else if (!Util.Is64BitOperatingSystem() && !HaveNew32Version())
        {
            launcherCustom.gameObject.SetActive(true);
            launcherCustom.LoadUrlConfig();
            launcherCustom.OverrideSettings(true);

            NetworkController.manager.StartCoroutine(launcherCustom.DelayRun());
            return;
        }
       

        // Reached only when a full download is needed; local game files are cleared first, and a
        // failure offers the main page and quits.
        if (!Util.ClearLocalGameFilesByList())
        {
            //清理本地文件失败
            mainView.ShowTipView("VersionCheckFail", () => { Application.OpenURL(ConstData.lanveviaMainPage); Application.Quit(); }, () => { Application.Quit(); }, "Confirm", "Exit");
                
            return;
        }

        //check write auth
        if (!CheckRight())
        {
            Debug.Log("No Right to write！！！");
            mainView.ShowTipView("DownloadRightErr", () => { Application.Quit(); }, () => { Application.Quit(); }, "Confirm", "Exit");
         
            NetworkController.manager.SendDataToServerWithParam(ConstData.launcherDownload, new NetworkController.NetData("error", "600", "No Right to write"));
            return;
        }


        //remote file exist?
        if (!GetRemoteFileLenState(ConstData.host + downloadFileName))
        {
            Debug.Log("Remote file not exit");
            NetworkController.manager.SendDataToServerWithParam(ConstData.launcherDownload, new NetworkController.NetData("error", "600", "Remote file not exist"));

            return;
        }

        // GetRemoteFileLenState has just set remoteZipSize, which this check needs; a local zip of
        // equal size with a matching MD5 goes straight to the install view.
        CheckLocalDownloadedFile();
        if (curDownloadedSize == this.remoteZipSize)
        {
            curState = DownloadState.DownloadFinish;
            mainView.ShowInstallView();
            // The required free space drops by the zip size in millions of bytes: 15000 minus
            // 2,500,000,000 / 1,000,000 gives 12500.
            minDiskSpace = Util.SubTwoUlong(minDiskSpace, (ulong)remoteZipSize / 1000000);
            Debug.Log("Don't need download .start install");
        }
        else //start download
        {

            mainView.FreshView(MainViewType.StartDownload);
            OnContinueEvent();
        }

    }

    /// <summary>
    /// Works out curDownloadedSize from the local zip. A missing file gives 0, a full-size file
    /// counts only if its lowered MD5 equals remoteMd5, and a file larger than remoteZipSize gives
    /// 0. A shorter file keeps its length.
    /// </summary>
    void CheckLocalDownloadedFile()
    {
        curDownloadedSize = 0;

        if (!File.Exists(downloadPath + Path.DirectorySeparatorChar + compressFileName))
        {
            return;
        }

        curDownloadedSize = Util.GetFileLength(downloadPath + Path.DirectorySeparatorChar + compressFileName);
        if (remoteZipSize - curDownloadedSize == 0)
        {
            string fileMD5 = Util.Md5SumOfFile(downloadPath + Path.DirectorySeparatorChar + compressFileName);
            fileMD5 = fileMD5.ToLower();
          
            Debug.Log("File CHECK remote md5"+ remoteMd5 + "  local  md5"+fileMD5);
            if (remoteMd5 != fileMD5)
            {
                curDownloadedSize = 0; 
                Util.CreateDirectory(downloadPath);
            }
        }
        else if (remoteZipSize < curDownloadedSize)
        {
            curDownloadedSize = 0; 
            Util.CreateDirectory(downloadPath);
        }
    }

    /// <summary>
    /// May run on the main thread or a worker, so view updates and the coroutine start are
    /// dispatched; the transfer itself runs on a new ActionThread.
    /// </summary>
    void StartDownloadThread()
    {
        UnityThreadHelper.Dispatcher.Dispatch(() =>
        {
            mainView.SetState(DownloadState.Downloading);
            mainView.ShowPauseBtn();
        });

        // Each call restarts the attempt budget.
        tryTime = 5;

        UnityThreadHelper.Dispatcher.Dispatch(() =>
        {
            StartCoroutine("CheckDiskSpace");
            NetworkController.manager.SendDataToServerWithParam(ConstData.launcherDownload, new NetworkController.NetData("start", "200", string.Empty));
            mainView.ShowLoadingView(true);
        });

        secondCount = 0;
        Debug.Log("Begin Download");
        //download path 
        //check exist
        if (!Directory.Exists(downloadPath))
        {
            Debug.Log("Begin Download delete file");
            Util.CreateDirectory(downloadPath);
        }
        try
        {
            downloadThread = UnityThreadHelper.CreateThread((thread) =>
            {

                bool bRet = false;

                do
                {
                    // Attempts after the first delete the local zip so the retry starts from
                    // nothing. Starting from 5 there are at most five attempts, and the loop ends
                    // when DownloadFileFunc returns true or tryTime reaches 0.
                    if (tryTime != 5)
                    {
                        if (File.Exists(downloadPath + Path.DirectorySeparatorChar + compressFileName))
                        {
                            File.Delete(downloadPath + Path.DirectorySeparatorChar + compressFileName);
                        }
                    }
                    curState = DownloadState.Downloading;
                    if (tryTime <= 0)
                    {
                        break;
                    }
                    // True means only that Download did not throw; completion and verification
                    // happen in downloader_Completed.
                    bRet = DownloadFileFunc();
                    tryTime--;
                } while (bRet != true);

            }, false);

            downloadThread.Priority = System.Threading.ThreadPriority.Normal;
            downloadThread.Start();

        }
        catch (Exception ex)
        {
            OnException(ex);
        }
    }

    /// <summary>
    /// Replaces the downloader and wires its progress, completion and error events. An exception
    /// from Download is reported and turned into false so the retry loop tries again.
    /// </summary>
    bool DownloadFileFunc()
    { 
        if (null != downloader)
        {
            downloader.Cancel = true;
            downloader = null;
        }

        downloader = new FileDownloader();
        downloader.ProgressChanged += downloader_ProgressChanged;
        downloader.DownloadComplete += downloader_Completed;
        downloader.OnException += OnException;

        try
        {
            downloader.Download(ConstData.host + downloadFileName, downloadPath, compressFileName);
        }
        catch (Exception ex)
        {
            Debug.Log("Download Exception xxxx" + ex);
            OnException(ex);

            return false;
        }

        return true;
    }

    void downloader_ProgressChanged(object sender, DownloadEventArgs e)
    {

        OnDownloadProgress(e.CurrentFileSize, e.TotalFileSize, e.PercentDone);

    }

    /// <summary>
    /// Called from the download thread, the extraction thread, downloader events and the main
    /// thread, so view calls are dispatched. With no network it pauses an active download and
    /// offers Retry through OnContinueEvent, and reports nothing to the server. Otherwise it picks
    /// a prompt by exception type name and reports under the event that matches curState.
    /// </summary>
    private void OnException(Exception ex)
    {
        Debug.Log("exception==="+ex.Message);
        if (!Util.IsNetOk())
        {
            Debug.Log("No Net Connect ！！！");
            UnityThreadHelper.Dispatcher.Dispatch(() =>
            {
                if (curState == DownloadState.Downloading)
                {
                    mainView.OnPauseBtnClick();
                }
                mainView.ShowTipView("BadNet", () => { Application.Quit(); }, () => { OnContinueEvent(); }, "Exit", "Retry");
               
            });
            return;
        }

        // ex.ToString() includes inner exceptions, so a matching type name nested inside another
        // exception also selects this branch.
        if (ex.ToString().Contains("UnauthorizedAccessException"))
        {
            UnityThreadHelper.Dispatcher.Dispatch(() => {
                Debug.Log("No Right to write！！！");
                mainView.ShowTipView("DownloadRightErr", () => { Application.Quit(); }, () => { Application.Quit(); }, "Confirm", "Exit");

                NetworkController.manager.SendDataToServerWithParam(ConstData.launcherDownload, new NetworkController.NetData("error", "600", "No Right to write"));
            });
        }
        else if (ex.ToString().Contains("FileNotFoundException"))
        {
            // A missing file during extraction ends the install view and reports an install
            // failure; in any other state it only asks for a restart.
            if (curState == DownloadState.DownloadDecompress)
            {
                mainView.InstallFinish();
                UnityThreadHelper.Dispatcher.Dispatch(() =>
                {
                    NetworkController.manager.SendDataToServerWithParam(ConstData.launcherDownload, new NetworkController.NetData("error", "600", "File Not Found Error"));
                    mainView.ShowTipView("InstallFail", () => { Application.Quit(); }, () => { Application.Quit(); }, "Confirm", "Exit");
                });
            }
            else
            {
                UnityThreadHelper.Dispatcher.Dispatch(() =>
                {
                    mainView.ShowTipView("Restart", () => { Application.Quit(); }, () => { Application.Quit(); }, "Confirm", "Exit");
                });
            }
        }
        else if (ex.ToString().Contains("ThreadAbortException"))
        {
            UnityThreadHelper.Dispatcher.Dispatch(() =>
            {
                mainView.ShowTipView("Restart", () => { Application.Quit(); }, () => { Application.Quit(); }, "Confirm", "Exit");
            });
        }
        else if (ex.ToString().Contains("WebException"))
        {
            UnityThreadHelper.Dispatcher.Dispatch(() =>
            {
                // Network errors offer Retry through OnContinueEvent; the other branches only
                // quit.
                mainView.ShowTipView("BadNet", () => { Application.Quit(); }, () => { OnContinueEvent(); }, "Exit", "Retry");
            });
        }
        else
        {
            UnityThreadHelper.Dispatcher.Dispatch(() =>
            {
                mainView.ShowTipView("Restart", () => { Application.Quit(); }, () => { Application.Quit(); }, "Confirm", "Exit");
            });
        }

        UnityThreadHelper.Dispatcher.Dispatch(() =>
        {
            // States without a case, such as None, send no report.
            switch (curState)
            {
                case DownloadState.Downloading:
                    NetworkController.manager.SendDataToServerWithParam(ConstData.launcherDownload, new NetworkController.NetData("error", "600", ex.Message));
                    break;

                case DownloadState.DownloadDecompress:
                    NetworkController.manager.SendDataToServerWithParam(ConstData.launcherInitialize, new NetworkController.NetData("error", "600", "Install fail"));
                    break;

                case DownloadState.DownloadFinish:
                    NetworkController.manager.SendDataToServerWithParam(ConstData.launcherPatch, new NetworkController.NetData("error", "600", ex.Message));
                    break;
                 
                case DownloadState.StartUpdater:
                    NetworkController.manager.SendDataToServerWithParam(ConstData.launcherPatch, new NetworkController.NetData("error", "600", ex.Message));
                    break;
            }
        });

    }

    /// <summary>
    /// Ignored while paused or once OnApplicationQuit has set threadStop. A missing file restarts
    /// the download, and a full-size file with a matching MD5 moves to the install view on the main
    /// thread. Every other outcome, a short file included, falls through to OnContinueEvent.
    /// </summary>
    private void downloader_Completed(object sender, EventArgs e)
    {
        if (userPause || ConstData.threadStop)
        {
            return;
        }

        if (!File.Exists(downloadPath + Path.DirectorySeparatorChar + compressFileName))
        {
            OnContinueEvent();
            return;
        }

        curDownloadedSize = Util.GetFileLength(downloadPath + Path.DirectorySeparatorChar + compressFileName);
        if (this.remoteZipSize - curDownloadedSize == 0)
        {
            string fileMD5 = Util.Md5SumOfFile(downloadPath + Path.DirectorySeparatorChar + compressFileName);
            fileMD5 = fileMD5.ToLower();
            Debug.Log("download Completed File CHECK remote md5"+ remoteMd5 + "  local  md5"+fileMD5);
            if (remoteMd5 == fileMD5)
            {
                UnityThreadHelper.Dispatcher.Dispatch(() =>
                {
                    // Stops the disk-space coroutine while the user decides to install; the
                    // install message starts it again.
                    StopAllCoroutines();

                    mainView.SetState(DownloadState.None);
                    mainView.ShowLoadingView(false);
                    curState = DownloadState.DownloadFinish;
                    mainView.ShowInstallView();

                    minDiskSpace = Util.SubTwoUlong(minDiskSpace, (ulong)remoteZipSize / 1000000);
                    NetworkController.manager.SendDataToServerWithParam(ConstData.launcherDownload, new NetworkController.NetData("success", "200", string.Empty));
                });
                return;
            }
            else
            {
                //ms5 checked fail .
                UnityThreadHelper.Dispatcher.Dispatch(() =>
                {
                    // A mismatch shows the restart prompt but still falls through to
                    // OnContinueEvent, where CheckLocalDownloadedFile rejects the file and a new
                    // download begins.
                    mainView.ShowTipView("Restart", () => { Application.Quit(); }, () => { Application.Quit(); }, "Confirm", "Exit");
                });

                Debug.Log("download over ,check ms5 fail, delete unused file and restart" + compressFileName);
            }
        }

        // A file still shorter than remoteZipSize gets another download thread from
        // OnContinueEvent.
        OnContinueEvent();
    }

    /// <summary>
    /// Runs on decompressThread. On failure both working folders are deleted and the error is
    /// reported. On success, and only when not paused, the extracted tree is copied over appPath
    /// and control passes to StartLanveviaLauncher.
    /// </summary>
    private void DecompressDownloadZip()
    {

        // The handler is removed first, so repeated installs report each exception once.
        ZIPCompressor.OnException -= OnException;
        // Removing the handler before adding it keeps exactly one subscription from this instance
        // however often the install runs.
        ZIPCompressor.OnException += OnException;
        bool extracted = false;
       
        if (!Directory.Exists(decompressPath))
        {
            Directory.CreateDirectory(decompressPath);
        }

        try
        {
          
            //解压缩文件
            ZIPCompressor.ExtractZipFile(downloadPath + Path.DirectorySeparatorChar + compressFileName, null, decompressPath);
            extracted = true;

        }
        catch (Exception ex)
        {
            //删除下载的文件夹
            if (Directory.Exists(downloadPath))
            {
                // The zip is deleted as well, so the next run downloads it again instead of
                // reusing an archive that failed to extract.
                Directory.Delete(downloadPath, true);
            }

            //删除已经解压缩的文件夹
            if (Directory.Exists(decompressPath))
            {
                Directory.Delete(decompressPath, true);
            }

            Debug.Log("Decompress failed, Restart>>>>>");
            OnException(ex);
        }
        finally
        {
         
            // The copy and handover follow a successful extraction only, unless the user paused.
            if (!userPause && extracted)
            {
                Debug.Log("copy start >>>>>>>>FORM :" + decompressPath + "  TO->" + appPath);
                //copy 文件
                Util.CopyDirectory(decompressPath, appPath);
                // InstallFinish is called from this worker thread directly, while the server
                // report is dispatched.
                mainView.InstallFinish();
                UnityThreadHelper.Dispatcher.Dispatch(() =>
                {
                    NetworkController.manager.SendDataToServerWithParam(ConstData.launcherInitialize, new NetworkController.NetData("success", "200", string.Empty));
                });
                StartLanveviaLauncher();
            }
        }
    }

    /// <summary>
    /// Moves to StartUpdater, which ends CheckDiskSpace and stops OnApplicationQuit from killing
    /// the process. On the main thread it stops the download thread, deletes both working folders,
    /// then calls launcherCustom.StartUpdate and hides this object. A cleanup failure shows a
    /// restart prompt and skips the handover.
    /// </summary>
    void StartLanveviaLauncher()
    {
        curState = DownloadState.StartUpdater;
        Debug.Log("StartLanveviaLauncher");
        UnityThreadHelper.Dispatcher.Dispatch(() =>
        {
            mainView.SetCloseBtnInteractable(false);
            StopAllCoroutines();

            try
            {
                //exit thread
                if (downloadThread != null)
                {
                    downloadThread.AbortWaitForSeconds(0.001f);
                    downloadThread.Dispose();

                    downloadThread = null;
                }

                //删除下载的文件夹
                if (Directory.Exists(downloadPath))
                {
                    Directory.Delete(downloadPath, true);
                }

                //删除已经解压缩的文件夹
                if (Directory.Exists(decompressPath))
                {
                    Directory.Delete(decompressPath, true);
                }
            }
            catch (Exception ex)
            {
                OnException(ex);
                mainView.ShowTipView("Restart", () => { Application.Quit(); }, () => { Application.Quit(); }, "Confirm", "Exit");
                return;
            }

            launcherCustom.StartUpdate();
            gameObject.SetActive(false);
        });
    }

    long currentFileSize;

    void HandleMsg()
    {
        tokens = new List<TinyMessageSubscriptionToken>();

       // The message carries the new pause state: true cancels the transfer, false re-reads the
       // local file and continues.
       tokens.Add(Util.tinyMsgHub.Subscribe<UserPauseMessage>((data)=> {

           userPause = data.pause;

            if (userPause)
            {
                OnPauseEvent();

            }
            else
            {
                OnContinueEvent();
            }
        }));

        // The state becomes DownloadDecompress before the thread starts, so disk checks and
        // OnException treat later errors as install errors. The coroutine is restarted because the
        // completion handler stopped all coroutines.
        tokens.Add(Util.tinyMsgHub.Subscribe<UserInstallMessage>((data) =>
        {

            StopAllCoroutines();
            secondCount = 0;
            curState = DownloadState.DownloadDecompress;
            mainView.SetCloseBtnInteractable(true);

            try
            {
                mainView.Reset(100f);
                mainView.PerformStep();

                decompressThread = new System.Threading.Thread(new ThreadStart(DecompressDownloadZip));
                decompressThread.Start();
                StartCoroutine("CheckDiskSpace");

            }
            catch (Exception ex)
            {
                OnException(ex);

            }
        }));

        tokens.Add(Util.tinyMsgHub.Subscribe<InitedMessage>((data)=> {

            StartOp();
        }));
    }

    /// <summary>
    /// Dropping the downloader stops progress; userPause makes downloader_Completed and the copy
    /// step in DecompressDownloadZip do nothing, and needCheck false silences disk prompts.
    /// </summary>
    void OnPauseEvent()
    {
        if (null != downloader)
        {
            downloader.Cancel = true;
            downloader = null;
        }

        userPause = true;
        needCheck = false;

        Debug.Log("OnPauseEvent");
    }


    /// <summary>
    /// Without network it shows BadNet and presses pause, and that prompt's Retry calls back here.
    /// Otherwise it resets the retry budget and flags, re-reads the local zip, and starts a
    /// download thread while the file is short. A complete, accepted file, or a remote size of 1 or
    /// less, goes to the install view instead.
    /// </summary>
    void OnContinueEvent()
    {
        if (!Util.IsNetOk())
        {
            Debug.Log("No Net Connect！！！");
            UnityThreadHelper.Dispatcher.Dispatch(() =>
            {
                mainView.ShowTipView("BadNet", () => { Application.Quit(); }, () => { OnContinueEvent(); }, "Exit", "Retry");
                mainView.OnPauseBtnClick();
            });
            return;
        }

        if (null != downloader)
        {
            downloader.Cancel = true;
            downloader = null;
        }
        userPause = false;
        needCheck = true;
        tryTime = 5;

        CheckLocalDownloadedFile();
        if (curDownloadedSize < this.remoteZipSize && (this.remoteZipSize > 1))
        {
            StartDownloadThread();
        }
        else
        {
            curState = DownloadState.DownloadFinish;
            mainView.ShowInstallView();

            minDiskSpace = Util.SubTwoUlong(minDiskSpace, (ulong)remoteZipSize / 1000000);
            Debug.Log("Don't need download .start install");
        }

    }

    /// <summary>
    /// Every event stores currentFileSize for CheckDiskSpace. Speed is sampled at most once a
    /// second as bytes since the last sample over elapsed seconds: from 1,000,000 to 3,500,000
    /// bytes in 1.25 s gives 2,000,000 bytes/s.
    /// </summary>
    void OnDownloadProgress(long currentFileSize, long totalFileSize, int percentageCompleted)
    {
        this.currentFileSize = currentFileSize;
        if (lastTime.AddSeconds(1) <= DateTime.UtcNow)
        {
            downloadSpeed = (int)((currentFileSize - lastSize) / (DateTime.UtcNow - lastTime).TotalSeconds);
            lastSize = currentFileSize;
            lastTime = DateTime.UtcNow;
            UnityThreadHelper.Dispatcher.Dispatch(() =>
            {
                float download = percentageCompleted / 100f;
                // The remaining-time estimate uses totalFileSize minus the lastSize just updated,
                // which equals currentFileSize.
                string tip = Util.GetSpeedTipString(downloadSpeed) + " " + Util.GetLeftTimeString(totalFileSize - lastSize, downloadSpeed);

                mainView.UpdateViewInfo(download, tip, currentFileSize, totalFileSize, downloadSpeed);

                // The network is rechecked only on sampled events, on the main thread; a failure
                // pauses the download and offers Retry.
                if (!Util.IsNetOk())
                {
                    Debug.Log("No Net Connect！！！");
                    mainView.ShowTipView("BadNet", () => { Application.Quit(); }, () => { OnContinueEvent(); }, "Exit", "Retry");
                    mainView.OnPauseBtnClick();
                    return;
                }
                
            });
        }
    }

   

    /// <summary>
    /// threadStop and userPause are set first, so completion callbacks after this point return
    /// early. Unless control has already passed to the updater, the process is killed after both
    /// threads are stopped.
    /// </summary>
    private void OnApplicationQuit()
    {
        ConstData.threadStop = true;
        userPause = true;

        Debug.Log("OnApplicationQuit====");

        if (decompressThread != null)
        {

            decompressThread.Interrupt();
            decompressThread.Abort();
            decompressThread = null;
        }

        if (downloadThread != null)
        {
            downloadThread.Exit();
            downloadThread.Abort();
            downloadThread = null;
        }

        if (curState != DownloadState.StartUpdater)
        {
            System.Diagnostics.Process.GetCurrentProcess().Kill();
        }
    }

    /// <summary>
    /// Reads ContentLength for uri; a positive length is stored in remoteZipSize and gives true,
    /// while an error or unknown length gives false. It then asks for the last ten bytes with a
    /// Range header starting at length minus 10. Any reply other than 206 deletes the download
    /// folder, so no local zip survives.
    /// </summary>
    public bool GetRemoteFileLenState(string uri)
    {
        WebResponse response = null;
        long length = -1;
        bool bRet = false;

        try
        {
            HttpWebRequest req = (HttpWebRequest)Util.GetRequest(uri);
            response = req.GetResponse();
            length = response.ContentLength;
        }
        catch(Exception ex)
        {
            OnException(ex);
            bRet = false;
        }
        finally
        {
            if (null != response)
            {
                response.Close();
            }
        }

        if (length > 0)
        {
            remoteZipSize = length;
            Debug.Log("zipsize   " + remoteZipSize);
            bRet = true;
        }
        //check file revalent
        
        if (bRet && (length > 0))
        {
            var request = Util.GetRequest(uri);
            ((HttpWebRequest)request).AddRange(length - 10);
            response = request.GetResponse();
            if (((HttpWebResponse)response).StatusCode != HttpStatusCode.PartialContent) //不是部分请求文件时说明已经改变
            {
                if (Directory.Exists(downloadPath))
                {
                    Directory.Delete(downloadPath, true);
                }
            }
            response.Close();
            
        }
        return bRet;
    }

    /// <summary>
    /// Tests write access by replacing a write.test file in appPath, which is left behind. Access
    /// and security errors give false; other exceptions reach the caller.
    /// </summary>
    public bool CheckRight()
    {
        string checkFile = appPath + Path.DirectorySeparatorChar + "write.test";
        try
        {
            if (!Directory.Exists(appPath))
            {
                Util.CreateDirectory(appPath);
            }

            if (File.Exists(checkFile))
            {
                File.Delete(checkFile);
            }
            File.WriteAllText(checkFile, "OK");
        }
        catch (UnauthorizedAccessException)
        {
            Debug.Log("UnauthorizedAccessException>>>>>");
            return false;
        }
        catch (System.Security.SecurityException)
        {
            Debug.Log("SecurityException>>>>>");
            return false;
        }

        return true;
    }
    /// <summary>
    /// monitoring internal memory
    /// </summary>
    /// <returns></returns>
    IEnumerator CheckDiskSpace()
    {
        // Waits for the end of one frame, then ticks once a second until the state reaches
        // StartUpdater.
        yield return new WaitForEndOfFrame();

        while (true)
        {
            if (curState == DownloadState.StartUpdater)
            {
                break;
            }

            secondCount++;
            // While extracting, on every 10th tick, extracted bytes over 1,000,000 are added to
            // free space. With 3000 plus 11000 = 14000 below 15000 the install pauses and prompts;
            // Retry re-enables checks and continues.
            if (0 == secondCount % freshSpaceTime && needCheck && curState == DownloadState.DownloadDecompress)//检测磁盘剩余空间
            {
                diskSpace = Util.GetDiskSpace();
                decompressedFileLength = Util.GetDirectoryLength(decompressPath);
                if ((ulong)decompressedFileLength / 1000000 + diskSpace < minDiskSpace)
                {
                    needCheck = false;
                    mainView.OnPauseBtnClick();

                    mainView.ShowTipView("DiskFull", () => { Application.Quit(); }, () => {
                        needCheck = true;
                        mainView.OnContinueBtClick();
                    },"Exit", "Retry");
                }
            }
			if (curState == DownloadState.Downloading && needCheck && secondCount % 5 == 0)//检测磁盘剩余空间
			{
				diskSpace = Util.GetDiskSpace();

				// While downloading, on every 5th tick, the partial zip is counted as free space.
				// With minDiskSpace 15000, 12000 free and 2,500,000,000 bytes fetched, 14500 falls
				// short and the download pauses.
				if (minDiskSpace > (ulong)((long)diskSpace + currentFileSize / 1000000))
				{
					needCheck = false;
					mainView.OnPauseBtnClick();

					mainView.ShowTipView("DiskFull", () => { Application.Quit(); }, () => {
						needCheck = true;
						mainView.OnContinueBtClick();
					}, "Exit", "Retry");
				}
            }

            yield return new WaitForSeconds(1);
        }

    }

    /// <summary>
    /// A full download is needed when the launcher executable or the version file is missing, or
    /// when the local version is more than three behind.
    /// </summary>
    bool CheckNeedDownload()
    {
        if (File.Exists(appPath + Path.DirectorySeparatorChar + ConstData.launchAppName) &&
            File.Exists(appPath + Path.DirectorySeparatorChar + "version"))
        {
            return LocalVersionBehindMoreThan3();
        }
        return true;
    }

    /// <summary>
    /// Finds the first line of the remote version list that contains the local version; more than
    /// three lines after it means a full download instead of patching; no match means no full
    /// download.
    /// </summary>
    public bool LocalVersionBehindMoreThan3()
    {
        if (!File.Exists(appPath + Path.DirectorySeparatorChar + "version"))
        {
            return true;
        }
        string localVersion = GetCurrentVersion();
        Debug.LogError("cur  localVersion===" + localVersion);
        string data = null;
        try
        {
            data = FileManager.DownloadFileToString(ConstData.versionUrl);
        }
        catch
        {

        }
        // A failed download or an empty list gives true, forcing a full download.
        if (string.IsNullOrEmpty(data))
        {
            return true;
        }
        Debug.LogError("LocalVersionBehindMoreThan3:=" + data);

        int index = -1;
        if (!string.IsNullOrEmpty(data))
        {
            string[] patchesString = data.Split('\n');
            for (int i = 0; i < patchesString.Length; i++)
            {
                // Contains is a substring test, and the index == -1 guard keeps only the first
                // matching line.
                if (patchesString[i] != string.Empty && patchesString[i].Contains(localVersion) && index==-1)
                {
                    index = i;
                }
            }

            // With eight lines and a match at index 2, 8 - 2 = 6 > 4 gives true; a match at index
            // 5 gives 3 and false. A trailing newline adds an empty last element that still counts
            // in Length.
            if (patchesString.Length - index > 4 && index >= 0)
            {
             
                Debug.LogError("版本跨度大于3");
                return true;
            }

        }
    
        return false;
    }

    /// <summary>
    /// The version file holds one encrypted string; line breaks are removed before it is decrypted
    /// with the patch settings password, and any read or decrypt error gives an empty string.
    /// </summary>
    public string GetCurrentVersion()
    {
        try
        {
            string tmp = File.ReadAllText(appPath + Path.DirectorySeparatorChar + "version").Replace("\n", string.Empty).Replace("\r", string.Empty);
            return Rijndael.Decrypt(tmp, SettingsManager.PATCH_VERSION_ENCRYPTION_PASSWORD);

        }
        catch (Exception ex)
        {
            Debug.LogError(ex);
            return string.Empty;
        }

    }
    /// <summary>
    /// Gives true when the launcher or version file is missing, or when the last patch line targets
    /// a version different from the local one. A failed download, an empty list or no parsed patch
    /// gives false, so the installed 32-bit launcher runs.
    /// </summary>
    private bool HaveNew32Version()
    {
        if (File.Exists(appPath + Path.DirectorySeparatorChar + ConstData.launchAppName) &&
            File.Exists(appPath + Path.DirectorySeparatorChar + "version"))
        {

        }
        else
        {
            return true;
        }
        string localVersion = GetCurrentVersion();
        Debug.LogError("cur  localVersion===" + localVersion);
        string data = null;
        try
        {
            data = FileManager.DownloadFileToString(ConstData.versionUrl);
        }
        catch
        {

        }
        if (string.IsNullOrEmpty(data))
        {
            return false;
        }
        Patch patchP = null;
        if (!string.IsNullOrEmpty(data))
        {
            string[] patchesString = data.Split('\n');
            for (int i = 0; i < patchesString.Length; i++)
            {
                if (patchesString[i] != string.Empty)
                {
                    // Each non-empty line is parsed in turn, so patchP ends up as the last one.
                    patchP = new Patch(patchesString[i]);
                }
            }
        }
        if (null == patchP)
        {
            return false;
        }
        MHLab.PATCH.Version curversion = new MHLab.PATCH.Version(localVersion);
        // Any difference, older or newer, counts as needing an update.
        bool needUpdate = (patchP.To.CompareTo(curversion) == 0) ? false : true;
        if (needUpdate == false)
        {
            return false;
        }
        return true;

    }
}
