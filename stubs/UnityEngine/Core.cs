// Stand-in for the Unity engine's object model: Object, GameObject, Component, Behaviour, MonoBehaviour,
// Transform and coroutines. Written from the plugin's calls; not the real engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None }

    public class Object
    {
        static int nextId;
        internal bool destroyed, destroyQueued;
        internal readonly int id = ++nextId;
        string objectName = "";
        public virtual string name { get => objectName; set => objectName = value ?? ""; }

        static bool Dead(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static implicit operator bool(Object o) => !Dead(o);
        public static bool operator ==(Object a, Object b) => Dead(a) ? Dead(b) : !Dead(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        /// <summary>
        /// This stub uses plain reference equality, so a destroyed object never equals null here,
        /// while Unity's Equals compares the way its == does and treats a destroyed object as null.
        /// </summary>
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => id;
        public override string ToString() => destroyed ? "null" : $"{name} ({GetType().Name})";

        // Takes effect at the end of the frame during StandInLoop.Frame, at once between frames.
        public static void Destroy(Object obj)
        {
            if (Dead(obj) || obj.destroyQueued) return;
            obj.destroyQueued = true;
            if (StandInLoop.InFrame) StandInLoop.destroyQueue.Add(obj); else obj.DestroyNow();
        }
        internal virtual void DestroyNow() => destroyed = true;

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var source = original as GameObject ?? (original as Component)?.gameObject
                ?? throw new ArgumentException("Instantiate needs a GameObject or Component", nameof(original));
            var copy = GameObject.Clone(source, null);
            copy.transform.position = position; copy.transform.rotation = rotation;
            copy.WakeTree();
            if (original is GameObject) return (T)(Object)copy;
            return (T)(Object)copy.components[source.components.IndexOf((Component)(Object)original)];
        }

        // Like Unity: only objects on active GameObjects, in creation order.
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object
        {
            var found = new List<T>();
            foreach (var go in GameObject.all.ToArray())
            {
                if (go.destroyed || !go.activeInHierarchy) continue;
                if (go is T g) found.Add(g);
                foreach (var c in go.components) if (c is T t && !c.destroyed) found.Add(t);
            }
            return found.ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        [ThreadStatic] internal static GameObject constructing;
        internal readonly List<Component> components = new List<Component>();
        bool selfActive = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            all.Add(this);
            Attach(typeof(Transform));
            foreach (var t in components) AddComponent(t);
        }
        GameObject(string name, bool bare) { this.name = name; all.Add(this); }

        public Transform transform => (Transform)components[0];
        public bool activeSelf => selfActive;
        public bool activeInHierarchy => !destroyed && selfActive && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (value == selfActive || destroyed) return;
            bool was = activeInHierarchy;
            selfActive = value;
            if (was == activeInHierarchy) return;
            if (value) WakeTree(); else SleepTree();
        }

        // Runs Awake/OnEnable on the active part of this tree that has not had them.
        internal void WakeTree()
        {
            if (!activeInHierarchy) return;
            foreach (var c in components.ToArray()) c.Activate();
            foreach (var child in transform.children.ToArray()) child.gameObject.WakeTree();
        }
        internal void SleepTree()
        {
            foreach (var child in transform.children.ToArray()) if (child.gameObject.selfActive) child.gameObject.SleepTree();
            foreach (var c in components.ToArray()) c.Deactivate();
        }

        Component Attach(Type type)
        {
            if (!typeof(Component).IsAssignableFrom(type)) throw new ArgumentException(type + " is not a Component");
            var old = constructing; constructing = this;
            Component c;
            try { c = (Component)Activator.CreateInstance(type, true); }
            catch (TargetInvocationException e) when (e.InnerException != null) { throw e.InnerException; }
            finally { constructing = old; }
            c.gameObject = this;
            if (c is Transform t && components.Count > 0)
            {   // A RectTransform takes the place of the plain Transform.
                var plain = (Transform)components[0];
                t.parent = plain.parent; t.children.AddRange(plain.children);
                foreach (var child in t.children) child.parent = t;
                if (t.parent != null) t.parent.children[t.parent.children.IndexOf(plain)] = t;
                t.localPosition = plain.localPosition; t.localRotation = plain.localRotation; t.localScale = plain.localScale;
                plain.destroyed = true; components[0] = t;
                return t;
            }
            components.Add(c);
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (type == typeof(Transform) || type == typeof(RectTransform) && transform is RectTransform) return transform;
            var c = Attach(type);
            if (activeInHierarchy) c.Activate();
            return c;
        }

        public T GetComponent<T>() { foreach (var c in components) if (c is T t && !c.destroyed) return t; return default; }
        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            if (!includeInactive && !activeInHierarchy) return default;
            var t = GetComponent<T>();
            if (t != null) return t;
            foreach (var child in transform.children) { t = child.gameObject.GetComponentInChildren<T>(includeInactive); if (t != null) return t; }
            return default;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(this, list, includeInactive);
            return list.ToArray();
        }
        static void Collect<T>(GameObject go, List<T> list, bool includeInactive)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (var c in go.components) if (c is T t && !c.destroyed) list.Add(t);
            foreach (var child in go.transform.children) Collect(child.gameObject, list, includeInactive);
        }
        /// <summary>
        /// This stub walks every ancestor, active or not, while Unity's GetComponentInParent
        /// without includeInactive skips inactive GameObjects.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            destroyQueued = true;
            foreach (var child in transform.children.ToArray()) child.gameObject.DestroyNow();
            var t = transform;
            foreach (var c in components.ToArray()) c.DestroyNow();
            t.parent?.children.Remove(t);
            destroyed = true;
            all.Remove(this);
        }
        internal void DropSilently()
        {
            foreach (var c in components) c.destroyed = true;
            destroyed = true;
        }

        // Copies a tree; references to objects inside the copied tree are pointed at their copies.
        internal static GameObject Clone(GameObject source, Transform parent)
        {
            var map = new Dictionary<Object, Object>();
            var copy = CopyTree(source, parent, map);
            foreach (var pair in map)
                if (pair.Key is Component from) CopyFields(from, (Component)pair.Value, map);
            return copy;
        }
        static GameObject CopyTree(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            var go = new GameObject(parent == null ? source.name + "(Clone)" : source.name, true) { selfActive = source.selfActive };
            map[source] = go;
            foreach (var c in source.components)
            {
                var n = go.Attach(c.GetType());
                if (c is Behaviour b) ((Behaviour)n).enabledState = b.enabledState;
                map[c] = n;
            }
            var t = go.transform; var s = source.transform;
            t.localPosition = s.localPosition; t.localRotation = s.localRotation; t.localScale = s.localScale;
            if (parent != null) { t.parent = parent; parent.children.Add(t); }
            foreach (var child in s.children) CopyTree(child.gameObject, t, map);
            return go;
        }
        /// <summary>
        /// This copies every instance field, private and non-serialized ones included, and shares
        /// any reference that is not a Unity object inside the tree, so a copied List is the same
        /// list. Unity's Instantiate copies only serialized fields and gives each copy its own
        /// serialized lists and classes.
        /// </summary>
        static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            for (var type = from.GetType(); type != typeof(MonoBehaviour) && type != typeof(Behaviour) && type != typeof(Component); type = type.BaseType)
                foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.DeclaringType == typeof(Transform)) continue;
                    var v = f.GetValue(from);
                    if (v is Object o && map.TryGetValue(o, out var mapped)) v = mapped;
                    f.SetValue(to, v);
                }
        }
    }

    public class Component : Object
    {
        internal GameObject gameObjectRef;
        internal bool awoken;
        protected Component() { gameObjectRef = GameObject.constructing; }
        public GameObject gameObject { get => gameObjectRef; internal set => gameObjectRef = value; }
        public Transform transform => gameObjectRef.transform;
        public override string name { get => gameObjectRef.name; set => gameObjectRef.name = value; }
        public T GetComponent<T>() => gameObjectRef.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObjectRef.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObjectRef.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObjectRef.GetComponentInParent<T>();

        internal virtual void Activate() { }
        internal virtual void Deactivate() { }
        internal override void DestroyNow()
        {
            if (destroyed) return;
            if (this is Transform && !gameObjectRef.destroyQueued && !gameObjectRef.destroyed) return;
            Deactivate();
            if (this is MonoBehaviour m) { m.StopAllRoutines(); if (awoken) m.Call("OnDestroy"); }
            destroyed = true;
            if (!gameObjectRef.destroyQueued) gameObjectRef.components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        internal bool enabledState = true, onEnabled;
        public bool enabled
        {
            get => enabledState;
            set { if (enabledState == value) return; enabledState = value; if (value) Activate(); else if (onEnabled) { onEnabled = false; OnDisabled(); } }
        }
        public bool isActiveAndEnabled => enabledState && gameObjectRef.activeInHierarchy;
        internal override void Activate()
        {
            if (destroyed || !gameObjectRef.activeInHierarchy) return;
            if (!awoken) { awoken = true; OnAwake(); }
            if (enabledState && !onEnabled && !destroyed) { onEnabled = true; OnEnabled(); }
        }
        internal override void Deactivate() { if (onEnabled) { onEnabled = false; OnDisabled(); } }
        internal virtual void OnAwake() { }
        internal virtual void OnEnabled() { }
        internal virtual void OnDisabled() { }
    }

    public sealed class Coroutine
    {
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal readonly MonoBehaviour owner;
        internal bool done;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; stack.Push(routine); }
        // Runs until the next yield that waits for a frame; false when finished.
        internal bool Step()
        {
            while (!done && stack.Count > 0)
            {
                var top = stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); done = true; return false; }
                if (!more) { stack.Pop(); continue; }
                if (top.Current is IEnumerator nested) { stack.Push(nested); continue; }
                return true;
            }
            done = true;
            return false;
        }
    }

    public class MonoBehaviour : Behaviour
    {
        static readonly Dictionary<(Type, string), MethodInfo> hooks = new Dictionary<(Type, string), MethodInfo>();
        internal bool started;
        internal readonly List<Coroutine> routines = new List<Coroutine>();

        internal static MethodInfo Hook(Type type, string name)
        {
            lock (hooks)
            {
                if (hooks.TryGetValue((type, name), out var m)) return m;
                for (var t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                return hooks[(type, name)] = m;
            }
        }
        internal void Call(string hook)
        {
            var m = Hook(GetType(), hook);
            if (m == null) return;
            try { m.Invoke(this, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }
        internal override void OnAwake() { StandInLoop.behaviours.Add(this); Call("Awake"); }
        internal override void OnEnabled() => Call("OnEnable");
        internal override void OnDisabled() => Call("OnDisable");
        internal override void Deactivate()
        {
            base.Deactivate();
            if (!gameObjectRef.activeInHierarchy) StopAllRoutines();
        }
        internal void StopAllRoutines() { foreach (var r in routines) r.done = true; routines.Clear(); }

        /// <summary>
        /// This stub runs the routine even when the GameObject is inactive, while Unity refuses to
        /// start a coroutine there, logs an error and returns null.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine(this, routine);
            if (c.Step()) routines.Add(c);
            return c;
        }
        public void StopCoroutine(Coroutine routine) { if (routine == null) return; routine.done = true; routines.Remove(routine); }
    }

    public class Transform : Component
    {
        internal Transform parent_;
        internal readonly List<Transform> children = new List<Transform>();
        internal Vector3 localPos;
        /// <summary>
        /// This is internal here, while Unity's Transform.localRotation is public.
        /// </summary>
        internal Quaternion localRotation { get; set; } = Quaternion.identity;
        public virtual Vector3 localScale { get; set; } = Vector3.one;

        public virtual Vector3 localPosition { get => localPos; set => localPos = value; }
        public Transform parent { get => parent_; internal set => parent_ = value; }

        public Vector3 position
        {
            get => parent_ != null ? parent_.TransformPoint(localPosition) : localPosition;
            set => localPosition = parent_ != null ? parent_.InverseTransformPoint(value) : value;
        }
        public Quaternion rotation
        {
            get => parent_ != null ? parent_.rotation * localRotation : localRotation;
            set => localRotation = parent_ != null ? Quaternion.Inverse(parent_.rotation) * value : value;
        }
        public Vector3 lossyScale => parent_ != null ? Vector3.Scale(parent_.lossyScale, localScale) : localScale;

        public Vector3 TransformPoint(Vector3 p)
        {
            var q = localPosition + localRotation * Vector3.Scale(localScale, p);
            return parent_ != null ? parent_.TransformPoint(q) : q;
        }
        /// <summary>
        /// This is internal here and public in Unity.
        /// </summary>
        internal Vector3 InverseTransformPoint(Vector3 w)
        {
            var q = parent_ != null ? parent_.InverseTransformPoint(w) : w;
            var r = Quaternion.Inverse(localRotation) * (q - localPosition);
            return new Vector3(Div(r.x, localScale.x), Div(r.y, localScale.y), Div(r.z, localScale.z));
        }
        static float Div(float a, float b) => b == 0 ? 0 : a / b;

        /// <summary>
        /// Only a transform set as its own parent is turned away here, while Unity also refuses a
        /// new parent that is one of the transform's descendants.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == this) return;
            Vector3 pos = position, scale = lossyScale; Quaternion rot = rotation;
            bool was = gameObjectRef.activeInHierarchy;
            parent_?.children.Remove(this);
            parent_ = p;
            p?.children.Add(this);
            if (worldPositionStays)
            {
                var ps = p != null ? p.lossyScale : Vector3.one;
                localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
                rotation = rot; position = pos;
            }
            bool now = gameObjectRef.activeInHierarchy;
            if (now && !was) gameObjectRef.WakeTree();
            else if (was && !now) gameObjectRef.SleepTree();
        }
        public Transform Find(string n)
        {   // A path of child names separated by '/'.
            var t = this;
            foreach (var part in n.Split('/')) { t = t.children.FirstOrDefault(c => c.name == part); if (t == null) return null; }
            return t;
        }
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t.parent_) if (t == p) return true; return false; }
        public int GetSiblingIndex() => parent_ != null ? parent_.children.IndexOf(this) : 0;
        /// <summary>
        /// This does nothing for a root transform here, while Unity reorders root objects within
        /// the scene.
        /// </summary>
        public void SetSiblingIndex(int index)
        {
            if (parent_ == null) return;
            parent_.children.Remove(this);
            parent_.children.Insert(Math.Clamp(index, 0, parent_.children.Count), this);
        }
    }
}

namespace UnityEngine
{
    // An asset object that lives outside the scene tree.
    public class ScriptableObject : Object
    {
        /// <summary>
        /// This stub sets the name to the type name and runs no Awake or OnEnable, while Unity's
        /// CreateInstance leaves the name empty and calls both.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T { name = typeof(T).Name };
    }
}
