/*
 * Drives the launcher end to end with xUnit facts. Each test makes a Rig, which gives it its own
 * player folder and a local UpdateServer. It then either builds the scene in this process with
 * Start, drives it through Player.Command and Rig.RunUntil and reads the views' components, or
 * runs the built Player as a child process with Launch and talks to it through Type, Saw and
 * Shows. Results are checked against those views, the server's recorded request lines and the
 * files left in the install root. Rig's assembly attribute runs the tests one at a time, because
 * they share static state, the current directory and environment variables.
 */
using System.IO;
using LitJson;
using MHLab.PATCH.Settings;
using UnityEngine;
using Xunit;

/// <summary>One test a job of ../shared/DESIGN.md, run as the start joins the scripts.</summary>
public class JobTests
{
    /// <summary>
    /// activeInHierarchy is true only when the object and all its parents are active, so a
    /// component under a hidden parent counts as not shown.
    /// </summary>
    private static bool Shown(Component c)
    {
        return c.gameObject.activeInHierarchy;
    }

    /// <summary>
    /// Expected texts come from the same language manager the view uses, so they follow the current
    /// language instead of fixed strings.
    /// </summary>
    private static string Text(string key)
    {
        return LanguageMgr.manager.GetTextByKey(key);
    }

    /// <summary>
    /// A tip matches only when it is visible and its message and both button labels all equal the
    /// localized texts of the three keys.
    /// </summary>
    private static void ShowsTip(MainView view, string key, string left, string right)
    {
        Assert.True(Shown(view.tipView));
        Assert.Equal(Text(key), view.tipView.msgText.text);
        Assert.Equal(Text(left), view.tipView.leftBtnText.text);
        Assert.Equal(Text(right), view.tipView.rightBtnText.text);
    }

    [Fact]
    public void StartUp_MakesTheWindowBorderless960x540Centred()
    {
        using (Rig rig = new Rig())
        {
            rig.Launch();
            rig.Saw("SetWindowLong 1 -16 0x80000000 ");
            rig.Saw("SetWindowPos 480,270 960x540 style 0x80000000");
        }
    }

    [Fact]
    public void UrlConfig_MissingFileShowsVersionCheckFail()
    {
        using (Rig rig = new Rig())
        {
            // Only config64.json is removed and config32.json stays, so the failure shows this
            // start reads the 64-bit config.
            File.Delete(Path.Combine(rig.Root, "Player_Data", "StreamingAssets", "config64.json"));
            MainView view = rig.Start();
            ShowsTip(view, "VersionCheckFail", "Confirm", "Exit");
        }
    }

    [Fact]
    public void Manifest_ChoosesTheFirstAnsweringHost()
    {
        using (Rig rig = new Rig())
        {
            // Nothing is expected to answer on localhost port 1, so the host check has to skip the
            // first host and settle on the Rig's server, which then serves the game archive.
            rig.Manifest(0, "http://localhost:1/", rig.Url);
            MainView view = rig.Start();
            Rig.RunUntil(() => Shown(view.installBtn));
            Assert.Equal(rig.Url, ConstData.host);
            Assert.Contains("GET /match.zip 200", rig.Requests);
        }
    }

    [Fact]
    public void Manifest_FailedFetchShowsBadNetAndConfirmOpensTheMainPage()
    {
        using (Rig rig = new Rig())
        {
            // Without manifest.json the server answers the manifest request with 404; the left
            // button must then open the config's mainPageUrl (Url + "main") and the Player must
            // quit.
            File.Delete(Path.Combine(rig.Www, "manifest.json"));
            rig.Launch();
            rig.Shows("tipText \"网络连接失败");
            rig.Type("click leftBtn");
            rig.Saw("OpenURL " + rig.Url + "main");
            rig.Exited();
        }
    }

    [Fact]
    public void UpgradePrompt_ForcedUpdateHidesSkip()
    {
        using (Rig rig = new Rig())
        {
            // An installed 1.0.0 against a newest of 1.0.1 with is_force_update 1 must raise the
            // upgrade dialog, titled from the manifest, with no skip button.
            rig.Install("1.0.0");
            rig.Manifest(1, rig.Url);
            MainView view = rig.Start();
            Rig.RunUntil(() => Shown(view.upgradeDialog));
            Assert.Equal("New version", view.upgradeDialog.titleText.text);
            Assert.False(Shown(view.upgradeDialog.skipBtn));
            Player.Command("click upgradeBtn");
            Assert.Equal(0, view.upgradeDialog.result);
            Rig.RunUntil(() => view.downloadLauncher.launcherCustom.gameObject.activeSelf);
        }
    }

