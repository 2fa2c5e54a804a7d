// Replacement for MHLab.PATCH's patcher: versions, the versions list and applying patches in order.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using MHLab.PATCH.Compression.ZIP;
using MHLab.PATCH.Downloader;
using MHLab.PATCH.Settings;
using MHLab.PATCH.Utilities;

namespace MHLab.PATCH
{
    /// <summary>A version such as "1.2.3", compared part by part.</summary>
    public class Version : IComparable<Version>
    {
        private readonly int[] parts;

        public Version(string version)
        {
            parts = version.Trim().Split('.').Select(int.Parse).ToArray();
        }

        public int CompareTo(Version other)
        {
            for (int i = 0; i < Math.Max(parts.Length, other.parts.Length); i++)
            {
                int a = i < parts.Length ? parts[i] : 0;
                int b = i < other.parts.Length ? other.parts[i] : 0;
                if (a != b) return a.CompareTo(b);
            }
            return 0;
        }

        public override string ToString()
        {
            return string.Join(".", parts);
        }
    }

    /// <summary>One line of the versions list, "&lt;from&gt;_&lt;to&gt;", which is also the patch archive's name.</summary>
    public class Patch
    {
        public Version From;
        public Version To;
        private readonly string name;

        public Patch(string line)
        {
            name = line.Trim();
            string[] versions = name.Split('_');
            From = new Version(versions[0]);
            To = new Version(versions[1]);
        }

        public override string ToString()
        {
            return name;
        }
    }

    /// <summary>Applies the patches from the local version to the newest; every action is called on the caller's thread.</summary>
    public class LauncherManager
    {
        private Action<string, string> onLog;
        private Action<string, string, Exception> onError;
        private Action<string, string, Exception> onFatalError;
        private Action<string> onTaskStarted;
        private Action<string> onTaskCompleted;
        private Action<long, long, int> onDownloadProgress;
        private Action onDownloadCompleted;
        private Action<int, int> onSetDetailProgressBar;
        private Action onIncreaseDetailProgressBar;
        private Action sendStartData;
        private Action tick;
        private volatile bool quit;
        private volatile FileDownloader downloader;

        public void SetOnLogAction(Action<string, string> action) { onLog = action; }
        public void SetOnErrorAction(Action<string, string, Exception> action) { onError = action; }
        public void SetOnFatalErrorAction(Action<string, string, Exception> action) { onFatalError = action; }
        public void SetOnTaskStartedAction(Action<string> action) { onTaskStarted = action; }
        public void SetOnTaskCompletedAction(Action<string> action) { onTaskCompleted = action; }
        public void SetOnDownloadProgressAction(Action<long, long, int> action) { onDownloadProgress = action; }
        public void SetOnDownloadCompletedAction(Action action) { onDownloadCompleted = action; }
        public void SetOnSetDetailProgressBarAction(Action<int, int> action) { onSetDetailProgressBar = action; }
        public void SetOnIncreaseDetailProgressBarAction(Action action) { onIncreaseDetailProgressBar = action; }
        public void SetSendStartDataAction(Action action) { sendStartData = action; }
        public void SetTickAction(Action action) { tick = action; }

