/*
 * Enlarges and tints a UI element while the event system has it selected, and restores it on
 * deselect or disable. Awake caches the starting scale and Image color, and every later change is
 * computed from or reset to those cached values.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class UIButtonEffect : MonoBehaviour, ISelectHandler, IDeselectHandler
{
    [Header("Select Settings")]
    public float selectScaleMultiplier = 1.15f;
    public Color selectColor = Color.gray;

    private Vector3 originalScale;
    private Button button;
    private Color originalColor;

    void Awake()
    {
        originalScale = transform.localScale;
        button = GetComponent<Button>();

        Image img = GetComponent<Image>();
        if (img != null)
        {
            originalColor = img.color;
        }
    }

    public void OnSelect(BaseEventData eventData)
    {
        // Scaling from the cached scale stops repeated selects from compounding: a scale of 1
        // becomes 1.15 each time, never 1.3225.
        transform.localScale = originalScale * selectScaleMultiplier;

        Image img = GetComponent<Image>();
        if (img != null)
        {
            img.color = selectColor;
        }
    }

    public void OnDeselect(BaseEventData eventData)
    {
        transform.localScale = originalScale;

        Image img = GetComponent<Image>();
        if (img != null)
        {
            img.color = originalColor;
        }
    }

    void OnDisable()
    {
        // Resetting here stops an element that is disabled while selected from reappearing
        // enlarged and tinted.
        transform.localScale = originalScale;

        Image img = GetComponent<Image>();
        if (img != null)
        {
            img.color = originalColor;
        }
    }
}
