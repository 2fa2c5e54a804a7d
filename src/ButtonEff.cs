using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// Hover effect of the language button: the effect image is shown while the pointer is over it.
/// </summary>
public class ButtonEff : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    public GameObject effImg;

    public void OnPointerEnter(PointerEventData eventData)
    {
        effImg.SetActive(true);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        OnExit();
    }

    public void OnExit()
    {
        effImg.SetActive(false);
    }
}
