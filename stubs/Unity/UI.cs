// Stand-in for Unity's uGUI, event system and TextMeshPro: the controls keep their values and call
// their listeners, and the event system sends select and deselect to the handlers.
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        readonly List<UnityAction> m_Calls = new List<UnityAction>();

        public void AddListener(UnityAction call) => m_Calls.Add(call);
        public void Invoke()
        {
            foreach (UnityAction call in m_Calls.ToArray()) call();
        }
    }

    public class UnityEvent<T0>
    {
        readonly List<UnityAction<T0>> m_Calls = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call) => m_Calls.Add(call);
        public void Invoke(T0 arg0)
        {
            foreach (UnityAction<T0> call in m_Calls.ToArray()) call(arg0);
        }
    }
}

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour { }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { }
    }

    public interface IEventSystemHandler { }

    public interface ISelectHandler : IEventSystemHandler
    {
        void OnSelect(BaseEventData eventData);
    }

    public interface IDeselectHandler : IEventSystemHandler
    {
        void OnDeselect(BaseEventData eventData);
    }

    public class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }

        public GameObject currentSelectedGameObject { get; private set; }

        void OnEnable() => current = this;

        // There is no pointer here.
        public bool IsPointerOverGameObject() => false;

        public void SetSelectedGameObject(GameObject selected)
        {
            if (selected == currentSelectedGameObject) return;
            BaseEventData data = new BaseEventData(this);
            GameObject old = currentSelectedGameObject;
            currentSelectedGameObject = selected;
            if (old != null)
                foreach (IDeselectHandler handler in old.GetComponents<IDeselectHandler>()) handler.OnDeselect(data);
            if (selected != null)
                foreach (ISelectHandler handler in selected.GetComponents<ISelectHandler>()) handler.OnSelect(data);
        }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : UIBehaviour
    {
        public Color color = Color.white;
    }

    public class Image : Graphic { }

    /// <summary>
    /// Has no interactable flag here; in Unity a Selectable can be made non-interactable, and a
    /// Button then ignores clicks.
    /// </summary>
    public class Selectable : UIBehaviour { }

    public class Button : Selectable
    {
        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();

        public class ButtonClickedEvent : UnityEvent { }
    }

    public class Slider : Selectable
    {
        float m_Value;

        public float minValue;
        public float maxValue = 1f;
        public bool wholeNumbers;
        public SliderEvent onValueChanged { get; } = new SliderEvent();

        public float value { get => m_Value; set => Set(value, true); }

        public void SetValueWithoutNotify(float input) => Set(input, false);

        // Clamps and rounds; listeners hear only a change.
        void Set(float input, bool notify)
        {
            input = Mathf.Clamp(input, minValue, maxValue);
            if (wholeNumbers) input = Mathf.Round(input);
            if (input == m_Value) return;
            m_Value = input;
            if (notify) onValueChanged.Invoke(input);
        }

        public class SliderEvent : UnityEvent<float> { }
    }
}

namespace TMPro
{
    public class TMP_Text : Graphic
    {
        public string text = "";
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Selectable
    {
        public string text = "";
        public SubmitEvent onSubmit { get; } = new SubmitEvent();
        public bool isFocused { get; private set; }

        /// <summary>
        /// Focus is set at once here; Unity's input field takes focus on its next update, so
        /// isFocused stays false until then.
        /// </summary>
        public void ActivateInputField() => isFocused = true;

        void OnDisable() => isFocused = false;

        public class SubmitEvent : UnityEvent<string> { }
    }
}
