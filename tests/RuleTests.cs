/*
 * Checks the launcher's version arithmetic, download resume, disk-space credit, manifest and
 * settings parsing, UI thresholds and Util helpers against a local Rig that serves files and
 * records requests. Each test builds its own Rig inside a using block. ConstData fields are static
 * and shared, so every test sets the ones it reads before acting. Private members are reached
 * through reflection.
 */
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>The rules, branches and error paths that the jobs rest on.</summary>
public class RuleTests
{
    /// <summary>
    /// Six patch steps, one per line, each "from_to", chaining 1.1 through 1.7.
    /// </summary>
    private const string List = "1.1_1.2\n1.2_1.3\n1.3_1.4\n1.4_1.5\n1.5_1.6\n1.6_1.7";

    /// <summary>
    /// Installs the given local version and points ConstData.versionUrl at the Rig's list.txt. When
    /// list is null, list.txt is not written.
    /// </summary>
    private static DownloadLauncher Launcher(Rig rig, string local, string list)
    {
        rig.Install(local);
        ConstData.launchAppName = "match.exe";
        ConstData.versionUrl = rig.Url + "list.txt";
        if (list != null) File.WriteAllText(Path.Combine(rig.Www, "list.txt"), list);
        DownloadLauncher launcher = new GameObject("downloadLauncher").AddComponent<DownloadLauncher>();
        launcher.appPath = rig.Root;
        return launcher;
    }

    /// <summary>
    /// Counting steps in List: 1.3 needs four patches to reach 1.7, so true. 1.4 needs exactly
    /// three, so false. 1.1 needs six. With no list written, the expected answer is true.
    /// </summary>
    [Theory]
    [InlineData("1.3", List, true)]
    [InlineData("1.4", List, false)]
    [InlineData("1.1", List, true)]
    [InlineData("1.4", null, true)]
    public void LocalVersionBehindMoreThan3_WantsAFullDownloadPastThreePatches(string local, string list, bool expected)
    {
        using (Rig rig = new Rig())
        {
            Assert.Equal(expected, Launcher(rig, local, list).LocalVersionBehindMoreThan3());
        }
    }

    /// <summary>
    /// Only the last line's target, 1.7, matters. A local 1.7 is current and 1.6 is behind. With no
    /// list, false is expected.
    /// </summary>
    [Theory]
    [InlineData("1.7", List, false)]
    [InlineData("1.6", List, true)]
    [InlineData("1.6", null, false)]
    public void HaveNew32Version_ComparesTheLastLinesTarget(string local, string list, bool expected)
    {
        using (Rig rig = new Rig())
        {
            // HaveNew32Version is private, so it is fetched with NonPublic and invoked with no
            // arguments.
            MethodInfo method = typeof(DownloadLauncher).GetMethod("HaveNew32Version", BindingFlags.Instance | BindingFlags.NonPublic);
            Assert.Equal(expected, method.Invoke(Launcher(rig, local, list), null));
        }
    }

    /// <summary>
    /// Negative values leave a true prefix of the remote archive, 100000 bytes short. Zero and
    /// positive values write zeros of equal or greater length.
    /// </summary>
    [Theory]
    [InlineData(-100000)]
    [InlineData(0)]
    [InlineData(10)]
    public void CheckLocalDownloadedFile_ResumesAPartialArchiveAndStartsOverOtherwise(int sizeAgainstRemote)
    {
        using (Rig rig = new Rig())
        {
            byte[] remote = File.ReadAllBytes(Path.Combine(rig.Www, "match.zip"));
            string md5 = File.ReadAllText(Path.Combine(rig.Www, "hash.txt")).Split(',')[0];
            // For -100000 this is the archive's first Length-100000 bytes. Otherwise it is an
            // all-zero array of Length+sizeAgainstRemote bytes.
            byte[] local = sizeAgainstRemote < 0 ? remote[..(remote.Length + sizeAgainstRemote)] : new byte[remote.Length + sizeAgainstRemote];
            Directory.CreateDirectory(Path.Combine(rig.Root, "download"));
            File.WriteAllBytes(Path.Combine(rig.Root, "download", md5 + ".zip"), local);
            MainView view = rig.Start();
            Rig.RunUntil(() => view.installBtn.gameObject.activeInHierarchy);
            // Whatever path was taken, the finished file under download must hash to the md5 named
            // in hash.txt.
            Assert.Equal(md5, Util.Md5SumOfFile(Path.Combine(rig.Root, "download", md5 + ".zip")));
            // A short prefix should be resumed with one full 200 request. Any other size is
            // expected to lead to two full 200 requests.
            Assert.Equal(sizeAgainstRemote < 0 ? 1 : 2, rig.Requests.Count(r => r == "GET /match.zip 200"));
            // The range request starts at the prefix's length and must get a 206. It appears only
            // in the resume case.
            Assert.Equal(sizeAgainstRemote < 0, rig.Requests.Contains("GET /match.zip bytes=" + local.Length + "- 206"));
        }
    }

