/*
 * Loads upgrade information from a server, stores it in ConstData, and then picks a reachable
 * download host. FetchManiInfo must run first, because GetAvailableHost reads the hosts list it
 * fills and the hasInfoFromServer flag it sets. Both return enumerators that the caller has to run
 * as coroutines.
 */
using System;
using System.Collections.Generic;
using LitJson;
using SmartHTTP;
using UnityEngine;
using UnityEngine.Networking;

public class ServerManiHelper {
    public List<String> hosts;


    public System.Collections.IEnumerator FetchManiInfo(String url, Util.NoneParamFunction cb,
        Util.NoneParamFunction failCb) {
        return SmartHTTP.SmartHTTP.GET(url, string.Empty, data => {
            Debug.Log(data.ToJson());
            try {
                ConstData.upgradeTitle = (string) data["title"];
                ConstData.upgradeContent = (string) data["content"];
                ConstData.isForceUpdate = ((int) data["is_force_update"] > 0);

                ConstData.hashUrl = (string) data["update_info"]["hash"];
                ConstData.versionUrl = (string) data["update_info"]["version"];

                hosts = new List<string>();

                foreach (JsonData h in data["update_info"]["hosts"]) {
                    hosts.Add((string) h);
                }

                ConstData.hasInfoFromServer = true;
                cb();
            } catch (System.Exception e) {
                Debug.LogError(e);
                ConstData.hasInfoFromServer = false;
                cb();
            }
        }, code => { failCb(); }, null
        );
    }

    public System.Collections.IEnumerator GetAvailableHost(Util.NoneParamFunction cb, Util.NoneParamFunction failCb) {
        if (!ConstData.hasInfoFromServer) {
            cb();
            yield break;
        }

        // Hosts are probed with HEAD in list order, and the first 2xx response wins.
        foreach (var h in hosts) {
            using (var req = UnityWebRequest.Head(h)) {
                yield return req.Send();

                if (req.responseCode > 199 && req.responseCode < 300) {
                    ConstData.host = h;
                    cb();
                    yield break;
                }
            }
        }

        try {
            // If no host answers, the first entry is used; an empty list throws and calls failCb.
            ConstData.host = hosts[0];
            cb();
        } catch {
            failCb();
        }
    }
}
