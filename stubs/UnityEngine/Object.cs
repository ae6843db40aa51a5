// Stand-in for UnityEngine's object model: Object (with Unity's "destroyed equals null"), GameObject,
// Component, Behaviour, MonoBehaviour, ScriptableObject, and Instantiate, which clones a whole
// hierarchy and points references inside it at the copies.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Each Object carries a destroyed flag that the bool conversion and equality read, so a
    /// destroyed object compares equal to null. Destruction and script callbacks go through
    /// PlayerLoop. Instantiate goes through Cloner, which builds the whole copied hierarchy first
    /// and only then copies fields, so references inside it can be pointed at the copies.
    /// </summary>
    public class Object
    {
        private static int nextId;
        private readonly int id = ++nextId;
        internal bool destroyed;
        private string nameValue = "";
        public virtual string name { get => nameValue; set => nameValue = value; }


        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = !a, bNull = !b;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object other ? this == other : o == null && !this;
        public override int GetHashCode() => id;
        /// <summary>
        /// Gives the bare name, while Unity's ToString adds the type in parentheses after it.
        /// </summary>
        public override string ToString() => name;

        public static void Destroy(Object o) => Destroy(o, 0f);
        public static void Destroy(Object o, float t)
        {
            if (!o) return;
            if (t > 0f) { PlayerLoop.Schedule(t, () => Destroy(o)); return; }
            PlayerLoop.DestroyLater(o);
        }
        public static void DestroyImmediate(Object o) => DestroyNow(o);
        public static void DontDestroyOnLoad(Object o)
        {
            var go = o as GameObject ?? (o as Component)?.gameObject;
            if (go) go.transform.root.gameObject.persistent = true;
        }

        internal static void DestroyNow(Object o)
        {
            if (!o) return;
            switch (o)
            {
                case GameObject go: go.DestroyHierarchy(); break;
                // Throws here, where Unity only logs an error and leaves the Transform in place.
                case Transform t: throw new InvalidOperationException("Can't remove Transform; destroy the GameObject");
                case Component c: c.gameObject.RemoveComponent(c); break;
                default: o.destroyed = true; break;
            }
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, null, null, false);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Cloner.Clone(original, null, position, rotation, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, null, null, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Cloner.Clone(original, parent, null, null, worldPositionStays);
        public static Object Instantiate(Object original) => Cloner.Clone(original, null, null, null, false);

        /// <summary>
        /// Collects components only, so asking for GameObject finds nothing here, while Unity
        /// returns the active GameObjects.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object =>
            PlayerLoop.sceneObjects.Where(g => g.Live).SelectMany(g => g.GetComponents<Component>()).OfType<T>().ToArray();
    }

    public struct Scene
    {
        internal bool loaded;
        public bool isLoaded => loaded;
        /// <summary>
        /// A fixed name for any loaded scene, where Unity gives the name of the scene the object
        /// belongs to.
        /// </summary>
        public string name => loaded ? "stage" : "";
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool activeSelfValue = true;
        // Prefabs and assets are not in the scene: their scripts don't run until they are instantiated.
        internal bool inScene;
        // Kept when the scene is reset.
        internal bool persistent;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, true) { }
        public GameObject(string name, params Type[] types) : this(name, true)
        {
            foreach (var t in types) AddComponent(t);
        }
        internal GameObject(string name, bool scene)
        {
            this.name = name;
            inScene = scene && !PlayerLoop.buildingAssets;
            AddComponentInternal(new Transform());
            if (inScene) PlayerLoop.sceneObjects.Add(this);
        }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public int layer { get; set; }
        public bool activeSelf => activeSelfValue;
        public bool activeInHierarchy => activeSelfValue && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public Scene scene => new Scene { loaded = transform.root.gameObject.inScene && !destroyed && !PlayerLoop.unloading };
        internal bool Live => this && transform.root.gameObject.inScene && activeInHierarchy;

        internal void SetActiveQuiet(bool value) => activeSelfValue = value;

        public void SetActive(bool value)
        {
            if (activeSelfValue == value) return;
            bool wasLive = Live;
            activeSelfValue = value;
            if (!wasLive && Live) PlayerLoop.Awaken(this);
            else if (wasLive && !Live) PlayerLoop.Disable(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
            {
                if (req.type != null && !GetComponent(req.type)) AddComponent(req.type);
            }
            AddComponentInternal(c);
            if (Live) PlayerLoop.AwakenComponent(c);
            return c;
        }

        internal void AddComponentInternal(Component c)
        {
            c.ownerObject = this;
            components.Add(c);
        }

        internal void RemoveComponent(Component c)
        {
            if (Live && c is MonoBehaviour mb) PlayerLoop.Call(mb, "OnDestroy");
            components.Remove(c);
            c.destroyed = true;
        }

        internal void DestroyHierarchy()
        {
            if (destroyed) return;
            // The object's own scripts hear of it first, while its children still stand; a child
            // they detach is spared.
            if (Live)
            {
                foreach (var mb in components.OfType<MonoBehaviour>().ToList()) PlayerLoop.Call(mb, "OnDisable");
                foreach (var mb in components.OfType<MonoBehaviour>().ToList()) PlayerLoop.Call(mb, "OnDestroy");
            }
            foreach (Transform child in transform.Cast<Transform>().ToList()) child.gameObject.DestroyHierarchy();
            transform.SetParent(null, false);
            foreach (var c in components) c.destroyed = true;
            destroyed = true;
            PlayerLoop.sceneObjects.Remove(this);
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(this, includeInactive, list);
            return list.ToArray();
        }
        private static void Collect<T>(GameObject go, bool includeInactive, List<T> into)
        {
            if (!includeInactive && !go.activeSelf) return;
            into.AddRange(go.GetComponents<T>());
            foreach (Transform child in go.transform) Collect(child.gameObject, includeInactive, into);
        }
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class RequireComponent : Attribute
    {
        public Type type;
        public RequireComponent(Type type) { this.type = type; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute { }

    public class Component : Object
    {
        internal GameObject ownerObject;
        public GameObject gameObject => ownerObject;
        public Transform transform => ownerObject.transform;
        public override string name { get => ownerObject ? ownerObject.name : base.name; set { if (ownerObject) ownerObject.name = value; else base.name = value; } }
        public T GetComponent<T>() => ownerObject.GetComponent<T>();
        public Component GetComponent(Type type) => ownerObject.GetComponent(type);
        public T[] GetComponents<T>() => ownerObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => ownerObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => ownerObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => ownerObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => ownerObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => ownerObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        private bool enabledValue = true;
        public bool enabled
        {
            get => enabledValue;
            set
            {
                if (enabledValue == value) return;
                enabledValue = value;
                if (this is MonoBehaviour mb && gameObject && gameObject.Live && mb.awoken) PlayerLoop.Call(mb, value ? "OnEnable" : "OnDisable");
            }
        }
        internal void SetEnabledQuiet(bool value) => enabledValue = value;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken;
        internal bool started;
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var o = (ScriptableObject)Activator.CreateInstance(type, true);
            // Only Awake runs here; Unity also calls OnEnable on a newly created ScriptableObject.
            PlayerLoop.Call(o, "Awake");
            return o;
        }
    }

    // Copies an object the way Instantiate does: a GameObject with its whole hierarchy, its
    // components' serialized fields deep-copied, and every reference into the copied hierarchy
    // pointed at the copy; any other Object by a plain member-wise copy.
    internal static class Cloner
    {
        public static Object Clone(Object original, Transform parent, Vector3? position, Quaternion? rotation, bool worldPositionStays)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                var copy = (Object)MemberwiseCopy(original);
                copy.name = original.name + "(Clone)";
                return copy;
            }

            var map = new Dictionary<Object, Object>();
            var root = CopyHierarchy(source, map);
            foreach (var pair in map.ToList())
            {
                if (pair.Key is Component from && !(from is Transform)) CopyFields(from, pair.Value, map);
            }
            root.name = source.name + "(Clone)";
            if (parent) root.transform.SetParent(parent, worldPositionStays);
            if (position.HasValue) root.transform.position = position.Value;
            if (rotation.HasValue) root.transform.rotation = rotation.Value;
            if (root.Live) PlayerLoop.Awaken(root);
            return original is GameObject ? root : map[original];
        }

        private static GameObject CopyHierarchy(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name, true) { layer = source.layer };
            copy.SetActiveQuiet(source.activeSelf);
            map[source] = copy;
            map[source.transform] = copy.transform;
            var t = source.transform;
            copy.transform.localPosition = t.localPosition;
            copy.transform.localRotation = t.localRotation;
            copy.transform.localScale = t.localScale;
            foreach (var c in source.components)
            {
                if (c is Transform || c.destroyed) continue;
                var cc = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.AddComponentInternal(cc);
                map[c] = cc;
            }
            foreach (Transform child in t)
            {
                var childCopy = CopyHierarchy(child.gameObject, map);
                childCopy.transform.SetParent(copy.transform, false);
            }
            return copy;
        }

        // The serialized fields: public or [SerializeField] ones, and all of an engine component's
        // own state (the engine serializes its components natively).
        private static IEnumerable<FieldInfo> Fields(Type type)
        {
            for (var t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(Object); t = t.BaseType)
            {
                bool engine = t.Namespace != null && t.Namespace.StartsWith("UnityEngine");
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsNotSerialized) continue;
                    if (f.IsPublic || f.IsDefined(typeof(SerializeField), true) || engine && !typeof(IDictionary).IsAssignableFrom(f.FieldType)) yield return f;
                }
            }
        }

        private static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            foreach (var f in Fields(from.GetType()))
            {
                if (f.IsInitOnly || f.IsLiteral) continue;
                f.SetValue(to, CopyValue(f.GetValue(from), map));
            }
            if (from is Behaviour b) ((Behaviour)to).SetEnabledQuiet(b.enabled);
        }

        private static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var mapped) ? mapped : o;
                case string _: return value;
                case Array array:
                    var copy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                    for (int i = 0; i < array.Length; i++) copy.SetValue(CopyValue(array.GetValue(i), map), i);
                    return copy;
                case IList list when value.GetType().IsGenericType:
                    var listCopy = (IList)Activator.CreateInstance(value.GetType());
                    foreach (var item in list) listCopy.Add(CopyValue(item, map));
                    return listCopy;
            }
            var type = value.GetType();
            // A reference to a class not marked serializable is handed back as is, so the original
            // and the clone share one instance. Unity does not serialize such a field, so its
            // clone keeps the value its own initializer gives.
            if (type.IsPrimitive || type.IsEnum || !(type.IsValueType || type.IsSerializable) || type.IsGenericType) return value;
            var boxed = MemberwiseCopy(value);
            foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (!f.IsInitOnly) f.SetValue(boxed, CopyValue(f.GetValue(value), map));
            }
            return boxed;
        }

        private static readonly MethodInfo memberwise = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        internal static object MemberwiseCopy(object o) => memberwise.Invoke(o, null);
    }
}
