/*
 * Builds the launcher's object tree in code under one root, fills every public field the UI
 * scripts read, then activates the root and hands control to Player.Run. Build keeps the root
 * inactive while it works, so no script starts before its references are set. Objects are made in
 * a fixed order, with LanguageMgr first, because creation order is the order their start-up
 * callbacks run. Add, Hidden and CloseOrMin each create a named child under a given parent.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The host's part: builds the launcher's scene in code, as the engine's scene file would, then
/// activates it and runs the player loop.
/// </summary>
public static class Scene
{
    public static void Main()
    {
        GameObject root = Build();
        // Must follow Build: the scripts start only now, when every field they read is already
        // set.
        root.SetActive(true);
        Player.Run();
    }

    /// <summary>
    /// The scene under one inactive root, every public field that the scripts read wired.
    /// Activating the root runs Awake and OnEnable in creation order.
    /// </summary>
    public static GameObject Build()
    {
        GameObject root = new GameObject("Launcher");
        // Deactivated before any component is added, so no Awake or OnEnable runs while fields are
        // still null.
        root.SetActive(false);
        // These five scripts sit on children of the root; their order here is the order their
        // Awake and OnEnable run on activation.
        Add<LanguageMgr>("languageMgr", root);
        Add<NetworkController>("networkController", root);
        MainView mainView = Add<MainView>("mainView", root);
        DownloadLauncher downloadLauncher = Add<DownloadLauncher>("downloadLauncher", root);
        LauncherCustom launcherCustom = Add<LauncherCustom>("launcherCustom", root);
        GameObject canvas = new GameObject("canvas", root);

        mainView.bgBtn = Add<Button>("bgBtn", canvas);
        mainView.bottomBgBtn = Add<Button>("bottomBgBtn", canvas);
        mainView.switchLanBtn = Add<Button>("switchLanBtn", canvas);
        // Arrow and ButtonEff go on the Button's own object, so they get its pointer events; the
        // flag, label, arrow and hover images are its children.
        GameObject lanBtn = mainView.switchLanBtn.gameObject;
        mainView.languageFlagImg = Add<Image>("languageFlagImg", lanBtn);
        mainView.curLanguageText = Add<Text>("curLanguageText", lanBtn);
        mainView.arror = lanBtn.AddComponent<Arrow>();
        mainView.arror.arrowImg = Add<Image>("arrowImg", lanBtn);
        // These sprites carry only a name; Arrow shows upSp while languageViewShow is true and
        // downSp otherwise.
        mainView.arror.upSp = new Sprite { name = "arrowUp" };
        mainView.arror.downSp = new Sprite { name = "arrowDown" };
        // Hover images start hidden; Arrow and ButtonEff show them on pointer enter and hide them
        // on exit.
        mainView.arror.hoverImg = Hidden("arrowHover", lanBtn);
        lanBtn.AddComponent<ButtonEff>().effImg = Hidden("switchLanBtnEff", lanBtn);
        mainView.languageView = new GameObject("languageView", canvas);
        foreach (LanguageMgr.LanguageType type in new[] { LanguageMgr.LanguageType.Chinese, LanguageMgr.LanguageType.English })
        {
            // Named after the enum value, so the English item is "English", with children
            // "EnglishFlag", "EnglishEff" and "EnglishText".
            LanguageItem item = Add<LanguageItem>(type.ToString(), mainView.languageView);
            item.lType = type;
            item.flagImg = Add<Image>(type + "Flag", item.gameObject);
            item.effImg = Hidden(type + "Eff", item.gameObject);
            item.languageTxt = Add<Text>(type + "Text", item.gameObject);
            item.textColor = new[] { Color.white, new Color(1f, 0.8f, 0.2f, 1f) };
        }

        mainView.minBtn = CloseOrMin("minBtn", canvas);
        mainView.closeBtn = CloseOrMin("closeBtn", canvas);
        mainView.closeBtn04 = new GameObject("closeBtn04", canvas);
        mainView.startBtn = Add<Button>("startBtn", canvas);
        mainView.pauseBtn = Add<Button>("pauseBtn", canvas);
        mainView.installBtn = Add<Button>("installBtn", canvas);
        mainView.installBtText = Add<Text>("installBtText", mainView.installBtn.gameObject);
        mainView.loadingPanel = new GameObject("loadingPanel", canvas);
        mainView.downloadSlider = Add<Slider>("downloadSlider", canvas);
        mainView.speedAndLeftTimeText = Add<Text>("speedAndLeftTimeText", canvas);
        mainView.curDownloadSizeRateText = Add<Text>("curDownloadSizeRateText", canvas);
        mainView.curDownloadSizeRateText.gameObject.AddComponent<RectTransform>();
        // Stores the object, not the Text, because installText is a GameObject field.
        mainView.installText = Add<Text>("installText", canvas).gameObject;
        mainView.installPreText = Add<Text>("installPreText", canvas);
        mainView.installTipText = Add<Text>("installTipText", canvas);
        mainView.patchTipText = Add<Text>("patchTipText", canvas);
        mainView.patchBar = new GameObject("patchBar", canvas);
        // The progress bar's script and the Slider it drives share the patchBar object; the status
        // text is a child.
        ProgressBarCustom bar = mainView.patchBar.AddComponent<ProgressBarCustom>();
        bar.inner = mainView.patchBar.AddComponent<Slider>();
        bar.statusText = Add<Text>("patchStatusText", mainView.patchBar);

        TipView tipView = Add<TipView>("tipView", canvas);
        // Hidden at once so the dialog starts closed; ShowTipViewWithMsg activates it.
        tipView.gameObject.SetActive(false);
        tipView.msgText = Add<Text>("tipText", tipView.gameObject);
        tipView.leftBtn = Add<Button>("leftBtn", tipView.gameObject);
        tipView.leftBtnText = Add<Text>("leftBtnText", tipView.leftBtn.gameObject);
        tipView.rightBtn = Add<Button>("rightBtn", tipView.gameObject);
        tipView.rightBtnText = Add<Text>("rightBtnText", tipView.rightBtn.gameObject);

        UpgradeDialog upgradeDialog = Add<UpgradeDialog>("upgradeDialog", canvas);
        upgradeDialog.gameObject.SetActive(false);
        upgradeDialog.titleText = Add<Text>("titleText", upgradeDialog.gameObject);
        upgradeDialog.contentText = Add<Text>("contentText", upgradeDialog.gameObject);
        upgradeDialog.upgradeBtn = Add<Button>("upgradeBtn", upgradeDialog.gameObject);
        upgradeDialog.upgradeBtnText = Add<Text>("upgradeBtnText", upgradeDialog.upgradeBtn.gameObject);
        upgradeDialog.skipBtn = Add<Button>("skipBtn", upgradeDialog.gameObject);
        upgradeDialog.skipBtnText = Add<Text>("skipBtnText", upgradeDialog.skipBtn.gameObject);

        // Links between scripts are set last, once all of them exist. Each direction is a separate
        // field, so both mainView and downloadLauncher must be set to point at each other.
        mainView.downloadLauncher = downloadLauncher;
        mainView.tipView = tipView;
        mainView.upgradeDialog = upgradeDialog;
        downloadLauncher.mainView = mainView;
        downloadLauncher.launcherCustom = launcherCustom;
        launcherCustom.mainView = mainView;
        launcherCustom.bar = bar;
        return root;
    }

    /// <summary>
    /// Creates a child named name under parent and returns the new component; callers reach its
    /// object through gameObject, as lanBtn does.
    /// </summary>
    private static T Add<T>(string name, GameObject parent) where T : Component, new()
    {
        return new GameObject(name, parent).AddComponent<T>();
    }

    private static GameObject Hidden(string name, GameObject parent)
    {
        GameObject go = new GameObject(name, parent);
        go.SetActive(false);
        return go;
    }

    /// <summary>
    /// The close or minimize button with its hover background.
    /// </summary>
    private static Button CloseOrMin(string name, GameObject parent)
    {
        // The button gets its own Image and a child image named name plus "Bg". Its sprites are
        // named name plus "Normal" and "Disable", so the minimize button gets "minBtnBg",
        // "minBtnNormal" and "minBtnDisable".
        Button button = Add<Button>(name, parent);
        button.gameObject.AddComponent<Image>();
        CloseAndMinBt bt = button.gameObject.AddComponent<CloseAndMinBt>();
        bt.buttonBgImg = Add<Image>(name + "Bg", button.gameObject);
        bt.normalSp = new Sprite { name = name + "Normal" };
        bt.disableSp = new Sprite { name = name + "Disable" };
        return button;
    }
}
