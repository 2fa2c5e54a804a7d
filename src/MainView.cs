/*
 * Runs the launcher's main window. Awake reads the app version, wires button and message-hub
 * handlers, resets the view, publishes the saved language and loads the URL config, then
 * LoadSettingFromServer decides whether a server check and upgrade prompt are needed, ending in an
 * InitedMessage or a hand-off to downloadLauncher.launcherCustom. Progress arrives through
 * UpdateViewInfo, InitPause, Reset, PerformStep and InstallFinish, while FreshView chooses which
 * controls are visible for each MainViewType. User actions go out as UserPauseMessage and
 * UserInstallMessage on Util.tinyMsgHub, and curState gates pausing and the close prompt. Start
 * removes the window frame through user32 calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class MainView : MonoBehaviour
{
    public Text patchTipText;
    public Button bgBtn;
    public Button bottomBgBtn;
    public Button switchLanBtn;
    public Arrow arror;
    public Image languageFlagImg;
    public GameObject languageView;
    public Text curLanguageText;
    
    public Button minBtn;
    public Text installBtText;
    public GameObject patchBar;
    public DownloadLauncher downloadLauncher;
    public Text speedAndLeftTimeText;
    public Slider downloadSlider;
    public Text curDownloadSizeRateText;

    public Button closeBtn;
    public Button startBtn;
    public Button pauseBtn;
    public Button installBtn;
    public GameObject loadingPanel;

    public GameObject closeBtn04;

    public GameObject installText;
    public Text installPreText;
    public Text installTipText;

    /// <summary>
    /// Written here and through SetState; Downloading selects the close prompt and allows pausing,
    /// and DownloadDecompress keeps the install tip shown on language changes and Reset.
    /// </summary>
    public DownloadState curState;
    public TipView tipView;

    public string version = String.Empty;
    /// <summary>
    /// Keeps the ChangeLanguageMsg subscription token created in HandleMsg.
    /// </summary>
    private List<TinyMessenger.TinyMessageSubscriptionToken> tokens;
    private bool languageViewActive;
    private bool installFinish;
    /// <summary>
    /// Lets the one-tenth final step in Update be computed once and then reused on later frames.
    /// </summary>
    private bool lastCal;
    /// <summary>
    /// Target that Update moves the fill toward, set by Reset with a default of 100, while the
    /// slider value itself is clamped to 1.
    /// </summary>
    private float max;
    private float curFillAmount;
    private float addValue = 0.0001f;
    private bool isEnableUpdate;
    /// <summary>
    /// Lower bound for the slider during a resumed download; InitPause sets it to the paused
    /// fraction, and ShowInstallView, WaitInstall and Patch put it back to 0.
    /// </summary>
    private float lastPrecent;
    private int zeroSpeedTime;
    private long curFileSize;
    private long totalFileSize;
    //---------------------for win window mode ------------------------
    private string windowName = String.Empty;
    private int winWidth;
    private int winHeight;
    private int winPosX;
    private int winPosY;
    private const int GWL_STYLE = -16;          //改变窗体风格
    private const int SW_SHOWMINIMIZED = 2;     //窗口最小化
    private const int WS_POPUP = unchecked((int)0x80000000);
    private const uint SWP_SHOWWINDOW = 0x0040; //显示窗口
    //---------------------for win window mode end ------------------------

    public UpgradeDialog upgradeDialog;

    /// <summary>
    /// Set in Awake from downloadLauncher and compared with the third field of the remote hash file
    /// in PopUpgradePrompt; when empty, the upgrade prompt is skipped.
    /// </summary>
    public static string applicationVersion = String.Empty;
    /// <summary>
    /// First three dot-separated parts of applicationVersion, or empty when they cannot be read.
    /// </summary>
    public static string applicationVersionForServer = String.Empty;

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(System.IntPtr hWnd, int hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);
    [DllImport("user32.dll")]
    private static extern System.IntPtr SetWindowLong(IntPtr hwnd, int _nIndex, int dwNewLong);
    [DllImport("user32.dll")]
    private static extern bool ShowWindow(System.IntPtr hwnd, int nCmdShow);
    [DllImport("user32.dll")]
    private static extern IntPtr GetForegroundWindow();
    [DllImport("User32.dll", EntryPoint = "FindWindow")]
    private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

    private void Awake()
    {
        downloadLauncher.InitSetting();
        applicationVersion = downloadLauncher.GetCurrentVersion();
        try
        {
            string[] sds = applicationVersion.Split(new char[] { '.' });
            applicationVersionForServer = sds[0] + "." + sds[1] +"."+ sds[2];
        }
        catch
        {
            applicationVersionForServer = string.Empty;
        }
        Debug.LogError("Application version is " + applicationVersion);
        Debug.Log("PlateFormRunMode====" + SystemInfo.operatingSystem);
        Debug.LogError("GetDeviceUUID ==" + Util.GetDeviceUUID());
        // Must run before Start, because WindowWithoutFrame finds the window by the title chosen
        // here; true picks the match variant with default language code "cn".
        ChangeLauncherType(true);
        // Handlers and the hub subscription are set up before the ChangeLanguageMsg publish below,
        // so this view receives that first message and shows the saved language.
        HandleMsg();
        curState = DownloadState.None;
        FreshView(MainViewType.None);
        curDownloadSizeRateText.text = string.Empty;
        downloadSlider.value = 0.01f;
        speedAndLeftTimeText.text = "--:--:--";
        // Finds the index of the saved language code in Util.flags, keeping the last match and 0
        // when none matches; the index is cast straight to LanguageType, so the enum order must
        // follow Util.flags.
        int sIndex = 0;
        for (int i = 0; i < Util.flags.Length; i++)
        {
            if (Util.GetCurLanguage() == Util.flags[i])
            {
                sIndex = i;
            }
        }
        Util.tinyMsgHub.Publish<ChangeLanguageMsg>(new ChangeLanguageMsg((LanguageMgr.LanguageType)sIndex));
       
        // Runs before the coroutine starts, so the URLs from the config are set before
        // LoadSettingFromServer uses them a frame later.
        LoadUrlConfig();


        StartCoroutine(LoadSettingFromServer());
    }
    IEnumerator LoadSettingFromServer()
    {
        // Defers all server work by one frame after Awake.
        yield return null;
        // On 32-bit systems the server manifest is skipped: the version and hash URLs are built
        // from win32HashUrlBase with the current time appended as query t, and InitedMessage is
        // published at once.
        if (!Util.Is64BitOperatingSystem())
        {
            ConstData.versionUrl = ConstData.win32HashUrlBase + "versions.txt?t=" + Util.GetTime();
            ConstData.hashUrl = ConstData.win32HashUrlBase + "hash.txt?t=" + Util.GetTime();
            ConstData.host = ConstData.win32HashUrlBase;
            Debug.Log("Win32 System...");
            Util.tinyMsgHub.Publish<InitedMessage>(new InitedMessage());
        }
        else
        {
            // On 64-bit systems the manifest is fetched, then an available host is searched, then
            // the upgrade prompt runs; a failure at either step shows BadNet, where Confirm opens
            // the main page and quits and Exit quits.
            ServerManiHelper helper = new ServerManiHelper();
            StartCoroutine(helper.FetchManiInfo(ConstData.serverManiUrl,
            () => {
                StartCoroutine(helper.GetAvailableHost(() => {
                    StartCoroutine(PopUpgradePrompt());
                }, () => {
                    ShowTipView("BadNet", () =>
                    {
                        Application.OpenURL(ConstData.lanveviaMainPage);
                        Application.Quit();
                    }, () =>
                    {
                        Application.Quit();
                    }, "Confirm", "Exit");
                }));
            }, () => {
                ShowTipView("BadNet", () =>
                {
                    Application.OpenURL(ConstData.lanveviaMainPage);
                    Application.Quit();
                }, () =>
                {
                    Application.Quit();
                }, "Confirm", "Exit");
            }
            )
            );
        }
    }
    IEnumerator PopUpgradePrompt()
    {
        // Without server info, control passes straight to launcherCustom with its own URL config,
        // and no InitedMessage is published from here.
        if(ConstData.hasInfoFromServer == false)
        {
            downloadLauncher.launcherCustom.gameObject.SetActive(true);
            downloadLauncher.launcherCustom.LoadUrlConfig();
            downloadLauncher.launcherCustom.OverrideSettings(true);
            // Started on NetworkController.manager, so the coroutine is owned by that object
            // rather than this view.
            NetworkController.manager.StartCoroutine(downloadLauncher.launcherCustom.DelayRun());
            yield break;
        }


        // The hash file is split on commas and the third field is the remote version; fewer than
        // three fields counts as a network failure and leaves only main page or exit.
        string remoteStr = Util.GetRemoteData(ConstData.hashUrl);
        Debug.Log(">> "+ remoteStr +","+ ConstData.hashUrl);
        string[] strs = remoteStr.Split(new char[] { ',' });
        if (strs.Length < 3)
        {
            ShowTipView("BadNet", () =>
            {
                Application.OpenURL(ConstData.lanveviaMainPage);
                Application.Quit();
            }, () =>
            {
                Application.Quit();
            }, "Confirm", "Exit");
            yield break;
        }
        string newVersion = strs[2].Trim();
        // For example local "1.2.3" and remote "1.2.3" skip the dialog and continue with
        // InitedMessage; a differing remote version shows the dialog.
        if ((applicationVersion == newVersion)||(applicationVersion == string.Empty))
        {
            Debug.Log("application version " + applicationVersion + "," + newVersion);
            Util.tinyMsgHub.Publish<InitedMessage>(new InitedMessage());
            yield break;
            
        }
        upgradeDialog.Show(ConstData.upgradeTitle, ConstData.upgradeContent, ConstData.isForceUpdate);
        // Waits while upgradeDialog.result is negative; 0 then hands over to launcherCustom, and
        // any other value continues with the installed version.
        yield return new WaitUntil(() => upgradeDialog.result >= 0);
        Debug.Log("User Selected " + upgradeDialog.result);
        if (upgradeDialog.result == 0)
        {
            downloadLauncher.launcherCustom.gameObject.SetActive(true);
            downloadLauncher.launcherCustom.LoadUrlConfig();
            downloadLauncher.launcherCustom.OverrideSettings(true);
            NetworkController.manager.StartCoroutine(downloadLauncher.launcherCustom.DelayRun());
        }
        else
        {
            Util.tinyMsgHub.Publish<InitedMessage>(new InitedMessage());
            yield break;
        }
    }
    private void LoadUrlConfig()
    {
        // Picks config32.json or config64.json from StreamingAssets by OS bitness; only the 64-bit
        // path reads serverManiUrl, and both read baseUrl, httpUrl and mainPageUrl.
        string configName = "/config64.json";
        if (!Util.Is64BitOperatingSystem())
        {
            configName = "/config32.json";
        }
        string path = Application.streamingAssetsPath + configName;
        if (System.IO.File.Exists(path))
        {
            LitJson.JsonData jsonData = LitJson.JsonMapper.ToObject(System.IO.File.ReadAllText(path));
            // serverManiUrl is only used by the 64-bit path of LoadSettingFromServer, so the
            // 32-bit config is not read for it.
            if (Util.Is64BitOperatingSystem())
            {
                ConstData.serverManiUrl = (string)jsonData["serverManiUrl"];
            }
            ConstData.win32HashUrlBase = (string)jsonData["baseUrl"];
            ConstData.httpUrl = (string)jsonData["httpUrl"];
            ConstData.lanveviaMainPage = (string)jsonData["mainPageUrl"];
            
        }
        else
        {
            // When the config is missing, lanveviaMainPage is still unset here, so Confirm opens
            // whatever value it already holds.
            ShowTipView("VersionCheckFail", () =>
            {
                Application.OpenURL(ConstData.lanveviaMainPage);
                Application.Quit();
            }, () =>
            {
                Application.Quit();
            }, "Confirm", "Exit");
        }
    }
    private void ChangeLauncherType(bool mType)
    {
        // Each branch sets the window title, default language code, launch executable name and
        // Util.LauncherName together, so they always belong to the same variant.
        if (mType)
        {
            windowName = "LanveviaMatch";
            Util.defaultLan = "cn";
            ConstData.launchAppName = "match.exe";
            Util.LauncherName = "LanveviaMatch";
        }
        else
        {
            windowName = "LanveviaLauncher";
            Util.defaultLan = "en";
            ConstData.launchAppName = "lanvevia.exe";
            Util.LauncherName = "LanveviaLauncher";
        }
    }

    // Use this for initialization
    void Start()
    {
        // Awake has already set windowName by the time this coroutine looks up the window.
        StartCoroutine("WindowWithoutFrame");
    }
    /// <summary>
    /// Restores the paused view for a partial download: slider and size text show the saved
    /// progress, and lastPrecent stops later UpdateViewInfo calls from showing less.
    /// </summary>
    public void InitPause(float sliderValue, long cur, long total)
    {
        FreshView(MainViewType.PauseDownload);
        downloadSlider.value = sliderValue;
        string tip = Util.GetFileLengthTipString(cur) + "/" + Util.GetFileLengthTipString(total);
        curDownloadSizeRateText.text = tip;
        curDownloadSizeRateText.color = Color.white;
        lastPrecent = sliderValue;
    }
    public void InitVersion(string v)
    {
        version = v;
    }

    /// <summary>
    /// true shows closeBtn04 in place of the normal close button, the same swap made by the install
    /// click and the Installing view.
    /// </summary>
    public void SetCloseBtnInteractable(bool disabled)
    {
        closeBtn04.SetActive(disabled);
        closeBtn.gameObject.SetActive(!disabled);
    }
    public void ShowLoadingView(bool v)
    {
        if(loadingPanel.activeSelf == v)
        {
            return;
        }
        loadingPanel.SetActive(v);
    }
    IEnumerator WindowWithoutFrame()
    {
        // Centres a fixed 960x540 window on the current resolution, e.g. 1920x1080 gives position
        // 480,270.
        winWidth = 960;
        winHeight = 540;
        int resWidth = Screen.currentResolution.width;
        int resHeight = Screen.currentResolution.height;
        winPosX = resWidth / 2 - winWidth / 2;
        winPosY = resHeight / 2 - winHeight / 2;
        // The handle is read before the wait, so the window must already carry the windowName
        // title at this point.
        IntPtr hwnd = FindWindow(null, windowName);
        //等待0.1s为确保画面出现后再修改窗口风格（修改窗口风格后，会看不到unity的画面）
        yield return new WaitForSeconds(0.1f);
        // The whole style is replaced with WS_POPUP, which drops the title bar and border;
        // SetWindowPos then reapplies size and position and shows the window.
        SetWindowLong(hwnd, GWL_STYLE, WS_POPUP);
        SetWindowPos(hwnd, 0, winPosX, winPosY, winWidth, winHeight, SWP_SHOWWINDOW);
    }
    /// <summary>
    /// Called first by every button handler, so any click elsewhere closes an open language list
    /// and resets the arrow and the switch button's hover effect.
    /// </summary>
    private void CheckHideLanguageView()
    {
        if (languageViewActive)
        {
            languageView.SetActive(false);
            languageViewActive = false;
            arror.languageViewShow = false;
            switchLanBtn.GetComponent<ButtonEff>().OnExit();
        }
    }
    /// <summary>
    /// Wires each button and the language subscription; Awake is the only caller here, and a second
    /// call would add duplicate listeners and a second subscription.
    /// </summary>
    private void HandleMsg()
    {
        bgBtn.onClick.AddListener(() =>
        {
            CheckHideLanguageView(); 
        });
        bottomBgBtn.onClick.AddListener(() =>
        {
            CheckHideLanguageView();
        });
        // Install click: swaps in the disabled close button and dims the normal one, shows the 1%
        // install text, sets curState to DownloadDecompress and publishes UserInstallMessage.
        installBtn.onClick.AddListener(() =>
        {
            CheckHideLanguageView();
            closeBtn04.SetActive(true);
            closeBtn.gameObject.SetActive(false);
            curDownloadSizeRateText.text = string.Empty;
            installPreText.text = "1%";
            installPreText.gameObject.SetActive(true);
            installText.SetActive(true);
            // This first text is fixed; Update rewrites it with the localized Version and
            // Installing words once PerformStep enables it.
            installText.GetComponent<Text>().text = "Lanvevia Version " + version + " Installing  ";
            installTipText.gameObject.SetActive(true);
            installTipText.text = LanguageMgr.manager.GetTextByKey("InstallTip");
            curState = DownloadState.DownloadDecompress;
            ///-------------------in install ,forbid exit app---------------
            closeBtn.GetComponent<Image>().color = new Color(1f, 1f, 1f, 102f / 255f);
            loadingPanel.SetActive(true);
            installBtn.gameObject.SetActive(false);
            Util.tinyMsgHub.Publish<UserInstallMessage>(new UserInstallMessage());
            speedAndLeftTimeText.gameObject.SetActive(false);

        });
        startBtn.onClick.AddListener(() =>
        {
            CheckHideLanguageView();
            speedAndLeftTimeText.gameObject.SetActive(true);
            OnContinueBtClick();
        });
        pauseBtn.onClick.AddListener(() =>
        {
            CheckHideLanguageView();
            speedAndLeftTimeText.gameObject.SetActive(false);
            OnPauseBtnClick();
        });
        minBtn.onClick.AddListener(() =>
        {
            CheckHideLanguageView();
            // Minimises whichever window is in the foreground at the moment of the click.
            ShowWindow(GetForegroundWindow(), SW_SHOWMINIMIZED);
        });
        closeBtn.onClick.AddListener(() =>
        {
            CheckHideLanguageView();
            // Downloading shows ExitTip and any other state ExitTip2; Confirm in both calls
            // OnPauseBtnClick, which only publishes a pause while downloading, then quits.
            if (curState == DownloadState.Downloading)
            {
                ShowTipView("ExitTip", () =>
                {
                    OnPauseBtnClick();
                    Application.Quit();
                }, () =>
                {
                    return;
                },"Confirm","Cancel");
            }
            else
            {
                ShowTipView("ExitTip2", () =>
                {
                    OnPauseBtnClick();


                    Application.Quit();
                }, () =>
                {
                    return;
                }, "Confirm", "Cancel");
            }
        });
        tokens = new List<TinyMessenger.TinyMessageSubscriptionToken>();
        // Each language change, from the list or the publish in Awake, closes the arrow state
        // before OnLanguageChange updates flag and texts.
        tokens.Add(Util.tinyMsgHub.Subscribe<ChangeLanguageMsg>((data) =>
        {
            arror.languageViewShow = false;
            arror.OnPointerExit();
            OnLanguageChange(data.languageType);
        }));
        // Toggles the language list, with the arrow mirroring the open state.
        switchLanBtn.onClick.AddListener(() =>
        {
            languageViewActive = !languageViewActive;
            arror.languageViewShow = languageViewActive;
            languageView.SetActive(languageViewActive);
            arror.OnPointerUp();
        });
    }
    /// <summary>
    /// Looks up the message text by key through LanguageMgr; the Restart key also resets the view
    /// to None first, and labels default to Exit and Retry.
    /// </summary>
    public void ShowTipView(string tipKey, Util.NoneParamFunction leftBtAction, Util.NoneParamFunction rightBtAction,string leftBtTxt="Exit",string rightBtTxt = "Retry")
    {
        if(tipKey == "Restart")
        {
            FreshView(MainViewType.None);
        }
        tipView.ShowTipViewWithMsg(LanguageMgr.manager.GetTextByKey(tipKey), leftBtAction, rightBtAction, leftBtTxt, rightBtTxt);
    }
    public void ShowPauseBtn()
    {
        pauseBtn.gameObject.SetActive(true);
        startBtn.gameObject.SetActive(false);
    }
    /// <summary>
    /// Updates the flag, name and install label, saves the language code and closes the list;
    /// during DownloadDecompress it also re-shows the install tip in the new language.
    /// </summary>
    private void OnLanguageChange(LanguageMgr.LanguageType lType)
    {
        languageFlagImg.sprite = Resources.Load("Texture/" + Util.flags[(int)lType], typeof(Sprite)) as Sprite;
        curLanguageText.text = Util.languages[(int)lType];
        installBtText.text = LanguageMgr.manager.GetTextByKey("Install");
        if (curState == DownloadState.DownloadDecompress)
        {
            installTipText.gameObject.SetActive(true);
            installTipText.text = LanguageMgr.manager.GetTextByKey("InstallTip");
            speedAndLeftTimeText.gameObject.SetActive(false);
        }
        Util.SetCurLanguage(Util.flags[(int)lType]);
        languageView.SetActive(false);
        languageViewActive = false;
        arror.languageViewShow = false;
    }
    public void OnPauseBtnClick()
    {
        // Returns in any state other than Downloading, so the exit prompts can call it safely
        // before quitting.
        if (curState != DownloadState.Downloading)
        {
            return;
        }
        Util.tinyMsgHub.Publish<UserPauseMessage>(new UserPauseMessage(true));
        FreshView(MainViewType.PauseDownload);
    }
    public void OnContinueBtClick()
    {
        // Has no state check, so it always publishes a resume and shows the pause button.
        Util.tinyMsgHub.Publish<UserPauseMessage>(new UserPauseMessage(false));
        FreshView(MainViewType.StartDownload);
    }
    /// <summary>
    /// Clears the download progress and shows the install button; the WaitInstall case in FreshView
    /// clears the same fields again.
    /// </summary>
    public void ShowInstallView()
    {
        lastPrecent = 0;
        isEnableUpdate = false;
        curState = DownloadState.None;
        installTipText.text = LanguageMgr.manager.GetTextByKey("InstallTip");
        curDownloadSizeRateText.text = string.Empty;
        FreshView(MainViewType.WaitInstall);
    }
    /// <summary>
    /// Receives the slider fraction, preformatted speed and time text, byte counts and a speed
    /// value, where 0 feeds the stall count below.
    /// </summary>
    public void UpdateViewInfo(float sliderValue,string speedAndTime,long cur,long total, int speed)
    {
        curFileSize = cur;
        totalFileSize = total;
        string downloadTip = "<color=#C0FF35>" + Util.GetFileLengthTipString(cur) + "</color><color=#FFFFFF>/" +
                    Util.GetFileLengthTipString(total) + "</color>";
        speedAndLeftTimeText.text = speedAndTime;
        // The slider never drops below lastPrecent: after a resume at 0.4, a report of 0.35 still
        // shows 0.4, and the size text stays unchanged until reports reach 0.4.
        downloadSlider.value = sliderValue>lastPrecent?sliderValue :lastPrecent ;
        if(lastPrecent > 0)
        {
            if(sliderValue >= lastPrecent)
            {
                curDownloadSizeRateText.text = downloadTip;
            }
        }
        else
        {
            // With no resume floor, the StartUpdater state prefixes the size text with a localized
            // version-updating line.
            if(curState == DownloadState.StartUpdater)
            {
                curDownloadSizeRateText.text = "Lanvevia "+LanguageMgr.manager.GetTextByKey("Version") +" "+ version + " " + LanguageMgr.manager.GetTextByKey("Updating")+
                    "  " + downloadTip;
            }
            else
            {
                curDownloadSizeRateText.text = downloadTip;
            }
            
        }

        // This counts consecutive calls with zero speed, not seconds; the 31st in a row pauses the
        // download, offers Retry or Exit and starts the count again.
        if (speed == 0)
        {
            
            zeroSpeedTime++;
            if(zeroSpeedTime > 30)
            {
                zeroSpeedTime = 0;
                speedAndLeftTimeText.text = "--:--:--";
                Debug.Log("download speed is 0,tip bad net");
                OnPauseBtnClick();
                ShowTipView("BadNet", ()=>{
                    Application.Quit();

                }, ()=> {
                    OnContinueBtClick();
                },"Exit", "Retry");

            }
        }
        else
        {
            zeroSpeedTime = 0;
        }
    }
    public void SetState(DownloadState s)
    {
        curState = s;
    }
    void Update()
    {
        if (!isEnableUpdate)
        {
            return;
        }
        // While installing, each frame moves 1/600000 of the remaining gap to max: with max 100
        // and fill 0 the first step is about 0.000167, shrinking as the fill rises.
        if (!installFinish)
        {
            addValue = (max - curFillAmount) / 600000f;
        }
        else if (!lastCal)
        {
            addValue = (max - curFillAmount) / 10f;
            lastCal = true;
        }
        // The value is clamped to 1, so with the default max of 100 the fill stops at 1 rather
        // than reaching max.
        downloadSlider.value = curFillAmount + addValue > 1.0f ? 1.0f : curFillAmount + addValue;
        curFillAmount = downloadSlider.value;
        installText.GetComponent<Text>().text = "Lanvevia " + LanguageMgr.manager.GetTextByKey("Version") + " " + version + " " +LanguageMgr.manager.GetTextByKey("Installing") + "  ";
        // The percent truncates, e.g. a value of 0.257 shows 25%.
        installPreText.text = ((int)(downloadSlider.value * 100)).ToString() + "%";
    }
    /// <summary>
    /// Prepares the install animation: max is the target that Update approaches, and the fill
    /// restarts at 0 with the loading panel shown.
    /// </summary>
    public void Reset(float max = 100f)
    {
        this.max = max;
        curFillAmount = 0;
        downloadSlider.value = 0;
        downloadSlider.gameObject.SetActive(true);
        if (curState == DownloadState.DownloadDecompress)
        {
            installTipText.gameObject.SetActive(true);
        }
        loadingPanel.SetActive(true);
        speedAndLeftTimeText.text = string.Empty;
    }
    /// <summary>
    /// Only enables Update's animation; the step size is worked out there each frame.
    /// </summary>
    public void PerformStep()
    {
        isEnableUpdate = true;
    }
    /// <summary>
    /// Stops the animation and clears lastCal so the next enabled Update computes the one-tenth
    /// step; installFinish stays true, as nothing in this class clears it.
    /// </summary>
    public void InstallFinish()
    {
        isEnableUpdate = false;
        lastCal = false;
        installFinish = true;
    }
    public void ShowPatchTip(string str)
    {
        // Text longer than 100 characters is cut to 90 plus "...", e.g. 150 characters become 93.
        if(str.Length >100)
        {
            str = str.Substring(0, 90);
            str += "...";
        }
        patchTipText.text = str;
    }
    /// <summary>
    /// Sets visibility for one view type; each case touches only some controls, so the result also
    /// depends on what earlier calls left shown.
    /// </summary>
    public void FreshView(MainViewType vType)
    {
        Debug.Log("FreshView----: " + vType.ToString());
        // Every call restores the size text's lower-left offset to 256,39; only the Patch case
        // moves it to 229,39.
        curDownloadSizeRateText.GetComponent<RectTransform>().offsetMin = new Vector2(256, 39);
        switch (vType)
        {
            case MainViewType.None:
                patchTipText.text = string.Empty;
                languageView.SetActive(false);
                closeBtn.gameObject.SetActive(true);
                patchBar.SetActive(false);
                speedAndLeftTimeText.text = string.Empty;
                downloadSlider.gameObject.SetActive(false);
                curDownloadSizeRateText.gameObject.SetActive(false);
                startBtn.gameObject.SetActive(false);
                pauseBtn.gameObject.SetActive(false);
                installBtn.gameObject.SetActive(false);
                loadingPanel.gameObject.SetActive(false);

                closeBtn04.gameObject.SetActive(false);
                installTipText.gameObject.SetActive(false);
                break;
            case MainViewType.PauseDownload:
                installBtn.gameObject.SetActive(false);
                loadingPanel.SetActive(true);
                pauseBtn.gameObject.SetActive(false);
                startBtn.gameObject.SetActive(true);
                // Uses the byte counts stored by the last UpdateViewInfo, so before any report
                // both show as zero.
                string tip = Util.GetFileLengthTipString(curFileSize) + "/" + Util.GetFileLengthTipString(totalFileSize);
                curDownloadSizeRateText.color = Color.white;
                curDownloadSizeRateText.text = tip;
                speedAndLeftTimeText.text = string.Empty;
                downloadSlider.gameObject.SetActive(true);
                installText.SetActive(false);
                installPreText.gameObject.SetActive(false);
                break;
            case MainViewType.StartDownload:
                speedAndLeftTimeText.text = string.Empty;
                installBtn.gameObject.SetActive(false);
                pauseBtn.gameObject.SetActive(true);
                startBtn.gameObject.SetActive(false);
                downloadSlider.gameObject.SetActive(true);
                installText.SetActive(false);
                installPreText.gameObject.SetActive(false);
                break;
            // Also resets lastPrecent, isEnableUpdate and curState, as ShowInstallView does.
            case MainViewType.WaitInstall:
                installBtText.text = LanguageMgr.manager.GetTextByKey("Install");
                closeBtn04.SetActive(false);
                closeBtn.gameObject.SetActive(true);
                lastPrecent = 0;
                isEnableUpdate = false;
                curState = DownloadState.None;
                speedAndLeftTimeText.text = string.Empty;
                curDownloadSizeRateText.text = string.Empty;
                startBtn.gameObject.SetActive(false);
                pauseBtn.gameObject.SetActive(false);
                installBtn.gameObject.SetActive(true);
                downloadSlider.gameObject.SetActive(false);
                installTipText.gameObject.SetActive(false);
                break;
            case MainViewType.Installing:
                closeBtn04.SetActive(true);
                closeBtn.gameObject.SetActive(false);
                installTipText.gameObject.SetActive(true);
                installTipText.text = LanguageMgr.manager.GetTextByKey("InstallTip");
                break;
            case MainViewType.Patch:
                patchTipText.text = string.Empty;
                curDownloadSizeRateText.gameObject.SetActive(true);
                downloadSlider.gameObject.SetActive(false);
                patchBar.SetActive(true);
                lastPrecent = 0;
                installPreText.gameObject.SetActive(false) ;
                installText.SetActive(false);
                installTipText.gameObject.SetActive(false);
                speedAndLeftTimeText.text = string.Empty;
                curDownloadSizeRateText.GetComponent<RectTransform>().offsetMin = new Vector2(229, 39);
                loadingPanel.SetActive(true);
                pauseBtn.gameObject.SetActive(false);
                startBtn.gameObject.SetActive(false);
                break;
            // PatchFinish ends in the same state as None.
            case MainViewType.PatchFinish:
                FreshView(MainViewType.None);
                break;
            default:
                break;
        }
    }
    /// <summary>
    /// Clears the view, then deletes local game files by list; on failure it shows
    /// VersionCheckFail, otherwise it shows the download view and calls CheckResumeDownload.
    /// </summary>
    public void RestartDownload()
    {
        FreshView(MainViewType.None);
        if(!Util.ClearLocalGameFilesByList())
        {
            ShowTipView("VersionCheckFail", () =>
            {
                Application.OpenURL(ConstData.lanveviaMainPage);
                Application.Quit();
            }, () =>
            {
                Application.Quit();
            }, "Confirm", "Exit");
            
        }
        else
        {
            FreshView(MainViewType.StartDownload);
            downloadLauncher.CheckResumeDownload();
        }
        
    }
}
