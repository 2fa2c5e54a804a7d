// Stand-in for the engine's web requests (UnityEngine.Networking), over .NET's HTTP client.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        private static readonly HttpClient client = new HttpClient();
        private readonly Dictionary<string, string> headers = new Dictionary<string, string>();
        public string url;
        public string method;
        public UploadHandler uploadHandler;
        public DownloadHandler downloadHandler;
        public long responseCode;
        public string error;

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public static UnityWebRequest Head(string url)
        {
            return new UnityWebRequest(url, "HEAD");
        }

        /// <summary>
        /// Unity's SetRequestHeader throws for some headers that the system sets itself, but this
        /// stub stores any name and value. Send then adds each header HttpClient refuses on the
        /// request to the content instead.
        /// </summary>
        public void SetRequestHeader(string name, string value)
        {
            headers[name] = value;
        }

        /// <summary>Starts the request; the operation is done when the response or the failure is in.</summary>
        public AsyncOperation Send()
        {
            AsyncOperation op = new AsyncOperation();
            Task.Run(async () =>
            {
                try
                {
                    HttpRequestMessage msg = new HttpRequestMessage(new HttpMethod(method), url);
                    if (uploadHandler != null) msg.Content = new ByteArrayContent(uploadHandler.data);
                    foreach (KeyValuePair<string, string> h in headers)
                    {
                        if (!msg.Headers.TryAddWithoutValidation(h.Key, h.Value) && msg.Content != null) msg.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
                    }
                    using (HttpResponseMessage response = await client.SendAsync(msg))
                    {
                        responseCode = (long)response.StatusCode;
                        if (downloadHandler != null) downloadHandler.text = await response.Content.ReadAsStringAsync();
                        if (!response.IsSuccessStatusCode) error = "HTTP " + responseCode + " " + response.ReasonPhrase;
                    }
                }
                catch (Exception e)
                {
                    error = e.Message;
                }
                op.isDone = true;
            });
            return op;
        }

        /// <summary>
        /// Empty here, unlike Unity, where Dispose frees the request's native resources.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class UploadHandler
    {
        internal byte[] data;
    }

    public class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data)
        {
            this.data = data;
        }
    }

    public class DownloadHandler
    {
        public string text { get; internal set; }
    }

    public class DownloadHandlerBuffer : DownloadHandler
    {
    }
}
