using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using MHLab.PATCH.Settings;
using MHLab.PATCH.Utilities;
using TinyMessenger;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// A test's own player folder (the install root, with Player_Data holding the resources and a URL
/// config pointing at its server) and the servers' stand-in on a free loopback port, serving a
/// game archive at 1.0.0 and patches up to the newest version. The scene runs in this process
/// (Start) or the built Player runs as a child process in the folder (Launch).
/// </summary>
public sealed class Rig : IDisposable
{
    private const string Client = "#!/bin/sh\necho \"client started with: $*\"\n";
    public static readonly string PlayerDir = AppContext.BaseDirectory.Replace(Path.Combine("tests", "bin"), Path.Combine("example", "bin"));
    public readonly string Root = Directory.CreateTempSubdirectory("player").FullName;
    public readonly string Www = Directory.CreateTempSubdirectory("www").FullName;
    public readonly UpdateServer Server;
    public readonly string Url;
    private readonly List<string> output = new List<string>();
    private Process process;

    public Rig(string newest = "1.0.1", int dataSize = 200000)
    {
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Server = new UpdateServer(Www, port);
        Url = "http://localhost:" + port + "/";
        string assets = Path.Combine(Root, "Player_Data", "StreamingAssets");
        Directory.CreateDirectory(assets);
        foreach (string file in Directory.GetFiles(Path.Combine(PlayerDir, "Player_Data", "Resources"), "*", SearchOption.AllDirectories))
        {
            string to = Path.Combine(Root, "Player_Data", Path.GetRelativePath(Path.Combine(PlayerDir, "Player_Data"), file));
            Directory.CreateDirectory(Path.GetDirectoryName(to));
            File.Copy(file, to);
        }
        string config = "{\"serverManiUrl\":\"" + Url + "manifest.json\",\"baseUrl\":\"" + Url + "\",\"httpUrl\":\"" + Url + "report/\",\"mainPageUrl\":\"" + Url + "main\"}";
        File.WriteAllText(Path.Combine(assets, "config64.json"), config);
        File.WriteAllText(Path.Combine(assets, "config32.json"), config);

        Zip(Path.Combine(Www, "match.zip"), ("match.exe", Client), ("match_Data/data.bin", new string('d', dataSize)), ("version", Encrypt("1.0.0")));
        string versions = string.Empty;
        for (int i = 0; i < int.Parse(newest.Split('.')[2]); i++)
        {
            string patch = "1.0." + i + "_1.0." + (i + 1);
            versions += patch + "\n";
            Zip(Path.Combine(Www, patch + ".zip"), ("match_Data/patch-1.0." + (i + 1) + ".txt", patch));
        }
        File.WriteAllText(Path.Combine(Www, "versions.txt"), versions);
        File.WriteAllText(Path.Combine(Www, "hash.txt"), Util.Md5SumOfFile(Path.Combine(Www, "match.zip")) + ",match.zip," + newest);
        Manifest(0, Url);
    }

    public static string Encrypt(string version)
    {
        return Rijndael.Encrypt(version, SettingsManager.PATCH_VERSION_ENCRYPTION_PASSWORD);
    }

    /// <summary>A zip whose entries keep their Unix mode; a name ending in .exe is executable.</summary>
    public static void Zip(string path, params (string name, string text)[] entries)
    {
        using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
        {
            foreach ((string name, string text) in entries)
            {
                ZipArchiveEntry entry = zip.CreateEntry(name, CompressionLevel.NoCompression);
                entry.ExternalAttributes = (name.EndsWith(".exe") ? 0x81ED : 0x81A4) << 16;
                using (StreamWriter writer = new StreamWriter(entry.Open())) writer.Write(text);
            }
        }
    }

    public void Manifest(int force, params string[] hosts)
    {
        File.WriteAllText(Path.Combine(Www, "manifest.json"), "{\"title\":\"New version\",\"content\":\"Fixes\",\"is_force_update\":" + force +
            ",\"update_info\":{\"hash\":\"" + Url + "hash.txt\",\"version\":\"" + Url + "versions.txt\",\"hosts\":[" + string.Join(",", hosts.Select(h => "\"" + h + "\"")) + "]}}");
    }

    /// <summary>An installed game at that version, as the install and patches leave it.</summary>
    public void Install(string version)
    {
        Zip(Path.Combine(Root, "game.zip"), ("match.exe", Client), ("match_Data/data.bin", "d"), ("version", Encrypt(version)));
        ZipFile.ExtractToDirectory(Path.Combine(Root, "game.zip"), Root);
        File.Delete(Path.Combine(Root, "game.zip"));
    }

    public string[] Requests { get { return Server.Requests.ToArray(); } }

    /// <summary>Builds the start's scene in this process and activates it, as a fresh start of the player.</summary>
    public MainView Start()
    {
        Player.Clear();
        Util.tinyMsgHub = new TinyMessengerHub();
        LanguageMgr.manager = null;
        ConstData.hasInfoFromServer = false;
        Application.dataPath = Path.Combine(Root, "Player_Data");
        Directory.SetCurrentDirectory(Root);
        Scene.Build().SetActive(true);
        return GameObject.Find("mainView").GetComponent<MainView>();
    }

    public static void RunUntil(Func<bool> done, double seconds = 20)
    {
        Assert.True(Player.RunUntil(done, seconds), "the condition did not hold in time");
    }

    /// <summary>Runs the built Player in this folder as a user starts it.</summary>
    public void Launch()
    {
        foreach (string file in Directory.GetFiles(PlayerDir))
        {
            File.Copy(file, Path.Combine(Root, Path.GetFileName(file)), true);
        }
        ProcessStartInfo info = new ProcessStartInfo("dotnet", "Player.dll") { WorkingDirectory = Root, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        process = Process.Start(info);
        process.OutputDataReceived += (s, e) => { lock (output) if (e.Data != null) output.Add(e.Data); };
        process.ErrorDataReceived += (s, e) => { lock (output) if (e.Data != null) output.Add(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    public void Type(string line)
    {
        process.StandardInput.WriteLine(line);
    }

    /// <summary>Waits for a line of the Player's output (standard output or error) holding text.</summary>
    public void Saw(string text, double seconds = 20)
    {
        Stopwatch watch = Stopwatch.StartNew();
        while (!Output.Any(l => l.Contains(text)))
        {
            Assert.True(watch.Elapsed.TotalSeconds < seconds, "not seen: " + text + "\n" + string.Join("\n", Output));
            Thread.Sleep(50);
        }
    }

    /// <summary>Types show until the printed hierarchy holds text.</summary>
    public void Shows(string text)
    {
        Stopwatch watch = Stopwatch.StartNew();
        while (!Output.Any(l => l.Contains(text)) && watch.Elapsed.TotalSeconds < 20)
        {
            Type("show");
            Thread.Sleep(300);
        }
        Saw(text, 0);
    }

    public string[] Output { get { lock (output) return output.ToArray(); } }

    public void Exited()
    {
        Assert.True(process.WaitForExit(20000), "the Player did not quit");
    }

    public void Dispose()
    {
        if (process != null && !process.HasExited) process.Kill(true);
        Player.Clear();
        Server.Dispose();
        Directory.SetCurrentDirectory(AppContext.BaseDirectory);
        Directory.Delete(Root, true);
        Directory.Delete(Www, true);
    }
}
