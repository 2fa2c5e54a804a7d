/*
 * Writes device and build details as name/value pairs into a LitJson writer that the caller has
 * already opened an object on and will close, giving each crash report the same basic header.
 */
using UnityEngine;
using LitJson;
using Debug = UnityEngine.Debug;

namespace CrashJsonBuilder {
    public class Helper {
        public static void InitBasicStruct(JsonWriter w) {
            w.WritePropertyName("uid");
            w.Write(Util.GetDeviceUUID());
            w.WritePropertyName("version");
            w.Write(MainView.applicationVersion);

            w.WritePropertyName("os");
            w.Write(SystemInfo.operatingSystem);

            w.WritePropertyName("graphics");
            // Graphics and processor details are packed into single semicolon-separated strings
            // rather than nested objects.
            w.Write("graphicsDeviceName:" + SystemInfo.graphicsDeviceName + ";graphicsDeviceVersion:" +
                    SystemInfo.graphicsDeviceVersion + ";");

            w.WritePropertyName("processer");
            w.Write("processorType:" + SystemInfo.processorType + ";processorFrequency:" +
                    SystemInfo.processorFrequency + ";processorCount:" + SystemInfo.processorCount);

            w.WritePropertyName("systemMem");
            w.Write(SystemInfo.systemMemorySize);

            w.WritePropertyName("graphicsMem");
            w.Write(SystemInfo.graphicsMemorySize);
        }
    }
}
