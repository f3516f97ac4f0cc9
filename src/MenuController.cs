/*
 * Runs the in-game pause menu. Escape or the gamepad Start button toggles a panel; opening it
 * freezes time, frees the cursor and pauses the player, and closing it reverses all three. The
 * sliders drive a static master volume, which is pushed to AudioListener, and a three-step quality
 * setting, which is passed to QualityController. The quit button hands off to GameManager, or
 * quits directly when none is assigned. Other scripts read the static IsPaused and MasterVolume,
 * which Awake resets whenever this component loads. In Start, every Selectable under the panel
 * gets a MenuSelectableEffect that uses this component's scale and color.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System.Collections;   // ← for IEnumerator
using TMPro;

public class MenuController : MonoBehaviour
{
    [Header("References")]
    public GameObject menuPanel;       // メニューパネル
    public Slider volumeSlider;        // 音量スライダー
    public Button quitButton;          // 終了ボタン
    public Button returnButton;        //戻るボタン
                                       // ★ 最初に選択状態にしたいもの
    public GameObject firstSelected;
    public PlayerController playerController;   // 操作を止めたいとき参照
    public GameManager gameManager;              // ★終了時に呼ぶ

    [Header("Volume (起動時の初期値・保存しない)")]
    [Range(0f, 1f)] public float startVolume = 1f;

    [Header("Quality")]
    public Slider qualitySlider;      // 画質スライダー（0-2）
    public TMP_Text qualityLabel;     // 画質表示ラベル

    [Header("Volume Feedback SE")]
    public AudioClip volumeFeedbackClip;     // 音量変更時に鳴らすクリック音
    [Range(0f, 1f)]
    public float feedbackInterval = 0.07f;   // 鳴らす最小間隔（連続発火防止）
    /// <summary>
    /// Starts far in the past so the very first volume change passes the interval check in
    /// OnVolumeChanged.
    /// </summary>
    private float lastFeedbackTime = -999f;
    private AudioSource feedbackSource;      // 2D再生用のオーディオソース

    [Header("Selection Effect (自動付与)")]
    public float selectScaleMultiplier = 1.15f;
    public Color selectColor = Color.gray;

    // 他スクリプトから参照したい場合
    public static bool IsPaused { get; private set; } = false;
    public static float MasterVolume { get; private set; } = 1f;

    void Awake()
    {
        // 音量はシーン開始時に startVolume から
        MasterVolume = Mathf.Clamp01(startVolume);
        IsPaused = false;

        // SE再生用のオーディオソースを自身に追加（2D固定）
        feedbackSource = gameObject.AddComponent<AudioSource>();
        feedbackSource.playOnAwake = false;
        feedbackSource.spatialBlend = 0f;

        if (menuPanel != null)
            menuPanel.SetActive(false); // 初期状態では閉じる
    }

    void Start()
    {
        // スライダー初期化
        if (volumeSlider != null)
        {
            volumeSlider.minValue = 0f;
            volumeSlider.maxValue = 1f;
            // SetValueWithoutNotify fills the slider without calling OnVolumeChanged, so startup
            // plays no click and changes no listener volume; the listener is attached only after
            // this.
            volumeSlider.SetValueWithoutNotify(MasterVolume);
            volumeSlider.onValueChanged.AddListener(OnVolumeChanged);
        }

        // 画質スライダー初期化（デフォルト＝Middle）
        if (qualitySlider != null)
        {
            qualitySlider.minValue = 0;
            qualitySlider.maxValue = 2;
            qualitySlider.wholeNumbers = true;
            // Position 1 is shown and labelled Middle without notifying, so
            // QualityController.Apply is not called here; QualityController's own Awake applies
            // Middle separately.
            qualitySlider.SetValueWithoutNotify(1);
            qualitySlider.onValueChanged.AddListener(OnQualityChanged);
            UpdateQualityLabel(QualityLevel.Middle);
        }

        if (returnButton != null)
            returnButton.onClick.AddListener(CloseMenu);

        if (quitButton != null)
            quitButton.onClick.AddListener(OnQuit);

        AttachSelectionEffects();
    }

    private void OnQualityChanged(float value)
    {
        // The whole-number slider value is cast directly to QualityLevel, so positions 0, 1 and 2
        // map to whichever enum members have those underlying values.
        QualityLevel level = (QualityLevel)Mathf.RoundToInt(value);
        QualityController.Apply(level);
        UpdateQualityLabel(level);
    }

    private void UpdateQualityLabel(QualityLevel level)
    {
        if (qualityLabel == null) return;
        // Any level other than Low or Middle is labelled High.
        qualityLabel.text = level switch
        {
            QualityLevel.Low => "Low",
            QualityLevel.Middle => "Middle",
            _ => "High",
        };
    }

    void Update()
    {
        // ★新しい入力システムで ESC / Start ボタンを判定
        if ((Keyboard.current != null && Keyboard.current.escapeKey.wasPressedThisFrame) ||
            (Gamepad.current != null && Gamepad.current.startButton.wasPressedThisFrame))
        {
            // ★ メニュー表示中なら、どんな状況でも閉じる
            if (menuPanel != null && menuPanel.activeSelf)
            {
                // Closing takes precedence, so the same key both opens and dismisses the menu, and
                // TryOpenMenu's guards apply only to opening.
                CloseMenu();
            }
            else
            {
                TryOpenMenu();
            }
        }
    }

    // ---- 開く（条件付き）----
    public void TryOpenMenu()
    {
        // ★ すでにメニューが開いているなら何もしない
        if (menuPanel == null || menuPanel.activeSelf) return;

        // ★ player.enabled が OFF（イベント中等）のときは開かない
        if (playerController == null || !playerController.enabled) return;

        // Reached only when the panel exists and is hidden, and a PlayerController is assigned and
        // enabled; a missing PlayerController blocks opening just as a disabled one does.
        OpenMenu();
    }

    void OpenMenu()
    {
        IsPaused = true;
        // A timeScale of 0 freezes scaled time for the whole game while the menu is open, which is
        // why the volume click throttle measures unscaledTime.
        Time.timeScale = 0f;

        menuPanel.SetActive(true);
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;

        if (playerController != null)
            playerController.SetPaused(true);

        // Selection is deferred to a coroutine because the panel was activated only in this frame.
        StartCoroutine(SelectFirst());
    }

    // ---- 閉じる ----
    public void CloseMenu()
    {
        // Runs even if the menu was not open, and it always relocks and hides the cursor.
        IsPaused = false;
        Time.timeScale = 1f;

        if (menuPanel != null)
            menuPanel.SetActive(false);

        // PlayerController treats an unlocked cursor as menu mode and skips mouse look and
        // keyboard movement, so relocking here hands control back to the player.
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;

        if (playerController != null)
            playerController.SetPaused(false);

        // ★ 選択解除
        if (EventSystem.current != null)
            EventSystem.current.SetSelectedGameObject(null);
    }
    // 1フレーム待ってから選択する（表示直後に選ぶと効かないことがある）
    IEnumerator SelectFirst()
    {
        yield return null; // ← 1フレーム待つ
        if (EventSystem.current == null) yield break;

        // Clearing first means the target gets a fresh OnSelect even if the EventSystem still held
        // it as the current selection, so its highlight is reapplied.
        EventSystem.current.SetSelectedGameObject(null);  // いったんクリア

        // Falls back to the volume slider when no firstSelected is assigned; if neither exists,
        // nothing is selected.
        GameObject target = firstSelected != null
            ? firstSelected
            : (volumeSlider != null ? volumeSlider.gameObject : null);

        if (target != null)
            EventSystem.current.SetSelectedGameObject(target);
    }


    // ---- 音量変更 ----
    void OnVolumeChanged(float value)
    {
        // Clamping keeps MasterVolume in 0-1 even if the slider range is changed;
        // AudioListener.volume scales every sound, including this menu's own click.
        MasterVolume = Mathf.Clamp01(value);
        AudioListener.volume = MasterVolume;

        // 前回から一定間隔以上空いていれば、クリック音を鳴らす
        if (volumeFeedbackClip != null && Time.unscaledTime - lastFeedbackTime >= feedbackInterval)
        {
            // With the 0.07 s interval, changes arriving every 0.03 s play clicks at 0, 0.09 and
            // 0.18 s and so on, measured in unscaled time because the game is frozen.
            feedbackSource.PlayOneShot(volumeFeedbackClip);
            lastFeedbackTime = Time.unscaledTime;
        }
    }
    void OnQuit()
    {
        // 一時停止解除してから
        Time.timeScale = 1f;
        // Time scale and the static pause flag are global and outlive this menu, so both are
        // restored before the quit hand-off.
        IsPaused = false;

        if (gameManager != null)
        {
            // ★GameManager 側の終了処理を使う
            gameManager.QuitGame();
        }
        else
        {
            // Application.Quit has no effect when running inside the editor.
            Application.Quit();
        }
    }
    // ★ メニュー内の全選択可能オブジェクトに、選択時の強調エフェクトを自動で付ける
    void AttachSelectionEffects()
    {
        if (menuPanel == null) return;

        // Passing true includes inactive children, which is needed because Awake has already
        // hidden the panel by the time Start runs.
        foreach (var sel in menuPanel.GetComponentsInChildren<Selectable>(true))
        {
            AddEffect(sel.gameObject);
        }
    }

    private void AddEffect(GameObject go)
    {
        // 二重追加防止
        if (go.GetComponent<MenuSelectableEffect>() != null) return;

        // An object that already has a MenuSelectableEffect is left untouched, so its own
        // inspector values win; new effects copy the scale and color once and do not follow later
        // changes here.
        var effect = go.AddComponent<MenuSelectableEffect>();
        effect.selectScaleMultiplier = selectScaleMultiplier;
        effect.selectColor = selectColor;
    }
}
