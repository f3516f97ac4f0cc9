/*
 * Scales up and recolors a UI Selectable while the EventSystem has it selected, and restores the
 * scale and color recorded in Awake on deselect or disable. The multiplier and select color are
 * read on each highlight, so values assigned right after AddComponent, as MenuController does,
 * still take effect.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

// 画面上で今「選択されている」UI（Button / Slider など）を、
// 大きくして色を付けて目立たせるだけのコンポーネント。
//
// Awake で元の見た目を記録し、OnSelect / OnDeselect で見た目を切り替えるだけ。
// 非アクティブになった時に必ず元に戻します（メニュー再表示・シーン遷移対策）。
[RequireComponent(typeof(Selectable))]
public class MenuSelectableEffect : MonoBehaviour, ISelectHandler, IDeselectHandler
{
    [Header("Select Settings")]
    public float selectScaleMultiplier = 1.15f;
    public Color selectColor = Color.gray;
    [Tooltip("色を変える対象。未指定なら同じGameObjectのGraphic(Image)を使う")]
    public Graphic targetGraphic;

    private Vector3 originalScale;
    private Color originalColor;
    private bool hasGraphic;

    void Awake()
    {
        originalScale = transform.localScale;

        if (targetGraphic == null)
            targetGraphic = GetComponent<Graphic>();

        if (targetGraphic != null)
        {
            originalColor = targetGraphic.color;
            hasGraphic = true;
        }
    }

    public void OnSelect(BaseEventData eventData)
    {
        Highlight(true);
    }

    public void OnDeselect(BaseEventData eventData)
    {
        Highlight(false);
    }

    private void Highlight(bool on)
    {
        // Scaling always starts from the recorded original, so repeated selects never compound;
        // for example, scale 1 with multiplier 1.15 gives 1.15 every time, never 1.3225.
        transform.localScale = on ? originalScale * selectScaleMultiplier : originalScale;

        if (hasGraphic)
            targetGraphic.color = on ? selectColor : originalColor;
    }

    // メニューを閉じた時・シーン遷移時に戻り忘れる事故を防ぐ
    void OnDisable()
    {
        transform.localScale = originalScale;
        if (hasGraphic)
            targetGraphic.color = originalColor;
    }
}
