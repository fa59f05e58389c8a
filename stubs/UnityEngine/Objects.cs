// Stands in for the Unity engine: objects, game objects, components and the transform tree.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        static readonly List<Object> pending = new List<Object>();
        bool destroyed;

        public virtual string name { get; set; }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;
        public override bool Equals(object other) => other is Object o ? this == o : other is null && this == null;
        public override int GetHashCode() => base.GetHashCode();
        /// <summary>
        /// Returns only the name, while Unity's Object.ToString adds the type in parentheses after
        /// it.
        /// </summary>
        public override string ToString() => name;

        /// <summary>Takes effect at the end of the frame, when the host advances Time.frameCount.</summary>
        public static void Destroy(Object obj) { if (obj && !pending.Contains(obj)) pending.Add(obj); }

        public static void DestroyImmediate(Object obj)
        {
            if (!obj) return;
            // A Transform takes its whole game object with it here, while Unity refuses to destroy
            // a Transform and logs an error instead.
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Transform t) t.gameObject.DestroyTree();
            else if (obj is Component c) c.Detach();
            else obj.destroyed = true;
        }

        internal static void EndFrame()
        {
            var batch = pending.ToArray();
            pending.Clear();
            foreach (var obj in batch) DestroyImmediate(obj);
        }

        internal void MarkDestroyed() => destroyed = true;

        /// <summary>Deep-copies the game object (or the object of the component) with its children and
        /// components, pointing references into the original hierarchy at their copies.</summary>
        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            // Other objects get a shallow MemberwiseClone that keeps the same name, while Unity
            // appends (Clone) to the copy's name.
            if (source == null) return (T)original.MemberwiseClone();
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var copy = CloneTree(source, map);
            foreach (var clone in new List<object>(map.Values))
                if (clone is Component c && !(c is Transform)) RemapFields(c, map);
            copy.name = source.name + "(Clone)";
            copy.transform.SetParent(parent, false);
            if (instantiateInWorldSpace)
                copy.transform.SetPositionAndRotation(source.transform.position, source.transform.rotation);
            return (T)map[original];
        }

        static GameObject CloneTree(GameObject source, Dictionary<object, object> map)
        {
            var go = new GameObject(source.name, true) { layer = source.layer, tag = source.tag };
            go.activeSelf = source.activeSelf;
            map[source] = go;
            foreach (var comp in source.components)
            {
                Component c;
                if (comp is Transform t)
                {
                    var nt = (Transform)Activator.CreateInstance(t.GetType(), true);
                    t.CopyLocalTo(nt);
                    c = nt;
                }
                else
                {
                    c = (Component)comp.MemberwiseClone();
                    c.awoken = false;
                }
                c.Attach(go);
                map[comp] = c;
            }
            foreach (var child in source.transform.children)
                CloneTree(child.gameObject, map).transform.SetParentRaw(go.transform);
            return go;
        }

        static void RemapFields(object target, Dictionary<object, object> map)
        {
            for (var type = target.GetType(); type != null && type != typeof(Component); type = type.BaseType)
                foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.FieldType.IsValueType)
                        f.SetValue(target, CopyValue(f.GetValue(target), map, 0));
        }

        // Like Unity, runtime listeners and delegates are not carried over, and only [Serializable]
        // plain classes are copied by value; other references are kept.
        static object CopyValue(object value, Dictionary<object, object> map, int depth)
        {
            if (value == null || value is string || value.GetType().IsPrimitive || value.GetType().IsEnum) return value;
            if (value is Object o) return map.TryGetValue(o, out var mapped) ? mapped : value;
            if (value is Delegate) return null;
            if (value is UnityEngine.Events.UnityEventBase ev) return Activator.CreateInstance(ev.GetType(), true);
            if (depth > 8) return value;
            if (map.TryGetValue(value, out var seen)) return seen;
            var type = value.GetType();
            if (value is Array array)
            {
                var copy = (Array)array.Clone();
                map[value] = copy;
                if (!type.GetElementType().IsValueType)
                    for (int i = 0; i < copy.Length; i++) copy.SetValue(CopyValue(copy.GetValue(i), map, depth + 1), i);
                return copy;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                map[value] = list;
                foreach (var item in (IList)value) list.Add(CopyValue(item, map, depth + 1));
                return list;
            }
            if (type.IsValueType || !type.IsSerializable || type.Namespace != null && type.Namespace.StartsWith("System")) return value;
            var clone = CloneObject.Invoke(value, null);
            map[value] = clone;
            for (var t = type; t != null && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.FieldType.IsValueType) f.SetValue(clone, CopyValue(f.GetValue(clone), map, depth + 1));
            return clone;
        }

        static readonly MethodInfo CloneObject =
            typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        internal static void CallMessage(object target, string message)
        {
            for (var type = target.GetType(); type != null && type != typeof(Component); type = type.BaseType)
            {
                var m = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
                if (m != null) { m.Invoke(target, null); return; }
            }
        }

        sealed class ReferenceEqualityComparer : IEqualityComparer<object>
        {
            public static readonly ReferenceEqualityComparer Instance = new ReferenceEqualityComparer();
            public new bool Equals(object a, object b) => ReferenceEquals(a, b);
            public int GetHashCode(object o) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o);
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name) : this(name, false) { }
        public GameObject(string name, params Type[] components) : this(name, false)
        {
            foreach (var type in components) AddComponent(type);
        }
        internal GameObject(string name, bool bare)
        {
            this.name = name;
            if (!bare) new Transform().Attach(this);
        }

        public Transform transform => components.Count > 0 ? components[0] as Transform : null;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf { get; internal set; } = true;
        public bool activeInHierarchy
        {
            get
            {
                for (var t = transform; t != null; t = t.parent)
                    if (!t.gameObject.activeSelf) return false;
                return true;
            }
        }
        /// <summary>
        /// Any string is compared as it is here, while Unity logs an error when the tag is not
        /// defined in the project.
        /// </summary>
        public bool CompareTag(string t) => tag == t;

        public void SetActive(bool value)
        {
            // Only Awake is ever sent through Activate; unlike Unity, this stub sends no OnEnable,
            // OnDisable or Start message when an object is activated or deactivated.
            if (activeSelf == value) return;
            activeSelf = value;
            if (value) Activate();
        }

        /// <summary>Runs Awake, as Unity does, on components that become active for the first time.</summary>
        internal void Activate()
        {
            if (!activeInHierarchy) return;
            foreach (var c in components.ToArray())
                if (!c.awoken && c) { c.awoken = true; CallMessage(c, "Awake"); }
            foreach (var child in transform.children.ToArray()) child.gameObject.Activate();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (type == typeof(Transform)) return transform;
            Component c;
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (transform.GetType() == type) return transform;
                c = (Component)Activator.CreateInstance(type, true);
                transform.CopyLocalTo((Transform)c);
                ((Transform)c).ReplaceTransform(transform);
                return c;
            }
            c = (Component)Activator.CreateInstance(type, true);
            c.Attach(this);
            if (activeInHierarchy) { c.awoken = true; CallMessage(c, "Awake"); }
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type)
        {
            foreach (var c in components) if (type.IsInstanceOfType(c) && c) return c;
            return null;
        }
        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }
        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (var c in components) if (c is T t && c) list.Add(t);
            return list.ToArray();
        }
        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            var all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            GetComponentsInChildren(includeInactive, list);
            return list.ToArray();
        }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            result.Clear();
            if (includeInactive || activeInHierarchy) Collect(this, includeInactive, result);
        }
        static void Collect<T>(GameObject go, bool includeInactive, List<T> result)
        {
            if (!includeInactive && !go.activeSelf) return;
            foreach (var c in go.components) if (c is T t && c) result.Add(t);
            foreach (var child in go.transform.children) Collect(child.gameObject, includeInactive, result);
        }
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
                if (t.gameObject.GetComponent(typeof(T)) is Component c) return (T)(object)c;
            return default;
        }

        internal void DestroyTree()
        {
            if (!this) return;
            foreach (var child in transform.children.ToArray()) child.gameObject.DestroyTree();
            foreach (var c in components.ToArray())
            {
                // Only OnDestroy is sent here, while Unity first sends OnDisable to behaviours
                // that are enabled and active.
                if (c.awoken) CallMessage(c, "OnDestroy");
                c.OnRemoved();
                c.MarkDestroyed();
            }
            transform.SetParentRaw(null);
            MarkDestroyed();
        }
    }

    public class Component : Object
    {
        GameObject owner;
        internal bool awoken;

        public GameObject gameObject => owner;
        public Transform transform => owner?.transform;
        public override string name { get => owner?.name; set { if (owner != null) owner.name = value; } }

        internal void Attach(GameObject go)
        {
            owner = go;
            go.components.Add(this);
            OnAttached();
        }
        internal void Detach()
        {
            if (this is Transform) { owner.DestroyTree(); return; }
            if (awoken) CallMessage(this, "OnDestroy");
            owner?.components.Remove(this);
            OnRemoved();
            MarkDestroyed();
        }
        internal void SetOwner(GameObject go) => owner = go;
        internal virtual void OnAttached() { }
        internal virtual void OnRemoved() { }

        public T GetComponent<T>() => owner.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => owner.TryGetComponent(out component);
        public T[] GetComponents<T>() => owner.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => owner.GetComponentInParent<T>();
        public bool CompareTag(string t) => owner.CompareTag(t);
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain flag in this stub: setting it sends no OnEnable or OnDisable message, unlike
        /// Unity.
        /// </summary>
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentTransform;
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => parentTransform; set => SetParent(value, true); }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        public Vector3 position
        {
            get => parentTransform == null ? localPosition : parentTransform.TransformPoint(localPosition);
            set => localPosition = parentTransform == null ? value : parentTransform.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentTransform == null ? localRotation : parentTransform.rotation * localRotation;
            set => localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }
        public Vector3 lossyScale => parentTransform == null ? localScale : Vector3.Scale(parentTransform.lossyScale, localScale);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        /// <summary>
        /// Applies this transform's componentwise lossyScale, then its rotation, then its position,
        /// without a full matrix, so under a rotated, non-uniformly scaled parent the result
        /// differs from Unity's.
        /// </summary>
        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var s = lossyScale;
            var local = Quaternion.Inverse(rotation) * (p - position);
            return new Vector3(Div(local.x, s.x), Div(local.y, s.y), Div(local.z, s.z));
        }
        static float Div(float a, float b) => b == 0f ? 0f : a / b;

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            SetParentRaw(p);
            if (worldPositionStays)
            {
                position = pos; rotation = rot;
                var ps = p == null ? Vector3.one : p.lossyScale;
                localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            gameObject.Activate();
        }
        internal void SetParentRaw(Transform p)
        {
            parentTransform?.children.Remove(this);
            parentTransform = p;
            p?.children.Add(this);
        }

        /// <summary>
        /// A root transform reports 0 here, while Unity gives its index among the scene's root
        /// objects; SetSiblingIndex below likewise ignores roots, where Unity reorders them.
        /// </summary>
        public int GetSiblingIndex() => parentTransform == null ? 0 : parentTransform.children.IndexOf(this);
        public void SetSiblingIndex(int index)
        {
            if (parentTransform == null) return;
            var list = parentTransform.children;
            list.Remove(this);
            list.Insert(Math.Max(0, Math.Min(index, list.Count)), this);
        }
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        /// <summary>Finds a child by name, or a descendant by a path of names separated by '/'.</summary>
        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
            {
                Transform next = null;
                foreach (var c in t.children) if (c.gameObject.name == part) { next = c; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }
        public bool IsChildOf(Transform p)
        {
            for (var t = this; t != null; t = t.parentTransform) if (t == p) return true;
            return false;
        }

        internal virtual void CopyLocalTo(Transform other)
        {
            other.localPosition = localPosition;
            other.localRotation = localRotation;
            other.localScale = localScale;
        }

        // Swaps this transform in for 'old' on the same game object (a plain Transform becoming a RectTransform).
        internal void ReplaceTransform(Transform old)
        {
            var go = old.gameObject;
            SetOwner(go);
            go.components[0] = this;
            int index = old.GetSiblingIndex();
            var parentOfOld = old.parentTransform;
            old.SetParentRaw(null);
            if (parentOfOld != null) { SetParentRaw(parentOfOld); SetSiblingIndex(index); }
            foreach (var c in old.children.ToArray()) c.SetParentRaw(this);
            old.MarkDestroyed();
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchoredPosition { get; set; }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Scale(sizeDelta, pivot);
            set
            {
                var d = value - offsetMin;
                sizeDelta -= d;
                anchoredPosition += Scale(d, Vector2.one - pivot);
            }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                var d = value - offsetMax;
                sizeDelta += d;
                anchoredPosition += Scale(d, pivot);
            }
        }
        static Vector2 Scale(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);

        /// <summary>The rectangle in local space: the parent's size between the anchors plus sizeDelta, around the pivot.</summary>
        public Rect rect
        {
            get
            {
                var parentSize = parent is RectTransform p ? p.rect.size : Vector2.zero;
                var size = sizeDelta + Scale(anchorMax - anchorMin, parentSize);
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        internal override void CopyLocalTo(Transform other)
        {
            base.CopyLocalTo(other);
            if (other is RectTransform r)
            {
                r.anchorMin = anchorMin; r.anchorMax = anchorMax; r.pivot = pivot;
                r.sizeDelta = sizeDelta; r.anchoredPosition = anchoredPosition;
            }
        }
    }
}
