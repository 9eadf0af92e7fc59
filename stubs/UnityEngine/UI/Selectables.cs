// Stand-in for UnityEngine.UI (not Unity): selectables that keep their values and fire their events.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [Serializable]
    public struct Navigation
    {
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode;
        public Selectable selectOnUp;
        public Selectable selectOnDown;
    }

    public class Selectable : UIBehaviour
    {
        [SerializeField] private bool m_Interactable = true;
        [SerializeField] private Navigation m_Navigation = new Navigation { mode = Navigation.Mode.Automatic };

        public bool interactable { get => m_Interactable; set => m_Interactable = value; }
        public Navigation navigation { get => m_Navigation; set => m_Navigation = value; }

        public virtual void Select()
        {
            if (EventSystem.current) EventSystem.current.SetSelectedGameObject(gameObject);
        }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    public class Slider : Selectable
    {
        public class SliderEvent : UnityEvent<float> { }
        [SerializeField] private float m_Value;
        /// <summary>
        /// These are plain fields, so changing them does not re-clamp value, unlike Unity's Slider.
        /// </summary>
        public float minValue;
        public float maxValue = 1f;
        public SliderEvent onValueChanged { get; set; } = new SliderEvent();

        public float value
        {
            get => m_Value;
            set
            {
                float v = Mathf.Clamp(value, minValue, maxValue);
                if (v == m_Value) return;
                m_Value = v;
                onValueChanged.Invoke(v);
            }
        }
    }

    public class Toggle : Selectable
    {
        public class ToggleEvent : UnityEvent<bool> { }
        [SerializeField] private bool m_IsOn;
        public ToggleEvent onValueChanged = new ToggleEvent();

        public bool isOn
        {
            get => m_IsOn;
            set
            {
                if (m_IsOn == value) return;
                m_IsOn = value;
                onValueChanged.Invoke(value);
            }
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public class ScrollRect : UIBehaviour
    {
        public RectTransform content;
        public RectTransform viewport;

        public Vector2 normalizedPosition
        {
            get => new Vector2(horizontalNormalizedPosition, verticalNormalizedPosition);
            set { horizontalNormalizedPosition = value.x; verticalNormalizedPosition = value.y; }
        }

        public float horizontalNormalizedPosition
        {
            get => GetNormalized(0);
            set => SetNormalized(0, value);
        }

        public float verticalNormalizedPosition
        {
            get => GetNormalized(1);
            set => SetNormalized(1, value);
        }

        private RectTransform View => viewport ? viewport : transform as RectTransform;

        private float GetNormalized(int axis)
        {
            if (!content || !View) return 0f;
            Rect c = content.rect, v = View.rect;
            float cMin = (content.localPosition[axis] + c.min[axis]), range = c.size[axis] - v.size[axis];
            // With content no larger than the view, this gives 0, while Unity's ScrollRect gives 1
            // when the view's lower edge lies past the content's.
            if (range <= 0f) return 0f;
            return (v.min[axis] - cMin) / range;
        }

        private void SetNormalized(int axis, float value)
        {
            if (!content || !View) return;
            Rect c = content.rect, v = View.rect;
            float range = Mathf.Max(0f, c.size[axis] - v.size[axis]);
            Vector3 p = content.localPosition;
            p[axis] = v.min[axis] - value * range - c.min[axis];
            content.localPosition = p;
        }
    }

    public static class LayoutRebuilder
    {
        /// <summary>
        /// The body is empty here, so no layout is rebuilt, while Unity rebuilds the layout under
        /// layoutRoot at once.
        /// </summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
    }
}
