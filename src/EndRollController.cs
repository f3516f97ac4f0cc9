/*
 * Scrolls a UI text upward at a fixed speed once StartEndRoll is called, and stops when it reaches
 * endY.
 */
using UnityEngine;

using UnityEngine.UI;

public class EndRollController : MonoBehaviour
{
    [Header("Scroll Settings")]
    public RectTransform textRectTransform;
    public float scrollSpeed = 50f;

    public float endY = 2000f;

    private bool isRunning = false;

    public void StartEndRoll()
    {
        if (textRectTransform != null)
        {
            isRunning = true;
        }
    }

    void Update()
    {
        if (!isRunning || textRectTransform == null) return;

        // 上に向かって定速移動
        textRectTransform.anchoredPosition += Vector2.up * scrollSpeed * Time.deltaTime;

        // At 50 units per second, text starting at y = 0 stops after about 40 s.
        if (textRectTransform.anchoredPosition.y >= endY)
        {
            isRunning = false;
        }
    }
}