    [Fact]
    public void Win32_TakesUrlsFromBaseUrlAndInstalls()
    {
        using (Rig rig = new Rig())
        {
            // With this system string the test expects the URLs to be built from the config's
            // baseUrl: the hash URL gets a ?t= suffix and no manifest request is made. The finally
            // resets the variable, because it is process-wide and would leak into later tests.
            System.Environment.SetEnvironmentVariable("UNITY_OPERATING_SYSTEM", "Windows 7 Service Pack 1 (6.1.7601) ");
            try
            {
                MainView view = rig.Start();
                Rig.RunUntil(() => Shown(view.installBtn));
                Assert.StartsWith(rig.Url + "hash.txt?t=", ConstData.hashUrl);
                Assert.DoesNotContain(rig.Requests, r => r.Contains("manifest"));
            }
            finally
            {
                System.Environment.SetEnvironmentVariable("UNITY_OPERATING_SYSTEM", null);
            }
        }
    }

    [Fact]
    public void FirstInstall_DownloadsWithSpeedAndTimeLeftThenOffersInstall()
    {
        using (Rig rig = new Rig())
        {
            // At 100000 B/s the server sends 10000-byte chunks every 100 ms, so the roughly
            // 200000-byte archive takes about 2 s, long enough for the speed text to appear in the
            // form "0.10MB/s 00:00:01".
            rig.Server.BytesPerSecond = 100000;
            MainView view = rig.Start();
            Rig.RunUntil(() => view.speedAndLeftTimeText.text.Contains("MB/s"));
            Assert.Matches(@"^\d+\.\d\dMB/s \d\d:\d\d:\d\d$", view.speedAndLeftTimeText.text);
            Rig.RunUntil(() => Shown(view.installBtn));
            Assert.Equal(Text("Install"), view.installBtText.text);
            Rig.RunUntil(() => rig.Requests.Any(r => r.Contains("launcher/download {\"result\":\"success\"")));
        }
    }

    [Fact]
    public void Pause_StopsTheDownloadUntilStartIsClicked()
    {
        using (Rig rig = new Rig())
        {
            // The slow server keeps the download running, so the pause lands before the archive is
            // complete.
            rig.Server.BytesPerSecond = 100000;
            MainView view = rig.Start();
            string download = Path.Combine(rig.Root, "download");
            // Pausing is tested only once exactly one partial file exists in the download folder
            // and it has bytes; otherwise there would be no size to compare.
            Rig.RunUntil(() => view.curState == DownloadState.Downloading && Directory.GetFiles(download).Length == 1 && new FileInfo(Directory.GetFiles(download)[0]).Length > 0);
            Player.Command("click pauseBtn");
            Assert.True(Shown(view.startBtn));
            // The first 0.5 s lets writes that were in flight settle; the size must then stay the
            // same over the next 1.5 s.
            Player.RunUntil(() => false, 0.5);
            long paused = new FileInfo(Directory.GetFiles(download)[0]).Length;
            Player.RunUntil(() => false, 1.5);
            Assert.Equal(paused, new FileInfo(Directory.GetFiles(download)[0]).Length);
            Player.Command("click startBtn");
            Rig.RunUntil(() => Shown(view.installBtn));
            // The resume must ask for the rest of the file: with 340000 bytes on disk the server
            // logs "GET /match.zip bytes=340000- 206".
            Assert.Contains("GET /match.zip bytes=" + paused + "- 206", rig.Requests);
        }
    }

    [Fact]
    public void Install_UnzipsCopiesAndHandsOverToThePatcher()
    {
        using (Rig rig = new Rig())
        {
            MainView view = rig.Start();
            // Install is expected to unzip the archive into the root and bring up the patch bar.
            view.downloadLauncher.launcherCustom.ActivatePatcher = false;
            Rig.RunUntil(() => Shown(view.installBtn));
            Player.Command("click installBtn");
            Rig.RunUntil(() => view.patchBar.activeInHierarchy);
            Assert.Equal("1.0.0", view.downloadLauncher.GetCurrentVersion());
            // match.exe must keep the executable mode Rig.Zip stores for .exe entries, and
            // data.bin must have the Rig's default size of 200000 bytes.
            Assert.True(File.GetUnixFileMode(Path.Combine(rig.Root, "match.exe")).HasFlag(UnixFileMode.UserExecute));
            Assert.Equal(200000, new FileInfo(Path.Combine(rig.Root, "match_Data", "data.bin")).Length);
            // Both working folders must be removed after the install.
            Assert.False(Directory.Exists(Path.Combine(rig.Root, "download")) || Directory.Exists(Path.Combine(rig.Root, "decompress")));
            Rig.RunUntil(() => rig.Requests.Contains("POST /report/launcher/initialize {\"result\":\"success\",\"code\":\"200\",\"error\":\"\"}"));
        }
    }

