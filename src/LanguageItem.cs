/*
 * Shows one selectable language entry. SetData runs on every enable: it loads the flag sprite from
 * Resources/Texture using the Util.flags entry at lType's index, takes the label from
 * Util.languages at the same index and resets the highlight. Hover toggles the highlight object
 * and switches the text between textColor[1] and textColor[0]. Pointer down asks
 * LanguageMgr.manager to switch to the captured language.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class LanguageItem : MonoBehaviour,IPointerExitHandler,IPointerDownHandler,IPointerUpHandler,IPointerEnterHandler 
{
    public Image flagImg;
    public GameObject effImg;
    private enum state{
        Normal = 0,
        Horver = 1,
        Press = 2,
        Disable = 3,
    }
    public Text languageTxt;
    private LanguageMgr.LanguageType curType;
    public LanguageMgr.LanguageType lType;
    /// <summary>
    /// Needs at least two entries: index 0 for the idle text and index 1 for hover and press.
    /// </summary>
    public Color[] textColor;
    public void SetData()
    {
        flagImg.sprite = Resources.Load("Texture/" + Util.flags[(int)lType], typeof(Sprite)) as Sprite;
        languageTxt.text = Util.languages[(int)lType];
        // Pointer down uses this captured copy, so a later change to lType only takes effect after
        // the next SetData.
        curType = lType;
        effImg.SetActive(false);
        languageTxt.color = textColor[0];
    }
    void OnEnable()
    {
        SetData();
    }
    public void OnPointerEnter(PointerEventData eventData)
    {
        effImg.SetActive(true);
        languageTxt.color= textColor[1];
    }
    public void OnPointerExit(PointerEventData eventData)
    {
        effImg.SetActive(false);
        languageTxt.color = textColor[0];
    }
    public void OnPointerDown(PointerEventData eventData)
    {
        LanguageMgr.manager.SwitchLanguage(curType);
        languageTxt.color = textColor[1];
        effImg.SetActive(true);
    }
    public void OnPointerUp(PointerEventData eventData)
    {

    }
}
