using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Asks whether to upgrade now. result is -1 while the dialog waits, 0 for upgrade and 1 for skip;
/// a forced update hides the skip button.
/// </summary>
public class UpgradeDialog : MonoBehaviour
{
    public Text titleText;
    public Text contentText;
    public Button upgradeBtn;
    public Button skipBtn;
    public Text upgradeBtnText;
    public Text skipBtnText;
    public int result = -1;

    void Awake()
    {
        upgradeBtn.onClick.AddListener(() =>
        {
            Close(0);
        });
        skipBtn.onClick.AddListener(() =>
        {
            Close(1);
        });
    }

    public void Show(string title, string content, bool isForce)
    {
        titleText.text = title;
        contentText.text = content;
        upgradeBtnText.text = LanguageMgr.manager.GetTextByKey("Upgrade");
        skipBtnText.text = LanguageMgr.manager.GetTextByKey("Skip");
        skipBtn.gameObject.SetActive(!isForce);
        result = -1;
        gameObject.SetActive(true);
    }

    private void Close(int choice)
    {
        result = choice;
        gameObject.SetActive(false);
    }
}