    [Fact]
    public void PatchAndLaunch_AppliesPatchesInOrderStartsTheClientAndQuits()
    {
        // With newest 1.0.2 the Rig serves two patches, 1.0.0_1.0.1 and 1.0.1_1.0.2, so both
        // marker files must exist afterwards. The client script echoes its arguments, which shows
        // the launch arguments the client got.
        using (Rig rig = new Rig("1.0.2"))
        {
            rig.Launch();
            rig.Saw("FreshView----: WaitInstall");
            rig.Type("click installBtn");
            rig.Saw("client started with: --LaunchArgs=default");
            rig.Exited();
            Assert.Equal(Rig.Encrypt("1.0.2"), File.ReadAllText(Path.Combine(rig.Root, "version")));
            Assert.True(File.Exists(Path.Combine(rig.Root, "match_Data", "patch-1.0.1.txt")) && File.Exists(Path.Combine(rig.Root, "match_Data", "patch-1.0.2.txt")));
            Assert.Contains("localVersion\t1.0.2", File.ReadAllLines(Path.Combine(rig.Root, "Player_Data", "PlayerPrefs.txt")));
        }
    }

    [Fact]
    public void ErrorTips_PatchFailureOffersUpdateFailAndDownloadAgainReinstalls()
    {
        using (Rig rig = new Rig())
        {
            // versions.txt only lists patches from 1.0.0, so an installed 0.9.0 has no patch path.
            // Skipping the upgrade is expected to fail the local version check with code 600 and
            // show UpdateFail.
            rig.Install("0.9.0");
            MainView view = rig.Start();
            Rig.RunUntil(() => Shown(view.upgradeDialog));
            Player.Command("click skipBtn");
            Rig.RunUntil(() => Shown(view.tipView));
            ShowsTip(view, "UpdateFail", "downloadnow", "canceldownload");
            Rig.RunUntil(() => rig.Requests.Any(r => r.Contains("launcher/patchDownload {\"result\":\"error\",\"code\":\"600\",\"error\":\"localVersionCheckFailed\"}")));
            // Cancelling must show another tip with launcherCustom active; confirming that tip
            // deletes the version file and returns to the install button.
            Player.Command("click rightBtn");
            Rig.RunUntil(() => Shown(view.tipView));
            Assert.True(view.downloadLauncher.launcherCustom.gameObject.activeSelf);
            Player.Command("click leftBtn");
            Assert.False(File.Exists(Path.Combine(rig.Root, "version")));
            Rig.RunUntil(() => Shown(view.installBtn));
        }
    }

