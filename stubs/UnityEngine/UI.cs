// Stand-in for Unity's uGUI (UnityEngine.UI, UnityEngine.EventSystems, UnityEngine.Events): graphics,
// buttons, scroll rects, layout flags and the canvas scaler. Written from the plugin's calls; not the real engine.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void Invoke() { foreach (var l in listeners.ToArray()) l(); }
    }

    public class UnityEvent<T0>
    {
        readonly List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => listeners.Add(call);
        public void Invoke(T0 arg0) { foreach (var l in listeners.ToArray()) l(arg0); }
    }
}

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() => isActiveAndEnabled;
    }
    public class BaseEventData { }
    public class PointerEventData : BaseEventData { }
}

namespace UnityEngine.UI
{
    public static class ClipperRegistry
    {
        // Called once per UI frame by the loop, after LateUpdate and before OnGUI: each active
        // RectMask2D works out the screen rectangle it clips its children to.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Cull()
        {
            foreach (var mask in Object.FindObjectsByType<RectMask2D>(FindObjectsSortMode.None))
                if (mask.isActiveAndEnabled) mask.PerformClipping();
        }
    }

    public class Graphic : UIBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
    }
    public class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced }
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1;
        public bool preserveAspect { get; set; }
    }

    public struct Navigation
    {
        public enum Mode { None, Automatic }
        public Mode mode { get; set; }
    }

    // Copied whole from a template button; its colours are not read.
    public struct ColorBlock { }

    public class Selectable : UIBehaviour
    {
        public enum Transition { None, ColorTint }
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
        public ColorBlock colors { get; set; }
        public Navigation navigation { get; set; } = new Navigation { mode = Navigation.Mode.Automatic };
        public Transition transition { get; set; } = Transition.ColorTint;
        /// <summary>
        /// Reads only the interactable flag. Unity's Selectable also returns false when a parent
        /// CanvasGroup has interactable turned off.
        /// </summary>
        public virtual bool IsInteractable() => interactable;
    }

    public class Button : Selectable
    {
        public UnityEvent onClick { get; } = new UnityEvent();
        void Press() { if (IsActive() && IsInteractable()) onClick.Invoke(); }
        public virtual void OnPointerClick(PointerEventData eventData) => Press();
        public virtual void OnSubmit(BaseEventData eventData) => Press();
    }

    public class ScrollRect : UIBehaviour
    {
        public enum MovementType { Elastic, Clamped }
        float vertical01 = 1;
        public RectTransform viewport { get; set; }
        public RectTransform content { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float scrollSensitivity { get; set; } = 1;
        public UnityEvent<Vector2> onValueChanged { get; } = new UnityEvent<Vector2>();
        // 1 = top, 0 = bottom; moves the content and reports the change.
        public float verticalNormalizedPosition
        {
            // Returns the last value stored through the setter and does not look at the content.
            // Unity works the value out from where the content sits in the viewport, so moving
            // content.anchoredPosition directly changes it there but not here.
            get => vertical01;
            set
            {
                value = Mathf.Clamp01(value);
                if (value == vertical01) return;
                vertical01 = value;
                if (content && viewport)
                {
                    float hidden = Mathf.Max(0, content.rect.height - viewport.rect.height);
                    content.anchoredPosition = new Vector2(content.anchoredPosition.x, (1 - value) * hidden);
                }
                onValueChanged.Invoke(new Vector2(0, value));
            }
        }
        /// <summary>
        /// Does nothing here; Unity's ScrollRect moves the content by the scroll delta times
        /// scrollSensitivity.
        /// </summary>
        public virtual void OnScroll(PointerEventData data) { }
    }

    public class RectMask2D : UIBehaviour
    {
        internal Rect clipRect;
        internal void PerformClipping()
        {
            var corners = new Vector3[4];
            ((RectTransform)transform).GetWorldCorners(corners);
            clipRect = new Rect(corners[0].x, corners[0].y, corners[2].x - corners[0].x, corners[2].y - corners[0].y);
        }
    }

    public class LayoutElement : UIBehaviour { public bool ignoreLayout { get; set; } }

    public class GraphicRaycaster : UIBehaviour { }

    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize }
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800, 600);
        /// <summary>
        /// Never read in this stub; Factor always scales by height. In Unity, under
        /// ScaleWithScreenSize, this value weighs width against height, with 0 meaning width only
        /// and 1 meaning height only.
        /// </summary>
        public float matchWidthOrHeight { get; set; }
        // Scales by the screen height alone, as the plugin's scaler asks (matchWidthOrHeight 1).
        internal float Factor() => uiScaleMode == ScaleMode.ScaleWithScreenSize ? Screen.height / referenceResolution.y : 1;
    }
}
