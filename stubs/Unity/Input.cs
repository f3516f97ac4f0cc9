// Stand-in for Unity's Input System package: a keyboard, a mouse and a gamepad whose controls the
// host sets before each frame, and actions that read them through their bindings' paths.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Keeps keyboard, mouse and gamepad state that InputDevice.ApplyAll sets from held names and a
    /// mouse delta, which needs the three current devices set first and one call per frame so last
    /// frame's buttons sit beside this frame's. Actions resolve their binding paths on each read
    /// and report the most actuated one.
    /// </summary>
    public class InputControl
    {
        internal string name { get; set; }
        public InputDevice device { get; internal set; }
    }

    public class ButtonControl : InputControl
    {
        internal bool m_Held, m_HeldLast;

        public bool isPressed => m_Held;
        public bool wasPressedThisFrame => m_Held && !m_HeldLast;
    }

    public class Vector2Control : InputControl
    {
        internal Vector2 m_Value;
    }

    public abstract class InputDevice
    {
        readonly Dictionary<string, InputControl> m_Controls = new Dictionary<string, InputControl>();

        internal T Control<T>(string name) where T : InputControl, new()
        {
            if (!m_Controls.TryGetValue(name, out InputControl control))
                m_Controls[name] = control = new T { name = name, device = this };
            return control as T;
        }

        // Sets every button from the held names; the devices derive their other controls from them.
        internal virtual void Apply(ICollection<string> held, Vector2 mouseDelta)
        {
            foreach (string name in held) Control<ButtonControl>(name);
            foreach (ButtonControl button in m_Controls.Values.OfType<ButtonControl>())
            {
                button.m_HeldLast = button.m_Held;
                button.m_Held = held.Contains(button.name);
            }
        }

        internal static void ApplyAll(string[] held, Vector2 mouseDelta)
        {
            List<string> Named(string prefix) =>
                held.Where(h => h.StartsWith(prefix)).Select(h => h.Substring(prefix.Length)).ToList();
            Keyboard.current.Apply(held.Where(h => !h.Contains('/')).ToList(), mouseDelta);
            Gamepad.current.Apply(Named("gamepad/"), mouseDelta);
            Mouse.current.Apply(Named("mouse/"), mouseDelta);
        }

        // "<Keyboard>/space", "<Gamepad>/leftStick", "<Mouse>/delta".
        internal static InputControl Resolve(string path)
        {
            int slash = path.IndexOf('/');
            string layout = path.Substring(1, slash - 2), control = path.Substring(slash + 1);
            InputDevice device = layout == "Keyboard" ? Keyboard.current : layout == "Mouse" ? (InputDevice)Mouse.current : Gamepad.current;
            return device.m_Controls.TryGetValue(control, out InputControl found) ? found : device.Control<ButtonControl>(control);
        }
    }

    public class Keyboard : InputDevice
    {
        public static Keyboard current { get; internal set; }

        /// <summary>
        /// anyKey stays out of the control dictionary, so the path "&lt;Keyboard&gt;/anyKey"
        /// resolves to a separate button held only by a held name "anyKey", unlike Unity, where it
        /// follows every key.
        /// </summary>
        public Keyboard() { anyKey = new ButtonControl { name = "anyKey", device = this }; }

        public ButtonControl anyKey { get; }
        public ButtonControl escapeKey => Control<ButtonControl>("escape");
        public ButtonControl mKey => Control<ButtonControl>("m");
        public ButtonControl pKey => Control<ButtonControl>("p");

        internal override void Apply(ICollection<string> held, Vector2 mouseDelta)
        {
            base.Apply(held, mouseDelta);
            anyKey.m_HeldLast = anyKey.m_Held;
            anyKey.m_Held = held.Count > 0;
        }
    }

    public class Mouse : InputDevice
    {
        public static Mouse current { get; internal set; }

        public ButtonControl leftButton => Control<ButtonControl>("leftButton");
        internal Vector2Control delta => Control<Vector2Control>("delta");

        internal override void Apply(ICollection<string> held, Vector2 mouseDelta)
        {
            base.Apply(held, mouseDelta);
            delta.m_Value = mouseDelta;
        }
    }

    // Sticks read their directions from held "leftStick/up", "rightStick/left" and so on.
    public class Gamepad : InputDevice
    {
        public static Gamepad current { get; internal set; }

        public ButtonControl buttonNorth => Control<ButtonControl>("buttonNorth");
        public ButtonControl startButton => Control<ButtonControl>("startButton");

        internal override void Apply(ICollection<string> held, Vector2 mouseDelta)
        {
            base.Apply(held, mouseDelta);
            foreach (string stick in new[] { "leftStick", "rightStick" })
            {
                float Axis(string direction) => held.Contains(stick + "/" + direction) ? 1f : 0f;
                Vector2 value = new Vector2(Axis("right") - Axis("left"), Axis("up") - Axis("down"));
                Control<Vector2Control>(stick).m_Value = value.magnitude > 1f ? value * (1f / value.magnitude) : value;
            }
        }
    }

    public enum InputActionType { Value, Button }

    public class InputAction
    {
        // A binding is one path, or a 2DVector composite's parts by name.
        readonly List<Dictionary<string, string>> m_Bindings = new List<Dictionary<string, string>>();
        bool m_Enabled;

        public void Enable() => m_Enabled = true;
        public void Disable() => m_Enabled = false;

        public void AddBinding(string path) => m_Bindings.Add(new Dictionary<string, string> { [""] = path });

        /// <summary>
        /// The composite name is ignored and every composite reads as a 2D vector, unlike Unity,
        /// which builds the composite type named.
        /// </summary>
        public CompositeSyntax AddCompositeBinding(string composite)
        {
            var parts = new Dictionary<string, string>();
            m_Bindings.Add(parts);
            return new CompositeSyntax(parts);
        }

        public struct CompositeSyntax
        {
            readonly Dictionary<string, string> m_Parts;

            internal CompositeSyntax(Dictionary<string, string> parts) { m_Parts = parts; }

            public CompositeSyntax With(string name, string binding)
            {
                m_Parts[name.ToLowerInvariant()] = binding;
                return this;
            }
        }

        // The bound control actuated the most, and its value; nothing while disabled.
        InputControl Evaluate(bool lastFrame, out Vector2 value)
        {
            value = Vector2.zero;
            if (!m_Enabled) return null;
            InputControl best = null;
            foreach (Dictionary<string, string> binding in m_Bindings)
            {
                InputControl control = null;
                Vector2 v = Vector2.zero;
                if (binding.TryGetValue("", out string path))
                {
                    control = InputDevice.Resolve(path);
                    if (control is Vector2Control vector) v = lastFrame ? Vector2.zero : vector.m_Value;
                    else if (control is ButtonControl button && (lastFrame ? button.m_HeldLast : button.m_Held)) v = new Vector2(1f, 0f);
                }
                else
                {
                    float Part(string part)
                    {
                        if (!binding.TryGetValue(part, out string partPath) || !(InputDevice.Resolve(partPath) is ButtonControl b)) return 0f;
                        if (!(lastFrame ? b.m_HeldLast : b.m_Held)) return 0f;
                        control = control ?? b;
                        return 1f;
                    }
                    v = new Vector2(Part("right") - Part("left"), Part("up") - Part("down"));
                    if (v.magnitude > 1f) v = v * (1f / v.magnitude);
                }
                if (v.magnitude > value.magnitude)
                {
                    value = v;
                    best = control;
                }
            }
            return best;
        }

        public InputControl activeControl => Evaluate(false, out _);

        /// <summary>
        /// The value is always a boxed Vector2, so reading a float throws InvalidCastException,
        /// whereas Unity returns a button's value as float.
        /// </summary>
        public TValue ReadValue<TValue>() where TValue : struct
        {
            Evaluate(false, out Vector2 value);
            return (TValue)(object)value;
        }

        public bool IsPressed() => Evaluate(false, out Vector2 value) != null && value.magnitude >= 0.5f;

        // Pressed this frame and not the last.
        public bool triggered => IsPressed() && !(Evaluate(true, out Vector2 last) != null && last.magnitude >= 0.5f);
    }

    public class InputActionMap
    {
        readonly List<InputAction> m_Actions = new List<InputAction>();

        /// <summary>
        /// The name is dropped, unlike Unity, which keeps it.
        /// </summary>
        public InputActionMap(string name) { }

        // Actions here read the same way whatever their type.
        public InputAction AddAction(string name, InputActionType type = InputActionType.Value)
        {
            InputAction action = new InputAction();
            m_Actions.Add(action);
            return action;
        }

        public void Enable() => m_Actions.ForEach(a => a.Enable());
        public void Disable() => m_Actions.ForEach(a => a.Disable());
    }
}