    [Fact]
    public void ErrorTips_ForServerRightsDiskAndInstall()
    {
        using (Rig rig = new Rig())
        {
            // Three failures are checked in one run. First, with hash.txt moved away and URLs
            // built from baseUrl, the hash fetch fails and ServerMaintain must appear.
            System.Environment.SetEnvironmentVariable("UNITY_OPERATING_SYSTEM", "Windows 7 (6.1.7601) ");
            File.Move(Path.Combine(rig.Www, "hash.txt"), Path.Combine(rig.Www, "hash.bak"));
            MainView view = rig.Start();
            bool shown = Player.RunUntil(() => Shown(view.tipView), 20);
            // The variable is cleared before the assert, so a timeout cannot leave it set for
            // later tests.
            System.Environment.SetEnvironmentVariable("UNITY_OPERATING_SYSTEM", null);
            Assert.True(shown);
            ShowsTip(view, "ServerMaintain", "Exit", "Retry");

            File.Move(Path.Combine(rig.Www, "hash.bak"), Path.Combine(rig.Www, "hash.txt"));
            // A directory holding the name write.test is expected to make the launcher's write
            // check fail with DownloadRightErr.
            Directory.CreateDirectory(Path.Combine(rig.Root, "write.test"));
            view = rig.Start();
            Rig.RunUntil(() => Shown(view.tipView) && view.tipView.msgText.text == Text("DownloadRightErr"));
            Directory.Delete(Path.Combine(rig.Root, "write.test"));

            // At 20000 B/s the archive takes about 10 s. The download is therefore still running
            // when minDiskSpace is raised past any real disk, which must pause it with DiskFull
            // and show the start button.
            rig.Server.BytesPerSecond = 20000;
            view = rig.Start();
            view.downloadLauncher.minDiskSpace = ulong.MaxValue / 2;
            Rig.RunUntil(() => Shown(view.tipView));
            ShowsTip(view, "DiskFull", "Exit", "Retry");
            Assert.True(Shown(view.startBtn));

            // Retry at full speed with no space limit must finish the download. Deleting the
            // downloaded file before install must then give InstallFail, a "File Not Found Error"
            // report and no patch bar.
            rig.Server.BytesPerSecond = 0;
            Player.Command("click rightBtn");
            view.downloadLauncher.minDiskSpace = 0;
            Rig.RunUntil(() => Shown(view.installBtn));
            view.downloadLauncher.launcherCustom.ActivatePatcher = false;
            File.Delete(Directory.GetFiles(Path.Combine(rig.Root, "download"))[0]);
            Player.Command("click installBtn");
            Rig.RunUntil(() => view.tipView.msgText.text == Text("InstallFail"));
            Rig.RunUntil(() => rig.Requests.Any(r => r.Contains("launcher/download {\"result\":\"error\",\"code\":\"600\",\"error\":\"File Not Found Error\"}")));
            Player.RunUntil(() => false, 0.5);
            Assert.False(view.patchBar.activeInHierarchy);
        }
    }

    [Fact]
    public void LanguageSwitch_ChangesEveryShownTextAndIsKeptForTheNextStart()
    {
        using (Rig rig = new Rig())
        {
            // The default language's install label is checked first. English is then chosen from
            // the list, and a second Start must read the saved choice.
            MainView view = rig.Start();
            Rig.RunUntil(() => Shown(view.installBtn));
            Assert.Equal("安装", view.installBtText.text);
            Player.Command("click switchLanBtn");
            Assert.True(view.languageView.activeInHierarchy);
            Player.Command("click English");
            Assert.False(view.languageView.activeInHierarchy);
            Assert.Equal("English", view.curLanguageText.text);
            Assert.Equal("en", view.languageFlagImg.sprite.name);
            Assert.Equal("Install", view.installBtText.text);
            view = rig.Start();
            Assert.Equal("English", view.curLanguageText.text);
        }
    }

    [Fact]
    public void CloseButton_AsksExitTipWhileDownloadingAndConfirmQuits()
    {
        using (Rig rig = new Rig())
        {
            // At 20000 B/s the download lasts about 10 s, so the close button is pressed
            // mid-download, which needs the downloading exit tip.
            rig.Server.BytesPerSecond = 20000;
            rig.Launch();
            rig.Saw("Begin Download");
            // Progress is shown only after the dispatched Downloading state, which the close button reads.
            rig.Shows("B/s ");
            rig.Type("click closeBtn");
            rig.Shows("tipText \"正在下载，确定要退出吗？\"");
            // Confirming must pause the download before the Player quits.
            rig.Type("click leftBtn");
            rig.Saw("OnPauseEvent");
            rig.Exited();
        }
    }

    [Fact]
    public void CloseButton_AsksExitTip2OtherwiseAndCancelKeepsTheLauncher()
    {
        using (Rig rig = new Rig())
        {
            // Once the download has finished, the close button asks ExitTip2, and cancelling
            // leaves the launcher as it was.
            MainView view = rig.Start();
            Rig.RunUntil(() => Shown(view.installBtn));
            Player.Command("click closeBtn");
            ShowsTip(view, "ExitTip2", "Confirm", "Cancel");
            Player.Command("click rightBtn");
            Assert.False(Shown(view.tipView));
            Assert.True(Shown(view.installBtn));
        }
    }

    [Fact]
    public void MinimizeButton_MinimizesTheWindow()
    {
        using (Rig rig = new Rig())
        {
            // Waiting for the window setup keeps the minimize click from arriving before the
            // window exists.
            rig.Launch();
            rig.Saw("SetWindowPos");
            rig.Type("click minBtn");
            rig.Saw("ShowWindow 1 2 minimized");
        }
    }

