/*
 * Drives the hover and press background of a window button: the background image is hidden and its
 * sprite cleared whenever the component is enabled or the pointer leaves. Enter, down and up show
 * it with disableSp or normalSp, chosen by the disabled flag. Press and release while disabled
 * also set the image alpha to 204/255, and only these two handlers set it.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class CloseAndMinBt : MonoBehaviour, IPointerExitHandler,IPointerDownHandler,IPointerUpHandler,IPointerEnterHandler
{
    public Image buttonBgImg;
    /// <summary>
    /// Read by every pointer handler to choose between the two sprites; nothing in this class
    /// changes it.
    /// </summary>
    public bool disabled = false;
    public Sprite normalSp;
    public Sprite disableSp;
    void OnEnable()
    {
        // Each enable starts in the same hidden, sprite-less state that pointer exit leaves.
        buttonBgImg.gameObject.SetActive(false);
        buttonBgImg.sprite = null;
    }
    public void OnPointerEnter(PointerEventData eventData)
    {
        buttonBgImg.gameObject.SetActive(true);
        if(disabled)
        {
            buttonBgImg.sprite = disableSp;
        }
        else
        {
            buttonBgImg.sprite = normalSp;
        }
    }
    public void OnPointerExit(PointerEventData eventData)
    {
        buttonBgImg.gameObject.SetActive(false);
        buttonBgImg.sprite = null;
    }
    public void OnPointerDown(PointerEventData eventData)
    {
        buttonBgImg.gameObject.SetActive(true);
        if(disabled)
        {
            buttonBgImg.sprite = disableSp;
            // The color is never restored, so it persists after leaving the disabled state.
            buttonBgImg.color = new Color(1f,1f,1f,204f/255f);
        }
        else
        {
            buttonBgImg.sprite = normalSp;
        }
        
    }
    public void OnPointerUp(PointerEventData eventData)
    {
        buttonBgImg.gameObject.SetActive(true);
        if(disabled)
        {
            buttonBgImg.sprite = disableSp;
            buttonBgImg.color = new Color(1f,1f,1f,204f/255f);
        }
        else
        {
            buttonBgImg.sprite = normalSp;
        }
    }
}
