/*
 * Posts data to ConstData.httpUrl plus a path through SmartHTTP coroutines run on this component,
 * which is reached through the static manager set in Awake. NetData is turned into JSON by
 * ToString and sent as the UTF-8 request body.
 */
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Networking;
using SmartHTTP;

public class NetworkController : MonoBehaviour {
    public static NetworkController manager = null;

    private static SmartHTTP.SmartHTTP.SMART_HTTP_ON_SUCC sy;

    void Awake() {
        manager = this;
    }

    public class NetData {
        public string result;
        public string code;
        public string error;


        public NetData(string result, string code, string error) {
            this.result = result;
            this.code = code;
            this.error = error;
        }

        public override string ToString() {
            return JsonConvert.SerializeObject(this);
        }
    }

    public void SendDataToServerWithoutParam(string urlTail) {
        // The literal text null is sent as the body, and the success handler discards the
        // response.
        var data = System.Text.Encoding.UTF8.GetBytes("null");
        StartCoroutine(SmartHTTP.SmartHTTP.POST(ConstData.httpUrl + urlTail, string.Empty, data,
            dt => { return; }, null, null
        ));
    }

    public void SendDataToServerWithParam(string urlTail, NetData data,
        Util.NoneParamFunction callback = null) {
        var postBytes = System.Text.Encoding.UTF8.GetBytes(data.ToString());
        // The callback runs on success and on failure alike, so callers learn only that the
        // request finished.
        StartCoroutine(SmartHTTP.SmartHTTP.POST(ConstData.httpUrl + urlTail, string.Empty, postBytes,
            d => {
                if (callback != null) {
                    callback();
                }

                return;
            },
            d => {
                if (callback != null) {
                    callback();
                }

                return;
            }, null
        ));
    }
}