    [Fact]
    public void Hover_ShowsFeedbackOnButtonsLanguageItemsAndArrow()
    {
        using (Rig rig = new Rig())
        {
            MainView view = rig.Start();
            // The scene runs briefly first so that the buttons can be found by name.
            Player.RunUntil(() => false, 0.1);
            GameObject closeBg = GameObject.Find("closeBtn").GetComponent<CloseAndMinBt>().buttonBgImg.gameObject;
            Player.Command("enter closeBtn");
            Assert.True(closeBg.activeSelf);
            Player.Command("exit closeBtn");
            Assert.False(closeBg.activeSelf);
            Player.Command("enter switchLanBtn");
            Assert.True(view.arror.hoverImg.activeSelf && view.switchLanBtn.GetComponent<ButtonEff>().effImg.activeSelf);
            Player.Command("click switchLanBtn");
            Assert.Equal("arrowUp", view.arror.arrowImg.sprite.name);
            LanguageItem english = GameObject.Find("English").GetComponent<LanguageItem>();
            Player.Command("enter English");
            Assert.True(english.effImg.activeSelf);
            Assert.Equal(english.textColor[1], english.languageTxt.color);
            Player.Command("exit English");
            Assert.False(english.effImg.activeSelf);
            // Clicking the background must close the language list and clear the button effect
            // even though the pointer has not left the button. The arrow resets only on the exit
            // that follows.
            Player.Command("click bgBtn");
            Assert.False(view.switchLanBtn.GetComponent<ButtonEff>().effImg.activeSelf);
            Player.Command("exit switchLanBtn");
            Assert.Equal("arrowDown", view.arror.arrowImg.sprite.name);
            Assert.False(view.arror.hoverImg.activeSelf);
        }
    }

    [Fact]
    public void Reports_ForStartDownloadInitializeAndPatchStages()
    {
        using (Rig rig = new Rig())
        {
            MainView view = rig.Start();
            Rig.RunUntil(() => Shown(view.installBtn));
            Player.Command("click installBtn");
            Rig.RunUntil(() => rig.Requests.Any(r => r.StartsWith("POST /report/launcher/patch ")));
            // Reports are posted side by side, so they may arrive in any order.
            string[] reports = rig.Requests.Where(r => r.StartsWith("POST")).Select(r => r.Replace(",\"code\":\"200\",\"error\":\"\"}", "}")).Order().ToArray();
            // The replace drops the code 200 and empty error tail, and both sides are sorted. The
            // test therefore checks the exact set of seven posts, one for each stage and result,
            // including a start report whose body is null; a missing or extra post fails it.
            Assert.Equal(new[] {
                "POST /report/launcher/start null",
                "POST /report/launcher/download {\"result\":\"start\"}",
                "POST /report/launcher/download {\"result\":\"success\"}",
                "POST /report/launcher/initialize {\"result\":\"success\"}",
                "POST /report/launcher/patchDownload {\"result\":\"start\"}",
                "POST /report/launcher/patchDownload {\"result\":\"success\"}",
                "POST /report/launcher/patch {\"result\":\"success\"}" }.Order(), reports);
        }
    }

    [Fact]
    public void LaunchSettings_XmlArgumentIsWhatTheClientIsStartedWith()
    {
        using (Rig rig = new Rig())
        {
            // An installed 1.0.1 equals the Rig's default newest, so the Player goes straight to
            // launching, and the Argument setting in the config file must reach the client.
            rig.Install("1.0.1");
            File.WriteAllText(Path.Combine(rig.Root, ConstData.configFile), "<settings><setting key=\"Argument\" value=\"from-xml\"/></settings>");
            rig.Launch();
            rig.Saw("client started with: --LaunchArgs=from-xml");
        }
    }

    [Fact]
    public void CrashReport_HoldsTheDeviceFields()
    {
        // No Rig is needed here: the device fields are written into one JSON object, parsed back,
        // and compared with the values they come from.
        JsonWriter writer = new JsonWriter();
        writer.WriteObjectStart();
        CrashJsonBuilder.Helper.InitBasicStruct(writer);
        writer.WriteObjectEnd();
        JsonData report = JsonMapper.ToObject(writer.ToString());
        Assert.Equal(Util.GetDeviceUUID(), (string)report["uid"]);
        Assert.Equal(SystemInfo.operatingSystem, (string)report["os"]);
        Assert.Equal(SystemInfo.systemMemorySize, (int)report["systemMem"]);
    }
}
