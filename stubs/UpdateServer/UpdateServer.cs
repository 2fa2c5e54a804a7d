// Stand-in for the game's servers (update files, manifest, tracking reports): a small HTTP server on localhost.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

/// <summary>
/// GET and HEAD of the folder's files (the query string is ignored), with Range; 404 when missing;
/// an existing folder answers 200 with no body, so a host check on the base URL succeeds.
/// A POST to any path is printed with its body and answered 200 with {}. One printed line a request.
/// </summary>
public class UpdateServer : IDisposable
{
    private readonly HttpListener listener = new HttpListener();
    private readonly string folder;
    /// <summary>Bytes a second for file bodies; 0 sends at full speed.</summary>
    public int BytesPerSecond;
    public readonly ConcurrentQueue<string> Requests = new ConcurrentQueue<string>();

    public UpdateServer(string folder, int port)
    {
        this.folder = folder;
        listener.Prefixes.Add("http://localhost:" + port + "/");
        listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    public static void Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.WriteLine("usage: UpdateServer <folder> <port> [bytes per second]");
            return;
        }
        using (UpdateServer server = new UpdateServer(args[0], int.Parse(args[1])))
        {
            server.BytesPerSecond = args.Length > 2 ? int.Parse(args[2]) : 0;
            Console.WriteLine("serving " + Path.GetFullPath(args[0]) + " on http://localhost:" + args[1] + "/");
            Thread.Sleep(Timeout.Infinite);
        }
    }

    private void Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = listener.GetContext();
            }
            catch (Exception)
            {
                return;
            }
            ThreadPool.QueueUserWorkItem(_ => Handle(context));
        }
    }

    private void Handle(HttpListenerContext context)
    {
        HttpListenerRequest request = context.Request;
        HttpListenerResponse response = context.Response;
        string line = request.HttpMethod + " " + request.Url.AbsolutePath;
        try
        {
            if (request.HttpMethod == "POST")
            {
                line += " " + new StreamReader(request.InputStream).ReadToEnd();
                Record(line);
                byte[] answer = Encoding.UTF8.GetBytes("{}");
                response.ContentType = "application/json";
                response.OutputStream.Write(answer, 0, answer.Length);
                return;
            }
            string path = Path.Combine(folder, Uri.UnescapeDataString(request.Url.AbsolutePath).TrimStart('/'));
            if (Directory.Exists(path))
            {
                Record(line + " 200");
                return;
            }
            if (!File.Exists(path))
            {
                response.StatusCode = 404;
                Record(line + " 404");
                return;
            }
            long length = new FileInfo(path).Length;
            long from = 0;
            string range = request.Headers["Range"];
            response.Headers["Accept-Ranges"] = "bytes";
            if (range != null && range.StartsWith("bytes="))
            {
                from = long.Parse(range.Substring(6).Split('-')[0]);
                response.StatusCode = 206;
                response.Headers["Content-Range"] = "bytes " + from + "-" + (length - 1) + "/" + length;
                line += " " + range;
            }
            response.ContentLength64 = length - from;
            Record(line + " " + response.StatusCode);
            if (request.HttpMethod == "HEAD") return;
            using (FileStream file = File.OpenRead(path))
            {
                file.Position = from;
                byte[] buffer = new byte[BytesPerSecond > 0 ? Math.Max(1, BytesPerSecond / 10) : 65536];
                int read;
                while ((read = file.Read(buffer, 0, buffer.Length)) > 0)
                {
                    response.OutputStream.Write(buffer, 0, read);
                    if (BytesPerSecond > 0) Thread.Sleep(100);
                }
            }
        }
        catch (Exception e)
        {
            Record(line + " ended: " + e.Message);
        }
        finally
        {
            try
            {
                response.Close();
            }
            catch (Exception)
            {
            }
        }
    }

    private void Record(string line)
    {
        Requests.Enqueue(line);
        Console.WriteLine(line);
    }

    public void Dispose()
    {
        listener.Close();
    }
}
