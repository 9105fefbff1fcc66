// Stand-in for Unity's UI (UnityEngine.Events, UnityEngine.UI, TMPro): widgets that keep their state and raise their events.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.UI;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    public class UnityEvent
    {
        private readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void RemoveAllListeners() => listeners.Clear();
        public void Invoke() { foreach (var call in listeners.ToArray()) call(); }
    }

    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => listeners.Add(call);
        public void RemoveAllListeners() => listeners.Clear();
        public void Invoke(T0 arg0) { foreach (var call in listeners.ToArray()) call(arg0); }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour { public Color color = Color.white; }
    public class Image : Graphic { }

    public class RawImage : Graphic
    {
        public Texture texture;
        public Rect uvRect;
    }

    public class Selectable : MonoBehaviour { public bool interactable = true; }
    public class Button : Selectable { public UnityEvent onClick = new UnityEvent(); }

    public class Slider : Selectable
    {
        private float current;
        public UnityEvent<float> onValueChanged = new UnityEvent<float>();

        public float value
        {
            get => current;
            set
            {
                // Clamps to a fixed 0 to 1, unlike Unity, which clamps to the slider's minValue
                // and maxValue.
                float clamped = Math.Clamp(value, 0f, 1f);
                if (clamped == current) return;
                current = clamped;
                onValueChanged.Invoke(clamped);
            }
        }
    }

    public class ScrollRect : MonoBehaviour { public float verticalNormalizedPosition; }
}

namespace TMPro
{
    public class TextMeshProUGUI : Graphic { public string text = ""; }

    public class TMP_InputField : Selectable
    {
        private string current = "";
        public UnityEvent<string> onValueChanged = new UnityEvent<string>();
        public UnityEvent<string> onSubmit = new UnityEvent<string>();
        public bool isFocused { get; private set; }

        public string text
        {
            get => current;
            set
            {
                if (value == current) return;
                current = value;
                onValueChanged.Invoke(value);
            }
        }

        /// <summary>
        /// Focuses at once here, unlike TextMesh Pro, which focuses the field on its next update.
        /// </summary>
        public void ActivateInputField() => isFocused = true;
    }
}
