// Stand-in for Unity's object model: Object, GameObject, Component, attributes (no engine here).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;

        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }

        // Required types of a component type (attributes of the type and its bases).
        internal static IEnumerable<Type> Of(Type t)
        {
            foreach (RequireComponent rc in t.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var r in new[] { rc.m_Type0, rc.m_Type1, rc.m_Type2 })
                    if (r != null) yield return r;
        }
    }

    public class Object
    {
        private static int _nextId;
        [NonSerialized] private readonly int _id = ++_nextId;
        [NonSerialized] private string _name = "";
        [NonSerialized] internal bool destroyed;

        public virtual string name { get => _name; set => _name = value; }
        public HideFlags hideFlags { get; set; }
        public override string ToString() => name;

        // A destroyed object counts as null, like in Unity.
        internal static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object other ? this == other : o == null && IsNull(this);
        public override int GetHashCode() => _id;

        // A deep copy of the object's hierarchy (see Cloner); a component returns its counterpart in the copy.
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, false, default, default);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Cloner.Clone(original, null, true, position, rotation);

        // Destroys at the end of the frame, or once Time.time has passed the delay.
        public static void Destroy(Object obj, float t = 0f)
        {
            if (!IsNull(obj)) EngineLoop.Pending.Add(new KeyValuePair<Object, float>(obj, Time.time + t));
        }

        public static void DestroyImmediate(Object obj) => EngineLoop.DestroyNow(obj);

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (!IsNull(go)) go.transform.root.gameObject.keepOnLoad = true;
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        // Objects and components of active objects, oldest object first.
        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.All.Where(g => g.activeInHierarchy).SelectMany(g => g.comps.Cast<Object>().Prepend(g)).OfType<T>().ToArray();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        [NonSerialized] internal readonly List<Component> comps = new List<Component>();
        [NonSerialized] internal bool keepOnLoad;
        private bool _activeSelf = true;

        public Transform transform { get; private set; }
        /// <summary>
        /// Any int is stored here. Unity rejects a layer outside 0..31.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted here. Unity throws when a tag that is not defined in the project
        /// is assigned.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => !destroyed && _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name) : this(name, true) { }

        internal GameObject(string name, bool register)
        {
            this.name = name;
            transform = new Transform();
            transform.go = this;
            comps.Add(transform);
            if (register) All.Add(this);
        }

        public bool CompareTag(string t) => tag == t;

        public void SetActive(bool value)
        {
            if (_activeSelf == value || destroyed) return;
            _activeSelf = value;
            Behaviour.SyncTree(this);
        }

        internal void SetActiveRaw(bool value) { _activeSelf = value; }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            // Required components come first, like Unity.
            foreach (var req in RequireComponent.Of(type))
            {
                var need = req == typeof(Collider) ? typeof(BoxCollider) : req == typeof(Renderer) ? typeof(MeshRenderer) : req;
                if (GetComponent(req) == null && !need.IsAbstract && need != type) AddComponent(need);
            }
            if (type == typeof(Transform)) return transform;
            var c = AttachRaw(type);
            if (c is Collider col) _ = col.PhysicsBounds;
            if (c is Behaviour b) b.Sync();
            return c;
        }

        internal Component AttachRaw(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.go = this;
            comps.Add(c);
            return c;
        }

        public Component GetComponent(Type type) => comps.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component[] GetComponents(Type type) => comps.Where(c => !c.destroyed && type.IsInstanceOfType(c)).ToArray();
        public T[] GetComponents<T>() => comps.Where(c => !c.destroyed && c is T).Cast<T>().ToArray();

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        // Depth first, this object first.
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(this, includeInactive, list);
            return list.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> list)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (var c in go.comps) if (!c.destroyed && c is T t) list.Add(t);
            foreach (var child in go.transform.children) Collect(child.gameObject, includeInactive, list);
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                foreach (var c in t.gameObject.comps) if (!c.destroyed && c is T r) return r;
            }
            return default(T);
        }

        // A primitive: mesh filter, mesh renderer and a collider, named after its type.
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>();
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                default: go.AddComponent<MeshCollider>(); break;
            }
            return go;
        }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject go;

        public GameObject gameObject => go;
        public Transform transform => go.transform;
        public override string name { get => go.name; set => go.name = value; }
        public bool CompareTag(string t) => go.CompareTag(t);

        public T GetComponent<T>() => go.GetComponent<T>();
        public Component[] GetComponents(Type type) => go.GetComponents(type);
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => go.GetComponentInParent<T>(includeInactive);

        // Called on a clone after Instantiate copied its fields.
        internal virtual void OnCloned() { }
    }

    // Instantiate: deep copy of a hierarchy and its components, references into the copy remapped.
    internal static class Cloner
    {
        private sealed class RefEq : IEqualityComparer<object>
        {
            public new bool Equals(object a, object b) => ReferenceEquals(a, b);
            public int GetHashCode(object o) => RuntimeHelpers.GetHashCode(o);
        }

        private static readonly Dictionary<Type, FieldInfo[]> FieldCache = new Dictionary<Type, FieldInfo[]>();

        internal static Object Clone(Object original, Transform parent, bool placed, Vector3 pos, Quaternion rot)
        {
            if (Object.IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            var srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null) return CloneAsset(original);

            var map = new Dictionary<object, object>(new RefEq());
            var comps = new List<Component>();
            var root = CloneTree(srcGo, map, comps);
            root.name = srcGo.name + " (Clone)";
            var rt = root.transform;
            if (parent != null)
            {
                rt.SetParentRaw(parent);
                if (placed) { rt.position = pos; rt.rotation = rot; }
            }
            else
            {
                rt.localPosition = placed ? pos : srcGo.transform.position;
                rt.localRotation = placed ? rot : srcGo.transform.rotation;
            }
            foreach (var c in comps) CopyFields(c, map[c], c.GetType(), map);
            foreach (var c in comps) ((Component)map[c]).OnCloned();
            Register(root);
            Behaviour.SyncTree(root);
            return (Object)map[original];
        }

        // Builds the copy of the objects and empty components, and records what maps to what.
        private static GameObject CloneTree(GameObject src, Dictionary<object, object> map, List<Component> comps)
        {
            var go = new GameObject(src.name, false) { layer = src.layer, tag = src.tag, hideFlags = src.hideFlags };
            go.SetActiveRaw(src.activeSelf);
            map[src] = go;
            map[src.transform] = go.transform;
            go.transform.localPosition = src.transform.localPosition;
            go.transform.localRotation = src.transform.localRotation;
            go.transform.localScale = src.transform.localScale;
            foreach (var c in src.comps)
            {
                if (c is Transform || c.destroyed) continue;
                map[c] = go.AttachRaw(c.GetType());
                comps.Add(c);
            }
            foreach (var child in src.transform.children)
                CloneTree(child.gameObject, map, comps).transform.SetParentRaw(go.transform);
            return go;
        }

        private static void Register(GameObject go)
        {
            GameObject.All.Add(go);
            foreach (var child in go.transform.children) Register(child.gameObject);
        }

        // Assets (materials, clips, ...) are copied field by field.
        private static Object CloneAsset(Object original)
        {
            if (original is Material m) return new Material(m) { name = m.name + " (Clone)" };
            var copy = (Object)Activator.CreateInstance(original.GetType(), true);
            CopyFields(original, copy, original.GetType(), new Dictionary<object, object>(new RefEq()));
            copy.name = original.name + " (Clone)";
            return copy;
        }

        // Instance fields declared below Object/Component, public and private, engine bookkeeping excluded.
        private static FieldInfo[] Fields(Type type)
        {
            if (FieldCache.TryGetValue(type, out var fs)) return fs;
            var list = new List<FieldInfo>();
            // Every instance field of user types is collected, private and [NonSerialized] ones
            // included, and Copy deep-copies lists and dictionaries held in them. Unity's
            // Instantiate copies only serialized fields, and it does not serialize dictionaries,
            // so fields like these keep their initial values in a Unity clone rather than the
            // original's values.
            for (var t = type; t != null && t != typeof(Component) && t != typeof(Object) && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!(f.IsNotSerialized && f.DeclaringType.Assembly == typeof(Object).Assembly)) list.Add(f);
            return FieldCache[type] = list.ToArray();
        }

        private static void CopyFields(object src, object dst, Type type, Dictionary<object, object> map)
        {
            foreach (var f in Fields(type)) f.SetValue(dst, Copy(f.GetValue(src), map));
        }

        // Copies one value: Unity objects remapped or shared, arrays/lists/dictionaries and
        // [Serializable] classes and structs deep-copied, anything else kept as is.
        private static object Copy(object v, Dictionary<object, object> map)
        {
            if (v == null) return null;
            if (v is Object uo) return map.TryGetValue(uo, out var m) ? m : uo;
            var t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || v is Delegate || t.Assembly == typeof(Object).Assembly && t.IsValueType) return v;
            if (map.TryGetValue(v, out var seen)) return seen;
            if (v is Array a && a.Rank == 1)
            {
                var na = Array.CreateInstance(t.GetElementType(), a.Length);
                map[v] = na;
                for (int i = 0; i < a.Length; i++) na.SetValue(Copy(a.GetValue(i), map), i);
                return na;
            }
            if (t.IsGenericType && (t.GetGenericTypeDefinition() == typeof(List<>) || t.GetGenericTypeDefinition() == typeof(Dictionary<,>)))
            {
                var n = Activator.CreateInstance(t);
                map[v] = n;
                if (v is System.Collections.IDictionary d)
                    foreach (System.Collections.DictionaryEntry e in d) ((System.Collections.IDictionary)n)[Copy(e.Key, map)] = Copy(e.Value, map);
                else
                    foreach (var e in (System.Collections.IList)v) ((System.Collections.IList)n).Add(Copy(e, map));
                return n;
            }
            bool userType = t.Assembly != typeof(object).Assembly && t.Namespace?.StartsWith("System") != true;
            if (userType && (t.IsValueType || (t.Attributes & TypeAttributes.Serializable) != 0))
            {
                object n;
                try { n = t.IsValueType ? Activator.CreateInstance(t) : Activator.CreateInstance(t, true); }
                catch (MissingMethodException) { return v; }
                map[v] = n;
                CopyFields(v, n, t, map);
                return n;
            }
            return v;
        }
    }
}
