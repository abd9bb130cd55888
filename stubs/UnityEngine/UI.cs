// Stand-in for UnityEngine.UI: graphics, selectables (Button, Toggle, Slider, Scrollbar), ScrollRect,
// masks, layout components and the drag helper MultipleDisplayUtilities. Only the members the
// plug-in, the game stand-in and the host call; values come from state.
using System;
using System.Runtime.CompilerServices;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
    }

    public class Image : Graphic
    {
        public float fillAmount = 1f;
    }

    public struct Navigation
    {
        public enum Mode { None, Horizontal, Vertical, Automatic, Explicit }
        public Mode mode;
        public Selectable selectOnUp;
        public Selectable selectOnDown;
    }

    public struct ColorBlock
    {
        public Color normalColor;
    }

    public class Selectable : MonoBehaviour
    {
        public enum Transition { None, ColorTint }
        public bool interactable = true;
        /// <summary>
        /// Unity's default navigation mode is Automatic; this stub starts every Selectable on
        /// Explicit.
        /// </summary>
        public Navigation navigation = new Navigation { mode = Navigation.Mode.Explicit };
        public Graphic targetGraphic;
        public Transition transition = Transition.ColorTint;
        public ColorBlock colors = new ColorBlock { normalColor = Color.white };

        internal bool IsClickable => gameObject.activeInHierarchy && enabled && interactable;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }

    public class ToggleGroup : MonoBehaviour { }

    public class Toggle : Selectable
    {
        public class ToggleEvent : UnityEvent<bool> { }
        public ToggleEvent onValueChanged = new ToggleEvent();
        public ToggleGroup group;
        [SerializeField] private bool m_IsOn;

        public bool isOn { get => m_IsOn; set => Set(value, true); }
        public void SetIsOnWithoutNotify(bool value) => Set(value, false);

        /// <summary>A click flips the toggle; in a group, an "on" toggle stays on.</summary>
        internal void Press()
        {
            if (m_IsOn && group != null) return;
            isOn = !m_IsOn;
        }

        private void Set(bool value, bool notify)
        {
            if (m_IsOn == value) return;
            m_IsOn = value;
            if (value && group != null)
                foreach (var other in Resources.FindObjectsOfTypeAll<Toggle>())
                    if (other != this && other.group == group && other.m_IsOn) other.isOn = false;
            if (notify) onValueChanged.Invoke(value);
        }
    }

    public class Slider : Selectable
    {
        public class SliderEvent : UnityEvent<float> { }
        public SliderEvent onValueChanged = new SliderEvent();
        public RectTransform fillRect;
        public float minValue;
        public float maxValue = 1f;
        public bool wholeNumbers;
        [SerializeField] private float m_Value;

        public float value { get => m_Value; set => Set(value, true); }
        public void SetValueWithoutNotify(float input) => Set(input, false);

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnEnable() => Set(m_Value, false);

        /// <summary>
        /// Unlike Unity, setting the value never resizes fillRect or moves a handle; only the
        /// stored value and the callback change.
        /// </summary>
        private void Set(float input, bool notify)
        {
            var clamped = Math.Clamp(input, minValue, maxValue);
            if (wholeNumbers) clamped = MathF.Round(clamped);
            if (m_Value == clamped) return;
            m_Value = clamped;
            if (notify) onValueChanged.Invoke(m_Value);
        }

        /// <summary>Sets the value from the pointer's place across the slider's rect.</summary>
        internal void OnDrag(PointerEventData eventData)
        {
            var position = Vector2.zero;
            if (!MultipleDisplayUtilities.GetRelativeMousePositionForDrag(eventData, ref position)) return;
            var rect = ((RectTransform)transform).rect;
            var local = (Vector2)transform.InverseTransformPoint(position);
            // This always maps left to right along x over the whole rect; Unity's Slider also
            // honours its direction and measures across its fill or handle area.
            value = minValue + Mathf.Clamp01((local.x - rect.xMin) / rect.width) * (maxValue - minValue);
        }
    }

    public class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public class ScrollEvent : UnityEvent<float> { }
        public ScrollEvent onValueChanged = new ScrollEvent();
        public Direction direction = Direction.BottomToTop;
        [SerializeField] private float m_Value;

        public float value
        {
            get => m_Value;
            set
            {
                var clamped = Mathf.Clamp01(value);
                if (m_Value == clamped) return;
                m_Value = clamped;
                onValueChanged.Invoke(clamped);
            }
        }

        /// <summary>Only the direction is kept; the caller lays the rect out itself.</summary>
        public void SetDirection(Direction newDirection, bool includeRectLayouts) => direction = newDirection;

        /// <summary>
        /// Unlike Unity, reversed directions are not flipped, the handle size and grab offset are
        /// ignored, and the pointer is used on every display.
        /// </summary>
        internal void OnDrag(PointerEventData eventData)
        {
            var rect = ((RectTransform)transform).rect;
            var local = (Vector2)transform.InverseTransformPoint(eventData.position);
            value = direction == Direction.LeftToRight || direction == Direction.RightToLeft
                ? (local.x - rect.xMin) / rect.width
                : (local.y - rect.yMin) / rect.height;
        }
    }

    /// <summary>Normalized positions move the content across its overflow of the viewport.</summary>
    public class ScrollRect : MonoBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public enum ScrollbarVisibility { Permanent, AutoHide, AutoHideAndExpandViewport }
        public RectTransform content;
        public RectTransform viewport;
        public bool horizontal = true;
        public bool vertical = true;
        public MovementType movementType = MovementType.Elastic;
        public bool inertia = true;
        public float scrollSensitivity = 1f;
        /// <summary>
        /// This is a plain field: unlike Unity's verticalScrollbar setter, assigning it adds no
        /// listener.
        /// </summary>
        public Scrollbar verticalScrollbar;
        public ScrollbarVisibility horizontalScrollbarVisibility;
        public float horizontalScrollbarSpacing;
        [SerializeField] private Scrollbar m_HorizontalScrollbar;

        public Scrollbar horizontalScrollbar
        {
            get => m_HorizontalScrollbar;
            set
            {
                m_HorizontalScrollbar = value;
                // A replaced scrollbar keeps its listener; Unity removes it from the old one.
                value?.onValueChanged.AddListener(position => horizontalNormalizedPosition = position);
            }
        }

        private Vector2 Overflow
        {
            get
            {
                var view = (viewport != null ? viewport : (RectTransform)transform).rect;
                return new Vector2(Mathf.Max(0f, content.rect.width - view.width), Mathf.Max(0f, content.rect.height - view.height));
            }
        }

        public float horizontalNormalizedPosition
        {
            get => Overflow.x <= 0f ? 0f : Mathf.Clamp01(-content.anchoredPosition.x / Overflow.x);
            set => content.anchoredPosition = new Vector2(-Mathf.Clamp01(value) * Overflow.x, content.anchoredPosition.y);
        }

        public float verticalNormalizedPosition
        {
            get => Overflow.y <= 0f ? 1f : 1f - Mathf.Clamp01(content.anchoredPosition.y / Overflow.y);
            set => content.anchoredPosition = new Vector2(content.anchoredPosition.x, (1f - Mathf.Clamp01(value)) * Overflow.y);
        }
    }

    public class RectMask2D : MonoBehaviour { }
    /// <summary>
    /// These layout components do nothing here, whereas in Unity they size and place children.
    /// </summary>
    public abstract class LayoutGroup : MonoBehaviour { }
    public class HorizontalLayoutGroup : LayoutGroup { }
    public class VerticalLayoutGroup : LayoutGroup { }
    public class ContentSizeFitter : MonoBehaviour { }
    public class AspectRatioFitter : MonoBehaviour { }
    public class LayoutElement : MonoBehaviour { }

    public static class LayoutRebuilder
    {
        /// <summary>Rects here follow their anchors directly, so there is no pending layout to apply.</summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
    }

    internal static class MultipleDisplayUtilities
    {
        /// <summary>Maps the pointer only when it is on the main display.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool GetRelativeMousePositionForDrag(PointerEventData eventData, ref Vector2 position)
        {
            if (eventData.displayIndex != 0) return false;
            position = eventData.position;
            return true;
        }
    }
}
