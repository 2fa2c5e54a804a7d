using System.Collections;
using System.Collections.Generic;
using System.Text;
using LitJson;
using UnityEngine;
using UnityEngine.Networking;

namespace SmartHTTP {
    /// <summary>
    /// Coroutines that send one request and hand the answer, parsed as JSON, to onSucc, or the
    /// response code (0 without an answer) to onFail.
    /// </summary>
    public class SmartHTTP {
        public delegate void SMART_HTTP_ON_SUCC(JsonData data);
        public delegate void SMART_HTTP_ON_FAIL(long code);

        /// <summary>
        /// headers: extra request headers, or null.
        /// </summary>
        public static IEnumerator GET(string url, string token, SMART_HTTP_ON_SUCC onSucc, SMART_HTTP_ON_FAIL onFail,
            Dictionary<string, string> headers) {
            return Send(url, "GET", token, null, onSucc, onFail, headers);
        }

        /// <summary>
        /// Sends body as application/json.
        /// </summary>
        public static IEnumerator POST(string url, string token, byte[] body, SMART_HTTP_ON_SUCC onSucc,
            SMART_HTTP_ON_FAIL onFail, Dictionary<string, string> headers) {
            return Send(url, "POST", token, body, onSucc, onFail, headers);
        }

        private static IEnumerator Send(string url, string method, string token, byte[] body, SMART_HTTP_ON_SUCC onSucc,
            SMART_HTTP_ON_FAIL onFail, Dictionary<string, string> headers) {
            using (var req = new UnityWebRequest(url, method)) {
                req.downloadHandler = new DownloadHandlerBuffer();
                if (body != null) {
                    req.uploadHandler = new UploadHandlerRaw(body);
                    req.SetRequestHeader("Content-Type", "application/json");
                }
                if (!string.IsNullOrEmpty(token)) {
                    req.SetRequestHeader("token", token);
                }
                if (headers != null) {
                    foreach (var h in headers) {
                        req.SetRequestHeader(h.Key, h.Value);
                    }
                }

                yield return req.Send();

                if (req.responseCode > 199 && req.responseCode < 300) {
                    // A body that is not JSON is handed on as a JSON string holding the text.
                    JsonData data;
                    try {
                        data = JsonMapper.ToObject(req.downloadHandler.text) ?? new JsonData(req.downloadHandler.text);
                    } catch (JsonException) {
                        data = new JsonData(req.downloadHandler.text);
                    }
                    if (onSucc != null) {
                        onSucc(data);
                    }
                } else {
                    ErrorReporter.SendReport(url, method, req.error, body == null ? string.Empty : Encoding.UTF8.GetString(body));
                    if (onFail != null) {
                        onFail(req.responseCode);
                    }
                }
            }
        }
    }
}
