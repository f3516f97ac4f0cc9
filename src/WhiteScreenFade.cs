/*
 * Shows a target fully opaque, holds it for holdTime seconds, then fades its CanvasGroup alpha to
 * zero over fadeDuration and deactivates it. InitializeFade uses this object when no target is set
 * and starts the coroutine.
 */
using UnityEngine;
using System.Collections;

public class WhiteScreenFade : MonoBehaviour
{
    [Header("Target Settings")]
    public GameObject fadeTarget;

    [Header("Fade Settings")]
    public float holdTime = 0.5f;
    public float fadeDuration = 2.0f;

    public void InitializeFade()
    {
        GameObject target = (fadeTarget != null) ? fadeTarget : this.gameObject;

        CanvasGroup canvasGroup = target.GetComponent<CanvasGroup>();
        if (canvasGroup == null)
        {
            canvasGroup = target.AddComponent<CanvasGroup>();
        }

        canvasGroup.alpha = 1f;
        target.SetActive(true);

        StartCoroutine(FadeSequence(target, canvasGroup));
    }

    IEnumerator FadeSequence(GameObject target, CanvasGroup canvasGroup)
    {
        yield return new WaitForSeconds(holdTime);

        float elapsed = 0f;
        while (elapsed < fadeDuration)
        {
            elapsed += Time.deltaTime;
            // With fadeDuration 2, an elapsed time of 0.5 gives an alpha of 0.75; Clamp01 keeps
            // the last frame's overshoot from going negative.
            canvasGroup.alpha = Mathf.Clamp01(1f - (elapsed / fadeDuration));
            yield return null;
        }
        // An exact zero is set here even when the loop never ran, as when fadeDuration is zero or
        // less.
        canvasGroup.alpha = 0f;
        target.SetActive(false);
    }
}
