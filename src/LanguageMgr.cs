/*
 * Keeps one persistent localization component that takes the starting language from Util, loads a
 * JSON table of keyed translations from Resources, and announces language changes over
 * Util.tinyMsgHub. GetTextByKey finds a key and indexes its data by the integer value of the
 * current LanguageType, so each data array must follow the enum order.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

public class LanguageMgr : MonoBehaviour {
    private bool inited = false;
    public static LanguageMgr manager = null;
    public string currentLang = "en";
    public List<LanguageData> languageData = new List<LanguageData>();

    public enum LanguageType {
        Chinese = 0,
        English
    }

    public LanguageType curType = LanguageType.English;

    void Awake() {
        if (manager == null) {
            //DontDestoryOnLoad only work for root object
            DontDestroyOnLoad(gameObject);
            manager = this;
        } else if (manager != this) {
            Destroy(gameObject);
        }

        if (!inited) {
            Init();
        }
    }

    private void Init() {
        // Stays 0 (Chinese) when no flag matches; if several match, the last index wins.
        var idx = 0;
        for (var i = 0; i < Util.flags.Length; i++) {
            if (Util.GetCurLanguage() == Util.flags[i])
                idx = i;
        }

        currentLang = Util.GetCurLanguage();
        curType = (LanguageType) idx;
        var json = Resources.Load<TextAsset>("Text/language");
        languageData = JsonConvert.DeserializeObject<List<LanguageData>>(json.text);

        inited = true;

        Util.tinyMsgHub.Publish<ChangeLanguageMsg>(new ChangeLanguageMsg((LanguageType) idx));
        SwitchLanguage((LanguageType) idx);
    }

    public void SwitchLanguage(LanguageType lType) {
        curType = lType;
        currentLang = Util.languages[(int) lType];
        Util.tinyMsgHub.Publish(new ChangeLanguageMsg(curType));
    }

    void OnDestory() {
        inited = false;
    }

    public string GetTextByKey(string keyGet) {
        for (var i = 0; i < languageData.Count; i++) {
            if (keyGet == languageData[i].key) {
                return languageData[i].data[(int) curType];
            }
        }

        // Returned in place of a translation when no entry has the key, so a missing key still
        // yields displayable text.
        return "tip not found";
    }
}
