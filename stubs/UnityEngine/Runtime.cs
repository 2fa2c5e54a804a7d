// Stand-in for the engine (UnityEngine): application, resources, settings, device facts, logging, time and plain value types.
using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    /// <summary>
    /// Unity's enum also has ReachableViaCarrierDataNetwork, which this stub neither declares nor
    /// returns.
    /// </summary>
    public enum NetworkReachability
    {
        NotReachable,
        ReachableViaLocalAreaNetwork
    }

    public static class Application
    {
        private static string data;

        /// <summary>&lt;folder of the running program&gt;/&lt;program name&gt;_Data; a test may point it elsewhere.</summary>
        public static string dataPath
        {
            get { return data ?? Path.Combine(AppContext.BaseDirectory, Assembly.GetEntryAssembly().GetName().Name + "_Data"); }
            set { data = value; }
        }

        public static string streamingAssetsPath { get { return dataPath + "/StreamingAssets"; } }

        /// <summary>Loopback counts, since the servers' stand-in runs on this machine.</summary>
        public static NetworkReachability internetReachability
        {
            get
            {
                bool up = NetworkInterface.GetAllNetworkInterfaces().Any(n => n.OperationalStatus == OperationalStatus.Up);
                return up ? NetworkReachability.ReachableViaLocalAreaNetwork : NetworkReachability.NotReachable;
            }
        }

        /// <summary>Asks the player to quit at the end of this frame, after OnApplicationQuit.</summary>
        public static void Quit()
        {
            Player.quitRequested = true;
        }

        /// <summary>
        /// Prints the URL instead of opening it in the system's browser, as Unity does.
        /// </summary>
        public static void OpenURL(string url)
        {
            Console.WriteLine("OpenURL " + url);
        }
    }

    public static class Resources
    {
        /// <summary>dataPath/Resources/&lt;path&gt;.&lt;any extension&gt; as a TextAsset or Sprite; null when missing.</summary>
        public static Object Load(string path, Type type)
        {
            string dir = Path.GetDirectoryName(Path.Combine(Application.dataPath, "Resources", path));
            string file = Directory.Exists(dir) ? Directory.GetFiles(dir, Path.GetFileName(path) + ".*").FirstOrDefault() : null;
            if (file == null) return null;
            if (type == typeof(TextAsset)) return new TextAsset { name = Path.GetFileName(path), text = File.ReadAllText(file) };
            // The sprite carries only its name, not the image.
            if (type == typeof(Sprite)) return new Sprite { name = Path.GetFileName(path) };
            return null;
        }

        public static T Load<T>(string path) where T : Object
        {
            return Load(path, typeof(T)) as T;
        }
    }

    /// <summary>Kept in a file under dataPath, so values persist between runs.</summary>
    public static class PlayerPrefs
    {
        private static string FilePath { get { return Path.Combine(Application.dataPath, "PlayerPrefs.txt"); } }

        public static string GetString(string key, string defaultValue = "")
        {
            if (!File.Exists(FilePath)) return defaultValue;
            string line = File.ReadAllLines(FilePath).FirstOrDefault(l => l.StartsWith(key + "\t"));
            return line == null ? defaultValue : line.Substring(key.Length + 1);
        }

        public static void SetString(string key, string value)
        {
            string[] lines = File.Exists(FilePath) ? File.ReadAllLines(FilePath) : new string[0];
            Directory.CreateDirectory(Application.dataPath);
            // Every SetString rewrites the file at once; Unity keeps changes in memory until
            // PlayerPrefs.Save or quit.
            File.WriteAllLines(FilePath, lines.Where(l => !l.StartsWith(key + "\t")).Append(key + "\t" + value));
        }
    }

    public struct Resolution
    {
        public int width;
        public int height;
    }

    public static class Screen
    {
        /// <summary>
        /// Always 1920 by 1080 here, whatever the display.
        /// </summary>
        public static Resolution currentResolution { get { return new Resolution { width = 1920, height = 1080 }; } }
    }

    public static class SystemInfo
    {
        /// <summary>UNITY_OPERATING_SYSTEM, when set, stands in for another system (such as a 32-bit one).</summary>
        public static string operatingSystem
        {
            get
            {
                return Environment.GetEnvironmentVariable("UNITY_OPERATING_SYSTEM")
                    ?? RuntimeInformation.OSDescription + (Environment.Is64BitOperatingSystem ? " 64bit" : string.Empty);
            }
        }

        public static string deviceUniqueIdentifier
        {
            // Unity derives this from the hardware; this stub reads the Linux machine id, falling
            // back to the machine name.
            get { return File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : Environment.MachineName; }
        }

        public static string processorType { get { return RuntimeInformation.ProcessArchitecture.ToString(); } }
        /// <summary>
        /// Unity gives the frequency in MHz; always 0 here.
        /// </summary>
        public static int processorFrequency { get { return 0; } }
        public static int processorCount { get { return Environment.ProcessorCount; } }
        /// <summary>
        /// Memory the .NET collector may use, in MB, which can be a container limit rather than the
        /// machine's RAM.
        /// </summary>
        public static int systemMemorySize { get { return (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1048576); } }
        public static string graphicsDeviceName { get { return "none"; } }
        public static string graphicsDeviceVersion { get { return "none"; } }
        public static int graphicsMemorySize { get { return 0; } }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }

        public static void LogError(object message)
        {
            Console.WriteLine("[Error] " + message);
        }
    }

    public static class Mathf
    {
        public static float Clamp01(float value)
        {
            return value < 0f ? 0f : value > 1f ? 1f : value;
        }
    }

    public static class Time
    {
        public static float deltaTime = 1f / 60f;
    }

    public class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public class WaitUntil
    {
        internal readonly Func<bool> predicate;

        public WaitUntil(Func<bool> predicate)
        {
            this.predicate = predicate;
        }
    }

    public class WaitForEndOfFrame
    {
    }

    public class AsyncOperation
    {
        public volatile bool isDone;
    }

    public class Sprite : Object
    {
    }

    public class TextAsset : Object
    {
        public string text;
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white { get { return new Color(1f, 1f, 1f, 1f); } }
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public class RectTransform : Component
    {
        public Vector2 offsetMin;
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header) { }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class TooltipAttribute : Attribute
    {
        public TooltipAttribute(string tooltip) { }
    }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class SpaceAttribute : Attribute
    {
        public SpaceAttribute(float height) { }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class HideInInspectorAttribute : Attribute
    {
    }
}
