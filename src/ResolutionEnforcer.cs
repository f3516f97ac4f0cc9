/*
 * Requests 1920×1080 in fullscreen-window mode once at startup, before the first scene loads,
 * whichever scene that is.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

public static class ResolutionEnforcer
{
    // どの scene から始めても最初の1回だけ呼ばれる
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void SetFixedResolution()
    {
        Screen.SetResolution(1920, 1080, FullScreenMode.FullScreenWindow);
    }
}