    [Fact]
    public void CheckDiskSpace_CreditsTheBytesAlreadyDownloaded()
    {
        // The only partial-file case here leaves 800000 bytes still to fetch.
        using (Rig rig = new Rig(dataSize: 10000000))
        {
            byte[] remote = File.ReadAllBytes(Path.Combine(rig.Www, "match.zip"));
            string md5 = File.ReadAllText(Path.Combine(rig.Www, "hash.txt")).Split(',')[0];
            Directory.CreateDirectory(Path.Combine(rig.Root, "download"));
            File.WriteAllBytes(Path.Combine(rig.Root, "download", md5 + ".zip"), remote[..(remote.Length - 800000)]);
            // The server is throttled to 100000 bytes per second.
            rig.Server.BytesPerSecond = 100000;
            MainView view = rig.Start();
            // This demands two more units than the disk reports free. The check passes only if the
            // bytes already on disk are counted against the need.
            view.downloadLauncher.minDiskSpace = Util.GetDiskSpace() + 2;
            Rig.RunUntil(() => view.installBtn.gameObject.activeInHierarchy);
            Assert.False(view.tipView.gameObject.activeSelf);
        }
    }

    /// <summary>
    /// Each case gives the callback reached, whether server info got recorded, and the resulting
    /// host. A malformed manifest still reaches the success callback but records nothing. Two hosts
    /// select the first listed. An empty host list fails and leaves the host untouched.
    /// </summary>
    [Theory]
    [InlineData("<html>not a manifest</html>", "host", false, "unchanged")]
    [InlineData(null, "host", true, "http://localhost:1/")]
    [InlineData("", "fail", true, "unchanged")]
    public void ServerManiHelper_MalformedManifestNoHostAnsweringAndNoHosts(string manifest, string outcome, bool hasInfo, string host)
    {
        using (Rig rig = new Rig())
        {
            if (manifest == null) rig.Manifest(0, "http://localhost:1/", "http://localhost:2/");
            else if (manifest == string.Empty) rig.Manifest(0);
            else File.WriteAllText(Path.Combine(rig.Www, "manifest.json"), manifest);
            ConstData.host = "unchanged";
            MonoBehaviour runner = new GameObject("runner").AddComponent<MonoBehaviour>();
            ServerManiHelper helper = new ServerManiHelper();
            string seen = null;
            // GetAvailableHost is started only from FetchManiInfo's success callback, so "fetch
            // failed" means the manifest request itself failed.
            runner.StartCoroutine(helper.FetchManiInfo(rig.Url + "manifest.json", () =>
                runner.StartCoroutine(helper.GetAvailableHost(() => seen = "host", () => seen = "fail")), () => seen = "fetch failed"));
            Rig.RunUntil(() => seen != null);
            Assert.Equal(outcome, seen);
            Assert.Equal(hasInfo, ConstData.hasInfoFromServer);
            Assert.Equal(host, ConstData.host);
        }
    }

