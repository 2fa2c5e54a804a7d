/*
 * Moves a slider toward a target fill computed from step counts: Reset sets the range, PerformStep
 * advances one step, and Update moves the slider and writes a localized percentage. SetDirectly
 * turns that animation off and sets the value outright.
 */
using UnityEngine;
using UnityEngine.UI;

public class ProgressBarCustom : MonoBehaviour {
    public Slider inner;

    private float min;
    private float max;
    private float current;
    private float curFillAmount;
    private bool isEnableUpdate = false;
    
    public Text statusText;

    #region 进度条  animate
    void Update() {
        if (!isEnableUpdate) return;
        // Snaps down to the target once reached; otherwise creeps up by 0.001 per second.
        if (inner.value >= curFillAmount) {
            inner.value = curFillAmount;
        } else {
            inner.value = inner.value + 0.001f * Time.deltaTime;
        }

        statusText.text = LanguageMgr.manager.GetTextByKey("Updating") + " " + (inner.value * 100f).ToString("0.0") + "%";
    }

    public void ShowPatchState(string str) {
        statusText.text = str;
    }

    public void Reset(float min, float max) {
        statusText.text = string.Empty;
        statusText.gameObject.SetActive(true);
        this.min = min;
        this.max = max;
        this.current = min;
        this.curFillAmount = 0;
        this.inner.value = 0;
    }

    public void PerformStep() {
        isEnableUpdate = true;
        current++;
        if (current >= max) {
            curFillAmount = 1;
            inner.value = 1;
        } else {
            // The slider jumps to the previous target before the new one is computed; for example,
            // Reset(0,4) followed by two steps gives a value of 0.25 and a target of 0.5.
            inner.value = curFillAmount;
            curFillAmount = Mathf.Clamp01((current - min) / (max - min));
        }
    }

    public float GetPercent() {
        return inner.value;
    }
    
    public void SetDirectly(float pre) {
        isEnableUpdate = false;
        inner.value = Mathf.Clamp01(pre);
    }
    #endregion
}
