using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The tip dialog: a message with a left and a right button. A click hides the tip, then runs that
/// side's action; a new tip replaces the one shown.
/// </summary>
public class TipView : MonoBehaviour
{
    public Text msgText;
    public Button leftBtn;
    public Button rightBtn;
    public Text leftBtnText;
    public Text rightBtnText;
    private Util.NoneParamFunction leftAction;
    private Util.NoneParamFunction rightAction;

    void Awake()
    {
        leftBtn.onClick.AddListener(() =>
        {
            OnBtnClick(leftAction);
        });
        rightBtn.onClick.AddListener(() =>
        {
            OnBtnClick(rightAction);
        });
    }

    /// <summary>
    /// The labels are language keys, such as "Confirm" or "downloadnow".
    /// </summary>
    public void ShowTipViewWithMsg(string msg, Util.NoneParamFunction leftBtAction, Util.NoneParamFunction rightBtAction, string leftBtTxt, string rightBtTxt)
    {
        msgText.text = msg;
        leftAction = leftBtAction;
        rightAction = rightBtAction;
        leftBtnText.text = LanguageMgr.manager.GetTextByKey(leftBtTxt);
        rightBtnText.text = LanguageMgr.manager.GetTextByKey(rightBtTxt);
        gameObject.SetActive(true);
    }

    private void OnBtnClick(Util.NoneParamFunction action)
    {
        gameObject.SetActive(false);
        if (action != null)
        {
            action();
        }
    }
}
