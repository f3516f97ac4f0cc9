/*
 * Controls a first-person character on a CharacterController. Each unpaused frame it handles, in
 * order, cursor relocking, the underwater loop sound, camera look, crouch height and then
 * movement. Movement combines smoothed input with a speed picked from water, crouch and sprint
 * state, plus gravity and jumping integrated in verticalVelocity. It then plays jump, landing and
 * distance-based footstep sounds. Water state comes from trigger enter and exit on objects tagged
 * Water. MenuController calls SetPaused to freeze all of this and, on resume, to ignore a jump key
 * still held down.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.EventSystems;

[RequireComponent(typeof(CharacterController))]
public class PlayerController : MonoBehaviour
{
    [Header("Movement Settings")]
    public float walkSpeed = 3f;
    public float sprintSpeed = 5f;
    public float crouchSpeed = 1.5f;
    public float rotationSpeed = 1f;

    [Header("Look Settings")]
    public float lookSpeed = 2.0f;
    public float lookXLimit = 45.0f;

    [Header("Jump & Gravity Settings")]
    public float jumpHeight = 1.2f;
    public float gravity = -9.81f;

    [Header("Size & Crouch Settings")]
    public float standHeight = 2.0f;
    public float standCameraY = 1.5f;
    public float crouchHeight = 1.0f;
    public float crouchCameraY = 0.5f;
    public float crouchTransitionSpeed = 10.0f;

    [Header("Push Settings")]
    public float pushPower = 2.0f;

    [Header("Water Settings")]
    public float waterSpeed = 1.5f;           // ★ 水中は少しゆっくりに
    public float waterSprintSpeed = 3f;
    public float waterJumpMultiplier = 0.5f;  // ★ 上方向へ飛べないように
    [Range(0.1f, 1f), Tooltip("水中での重力の倍率。1未満で上下動がゆっくり（フワッと）になり、落下が遅くなります")]
    public float waterGravityMultiplier = 0.5f;

    // 足音・落下音
    [Header("Audio Settings")]
    public AudioClip footstepSound;
    public AudioClip jumpSound;
    public AudioClip landSound;
    public AudioClip waterSound;
    public AudioClip splashSound;
    public AudioClip waterAmbience;
    public float stepDistance = 2.0f;
    public float waterStepDistance = 1.0f;  // ★ 水中の歩幅
    [Range(0f, 1f)] public float walkVolume = 0.5f;
    [Range(0f, 1f)] public float sprintVolume = 0.8f;
    [Range(0f, 1f)] public float crouchVolume = 0.2f;
    [Range(0f, 1f)] public float jumpVolume = 1.0f;
    [Range(0f, 1f)] public float landVolume = 1.0f;
    [Range(0f, 1f)] public float waterVolume = 0.4f;
    [Range(0f, 1f)] public float waterAmbienceVolume = 0.4f;
    [Range(0f, 1f)] public float splashVolume = 1.0f;

    /// <summary>
    /// Starts as grounded, and is reset so in OnEnable, so the first grounded frame is not mistaken
    /// for a landing.
    /// </summary>
    private bool wasGrounded = true;
    private bool isFirstLanding = true;

    // 回転等のスムージング用
    [Header("Smoothing Settings")]
    public float lookSmoothTime = 0.15f;
    public float moveSmoothTime = 0.1f;

    [Header("Rotation Smoothing")]
    public float rotationDamping = 10.0f;
    private float currentRotationVelocity;
    private Quaternion targetRotationVelocity;

    private bool lastLookWasMouse;
    // エスケープでメニューを閉じた瞬間のジャンプキー押し戻し
    private bool suppressJumpUntilRelease;

    private InputSystem_Actions controls;
    private CharacterController characterController;
    private Transform cameraTransform;
    private AudioSource audioSource;         // 効果音用
    private AudioSource waterAmbienceSource; // ★ 水中ループ音用
    private float rotationX = 0f;
    /// <summary>
    /// Vertical speed in units per second; gravity is integrated into it every frame, and it is
    /// held at -2 while grounded and falling.
    /// </summary>
    private float verticalVelocity;
    private bool isCrouching = false;
    private bool isPaused = false;
    /// <summary>
    /// Intended travel distance since the last footstep, in world units.
    /// </summary>
    private float currentStepDistance = 0f;
    private bool inWater = false;

    private Vector2 currentLookInput;
    private Vector2 lookInputVelocity;
    private Vector2 currentMoveInput;
    private Vector2 moveInputVelocity;

    void Awake()
    {
        controls = new InputSystem_Actions();
        characterController = GetComponent<CharacterController>();
        // Camera.main must exist at Awake. Its transform is tilted for pitch and moved for crouch
        // height, while this object's own rotation carries yaw.
        cameraTransform = Camera.main.transform;
        AudioSource[] sources = GetComponents<AudioSource>();
        // With two or more AudioSources present, the first plays one-shot effects and the second
        // the ambience loop; with fewer, two new sources are added and a single existing one is
        // ignored.
        if (sources.Length >= 2)
        {
            audioSource = sources[0];
            waterAmbienceSource = sources[1];
        }
        else
        {
            audioSource = gameObject.AddComponent<AudioSource>();
            waterAmbienceSource = gameObject.AddComponent<AudioSource>();
        }
        audioSource.playOnAwake = false;
        waterAmbienceSource.loop = true;
        waterAmbienceSource.playOnAwake = false;

        waterAmbienceSource.clip = waterAmbience;
        waterAmbienceSource.volume = waterAmbienceVolume;

        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;

        characterController.height = standHeight;
        // The center sits at half the height so the capsule's bottom stays at the object's origin;
        // for example, height 2 gives center y 1.
        characterController.center = new Vector3(0, standHeight / 2f, 0);

        if (cameraTransform != null)
        {
            cameraTransform.localPosition = new Vector3(
                cameraTransform.localPosition.x,
                standCameraY,
                cameraTransform.localPosition.z
            );
        }
    }

    void OnEnable()
    {
        // The action maps follow the component's enabled state, and MenuController also refuses to
        // open the menu while this component is disabled.
        controls.Player.Enable();
        controls.UI.Enable();

        wasGrounded = true;
        rotationX = 0f;
        if (cameraTransform != null)
        {
            // Pitch is zeroed together with rotationX so the stored angle and the camera agree
            // after re-enabling.
            cameraTransform.localRotation = Quaternion.Euler(0f, 0f, 0f);
        }

        currentLookInput = Vector2.zero;
        lookInputVelocity = Vector2.zero;
    }

    void OnDisable()
    {
        controls.Player.Disable();
        controls.UI.Disable();
    }

    void Update()
    {
        // While paused nothing below runs, including gravity and Move, so the character stays
        // exactly where it was.
        if (isPaused) return;

        // ★マウスでメニュー等を操作中（カーソルが出ている時）は、
        //   マウスの移動・クリックでゲームに戻らないようにする
        if (Cursor.lockState == CursorLockMode.None)
        {
            // Only a left click or a key press counts, so mere mouse movement never relocks the
            // cursor.
            bool anyInput = (Mouse.current != null && Mouse.current.leftButton.wasPressedThisFrame)
                         || (Keyboard.current != null && Keyboard.current.anyKey.wasPressedThisFrame);

            // メニューを閉じるための入力はここでは止めない
            //（メニュー側(MenuController)が同じキーで判定しているため）
            bool isMenuCloseKey =
                (Keyboard.current != null && Keyboard.current.escapeKey.isPressed);

            // True while the mouse is over a UI element such as the open menu, so clicks on menu
            // controls do not relock.
            bool overUI = EventSystem.current != null && EventSystem.current.IsPointerOverGameObject();

            // マウスのUI操作や、メニューを閉じるためのキーは無視する
            if (anyInput && !isMenuCloseKey && !overUI)
            {
                // The cursor is unlocked in this branch, so the toggle always locks and hides it
                // here.
                ToggleCursorLock();
            }
        }

        // This runs before crouch and movement, so the loop reacts to the previous frame's crouch
        // and water state.
        UpdateUnderwaterSound();

        // ループ音の音量を毎フレーム更新
        if (waterAmbienceSource != null && waterAmbienceSource.isPlaying)
        {
            // Reapplied every frame while playing, so changes to waterAmbienceVolume take effect
            // live.
            waterAmbienceSource.volume = waterAmbienceVolume;
        }

        HandleLook();
        HandleCrouch();
        MovePlayer();
    }

    // ★ 水中ループ音の再生／停止を管理する
    void UpdateUnderwaterSound()
    {
        if (waterAmbienceSource == null) return;

        // 「水中にいる ＋ しゃがみ中」のときだけ水の音を鳴らす
        bool shouldPlay = inWater && isCrouching;

        // The loop plays only when the player is both in water and crouching; it is started or
        // stopped only on a change, so the clip is not restarted every frame.
        if (shouldPlay && !waterAmbienceSource.isPlaying)
        {
            waterAmbienceSource.Play();
        }
        else if (!shouldPlay && waterAmbienceSource.isPlaying)
        {
            waterAmbienceSource.Stop();
        }
    }

    // ---- 視点回転 ----
    void HandleLook()
    {
        var lookAction = controls.Player.Look;
        Vector2 rawLook = lookAction.ReadValue<Vector2>();

        // ★ 直近の入力デバイスを記録する
        if (lookAction.activeControl != null)
        {
            // The device of the last actuated look control decides whether look counts as mouse,
            // and the value persists through frames with no input.
            lastLookWasMouse = lookAction.activeControl.device is Mouse;
        }

        // ★ マウスでメニュー操作中（カーソルが出ている時）は視点を動かさない
        if (lastLookWasMouse && Cursor.lockState == CursorLockMode.None)
        {
            // Clearing both the smoothed value and its velocity stops SmoothDamp from releasing
            // stored motion once the cursor is relocked.
            currentLookInput = Vector2.zero;
            lookInputVelocity = Vector2.zero;
            return;
        }

        float deadZone = 0.2f;
        // Input below 0.2 in magnitude is dropped; for example, a stick resting at (0.1, 0.1),
        // magnitude about 0.14, becomes zero.
        if (rawLook.magnitude < deadZone) rawLook = Vector2.zero;

        // SmoothDamp eases toward the raw value over roughly lookSmoothTime seconds, so the view
        // keeps turning briefly after input stops.
        currentLookInput = Vector2.SmoothDamp(currentLookInput, rawLook, ref lookInputVelocity, lookSmoothTime);

        // Below a squared magnitude of 0.001, about 0.03 in length, no rotation is applied, so the
        // view stops cleanly as the smoothing tails off.
        if (currentLookInput.sqrMagnitude < 0.001f) return;

        // Pitch is the inverted y input scaled by lookSpeed and clamped; for example, with
        // lookSpeed 2 and limit 45, an input y of -1 adds 2 degrees each frame until rotationX
        // reaches 45.
        rotationX += -currentLookInput.y * lookSpeed;
        rotationX = Mathf.Clamp(rotationX, -lookXLimit, lookXLimit);
        cameraTransform.localRotation = Quaternion.Euler(rotationX, 0, 0);
        // Yaw turns the whole body, while pitch turns only the camera.
        transform.rotation *= Quaternion.Euler(0, currentLookInput.x * lookSpeed, 0);
    }

    // ---- しゃがみ ----
    void HandleCrouch()
    {
        // Holding crouch always crouches. On release, the player stands only once an upward sphere
        // cast from the capsule center, with 90% of the capsule radius, hits nothing within the
        // gap to standHeight; otherwise crouching persists and the check repeats every frame.
        if (controls.Player.Crouch.IsPressed())
        {
            isCrouching = true;  // しゃがみキーを押してる間は絶対にしゃがむ
        }
        else if (isCrouching)
        {
            // 立ち上がりに必要な高さを計算
            float neededHeight = standHeight - characterController.height;

            // キャラコンの中心から上に向かって、物体がないか球でレイキャストする
            if (!Physics.SphereCast(transform.position + characterController.center,
                                    characterController.radius * 0.9f, // 半径を少し縮めて判定
                                    Vector3.up,
                                    out RaycastHit hit,
                                    neededHeight))
            {
                // 何にも当たらなかったら安全なので立つ
                isCrouching = false;
            }
            // 何かに当たったらisCrouching = true;のまま（立てない）
        }

        // 滑らかに高さ変更
        characterController.height = Mathf.Lerp(characterController.height,
                                                isCrouching ? crouchHeight : standHeight,
                                                Time.deltaTime * crouchTransitionSpeed);
        // Height eases toward its target by a Lerp factor of deltaTime times
        // crouchTransitionSpeed, about 1/60 × 10 ≈ 0.17 of the remaining gap per frame;
        // recentering keeps the feet on the ground.
        characterController.center = new Vector3(0, characterController.height / 2f, 0);

        // カメラも滑らかに移動
        cameraTransform.localPosition = new Vector3(
            cameraTransform.localPosition.x,
            Mathf.Lerp(cameraTransform.localPosition.y,
                       isCrouching ? crouchCameraY : standCameraY,
                       Time.deltaTime * crouchTransitionSpeed),
            cameraTransform.localPosition.z
        );
    }

    void MovePlayer()
    {
        // ★ エスケープでメニューを閉じた直後、押しっぱなしのジャンプキーを
        //   キーリリースを確認するまで無視する（1回目のジャンプ閉じを防ぐ）
        if (suppressJumpUntilRelease)
        {
            // Suppression ends on the first frame jump is not held, so the next fresh press jumps
            // normally.
            if (!controls.Player.Jump.IsPressed())
            {
                suppressJumpUntilRelease = false;
            }
        }

        // ★スムージングを適用した移動入力
        var moveAction = controls.Player.Move;
        Vector2 rawMove = moveAction.ReadValue<Vector2>();

        float moveDeadZone = 0.2f;
        // This uses the same 0.2 dead zone as look, applied before smoothing.
        if (rawMove.magnitude < moveDeadZone) rawMove = Vector2.zero;

        // 移動入力も滑らかに補間
        currentMoveInput = Vector2.SmoothDamp(currentMoveInput, rawMove, ref moveInputVelocity, moveSmoothTime);

        // ★カーソルが出ている間はキーボードでキャラを動かさない（QUITボタン1クリック目の誤移動を防止）
        if (moveAction.activeControl != null &&
            moveAction.activeControl.device is Keyboard &&
            Cursor.lockState == CursorLockMode.None)
        {
            // This early return also skips gravity and Move for the frame, although the smoothed
            // move input above keeps updating.
            return;
        }

        // プレイヤーの向きを基準に移動入力を作る
        Vector3 playerForward = transform.forward;
        Vector3 playerRight = transform.right;
        // Movement is relative to the body's facing, which look input alone controls.
        Vector3 moveDirection = (playerForward * currentMoveInput.y + playerRight * currentMoveInput.x);

        // 小さな入力や後退入力では向きを変えない（微振動を抑制）
        if (moveDirection.magnitude > 0.01f && currentMoveInput.y > -0.1f)
        {
            // The target is the facing itself, not the move direction built from it, so sideways
            // input strafes and only looking turns the player.
            Quaternion targetRotation = Quaternion.LookRotation(playerForward);
            float inputMagnitude = currentMoveInput.magnitude;
            float dynamicRotationSpeed = rotationSpeed * inputMagnitude;
            transform.rotation = Quaternion.Slerp(transform.rotation, targetRotation, dynamicRotationSpeed * Time.deltaTime);
        }

        float currentSpeed = walkSpeed;

        if (inWater)
        {
            // Water speeds take priority over crouching, so a crouching player in water still
            // moves at waterSpeed or waterSprintSpeed.
            currentSpeed = controls.Player.Sprint.IsPressed() ? waterSprintSpeed : waterSpeed;
        }
        else
        {
            currentSpeed = isCrouching ? crouchSpeed : (controls.Player.Sprint.IsPressed() ? sprintSpeed : walkSpeed);
        }

        Vector3 moveVector = moveDirection * currentSpeed;

        // 水中なら重力を弱めてふわふわ、陸上なら通常
        float effectiveGravity = inWater ? gravity * waterGravityMultiplier : gravity;

        if (characterController.isGrounded)
        {
            // While grounded, a small downward speed of -2 is held instead of zero so the
            // controller stays pressed onto the ground.
            if (verticalVelocity < 0)
                verticalVelocity = -2f;

            // ジャンプ判定
            // ★ キーリリース確認までのジャンプは無視
            if (controls.Player.Jump.triggered && !isCrouching && !suppressJumpUntilRelease)
            {
                float effectiveJumpHeight = inWater ? jumpHeight * waterJumpMultiplier : jumpHeight;
                // Takeoff speed comes from sqrt(2gh), which needs gravity to be negative. With
                // jumpHeight 1.2 and gravity -9.81, sqrt(1.2 × -2 × -9.81) ≈ 4.85; in water,
                // height 0.6 and gravity -4.905 give ≈ 2.43.
                verticalVelocity = Mathf.Sqrt(effectiveJumpHeight * -2f * effectiveGravity);

                // SE再生
                AudioClip jumpClip = inWater ? splashSound : jumpSound;
                float vol = inWater ? splashVolume : jumpVolume;
                if (jumpClip != null)
                    audioSource.PlayOneShot(jumpClip, vol);
            }
        }

        // Gravity is added every frame, grounded or not, then the combined velocity is scaled by
        // deltaTime once more to get this frame's displacement.
        verticalVelocity += effectiveGravity * Time.deltaTime;
        Vector3 finalMove = (moveVector + Vector3.up * verticalVelocity) * Time.deltaTime;
        characterController.Move(finalMove);

        // 着地SE
        bool isGroundedNow = characterController.isGrounded;
        // A landing is the frame isGrounded turns true after being false; verticalVelocity still
        // holds the fall speed then, because the -2 reset happens on the next frame.
        if (!wasGrounded && isGroundedNow)
        {
            // 水中では着地音を鳴らさない（ふわっと沈むだけ）
            // + 落下速度がしきい値以上（高い所から落ちた時のみ）
            if (!inWater && verticalVelocity < -2.5f && landSound != null)
            {
                // Only landings on dry ground faster than 2.5 downward play a sound; for example,
                // arriving at -4 plays it, while -2.2 from briefly losing contact does not.
                audioSource.PlayOneShot(landSound, landVolume);
            }
        }
        wasGrounded = isGroundedNow;

        // 足音処理
        if (characterController.isGrounded && moveVector.magnitude > 0.1f)
        {
            // Distance accumulates from the intended horizontal speed rather than the actual
            // displacement after collisions.
            currentStepDistance += moveVector.magnitude * Time.deltaTime;

            if (!inWater)
            {
                if (currentStepDistance >= stepDistance)
                {
                    float volume = isCrouching
                        ? crouchVolume
                        : (controls.Player.Sprint.IsPressed() ? sprintVolume : walkVolume);

                    if (footstepSound != null)
                        audioSource.PlayOneShot(footstepSound, volume);

                    // The modulo keeps the overshoot; for example, 2.05 accumulated with
                    // stepDistance 2 leaves 0.05 toward the next step.
                    currentStepDistance %= stepDistance;
                }
            }
            else
            {
                // ★ 水中でしゃがんでいない間だけ水の足音を鳴らす
                //   しゃがんでいる時は足音を出さない
                if (!isCrouching)
                {
                    if (currentStepDistance >= waterStepDistance)
                    {
                        if (waterSound != null)
                            audioSource.PlayOneShot(waterSound, waterVolume);

                        // The same carry-over as on land, but measured against the shorter
                        // waterStepDistance.
                        currentStepDistance %= waterStepDistance;
                    }
                }
                else
                {
                    currentStepDistance = 0f; // 潜っている間は足音を出さない
                }
            }
        }
        else if (!characterController.isGrounded)
        {
            // Being airborne resets the count, so the first footstep after landing needs a full
            // stride.
            currentStepDistance = 0f;
        }
    }

    // ---- 押しのけ ----
    void OnControllerColliderHit(ControllerColliderHit hit)
    {
        Rigidbody body = hit.collider.attachedRigidbody;
        if (body != null && !body.isKinematic)
        {
            // Hits whose move direction points mostly downward, as when standing on a body, apply
            // no force.
            if (hit.moveDirection.y <= -0.3f) return;

            // The push keeps the horizontal move direction with a -0.2 downward tilt before
            // normalising, and is applied as an impulse at the contact point, so off-center hits
            // also spin the body.
            Vector3 pushDir = new Vector3(hit.moveDirection.x, -0.2f, hit.moveDirection.z).normalized;
            body.AddForceAtPosition(pushDir * pushPower, hit.point, ForceMode.Impulse);
        }
    }

    // ---- カーソルロック ----
    void ToggleCursorLock()
    {
        Cursor.lockState = Cursor.lockState == CursorLockMode.Locked
            ? CursorLockMode.None
            : CursorLockMode.Locked;
        // Cursor visibility always follows the lock state.
        Cursor.visible = (Cursor.lockState == CursorLockMode.None);
    }

    // ---- メニューから呼ばれる ----
    public void SetPaused(bool paused)
    {
        // Pausing only sets the flag checked at the top of Update; the action maps stay enabled
        // throughout.
        isPaused = paused;

        if (paused)
        {
            // ★ 入力系は即時リセットする。
            //   ここでリセットしないと補間中の入力値が一時停止中ずっと残り、
            //   再び動くと「滑らかに動いてきて一瞬止まる」原因になる。
            currentMoveInput = Vector2.zero;
            moveInputVelocity = Vector2.zero;
            currentLookInput = Vector2.zero;
            lookInputVelocity = Vector2.zero;
            return;
        }

        // ★「復帰」の直後に押しっぱなしのキーで誤ってジャンプするのを防ぐためのフラグ。
        suppressJumpUntilRelease = true;
    }

    void OnTriggerEnter(Collider other)
    {
        if (other.CompareTag("Water"))
        {
            // Entering and leaving a Water trigger both play the splash sound.
            inWater = true;
            if (splashSound != null)
                audioSource.PlayOneShot(splashSound, splashVolume);
        }
    }

    void OnTriggerExit(Collider other)
    {
        if (other.CompareTag("Water"))
        {
            inWater = false;
            if (splashSound != null)
                audioSource.PlayOneShot(splashSound, splashVolume);
        }
    }
}
