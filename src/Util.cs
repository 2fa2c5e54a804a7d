using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using TinyMessenger;
using UnityEngine;

/// <summary>
/// Shared helpers: the message hub, the languages, device and network facts, files, and the texts
/// shown for sizes, speeds and times.
/// </summary>
public static class Util
{
    public delegate void NoneParamFunction();

    public static TinyMessengerHub tinyMsgHub = new TinyMessengerHub();

    // Indexed by LanguageMgr.LanguageType; Resources/Texture/<flag> is the flag's picture.
    public static string[] flags = { "cn", "en" };
    public static string[] languages = { "中文", "English" };
    public static string defaultLan;
    public static string LauncherName;

    public static string GetCurLanguage()
    {
        return PlayerPrefs.GetString("language", defaultLan);
    }

    public static void SetCurLanguage(string flag)
    {
        PlayerPrefs.SetString("language", flag);
    }

    public static string GetDeviceUUID()
    {
        return SystemInfo.deviceUniqueIdentifier;
    }

    /// <summary>
    /// A player reports e.g. "Windows 10  (10.0.0) 64bit" on a 64-bit system.
    /// </summary>
    public static bool Is64BitOperatingSystem()
    {
        return SystemInfo.operatingSystem.Contains("64bit");
    }

    /// <summary>
    /// Unix seconds, used as a cache breaker.
    /// </summary>
    public static long GetTime()
    {
        return DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    }

    public static bool IsNetOk()
    {
        return Application.internetReachability != NetworkReachability.NotReachable;
    }

    public static WebRequest GetRequest(string uri)
    {
        WebRequest request = WebRequest.Create(uri);
        request.Timeout = 10000;
        return request;
    }

    /// <summary>
    /// The body as text, or string.Empty on any failure.
    /// </summary>
    public static string GetRemoteData(string url)
    {
        try
        {
            using (WebResponse response = GetRequest(url).GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                return reader.ReadToEnd();
            }
        }
        catch (Exception ex)
        {
            Debug.Log("GetRemoteData " + url + " failed: " + ex.Message);
            return string.Empty;
        }
    }

    /// <summary>
    /// Free space of the drive holding the install root, in megabytes of 1000000 bytes.
    /// </summary>
    public static ulong GetDiskSpace()
    {
        DriveInfo drive = new DriveInfo(Directory.GetParent(Application.dataPath).FullName);
        return (ulong)drive.AvailableFreeSpace / 1000000;
    }

    public static long GetFileLength(string path)
    {
        return new FileInfo(path).Length;
    }

    public static string Md5SumOfFile(string path)
    {
        using (FileStream stream = File.OpenRead(path))
        {
            return Convert.ToHexStringLower(MD5.HashData(stream));
        }
    }

    /// <summary>
    /// Bytes of every file below path; 0 when it is missing.
    /// </summary>
    public static long GetDirectoryLength(string path)
    {
        long length = 0;
        if (Directory.Exists(path))
        {
            foreach (FileInfo file in new DirectoryInfo(path).GetFiles("*", SearchOption.AllDirectories))
            {
                length += file.Length;
            }
        }
        return length;
    }

    /// <summary>
    /// Copies from's files and folders into to, overwriting; a missing from copies nothing.
    /// </summary>
    public static void CopyDirectory(string from, string to)
    {
        if (!Directory.Exists(from))
        {
            return;
        }
        Directory.CreateDirectory(to);
        foreach (string file in Directory.GetFiles(from))
        {
            File.Copy(file, Path.Combine(to, Path.GetFileName(file)), true);
        }
        foreach (string dir in Directory.GetDirectories(from))
        {
            CopyDirectory(dir, Path.Combine(to, Path.GetFileName(dir)));
        }
    }

    public static ulong SubTwoUlong(ulong a, ulong b)
    {
        return b > a ? 0 : a - b;
    }

    /// <summary>
    /// Leaves the folder there and empty: an existing one is emptied first.
    /// </summary>
    public static void CreateDirectory(string path)
    {
        if (Directory.Exists(path))
        {
            Directory.Delete(path, true);
        }
        Directory.CreateDirectory(path);
    }

    public static string GetFileLengthTipString(long length)
    {
        return (length / 1048576f).ToString("0.00") + "MB";
    }

    public static string GetSpeedTipString(int speed)
    {
        return GetFileLengthTipString(speed) + "/s";
    }

    /// <summary>
    /// Time left as hh:mm:ss, or "--:--:--" while the speed is 0.
    /// </summary>
    public static string GetLeftTimeString(long leftSize, int speed)
    {
        if (speed <= 0)
        {
            return "--:--:--";
        }
        long seconds = leftSize / speed;
        return string.Format("{0:00}:{1:00}:{2:00}", seconds / 3600, seconds / 60 % 60, seconds % 60);
    }

    /// <summary>
    /// Deletes the installed game's own entries (ConstData.LocalGameFiles) under the install root;
    /// false when a deletion fails.
    /// </summary>
    public static bool ClearLocalGameFilesByList()
    {
        string root = Directory.GetParent(Application.dataPath).FullName;
        try
        {
            foreach (string name in ConstData.LocalGameFiles)
            {
                // Before the launcher type is chosen there is no game name, and "" would be the
                // install root itself.
                if (name == string.Empty)
                {
                    continue;
                }
                string path = Path.Combine(root, name);
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                else if (Directory.Exists(path))
                {
                    Directory.Delete(path, true);
                }
            }
        }
        catch (Exception ex)
        {
            Debug.LogError(ex);
            return false;
        }
        return true;
    }
}
