// Replacement for MHLab.PATCH's downloader and zip extraction, over .NET's HttpWebRequest and System.IO.Compression.
using System;
using System.IO;
using System.IO.Compression;
using System.Net;

namespace MHLab.PATCH.Downloader
{
    public class DownloadEventArgs : EventArgs
    {
        public long CurrentFileSize;
        public long TotalFileSize;
        public int PercentDone;
    }

    public class FileDownloader
    {
        public volatile bool Cancel;
        public ICredentials Credentials;
        public event EventHandler<DownloadEventArgs> ProgressChanged;
        public event EventHandler DownloadComplete;
        public event Action<Exception> OnException;

        /// <summary>
        /// Blocks until the transfer ends. Bytes already in folder/fileName are kept and only the
        /// rest is asked for; a server that answers 200 instead of 206 gets the file started over.
        /// A request that fails before any byte arrives throws; an error while the body is read is
        /// raised through OnException and DownloadComplete is not raised.
        /// </summary>
        public void Download(string url, string folder, string fileName)
        {
            string path = Path.Combine(folder, fileName);
            long have = File.Exists(path) ? new FileInfo(path).Length : 0;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Credentials = Credentials;
            if (have > 0) request.AddRange(have);
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                if (response.StatusCode != HttpStatusCode.PartialContent) have = 0;
                long total = have + response.ContentLength;
                try
                {
                    Directory.CreateDirectory(folder);
                    using (FileStream file = new FileStream(path, have > 0 ? FileMode.Append : FileMode.Create))
                    using (Stream body = response.GetResponseStream())
                    {
                        byte[] buffer = new byte[65536];
                        int read;
                        while (!Cancel && (read = body.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            file.Write(buffer, 0, read);
                            have += read;
                            ProgressChanged?.Invoke(this, new DownloadEventArgs { CurrentFileSize = have, TotalFileSize = total, PercentDone = total > 0 ? (int)(have * 100 / total) : 0 });
                        }
                    }
                }
                catch (Exception e)
                {
                    OnException?.Invoke(e);
                    return;
                }
            }
            DownloadComplete?.Invoke(this, EventArgs.Empty);
        }
    }
}

namespace MHLab.PATCH.Compression.ZIP
{
    public static class ZIPCompressor
    {
        public static event Action<Exception> OnException;

        /// <summary>
        /// Extracts every entry, overwriting and creating folders; the Unix file mode stored in the
        /// archive is kept. An unreadable archive throws; an entry that can't be written is raised
        /// through OnException and the rest goes on.
        /// </summary>
        public static void ExtractZipFile(string archivePath, string password, string outFolder)
        {
            using (ZipArchive zip = ZipFile.OpenRead(archivePath))
            {
                foreach (ZipArchiveEntry entry in zip.Entries)
                {
                    try
                    {
                        string path = Path.Combine(outFolder, entry.FullName);
                        Directory.CreateDirectory(Path.GetDirectoryName(path));
                        if (entry.Name != string.Empty) entry.ExtractToFile(path, true);
                    }
                    catch (Exception e)
                    {
                        OnException?.Invoke(e);
                    }
                }
            }
        }
    }
}