    /// <summary>
    /// An http URL is taken as written. An ftp URL gets "version" appended. USE_LOCAL_FILES=False
    /// clears useLocalFile without touching the URL. With no file at all, Init returns false and
    /// changes nothing.
    /// </summary>
    [Theory]
    [InlineData("<setting key=\"PATCH_VERSION_URL\" value=\"http://h/versions.txt\"/>", true, "http://h/versions.txt", true)]
    [InlineData("<setting key=\"PATCH_VERSION_URL\" value=\"ftp://h/\"/>", true, "ftp://h/version", true)]
    [InlineData("<setting key=\"USE_LOCAL_FILES\" value=\"False\"/>", true, "unchanged", false)]
    [InlineData(null, false, "unchanged", true)]
    public void LaunchSettingsManager_VersionUrlLocalFilesAndNoFile(string xml, bool applied, string versionUrl, bool useLocalFile)
    {
        using (Rig rig = new Rig())
        {
            // The config write and Init both run with rig.Root as the current directory.
            Directory.SetCurrentDirectory(rig.Root);
            if (xml != null) File.WriteAllText(ConstData.configFile, "<settings>" + xml + "</settings>");
            ConstData.versionUrl = "unchanged";
            ConstData.useLocalFile = true;
            Assert.Equal(applied, LaunchSettingsManager.Init(new GameObject("settings").AddComponent<LauncherCustom>()));
            Assert.Equal(versionUrl, ConstData.versionUrl);
            Assert.Equal(useLocalFile, ConstData.useLocalFile);
        }
    }

    [Fact]
    public void LanguageMgr_UnknownKeyGivesTheFallbackText()
    {
        using (Rig rig = new Rig())
        {
            rig.Start();
            Assert.Equal("tip not found", LanguageMgr.manager.GetTextByKey("NoSuchKey"));
        }
    }

    [Fact]
    public void MainView_CutsPatchTipsOver100Characters()
    {
        using (Rig rig = new Rig())
        {
            MainView view = rig.Start();
            // Exactly 100 characters are kept whole. At 120 the text becomes the first 90 plus
            // "...", 93 characters in all.
            view.ShowPatchTip(new string('x', 100));
            Assert.Equal(100, view.patchTipText.text.Length);
            view.ShowPatchTip(new string('x', 120));
            Assert.Equal(new string('x', 90) + "...", view.patchTipText.text);
        }
    }

    /// <summary>
    /// The nonzero call after the first 30 zero-speed calls resets the count. The next 30 zeros
    /// stay silent, and the 31st trips the tip and pauses, bringing back the start button.
    /// </summary>
    [Fact]
    public void MainView_PausesAndTipsBadNetOnThe31stZeroSpeedCallInARow()
    {
        using (Rig rig = new Rig())
        {
            MainView view = rig.Start();
            view.SetState(DownloadState.Downloading);
            for (int i = 0; i < 30; i++) view.UpdateViewInfo(0.5f, "0.00MB/s --:--:--", 1, 2, 0);
            view.UpdateViewInfo(0.5f, "1.00MB/s 00:00:01", 1, 2, 1048576);
            for (int i = 0; i < 30; i++) view.UpdateViewInfo(0.5f, "0.00MB/s --:--:--", 1, 2, 0);
            Assert.False(view.tipView.gameObject.activeSelf);
            view.UpdateViewInfo(0.5f, "0.00MB/s --:--:--", 1, 2, 0);
            Assert.Equal(LanguageMgr.manager.GetTextByKey("BadNet"), view.tipView.msgText.text);
            Assert.True(view.startBtn.gameObject.activeSelf);
            // After the tip's rightBtn is clicked and downloading resumes, a single zero-speed
            // call must not re-show the tip. So the count starts over after a pause.
            Player.Command("click rightBtn");
            view.SetState(DownloadState.Downloading);
            view.UpdateViewInfo(0.5f, "0.00MB/s --:--:--", 1, 2, 0);
            Assert.False(view.tipView.gameObject.activeSelf);
        }
    }

