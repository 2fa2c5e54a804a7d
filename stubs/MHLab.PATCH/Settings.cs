// Replacement for MHLab.PATCH's settings, version file cipher, text download, size format and log.
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace MHLab.PATCH.Settings
{
    /// <summary>What the patcher reads; LauncherCustom.OverrideSettings sets it.</summary>
    public static class SettingsManager
    {
        public static string APP_PATH = Directory.GetCurrentDirectory();
        public static string VERSIONS_FILE_DOWNLOAD_URL;
        public static string PATCHES_DOWNLOAD_URL;
        public static string BUILDS_DOWNLOAD_URL;
        public static int PATCH_DOWNLOAD_RETRY_ATTEMPTS;
        public static string LAUNCH_APP;
        public static string LAUNCHER_NAME;
        public static string LAUNCH_ARG;
        public static bool USE_RAW_LAUNCH_ARG;
        public static bool ENABLE_FTP;
        public static string FTP_USERNAME;
        public static string FTP_PASSWORD;
        public static bool INSTALL_IN_LOCAL_PATH;
        public static string PROGRAM_FILES_DIRECTORY_TO_INSTALL;
        public static string PROGRAM_FILES_DIRECTORY_TO_INSTALL_ABS_PATH;
        public static string PATCH_VERSION_PATH;
        public static string VERSION_FILE_LOCAL_PATH;
        /// <summary>Where patch archives are downloaded before they are applied.</summary>
        public static string PATCHES_TMP_FOLDER;
        /// <summary>The key of the version file format.</summary>
        public const string PATCH_VERSION_ENCRYPTION_PASSWORD = "version-file-key";

        public static string LAUNCH_COMMAND { get { return "--LaunchArgs=" + LAUNCH_ARG; } }

        static SettingsManager()
        {
            RegeneratePaths();
        }

        /// <summary>Rebuilds the paths derived from APP_PATH.</summary>
        public static void RegeneratePaths()
        {
            PATCHES_TMP_FOLDER = Path.Combine(APP_PATH, "PATCHES");
            VERSION_FILE_LOCAL_PATH = Path.Combine(APP_PATH, "version");
            PATCH_VERSION_PATH = VERSION_FILE_LOCAL_PATH;
        }
    }
}

namespace MHLab.PATCH.Utilities
{
    /// <summary>The version file's cipher: AES with a key derived from the password, as base64 text.</summary>
    public static class Rijndael
    {
        private static readonly byte[] Salt = Encoding.UTF8.GetBytes("version file salt");

        private static Aes Create(string password)
        {
            byte[] bytes = Rfc2898DeriveBytes.Pbkdf2(password, Salt, 1000, HashAlgorithmName.SHA256, 48);
            Aes aes = Aes.Create();
            aes.Key = bytes[..32];
            aes.IV = bytes[32..];
            return aes;
        }

        public static string Encrypt(string plainText, string password)
        {
            using (Aes aes = Create(password)) return Convert.ToBase64String(aes.EncryptCbc(Encoding.UTF8.GetBytes(plainText), aes.IV));
        }

        public static string Decrypt(string cipherText, string password)
        {
            using (Aes aes = Create(password)) return Encoding.UTF8.GetString(aes.DecryptCbc(Convert.FromBase64String(cipherText), aes.IV));
        }
    }

    public static class FileManager
    {
        /// <summary>The body as text; throws when the request fails.</summary>
        public static string DownloadFileToString(string url)
        {
            using (WebResponse response = WebRequest.Create(url).GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream())) return reader.ReadToEnd();
        }
    }

    public static class Utility
    {
        private static readonly string[] Units = { "B", "KB", "MB", "GB", "TB" };

        /// <summary>Binary units: 1572864 with 2 decimals is "1.50 MB".</summary>
        public static string FormatSizeBinary(long size, int decimals)
        {
            double value = size;
            int unit = 0;
            for (; value >= 1024 && unit < Units.Length - 1; unit++) value /= 1024;
            return value.ToString("F" + decimals, CultureInfo.InvariantCulture) + " " + Units[unit];
        }
    }
}

namespace MHLab.PATCH.Debugging
{
    public static class Debugger
    {
        public static void Log(string text)
        {
            UnityEngine.Debug.Log(text);
        }
    }
}
