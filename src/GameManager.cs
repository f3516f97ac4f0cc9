/*
 * Runs the stage flow. On start it builds the first stage's dungeon behind a black cover, shows
 * the title and hands control to the player. Reaching the goal starts a white fade that leads to
 * the clear panel or, on a final stage, to the ending with looping music and scrolling credits.
 * NextStage, ShowTitle and the debug password input restart the same start coroutine with a
 * different stage index. Every sequence reads stages[currentStageIndex] and switches input through
 * the PlayerController's enabled flag while screens change.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.InputSystem;

using UnityEngine.EventSystems;

public class GameManager : MonoBehaviour
{
    /// <summary>
    /// This index is shared by every sequence and read as stages[currentStageIndex], so the list
    /// must hold at least one entry. Only NextStage, ShowTitle and the debug input change it.
    /// </summary>
    private int currentStageIndex = 0;

    [System.Serializable]
    public class EnemySpawnData
    {
        public GameObject prefab;
        public int spawnWeight = 1; // 出現確率の重み（数値が大きいほど出やすい）
    }

    [System.Serializable]
    public class StageData
    {
        /// <summary>
        /// The size, room count, character count and enemy list below are passed unchanged to
        /// DungeonGenerator.BuildDungeon. The name is shown by the stage title fade, and this flag
        /// picks the ending path in ClearSequence and StageClear.
        /// </summary>
        public bool isFinalStage = false;
        public string stageName = "Stage 1";
        public int mapWidth = 50;
        public int mapDepth = 50;
        public int exactRoomCount = 12;
        public int totalCharacterCount = 10;

        [Header("出現する敵の種類と割合")]
        public List<EnemySpawnData> enemies = new List<EnemySpawnData>();
    }

    [Header("Stage Settings")]
    public List<StageData> stages = new List<StageData>();

    [Header("UI Panels (Canvas内の各パネル)")]
    public GameObject titlePanel;
    public GameObject clearPanel;
    public GameObject endingPanel;
    /// <summary>
    /// Covers the screen only during a first launch: it is set fully opaque, then faded out over
    /// blackScreenFadeDuration.
    /// </summary>
    public GameObject blackScreenPanel;

    [Header("UI First Selected Buttons")]
    public GameObject clearPanelFirstButton;
    public GameObject endingPanelFirstButton;
    [Header("Cinematic Effects (演出用)")]
    public TitleFadeEffect mainTitleFade;
    public TitleFadeEffect stageTitleFade;
    public TextMeshProUGUI stageTitleTextUI;
    /// <summary>
    /// A normal clear fades this in, and the next stage start fades it out. On a final stage it
    /// starts opaque and fades away over the ending panel. A CanvasGroup is added at runtime when
    /// it lacks one.
    /// </summary>
    public GameObject whiteFadeScreen;

    [Header("Fade Settings")]
    public float blackScreenFadeDuration = 1.0f;

    [Header("Ending Settings")]
    public EndRollController endRollController;
    public AudioClip endingBGM;
    /// <summary>
    /// Applied when StageClear starts the ending music, and every frame in Update while the ending
    /// panel is shown.
    /// </summary>
    [Range(0f, 1f)]
    public float endingBGMVolume = 0.5f;

    [Header("Debug Settings")]
    public GameObject debugPasswordPanel;
    public TMP_InputField passwordInputField;

    [Header("Player Reference")]
    public GameObject playerObj;

    void Update()
    {
        // エンディング画面が表示されている最中は、BGM音量を維持し続ける（可変対応）
        if (endingPanel != null && endingPanel.activeSelf)
        {
            // Because the volume is rewritten each frame, the ClearSequence path still plays at
            // endingBGMVolume even though it starts the music without setting a volume.
            AudioSource bgmSource = GetComponent<AudioSource>();
            if (bgmSource != null)
            {
                bgmSource.volume = endingBGMVolume;
            }
        }

        // 新しいInput System
        if (Keyboard.current != null && Keyboard.current.pKey.wasPressedThisFrame)
        {
            if (debugPasswordPanel != null)
            {
                // Each press of P flips the panel: an open panel closes, and a closed one opens
                // with a cleared, focused field.
                bool isActive = !debugPasswordPanel.activeSelf;
                debugPasswordPanel.SetActive(isActive);

                // パネルを開いた時は、入力欄をリセットしてフォーカスを当てる
                if (isActive && passwordInputField != null)
                {
                    passwordInputField.text = ""; // 前回の入力文字をリセット
                    passwordInputField.ActivateInputField(); // フォーカスを自動で当てる
                }
            }
        }
    }

    // 最終ゴールの専用演出シーケンス
    public void StartClearSequence()
    {
        // Runs as a coroutine so its fades can span frames. StopAllCoroutines in the debug input
        // can cut it short.
        StartCoroutine(ClearSequence());
    }

    private IEnumerator ClearSequence()
    {
        // Final stage: the white screen goes opaque, panels are swapped beneath it, it fades out,
        // and music, credits and focus follow. Other stages: white fades in over about a second,
        // then StageClear runs, leaving the white screen opaque for the next start sequence to
        // fade out.
        if (stages[currentStageIndex].isFinalStage)
        {
            // ==========================
            // 最終ステージなら白い画面の裏でエンディング画面に切り替え、白をフェードアウト
            // ==========================
            if (whiteFadeScreen != null)
            {
                whiteFadeScreen.SetActive(true);
                var wCg = whiteFadeScreen.GetComponent<CanvasGroup>();
                if (wCg == null) wCg = whiteFadeScreen.AddComponent<CanvasGroup>();

                wCg.alpha = 1f; // 完全に真っ白へ

                // 最終ステージクリア時は直接エンディング画面へ移行
                SetAllPanelsActive(false);
                if (endingPanel != null)
                {
                    endingPanel.SetActive(true);
                }
                // A Unity canvas draws later siblings on top, so moving the white screen last
                // keeps the freshly shown ending panel hidden behind it until the fade.
                whiteFadeScreen.transform.SetAsLastSibling(); // 白い画面を最前面へ

                yield return new WaitForSeconds(0.5f);

                float fadeElapsed = 0f;
                while (fadeElapsed < 2.0f) // 2秒かけて白を消す
                {
                    fadeElapsed += Time.deltaTime;
                    // Mathf.Lerp clamps its factor, so alpha is 0.25 after 1.5 s and cannot go
                    // below 0 if the last frame overshoots.
                    wCg.alpha = Mathf.Lerp(1f, 0f, fadeElapsed / 2.0f);
                    yield return null;
                }
                wCg.alpha = 0f;
                whiteFadeScreen.SetActive(false);
            }
            else
            {
                yield return new WaitForSeconds(0.5f); // 代用待機
            }

            // This wait runs on both branches. Music and credits begin about 4.5 s after the clear
            // with a white screen (0.5 + 2 + 2) or 2.5 s without one.
            yield return new WaitForSeconds(2.0f);

            // ==========================
            // エンディングBGM再生
            // ==========================
            if (endingBGM != null)
            {
                AudioSource bgmSource = GetComponent<AudioSource>();
                if (bgmSource != null)
                {
                    bgmSource.clip = endingBGM;
                    bgmSource.loop = true; // ループさせる
                    bgmSource.Play();
                }
            }
            // エンドロール開始
            if (endRollController != null)
            {
                endRollController.StartEndRoll();
            }

            if (endingPanelFirstButton != null)
            {
                StartCoroutine(FocusButton(endingPanelFirstButton));
            }
        }
        else
        {
            // ==========================
            // 通常ステージ：白くフェードアウトしてからクリア
            // ==========================
            if (whiteFadeScreen != null)
            {
                whiteFadeScreen.SetActive(true);
                var wCg = whiteFadeScreen.GetComponent<CanvasGroup>();
                if (wCg == null) wCg = whiteFadeScreen.AddComponent<CanvasGroup>();

                wCg.alpha = 0f; // 透明からスタート
                float fadeElapsed = 0f;
                while (fadeElapsed < 1.0f) // 1秒かけて白く
                {
                    // Alpha is set before elapsed time grows, so the first frame is fully
                    // transparent. With 0.3 s frames the alphas are 0, 0.3, 0.6 and 0.9; the loop
                    // then ends at 1.2 and alpha is fixed to 1.
                    wCg.alpha = fadeElapsed; // 0.0〜1.0
                    yield return null;
                    fadeElapsed += Time.deltaTime;
                }
                wCg.alpha = 1f;
            }

            // 演出完了後にクリアパネル表示
            StageClear();
        }
    }

    private void Start()
    {
        // 起動時は黒塗り状態からスタートするシーケンスを呼ぶ
        AutoAttachButtonEffects(); // ボタンに自動で演出スクリプトを追加
        // Effects are attached before the sequence, so buttons on panels that are still hidden
        // already have them when shown.
        StartCoroutine(StartGameSequence(true));
    }

    private void AutoAttachButtonEffects()
    {
        GameObject[] uiPanels = { titlePanel, clearPanel, endingPanel };
        foreach (var panel in uiPanels)
        {
            if (panel == null) continue;
            // Passing true includes inactive children, which matters because most of these panels
            // are hidden at this point.
            Button[] buttons = panel.GetComponentsInChildren<Button>(true);
            foreach (var btn in buttons)
            {
                // This check keeps a button from getting a second UIButtonEffect.
                if (btn.GetComponent<UIButtonEffect>() == null)
                {
                    btn.gameObject.AddComponent<UIButtonEffect>();
                }
            }
        }
    }

    private IEnumerator StartGameSequence(bool isFirstLaunch)
    {
        // On a first launch the cover is the black panel, audio is muted and the title is shown.
        // On stage changes the cover is the white screen and there is no title. Both paths then
        // build the current stage, keep input off while the scene settles, fade the cover, enable
        // water sounds, restore audio and return control.
        if (isFirstLaunch)
        {
            // Mutes all audio through the listener; the volume is restored from
            // MenuController.MasterVolume once the fade and title are over.
            AudioListener.volume = 0f;

            SetAllPanelsActive(false);
            if (blackScreenPanel != null)
            {
                blackScreenPanel.SetActive(true);
                CanvasGroup blackCg = blackScreenPanel.GetComponent<CanvasGroup>();
                if (blackCg == null) blackCg = blackScreenPanel.AddComponent<CanvasGroup>();
                blackCg.alpha = 1f; // 完全に黒く
            }
        }
        else
        {
            if (titlePanel != null) titlePanel.SetActive(false);
            if (clearPanel != null) clearPanel.SetActive(false);
            if (endingPanel != null) endingPanel.SetActive(false);
            // A stage jump can cut the first launch short, before its black fade is done.
            if (blackScreenPanel != null) blackScreenPanel.SetActive(false);
        }

        // 1. 生成中はプレイヤーを強制的に固定
        SetPlayerControl(false);

        // Unityがオブジェクトを確実に破棄できるよう、少し待機する
        yield return new WaitForSeconds(0.1f);

        // 2. 現在のステージデータを取得してマップを生成
        StageData currentStage = stages[currentStageIndex];
        // With no DungeonGenerator in the scene, the build is skipped and the sequence continues
        // with the existing scene.
        DungeonGenerator dungeonGen = FindFirstObjectByType<DungeonGenerator>();
        if (dungeonGen != null)
        {
            dungeonGen.BuildDungeon(
                currentStage.mapWidth,
                currentStage.mapDepth,
                currentStage.exactRoomCount,
                currentStage.totalCharacterCount,
                currentStage.enemies
            );
        }

        // 2.5. 階層データの再計算を待つ
        SetPlayerControl(true);
        // Input is on for half a second right after the build, then off again through the 1.5 s
        // settle wait.
        yield return new WaitForSeconds(0.5f);
        SetPlayerControl(false);

        // 3. 描画が安定するよう待機
        yield return new WaitForSeconds(1.5f);

        // 4. フェード用パネルをゆっくりフェードアウトして画面を透明にする
        GameObject fadeTargetPanel = isFirstLaunch ? blackScreenPanel : whiteFadeScreen;
        // With the default 1.0 on a first launch, the black panel is at alpha 0.5 after 0.5 s.
        // Stage changes always fade the white screen over 2 s.
        float duration = isFirstLaunch ? blackScreenFadeDuration : 2.0f;

        // An already hidden cover skips the fade entirely, for example a debug jump arriving with
        // the white screen off.
        if (fadeTargetPanel != null && fadeTargetPanel.activeSelf)
        {
            CanvasGroup cg = fadeTargetPanel.GetComponent<CanvasGroup>();
            if (cg == null) cg = fadeTargetPanel.AddComponent<CanvasGroup>();

            float elapsed = 0f;
            // A zero duration skips the loop, and alpha is set straight to 0.
            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                cg.alpha = Mathf.Lerp(1f, 0f, elapsed / duration);
                yield return null;
            }
            cg.alpha = 0f;
            fadeTargetPanel.SetActive(false);
        }

        // 5. タイトル表示
        if (isFirstLaunch && mainTitleFade != null)
        {
            titlePanel.SetActive(true);
            // Waits for the title fade to finish before hiding the panel and going on.
            yield return StartCoroutine(mainTitleFade.PlayFadeRoutine());
            titlePanel.SetActive(false);
        }
        // フェード完了後、キャラクターの水音を鳴らし始める
        CharacterWaterSound[] sounds = FindObjectsByType<CharacterWaterSound>(FindObjectsSortMode.None);
        // Every CharacterWaterSound found in the scene is enabled here, once the cover is gone.
        foreach (var snd in sounds)
        {
            snd.SetSoundEnabled(true);
        }

        // フェード完了後、サウンドを戻す
        AudioListener.volume = MenuController.MasterVolume; // スライダー値を反映
        // Control returns before the stage name fade, so the player can move while the name is
        // shown.
        SetPlayerControl(true);
        // ステージ名を表示する演出
        if (stageTitleFade != null && stageTitleTextUI != null)
        {
            stageTitleTextUI.text = currentStage.stageName;
            yield return StartCoroutine(stageTitleFade.PlayFadeRoutine());
        }
    }

    // プレイヤー操作を制限するための関数
    public void SetPlayerControl(bool isEnabled)
    {
        // Only the PlayerController component is toggled; other components on the player keep
        // running. A missing player or controller makes the call do nothing.
        if (playerObj != null)
        {
            PlayerController controller = playerObj.GetComponent<PlayerController>();
            if (controller != null)
            {
                controller.enabled = isEnabled;
            }
        }
    }

    public void StageClear()
    {
        // Hides every panel and freezes input at once, with no fades. The final stage then gets
        // the ending panel, music and credits; other stages get the clear panel. The white screen
        // is left as it is.
        if (titlePanel != null) titlePanel.SetActive(false);
        if (clearPanel != null) clearPanel.SetActive(false);
        if (endingPanel != null) endingPanel.SetActive(false);
        if (blackScreenPanel != null) blackScreenPanel.SetActive(false);

        SetPlayerControl(false);

        // =========================================================
        // クリア処理時にも、クリアボタンへフォーカスを当てる
        // =========================================================
        if (stages[currentStageIndex].isFinalStage)
        {
            // 最終ステージ：エンディング画面を開く
            if (endingPanel != null)
            {
                endingPanel.SetActive(true);
                // FocusButton does nothing for a null button, so an unset endingPanelFirstButton
                // is harmless.
                StartCoroutine(FocusButton(endingPanelFirstButton));
            }
            // 最終ステージ：エンディングBGM再生
            if (endingBGM != null)
            {
                AudioSource bgmSource = GetComponent<AudioSource>();
                if (bgmSource != null)
                {
                    bgmSource.clip = endingBGM;
                    bgmSource.volume = endingBGMVolume;
                    bgmSource.loop = true; // ループさせる
                    bgmSource.Play();
                }
            }
            // エンドロール開始
            if (endRollController != null)
            {
                endRollController.StartEndRoll();
            }
        }
        else
        {
            // 通常ステージ：クリア画面を開く
            if (clearPanel != null)
            {
                clearPanel.SetActive(true);
                StartCoroutine(FocusButton(clearPanelFirstButton));
            }
        }
    }

    // フォーカスを当てるための汎用コルーチン
    private IEnumerator FocusButton(GameObject buttonObj)
    {
        // Waits one frame so the just-activated panel is laid out before selection changes.
        // EventSystem.current must exist in the scene.
        if (buttonObj != null)
        {
            // UIのアクティブ化・描画計算が完了してからフォーカスを当てる
            yield return null;
            // Clearing first makes the button count as newly selected. The EventSystem ignores a
            // request to select the object that is already selected.
            EventSystem.current.SetSelectedGameObject(null);
            EventSystem.current.SetSelectedGameObject(buttonObj);
        }
    }

    public void NextStage()
    {
        // On the last stage this does nothing; with three stages, index 2 fails 2 < 2. The restart
        // uses isFirstLaunch false, so the white screen left by ClearSequence is the one faded
        // out.
        if (currentStageIndex < stages.Count - 1)
        {
            currentStageIndex++;
            if (clearPanel != null)
                clearPanel.SetActive(false);
            StartCoroutine(StartGameSequence(false));
        }
    }

    public void ShowTitle()
    {
        currentStageIndex = 0;
        AudioSource bgmSource = GetComponent<AudioSource>();
        if (bgmSource != null) bgmSource.Stop();
        // The white screen is hidden and made transparent first. The first-launch sequence only
        // fades the black panel, so an opaque white screen would otherwise stay over the scene.
        if (whiteFadeScreen != null)
        {
            whiteFadeScreen.SetActive(false);
            CanvasGroup cg = whiteFadeScreen.GetComponent<CanvasGroup>();
            if (cg != null) cg.alpha = 0f;
        }
        StartCoroutine(StartGameSequence(true));
    }

    public void QuitGame()
    {
        // Application.Quit has no effect inside the Unity editor.
        Application.Quit();
    }


    // 指定した値で、パネルを一括でアクティブ・非アクティブにする
    private void SetAllPanelsActive(bool isActive)
    {
        // Leaves whiteFadeScreen and the debug panel as they are.
        if (titlePanel != null) titlePanel.SetActive(isActive);
        if (clearPanel != null) clearPanel.SetActive(isActive);
        if (endingPanel != null) endingPanel.SetActive(isActive);
        if (blackScreenPanel != null) blackScreenPanel.SetActive(isActive);
    }

    // 入力欄の Submit / 決定エンターキーが押された時に呼ばれる関数
    public void OnPasswordSubmit(string password)
    {
        // 111 で最終ステージのデバッグ移動を実行
        if (password == "111")
        {
            // This value is tested before the number parse below, so it always jumps to the final
            // goal and never counts as a stage number.
            if (debugPasswordPanel != null)
            {
                debugPasswordPanel.SetActive(false); // 入力欄を閉じる
            }
            // Cancels any start, clear, fade or focus coroutine still running on this object, so
            // two sequences never drive the panels at once.
            StopAllCoroutines();
            StartCoroutine(DebugSkipToFinalGoalSequence());
            return;
        }

        // Text that is neither that value nor a whole number is ignored, and the panel stays open.
        if (int.TryParse(password, out int enteredStageNum))
        {
            if (enteredStageNum >= 1 && enteredStageNum <= stages.Count)
            {
                // 認証成功時にパネルを閉じる
                if (debugPasswordPanel != null)
                {
                    debugPasswordPanel.SetActive(false);
                }

                StopAllCoroutines();
                // Stage numbers are 1-based. With five stages, entering 3 sets index 2, while 0 or
                // 6 only logs a warning.
                currentStageIndex = enteredStageNum - 1;
                StartCoroutine(StartGameSequence(false));
                Debug.Log($"【デバッグ】ステージ {enteredStageNum} への遷移を開始しました（ステージ名表示あり）。");
            }
            else
            {
                Debug.LogWarning($"【デバッグ】入力されたステージ番号 {enteredStageNum} は存在しません。総ステージ数: {stages.Count}");
            }
        }
    }

    // デバッグ用：最終ステージのゴール付近まで一気にワープさせるコルーチン
    private IEnumerator DebugSkipToFinalGoalSequence()
    {
        // 1. 状態設定
        currentStageIndex = stages.Count - 1;
        // Jumps to the last entry in the list, whether or not it is flagged isFinalStage.
        SetAllPanelsActive(false);

        // WhiteFadeScreenを強制的に切る
        if (whiteFadeScreen != null)
        {
            whiteFadeScreen.SetActive(false);
        }

        // タイトル演出をデバッグ時は一切発生させない
        if (stageTitleFade != null) stageTitleFade.gameObject.SetActive(false);
        // The title objects are switched off outright, so a fade stopped midway cannot leave them
        // on screen.
        if (mainTitleFade != null) mainTitleFade.gameObject.SetActive(false);
        if (stageTitleTextUI != null) stageTitleTextUI.gameObject.SetActive(false);

        SetPlayerControl(false);
        // Sets the volume directly, since a first-launch sequence stopped before its end can leave
        // the listener muted.
        AudioListener.volume = MenuController.MasterVolume;

        // 2. 最終ステージのマップ構築
        StageData finalStage = stages[currentStageIndex];
        DungeonGenerator dungeonGen = FindFirstObjectByType<DungeonGenerator>();
        if (dungeonGen != null)
        {
            dungeonGen.BuildDungeon(
                finalStage.mapWidth,
                finalStage.mapDepth,
                finalStage.exactRoomCount,
                finalStage.totalCharacterCount,
                finalStage.enemies
            );
        }

        // Waits one frame after the build before searching for the goal.
        yield return null;

        // 3. 破壊せず、ゴール手前へプレイヤーを物理移動
        GoalTrigger goal = FindFirstObjectByType<GoalTrigger>();
        if (goal == null || playerObj == null)
        {
            Debug.LogError("ゴールまたはプレイヤーが見つかりません。");
            yield break;
        }

        // A goal at (40, 2, 10) with the player at height 1 gives (34, 1, 10): six units toward
        // negative x, at the player's current height.
        Vector3 targetPos = goal.transform.position;
        targetPos.x -= 6.0f;
        targetPos.y = playerObj.transform.position.y;

        // プレイヤーのCharacterControllerを一瞬だけ無効化して確実に位置を上書きする
        CharacterController cc = playerObj.GetComponent<CharacterController>();
        // An enabled CharacterController can override a direct transform change, so it is switched
        // off around the move.
        if (cc != null) cc.enabled = false;
        playerObj.transform.position = targetPos;
        if (cc != null) cc.enabled = true;

        SetPlayerControl(true);
        Debug.Log("【デバッグ】最終ゴールの手前へ即時ワープ完了（全演出カット）！");
    }
}
