// Stand-in for Unity's rectangle layout and canvas: RectTransform, Canvas, CanvasGroup, Camera,
// RectTransformUtility. A screen-space root canvas spans the screen. Written from the plugin's calls;
// not the real engine.
namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, WorldSpace }

    public sealed class RectTransform : Transform
    {
        Vector2 anchorMinV = new Vector2(.5f, .5f), anchorMaxV = new Vector2(.5f, .5f), pivotV = new Vector2(.5f, .5f);
        Vector2 sizeDeltaV = new Vector2(100, 100), anchoredPositionV;

        // A root screen-space canvas is laid out by the engine: it spans the screen at the canvas scale.
        Canvas DrivingCanvas
        {
            get { var c = gameObject.GetComponent<Canvas>(); return c && c.isRootCanvas && c.renderMode != RenderMode.WorldSpace ? c : null; }
        }
        Rect ParentRect => parent is RectTransform p ? p.rect : new Rect(0, 0, 0, 0);
        Vector2 Reference
        {
            get
            {
                var r = ParentRect;
                return new Vector2(r.x + r.width * Mathf.Lerp(anchorMinV.x, anchorMaxV.x, pivotV.x),
                                   r.y + r.height * Mathf.Lerp(anchorMinV.y, anchorMaxV.y, pivotV.y));
            }
        }

        public Vector2 anchorMin { get => anchorMinV; set => anchorMinV = value; }
        public Vector2 anchorMax { get => anchorMaxV; set => anchorMaxV = value; }
        public Vector2 pivot { get => DrivingCanvas ? new Vector2(.5f, .5f) : pivotV; set => pivotV = value; }
        public Vector2 anchoredPosition { get => anchoredPositionV; set => anchoredPositionV = value; }
        public Vector2 sizeDelta
        {
            get { var c = DrivingCanvas; return c ? new Vector2(Screen.width, Screen.height) / c.scaleFactor : sizeDeltaV; }
            set => sizeDeltaV = value;
        }
        public override Vector3 localPosition
        {
            get
            {
                if (DrivingCanvas) return new Vector3(Screen.width / 2f, Screen.height / 2f, 0);
                var p = Reference + anchoredPositionV; return new Vector3(p.x, p.y, localPos.z);
            }
            set { anchoredPositionV = new Vector2(value.x, value.y) - Reference; localPos = new Vector3(0, 0, value.z); }
        }
        public override Vector3 localScale
        {
            get { var c = DrivingCanvas; return c ? new Vector3(c.scaleFactor, c.scaleFactor, c.scaleFactor) : base.localScale; }
            set => base.localScale = value;
        }
        public Rect rect
        {
            get
            {
                var r = ParentRect; var d = sizeDelta; var pv = pivot;
                float w = DrivingCanvas ? d.x : r.width * (anchorMaxV.x - anchorMinV.x) + d.x;
                float h = DrivingCanvas ? d.y : r.height * (anchorMaxV.y - anchorMinV.y) + d.y;
                return new Rect(-pv.x * w, -pv.y * h, w, h);
            }
        }
        public Vector2 offsetMin
        {
            get => anchoredPositionV - new Vector2(sizeDeltaV.x * pivotV.x, sizeDeltaV.y * pivotV.y);
            set
            {
                var d = value - offsetMin;
                sizeDeltaV -= d;
                anchoredPositionV += new Vector2(d.x * (1 - pivotV.x), d.y * (1 - pivotV.y));
            }
        }
        public Vector2 offsetMax
        {
            get => anchoredPositionV + new Vector2(sizeDeltaV.x * (1 - pivotV.x), sizeDeltaV.y * (1 - pivotV.y));
            set
            {
                var d = value - offsetMax;
                sizeDeltaV += d;
                anchoredPositionV += new Vector2(d.x * pivotV.x, d.y * pivotV.y);
            }
        }
        // Bottom-left, top-left, top-right, bottom-right in world space.
        public void GetWorldCorners(Vector3[] corners)
        {
            var r = rect;
            corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin));
            corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax));
            corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax));
            corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin));
        }
    }

    public sealed class Camera : Behaviour { }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public bool overrideSorting { get; set; }
        internal bool isRootCanvas => transform.parent == null || !transform.parent.gameObject.GetComponentInParent<Canvas>();
        public Canvas rootCanvas
        {
            get { var root = this; for (var t = transform.parent; t != null; t = t.parent) { var c = t.gameObject.GetComponent<Canvas>(); if (c) root = c; } return root; }
        }
        // A CanvasScaler on the same object decides the scale.
        internal float scaleFactor { get { var s = gameObject.GetComponent<UI.CanvasScaler>(); return s ? s.Factor() : 1; } }
    }

    public sealed class CanvasGroup : Behaviour { public bool ignoreParentGroups { get; set; } }

    public static class RectTransformUtility
    {
        // Screen space is world space for overlay canvases; cameras are not simulated.
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => new Vector2(worldPoint.x, worldPoint.y);
        /// <summary>
        /// The camera argument is ignored and the result is always true; the screen point is taken
        /// as a world point and brought into the rectangle's local space. Unity, given a camera,
        /// casts a ray through it and returns false when the ray misses the rectangle's plane.
        /// </summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = rect.InverseTransformPoint(new Vector3(screenPoint.x, screenPoint.y, rect.position.z));
            return true;
        }
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out var p);
            var r = rect.rect;
            return p.x >= r.xMin && p.x <= r.xMax && p.y >= r.yMin && p.y <= r.yMax;
        }
    }

    public sealed class Sprite : Object { }

    public static class Shader
    {
        static readonly System.Collections.Generic.Dictionary<string, int> ids = new System.Collections.Generic.Dictionary<string, int>();
        /// <summary>
        /// Ids are handed out as 1, 2, 3 and so on, in the order names are first asked for, so one
        /// name keeps one id for the process. The numbers are not the ones Unity gives for the same
        /// names.
        /// </summary>
        public static int PropertyToID(string name) { lock (ids) return ids.TryGetValue(name, out var id) ? id : ids[name] = ids.Count + 1; }
    }

    // A material holds the float and colour values its shader declares, and keywords.
    public sealed class Material : Object
    {
        readonly System.Collections.Generic.Dictionary<int, object> values = new System.Collections.Generic.Dictionary<int, object>();
        readonly System.Collections.Generic.HashSet<string> keywords = new System.Collections.Generic.HashSet<string>();
        internal Material(string name, params string[] properties) { this.name = name; foreach (var p in properties) values[Shader.PropertyToID(p)] = 0f; }
        public Material(Material source)
        {
            name = source.name;
            foreach (var p in source.values) values[p.Key] = p.Value;
            keywords.UnionWith(source.keywords);
        }
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public bool HasProperty(int id) => values.ContainsKey(id);
        public float GetFloat(int id) => values.TryGetValue(id, out var v) && v is float f ? f : 0f;
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int id, float value) { if (HasProperty(id)) values[id] = value; }
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int id, Color value) { if (HasProperty(id)) values[id] = value; }
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
    }
}