    [Fact]
    public void ProgressBar_ShowsThePreviousTargetUntilTheLastStep()
    {
        GameObject go = new GameObject("patchBar");
        ProgressBarCustom bar = go.AddComponent<ProgressBarCustom>();
        bar.inner = go.AddComponent<Slider>();
        bar.statusText = go.AddComponent<Text>();
        bar.Reset(0, 4);
        // With 4 steps, steps one to three show the previous target: 0, 0.25, 0.5. Only the final
        // step jumps to 1.
        float[] seen = Enumerable.Range(0, 4).Select(i => { bar.PerformStep(); return bar.GetPercent(); }).ToArray();
        Player.Clear();
        Assert.Equal(new[] { 0f, 0.25f, 0.5f, 1f }, seen);
    }

    [Fact]
    public void Util_TimeLeftSizesAndBitness()
    {
        // 3725*2000 bytes at 2000 per second is 3725 seconds, which is 1h 2m 5s. A zero speed
        // gives dashes instead.
        Assert.Equal("01:02:05", Util.GetLeftTimeString(3725L * 2000, 2000));
        Assert.Equal("--:--:--", Util.GetLeftTimeString(1000, 0));
        // Sizes use 1048576-byte megabytes: 12939428/1048576 ≈ 12.34, and 1572864 is 1.5 of them.
        Assert.Equal("12.34MB", Util.GetFileLengthTipString(12939428));
        Assert.Equal("1.50MB/s", Util.GetSpeedTipString(1572864));
        // 2 minus 3 clamps to 0 instead of wrapping around.
        Assert.Equal(0UL, Util.SubTwoUlong(2, 3));
        System.Environment.SetEnvironmentVariable("UNITY_OPERATING_SYSTEM", "Windows 10  (10.0.0) 64bit");
        bool is64 = Util.Is64BitOperatingSystem();
        System.Environment.SetEnvironmentVariable("UNITY_OPERATING_SYSTEM", "Windows 7 (6.1.7601) ");
        bool is32 = !Util.Is64BitOperatingSystem();
        // Both results are captured before the variable is cleared, so a failed assertion cannot
        // leave it set for other tests.
        System.Environment.SetEnvironmentVariable("UNITY_OPERATING_SYSTEM", null);
        Assert.True(is64 && is32);
    }

    [Fact]
    public void Util_DiskInMegabytesEmptiedFoldersAndClearingOnlyTheGamesFiles()
    {
        using (Rig rig = new Rig())
        {
            Application.dataPath = Path.Combine(rig.Root, "Player_Data");
            // GetDiskSpace is expected in decimal megabytes: free bytes divided by 1e6, within 100
            // either way.
            Assert.InRange((double)Util.GetDiskSpace(), new DriveInfo(rig.Root).AvailableFreeSpace / 1e6 - 100, new DriveInfo(rig.Root).AvailableFreeSpace / 1e6 + 100);

            string folder = Path.Combine(rig.Root, "download");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "partial.zip"), "x");
            // Calling this on an existing folder empties it.
            Util.CreateDirectory(folder);
            Assert.Empty(Directory.GetFileSystemEntries(folder));

            rig.Install("1.0.0");
            File.WriteAllText(Path.Combine(rig.Root, "other.txt"), "kept");
            ConstData.launchAppName = "match.exe";
            // Only the installed game's files go. Player_Data, the download folder and an
            // unrelated file must survive.
            Assert.True(Util.ClearLocalGameFilesByList());
            Assert.Equal(new[] { "Player_Data", "download", "other.txt" }, Directory.GetFileSystemEntries(rig.Root).Select(Path.GetFileName).Order(StringComparer.Ordinal));
        }
    }

    [Fact]
    public void Util_GetRemoteDataIsEmptyOnAnyFailure()
    {
        using (Rig rig = new Rig())
        {
            // Any failure, a 404 or a refused connection on port 1, yields an empty string rather
            // than an exception.
            Assert.Equal(File.ReadAllText(Path.Combine(rig.Www, "versions.txt")), Util.GetRemoteData(rig.Url + "versions.txt"));
            Assert.Equal(string.Empty, Util.GetRemoteData(rig.Url + "missing.txt"));
            Assert.Equal(string.Empty, Util.GetRemoteData("http://localhost:1/versions.txt"));
        }
    }
}