        /// <summary>The decrypted version file; empty when it is missing or unreadable.</summary>
        public string GetCurrentVersion()
        {
            try
            {
                return Rijndael.Decrypt(File.ReadAllText(SettingsManager.VERSION_FILE_LOCAL_PATH).Trim(), SettingsManager.PATCH_VERSION_ENCRYPTION_PASSWORD);
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>The run stops before its next step.</summary>
        public void QuitPatching()
        {
            quit = true;
            FileDownloader current = downloader;
            if (current != null) current.Cancel = true;
        }

        public void CheckForUpdates()
        {
            Version local;
            try
            {
                local = new Version(GetCurrentVersion());
            }
            catch (Exception e)
            {
                onFatalError?.Invoke("Patching failed", "Local version checking error", e);
                return;
            }

            List<Patch> patches;
            try
            {
                patches = FileManager.DownloadFileToString(SettingsManager.VERSIONS_FILE_DOWNLOAD_URL)
                    .Split('\n').Where(l => l.Trim() != string.Empty).Select(l => new Patch(l)).ToList();
            }
            catch (Exception e)
            {
                onError?.Invoke("Patching failed", "Versions list download error", e);
                return;
            }

            Version newest = patches.Count > 0 ? patches[patches.Count - 1].To : local;
            List<Patch> chain = new List<Patch>();
            for (Version at = local; at.CompareTo(newest) != 0; at = chain[chain.Count - 1].To)
            {
                Patch next = patches.FirstOrDefault(p => p.From.CompareTo(at) == 0);
                if (next == null || chain.Count == patches.Count)
                {
                    onFatalError?.Invoke("Patching failed", "Local version checking error: no patch from " + at, new InvalidDataException("No patch from " + at));
                    return;
                }
                chain.Add(next);
            }

            if (chain.Count > 0)
            {
                sendStartData?.Invoke();
                onSetDetailProgressBar?.Invoke(0, chain.Count);
            }
            foreach (Patch patch in chain)
            {
                if (quit) return;
                onTaskStarted?.Invoke("Downloading patch " + patch);
                string archive = Path.Combine(SettingsManager.PATCHES_TMP_FOLDER, patch + ".zip");
                Exception failure = DownloadPatch(SettingsManager.PATCHES_DOWNLOAD_URL + patch + ".zip", archive);
                if (quit) return;
                if (failure != null)
                {
                    onError?.Invoke("Patching failed", "Patch " + patch + " download error", failure);
                    return;
                }
                try
                {
                    ZIPCompressor.ExtractZipFile(archive, null, SettingsManager.APP_PATH);
                    File.Delete(archive);
                    File.WriteAllText(SettingsManager.PATCH_VERSION_PATH, Rijndael.Encrypt(patch.To.ToString(), SettingsManager.PATCH_VERSION_ENCRYPTION_PASSWORD));
                }
                catch (Exception e)
                {
                    onFatalError?.Invoke("Patching failed", "Patch " + patch + " can't be applied", e);
                    return;
                }
                onLog?.Invoke("Patch applied", "Patch " + patch + " applied, version " + patch.To);
                onIncreaseDetailProgressBar?.Invoke();
                tick?.Invoke();
            }
            if (quit) return;
            if (Directory.Exists(SettingsManager.PATCHES_TMP_FOLDER)) Directory.Delete(SettingsManager.PATCHES_TMP_FOLDER, true);
            onTaskCompleted?.Invoke("Game is up to date, version " + newest);
        }

        /// <summary>Downloads one patch archive, retrying; null when it arrived whole, else the last failure.</summary>
        private Exception DownloadPatch(string url, string archive)
        {
            Exception failure = null;
            for (int attempt = 0; attempt <= SettingsManager.PATCH_DOWNLOAD_RETRY_ATTEMPTS && !quit; attempt++)
            {
                if (File.Exists(archive)) File.Delete(archive);
                FileDownloader current = new FileDownloader();
                if (SettingsManager.ENABLE_FTP) current.Credentials = new NetworkCredential(SettingsManager.FTP_USERNAME, SettingsManager.FTP_PASSWORD);
                bool complete = false;
                current.ProgressChanged += (s, e) => onDownloadProgress?.Invoke(e.CurrentFileSize, e.TotalFileSize, e.PercentDone);
                current.DownloadComplete += (s, e) => complete = !current.Cancel;
                current.OnException += e => failure = e;
                downloader = current;
                try
                {
                    current.Download(url, SettingsManager.PATCHES_TMP_FOLDER, Path.GetFileName(archive));
                }
                catch (Exception e)
                {
                    failure = e;
                }
                if (complete)
                {
                    onDownloadCompleted?.Invoke();
                    return null;
                }
            }
            return failure ?? new OperationCanceledException("Patch download cancelled");
        }
    }
}
