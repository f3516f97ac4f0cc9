/*
 * Plays a timed fade for a title object as a coroutine that the caller starts: wait, fade in,
 * hold, fade out, then deactivate the object. It makes sure a CanvasGroup exists, and sets alpha
 * to 0 before activating the object so it never flashes visible.
 */
using UnityEngine;
using System.Collections;

public class TitleFadeEffect : MonoBehaviour
{
    [Header("Target Settings")]
    [Tooltip("フェードインさせたい非表示のテキストオブジェクト（CanvasGroupが付いているもの）")]
    public GameObject fadeTarget;

    [Header("Fade Settings")]
    [Tooltip("フェードインが始まるまでの待機時間（秒）")]
    public float startDelay = 1.0f;
    [Tooltip("フェードインにかかる時間（秒）")]
    public float fadeInDuration = 2.0f;
    [Tooltip("文字が完全に表示されて止まっている時間（秒）")]
    public float displayDuration = 3.0f;
    [Tooltip("フェードアウトにかかる時間（秒）")]
    public float fadeOutDuration = 2.0f;

    private CanvasGroup targetCanvasGroup;

    // 外部から呼ばれるフェード演出のコルーチン
    public IEnumerator PlayFadeRoutine()
    {
        if (fadeTarget == null)
        {
            Debug.LogWarning(gameObject.name + " に fadeTarget が設定されていません。");
            yield break;
        }

        targetCanvasGroup = fadeTarget.GetComponent<CanvasGroup>();

        if (targetCanvasGroup == null)
        {
            targetCanvasGroup = fadeTarget.AddComponent<CanvasGroup>();
        }

        targetCanvasGroup.alpha = 0f;
        fadeTarget.SetActive(true);

        // The waits and the frame steps both use scaled time, so a timeScale of 0 stalls the
        // routine.
        if (startDelay > 0f) yield return new WaitForSeconds(startDelay);

        float elapsedTime = 0f;
        while (elapsedTime < fadeInDuration)
        {
            elapsedTime += Time.deltaTime;
            // Alpha is elapsed time over duration; for example, 0.5 s into a 2 s fade gives 0.25.
            // A zero duration skips the loop, and the line after it snaps alpha to full.
            targetCanvasGroup.alpha = Mathf.Clamp01(elapsedTime / fadeInDuration);
            yield return null;
        }
        targetCanvasGroup.alpha = 1f;

        if (displayDuration > 0f) yield return new WaitForSeconds(displayDuration);

        elapsedTime = 0f;
        while (elapsedTime < fadeOutDuration)
        {
            elapsedTime += Time.deltaTime;
            targetCanvasGroup.alpha = Mathf.Clamp01(1f - (elapsedTime / fadeOutDuration));
            yield return null;
        }
        targetCanvasGroup.alpha = 0f;

        fadeTarget.SetActive(false);
    }
}
