using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

/// <summary>
/// The arrow on the language button: up while the language list is open, down otherwise, with a
/// highlight while the pointer is over it.
/// </summary>
public class Arrow : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerUpHandler
{
    public Image arrowImg;
    public Sprite upSp;
    public Sprite downSp;
    public GameObject hoverImg;
    public bool languageViewShow;

    public void OnPointerEnter(PointerEventData eventData)
    {
        hoverImg.SetActive(true);
    }

    public void OnPointerExit(PointerEventData eventData = null)
    {
        hoverImg.SetActive(false);
        FreshArrow();
    }

    public void OnPointerUp(PointerEventData eventData = null)
    {
        FreshArrow();
    }

    private void FreshArrow()
    {
        arrowImg.sprite = languageViewShow ? upSp : downSp;
    }
}
