using UnityEngine.InputSystem;

/// <summary>
/// The game's input actions as the Input System generates them from the project's actions asset,
/// with what PlayerController uses: map Player (Move, Look, Jump, Crouch, Sprint) and map UI.
/// </summary>
public class InputSystem_Actions
{
    private readonly InputActionMap m_Player = new InputActionMap("Player");
    private readonly InputAction m_Player_Move;
    private readonly InputAction m_Player_Look;
    private readonly InputAction m_Player_Jump;
    private readonly InputAction m_Player_Crouch;
    private readonly InputAction m_Player_Sprint;
    private readonly InputActionMap m_UI = new InputActionMap("UI");

    public InputSystem_Actions()
    {
        m_Player_Move = m_Player.AddAction("Move", InputActionType.Value);
        m_Player_Move.AddCompositeBinding("2DVector")
            .With("Up", "<Keyboard>/w")
            .With("Down", "<Keyboard>/s")
            .With("Left", "<Keyboard>/a")
            .With("Right", "<Keyboard>/d");
        m_Player_Move.AddBinding("<Gamepad>/leftStick");

        m_Player_Look = m_Player.AddAction("Look", InputActionType.Value);
        m_Player_Look.AddBinding("<Mouse>/delta");
        m_Player_Look.AddBinding("<Gamepad>/rightStick");

        m_Player_Jump = m_Player.AddAction("Jump", InputActionType.Button);
        m_Player_Jump.AddBinding("<Keyboard>/space");
        m_Player_Jump.AddBinding("<Gamepad>/buttonSouth");

        m_Player_Crouch = m_Player.AddAction("Crouch", InputActionType.Button);
        m_Player_Crouch.AddBinding("<Keyboard>/c");
        m_Player_Crouch.AddBinding("<Gamepad>/buttonEast");

        m_Player_Sprint = m_Player.AddAction("Sprint", InputActionType.Button);
        m_Player_Sprint.AddBinding("<Keyboard>/leftShift");
        m_Player_Sprint.AddBinding("<Gamepad>/leftStickPress");
    }

    public PlayerActions Player => new PlayerActions(this);
    public UIActions UI => new UIActions(this);

    public struct PlayerActions
    {
        private readonly InputSystem_Actions m_Wrapper;

        public PlayerActions(InputSystem_Actions wrapper) { m_Wrapper = wrapper; }

        public InputAction Move => m_Wrapper.m_Player_Move;
        public InputAction Look => m_Wrapper.m_Player_Look;
        public InputAction Jump => m_Wrapper.m_Player_Jump;
        public InputAction Crouch => m_Wrapper.m_Player_Crouch;
        public InputAction Sprint => m_Wrapper.m_Player_Sprint;

        public void Enable() { m_Wrapper.m_Player.Enable(); }
        public void Disable() { m_Wrapper.m_Player.Disable(); }
    }

    public struct UIActions
    {
        private readonly InputSystem_Actions m_Wrapper;

        public UIActions(InputSystem_Actions wrapper) { m_Wrapper = wrapper; }

        public void Enable() { m_Wrapper.m_UI.Enable(); }
        public void Disable() { m_Wrapper.m_UI.Disable(); }
    }
}
