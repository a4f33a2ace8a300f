// A stand-in of the Unity engine for running the game here (not Unity itself): objects, game
// objects, components, transforms and behaviours. A destroyed object compares equal to null.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }

    public class Object
    {
        static int nextId = 1;
        int instanceId = nextId++;
        internal bool destroyed;
        string objectName = "";

        public virtual string name { get { return objectName; } set { objectName = value ?? ""; } }
        public int GetInstanceID() { return instanceId; }

        static bool IsNull(Object o) { return ReferenceEquals(o, null) || o.destroyed; }
        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public override bool Equals(object other) { return other is Object o ? this == o : other == null && IsNull(this); }
        public override int GetHashCode() { return instanceId; }
        public override string ToString() { return name + " (" + GetType().FullName + ")"; }

        /// <summary>A copy for Instantiate; objects holding collections copy them here.</summary>
        internal virtual Object StandInClone() { var c = (Object)MemberwiseClone(); c.instanceId = nextId++; return c; }

        public static void Destroy(Object obj) { Destroy(obj, 0f); }
        public static void Destroy(Object obj, float t) { if (!IsNull(obj)) PlayerLoop.ScheduleDestroy(obj, t); }

        public static T Instantiate<T>(T original, Transform parent) where T : Object { return (T)Instantiate((Object)original, parent, false); }
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object { return (T)Instantiate((Object)original, parent, worldPositionStays); }
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) { return Instantiation.Clone(original, parent, instantiateInWorldSpace, null, null); }

        public static T[] FindObjectsOfType<T>() where T : Object { return FindObjectsByType<T>(FindObjectsSortMode.None); }
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object { return FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode); }
        /// <summary>
        /// sortMode is ignored here, and results keep the order of PlayerLoop.GameObjects and each
        /// object's component list. Unity sorts by instance ID when given
        /// FindObjectsSortMode.InstanceID.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            bool inactive = findObjectsInactive == FindObjectsInactive.Include;
            var found = new List<T>();
            foreach (var go in PlayerLoop.GameObjects)
            {
                if (go.destroyed || !inactive && !go.activeInHierarchy) continue;
                if (go is T g) found.Add(g);
                foreach (var c in go.components)
                    if (c is T t && !c.destroyed) found.Add(t);
            }
            return found.ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelfValue = true;
        /// <summary>In the scene (not a prefab asset).</summary>
        internal bool inScene;
        Transform transformValue;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, true) { }
        internal GameObject(string name, bool register)
        {
            this.name = name;
            transformValue = new Transform();
            transformValue.gameObjectValue = this;
            components.Add(transformValue);
            if (register) PlayerLoop.Register(this);
        }

        public Transform transform => transformValue;
        /// <summary>
        /// Any string is taken as a tag here. Unity throws when the tag is not defined in the
        /// project's tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }
        public bool activeSelf => activeSelfValue;
        public bool activeInHierarchy => activeSelfValue && (transformValue.parent == null || transformValue.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Every object reports the active scene here, prefab assets included. Unity gives the
        /// scene the object belongs to, and an invalid scene for an asset.
        /// </summary>
        public SceneManagement.Scene scene => SceneManagement.SceneManager.GetActiveScene();

        public void SetActive(bool value)
        {
            if (activeSelfValue == value) return;
            var before = PlayerLoop.ActiveStates(this);
            activeSelfValue = value;
            PlayerLoop.ApplyActiveChanges(before);
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public Component AddComponent(Type type)
        {
            if (destroyed) return null;
            if (type == typeof(Transform)) return transformValue;
            // Attributes on the type, such as RequireComponent or DisallowMultipleComponent, are
            // not looked at here. Unity adds required components first and does not add a second
            // component where only one is allowed.
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObjectValue = this;
            components.Add(c);
            PlayerLoop.Register(c);
            c.StandInAdded();
            PlayerLoop.Awaken(c);
            return c;
        }
        internal void AttachClone(Component c) { c.gameObjectValue = this; components.Add(c); }

        public T GetComponent<T>() { foreach (var c in components) if (!c.destroyed && c is T t) return t; return default; }
        public Component GetComponent(Type type) { foreach (var c in components) if (!c.destroyed && type.IsInstanceOfType(c)) return c; return null; }
        public T GetComponentInChildren<T>() { return GetComponentInChildren<T>(false); }
        public T GetComponentInChildren<T>(bool includeInactive) { return transformValue.GetComponentsInChildrenList<T>(includeInactive, true).FirstOrDefault(); }
        public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return transformValue.GetComponentsInChildrenList<T>(includeInactive, false).ToArray(); }
        /// <summary>
        /// options is ignored here, so when no component has the method nothing happens. Unity logs
        /// an error under RequireReceiver.
        /// </summary>
        public void SendMessage(string methodName, object value, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            foreach (var c in components.ToArray())
            {
                if (!(c is MonoBehaviour)) continue;
                var m = c.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (m == null) continue;
                m.Invoke(c, m.GetParameters().Length == 0 ? null : new[] { value });
            }
        }

        /// <summary>A prefab asset: a game object outside the scene, copied by Instantiate.</summary>
        internal static GameObject Prefab(string name) { return new GameObject(name, false); }

        public static GameObject Find(string name)
        {
            if (name == null) return null;
            if (name.Contains('/'))
            {
                string path = name.TrimStart('/');
                int slash = path.IndexOf('/');
                string head = slash < 0 ? path : path.Substring(0, slash);
                foreach (var go in PlayerLoop.GameObjects)
                {
                    if (go.destroyed || go.transform.parent != null || go.name != head || !go.activeInHierarchy) continue;
                    if (slash < 0) return go;
                    var t = go.transform.Find(path.Substring(slash + 1));
                    if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                }
                return null;
            }
            foreach (var go in PlayerLoop.GameObjects)
                if (!go.destroyed && go.name == name && go.activeInHierarchy) return go;
            return null;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            var filter = go.AddComponent<MeshFilter>();
            filter.sharedMesh = Primitives.Get(type);
            var renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = Primitives.DefaultMaterial;
            switch (type)
            {
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                default: go.AddComponent<MeshCollider>().sharedMesh = filter.sharedMesh; break;
            }
            return go;
        }
    }

    public class Component : Object
    {
        internal GameObject gameObjectValue;
        public GameObject gameObject => gameObjectValue;
        public Transform transform => gameObjectValue != null ? gameObjectValue.transform : null;
        public override string name { get { return gameObjectValue != null ? gameObjectValue.name : base.name; } set { if (gameObjectValue != null) gameObjectValue.name = value; else base.name = value; } }
        public string tag { get { return gameObjectValue.tag; } set { gameObjectValue.tag = value; } }
        /// <summary>Called once the component is on its game object, before Awake.</summary>
        internal virtual void StandInAdded() { }
        /// <summary>Called each frame for components that asked for it (PlayerLoop.AddTicker).</summary>
        internal virtual void StandInTick() { }
        /// <summary>Called on a copy made by Instantiate, once it is in the scene.</summary>
        internal virtual void StandInCloned() { }

        public T GetComponent<T>() { return gameObjectValue.GetComponent<T>(); }
        public Component GetComponent(Type type) { return gameObjectValue.GetComponent(type); }
        public T GetComponentInChildren<T>() { return gameObjectValue.GetComponentInChildren<T>(); }
        public T[] GetComponentsInChildren<T>() { return gameObjectValue.GetComponentsInChildren<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return gameObjectValue.GetComponentsInChildren<T>(includeInactive); }
    }

    public class Behaviour : Component
    {
        internal bool enabledValue = true;
        public bool enabled
        {
            get { return enabledValue; }
            set
            {
                if (enabledValue == value) return;
                bool was = isActiveAndEnabled;
                enabledValue = value;
                PlayerLoop.EnabledChanged(this, was);
            }
        }
        public bool isActiveAndEnabled => enabledValue && gameObjectValue != null && gameObjectValue.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool standInAwoken, standInStarted, standInEnabled;
        internal List<Coroutine> standInRoutines = new List<Coroutine>();
        internal PlayerLoop.Messages standInMessages;

        public bool useGUILayout { get; set; } = true;

        public Coroutine StartCoroutine(IEnumerator routine) { return PlayerLoop.StartCoroutine(this, routine); }
        public void StopAllCoroutines() { foreach (var c in standInRoutines.ToArray()) c.Stop(); }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject { return (T)CreateInstance(typeof(T)); }
        public static ScriptableObject CreateInstance(Type type)
        {
            // No Awake or OnEnable is called on the new instance here, while Unity calls both from
            // CreateInstance.
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.name = "";
            return so;
        }
    }

    /// <summary>Transforms: parent and children, local values and the world values made from them.</summary>
    public class Transform : Component, IEnumerable
    {
        Vector3 localPositionValue;
        Quaternion localRotationValue = Quaternion.identity;
        Vector3 localScaleValue = Vector3.one;
        Transform parentValue;
        internal readonly List<Transform> children = new List<Transform>();

        protected internal Transform() { }
        public bool hasChanged { get; set; }
        public Vector3 localPosition { get { return localPositionValue; } set { localPositionValue = value; hasChanged = true; } }
        public Quaternion localRotation { get { return localRotationValue; } set { localRotationValue = Quaternion.Normalize(value); hasChanged = true; } }
        public Vector3 localScale { get { return localScaleValue; } set { localScaleValue = value; hasChanged = true; } }

        public Transform parent { get { return parentValue; } set { SetParent(value, true); } }
        public int childCount => children.Count;
        /// <summary>
        /// An index out of range throws ArgumentOutOfRangeException from the list here, where Unity
        /// throws a UnityException for a child out of bounds.
        /// </summary>
        public Transform GetChild(int index) { return children[index]; }
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t.parentValue) if (t == p) return true; return false; }
        public IEnumerator GetEnumerator() { return children.ToList().GetEnumerator(); }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == this || p != null && p.IsChildOf(this)) return;
            if (ReferenceEquals(parentValue, p)) return;
            Vector3 wp = position; Quaternion wr = rotation; Vector3 ws = lossyScale;
            var before = PlayerLoop.ActiveStates(gameObject);
            if (parentValue != null) parentValue.children.Remove(this);
            parentValue = p;
            if (p != null) p.children.Add(this);
            if (worldPositionStays)
            {
                position = wp; rotation = wr;
                var ps = p != null ? p.lossyScale : Vector3.one;
                localScale = new Vector3(ps.x != 0f ? ws.x / ps.x : ws.x, ps.y != 0f ? ws.y / ps.y : ws.y, ps.z != 0f ? ws.z / ps.z : ws.z);
            }
            hasChanged = true;
            PlayerLoop.ApplyActiveChanges(before);
        }
        internal void SetParentRaw(Transform p) { parentValue = p; p.children.Add(this); }
        internal void DetachForDestroy() { if (parentValue != null) parentValue.children.Remove(this); parentValue = null; }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var m = Matrix4x4.TRS(localPositionValue, localRotationValue, localScaleValue);
                return parentValue != null ? parentValue.localToWorldMatrix * m : m;
            }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public Vector3 position
        {
            get { return parentValue != null ? parentValue.TransformPoint(localPositionValue) : localPositionValue; }
            set { localPosition = parentValue != null ? parentValue.InverseTransformPoint(value) : value; }
        }
        public Quaternion rotation
        {
            get { return parentValue != null ? parentValue.rotation * localRotationValue : localRotationValue; }
            set { localRotation = parentValue != null ? Quaternion.Inverse(parentValue.rotation) * value : value; }
        }
        public Vector3 eulerAngles { get { return rotation.eulerAngles; } set { rotation = Quaternion.Euler(value); } }
        public Vector3 lossyScale => parentValue != null ? Vector3.Scale(parentValue.lossyScale, localScaleValue) : localScaleValue;
        public Vector3 forward { get { return rotation * Vector3.forward; } set { rotation = Quaternion.LookRotation(value); } }
        public Vector3 right { get { return rotation * Vector3.right; } set { rotation = Quaternion.FromToRotation(Vector3.right, value); } }
        public Vector3 up { get { return rotation * Vector3.up; } set { rotation = Quaternion.FromToRotation(Vector3.up, value); } }

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }

        public Vector3 TransformPoint(Vector3 p) { return localToWorldMatrix.MultiplyPoint3x4(p); }
        public Vector3 InverseTransformPoint(Vector3 p) { return worldToLocalMatrix.MultiplyPoint3x4(p); }
        public Vector3 TransformDirection(Vector3 d) { return rotation * d; }
        public Vector3 InverseTransformDirection(Vector3 d) { return Quaternion.Inverse(rotation) * d; }
        public Vector3 InverseTransformVector(Vector3 v) { return worldToLocalMatrix.MultiplyVector(v); }

        public void Rotate(float x, float y, float z) { Rotate(new Vector3(x, y, z), Space.Self); }
        public void Rotate(float x, float y, float z, Space relativeTo) { Rotate(new Vector3(x, y, z), relativeTo); }
        public void Rotate(Vector3 eulers, Space relativeTo)
        {
            var q = Quaternion.Euler(eulers);
            if (relativeTo == Space.Self) localRotation = localRotationValue * q;
            else rotation = q * rotation;
        }
        public void LookAt(Vector3 worldPosition) { LookAt(worldPosition, Vector3.up); }
        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            var d = worldPosition - position;
            if (d.sqrMagnitude > 1e-12f) rotation = Quaternion.LookRotation(d, worldUp);
        }

        public Transform Find(string n)
        {
            if (n == null) return null;
            Transform t = this;
            foreach (var part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                Transform next = null;
                foreach (var c in t.children) if (c.name == part) { next = c; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }

        internal IEnumerable<T> GetComponentsInChildrenList<T>(bool includeInactive, bool firstOnly)
        {
            var result = new List<T>();
            Collect(this, includeInactive, result, firstOnly);
            return result;
        }
        static bool Collect<T>(Transform t, bool includeInactive, List<T> result, bool firstOnly)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return false;
            foreach (var c in t.gameObject.components)
            {
                if (c.destroyed || !(c is T item)) continue;
                result.Add(item);
                if (firstOnly) return true;
            }
            foreach (var child in t.children.ToArray())
                if (Collect(child, includeInactive, result, firstOnly) && firstOnly) return true;
            return false;
        }
        internal override Object StandInClone() { throw new InvalidOperationException("A transform is copied with its game object."); }
        internal void CopyLocalFrom(Transform source)
        {
            localPositionValue = source.localPositionValue; localRotationValue = source.localRotationValue; localScaleValue = source.localScaleValue;
        }
    }

    public enum Space { World, Self }

    /// <summary>Copies objects for Instantiate: a game object with its children and components.</summary>
    static class Instantiation
    {
        internal static Object Clone(Object original, Transform parent, bool worldSpace, Vector3? position, Quaternion? rotation)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject sourceGo = original as GameObject ?? (original as Component)?.gameObject;
            if (sourceGo == null)
            {
                var copy = original.StandInClone();
                copy.destroyed = false;
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<Object, Object>();
            var cloneGo = CopyTree(sourceGo, map);
            cloneGo.name = sourceGo.name + "(Clone)";
            foreach (var pair in map.ToArray())
            {
                if (pair.Key is MonoBehaviour from) CopySerialized(from, (MonoBehaviour)pair.Value, map);
                else if (pair.Value is Component c && !(c is Transform)) Remap(c, map);
            }
            var t = cloneGo.transform;
            if (position.HasValue)
            {
                t.SetParent(parent, false);
                t.position = position.Value; t.rotation = rotation.Value;
            }
            else if (parent != null)
            {
                if (worldSpace)
                {
                    var wp = sourceGo.transform.position; var wr = sourceGo.transform.rotation;
                    t.SetParent(parent, false);
                    t.position = wp; t.rotation = wr;
                }
                else t.SetParent(parent, false);
            }
            foreach (var go in Tree(cloneGo)) PlayerLoop.Register(go);
            foreach (var go in Tree(cloneGo)) foreach (var c in go.components.ToArray()) if (!(c is Transform)) { PlayerLoop.Register(c); c.StandInCloned(); }
            foreach (var go in Tree(cloneGo)) foreach (var c in go.components.ToArray()) if (!(c is Transform)) PlayerLoop.Awaken(c);
            return original is GameObject ? cloneGo : map[original];
        }
        static IEnumerable<GameObject> Tree(GameObject go)
        {
            yield return go;
            foreach (var c in go.transform.children.ToArray()) foreach (var g in Tree(c.gameObject)) yield return g;
        }
        static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source.name, false) { tag = source.tag, layer = source.layer };
            go.activeSelfValue = source.activeSelfValue;
            map[source] = go;
            map[source.transform] = go.transform;
            go.transform.CopyLocalFrom(source.transform);
            foreach (var c in source.components)
            {
                if (c is Transform || c.destroyed) continue;
                // A script is made anew (its initializers run) and gets its serialized fields later;
                // engine components are copied whole.
                var copy = c is MonoBehaviour ? (Component)Activator.CreateInstance(c.GetType(), true) : (Component)c.StandInClone();
                if (copy is MonoBehaviour mb) mb.enabledValue = ((MonoBehaviour)c).enabledValue;
                go.AttachClone(copy);
                map[c] = copy;
            }
            foreach (var child in source.transform.children)
            {
                var cc = CopyTree(child.gameObject, map);
                cc.transform.SetParentRaw(go.transform);
            }
            return go;
        }
        /// <summary>Copies the fields Unity would serialize (public or [SerializeField], not static,
        /// readonly or [NonSerialized]): engine objects by reference (moved to their copies inside
        /// the cloned tree), lists, arrays and [Serializable] classes by value.</summary>
        static void CopySerialized(object from, object to, Dictionary<Object, Object> map, int depth = 0)
        {
            for (var type = from.GetType(); type != null && type != typeof(MonoBehaviour) && type != typeof(object); type = type.BaseType)
                foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute)) || !f.IsPublic && !f.IsDefined(typeof(SerializeField))) continue;
                    if (!Serializable(f.FieldType)) continue;
                    f.SetValue(to, CopyValue(f.GetValue(from), map, depth));
                }
        }
        static bool Serializable(Type t)
        {
            // Any struct passes this check, but Unity serializes a user-defined struct only when
            // it is marked [Serializable]. Lists of lists and arrays of arrays also pass, and
            // Unity serializes neither.
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t.IsValueType || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return Serializable(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Serializable(t.GetGenericArguments()[0]);
            return t.IsClass && t.IsDefined(typeof(SerializableAttribute), false) && !typeof(Delegate).IsAssignableFrom(t);
        }
        static object CopyValue(object v, Dictionary<Object, Object> map, int depth)
        {
            switch (v)
            {
                // A null field stays null in the copy. Unity's serializer gives a field of a
                // [Serializable] class type a new instance instead of null.
                case null: return null;
                case Object o: return map.TryGetValue(o, out var to) ? to : o;
                case string _: return v;
                case Array a:
                    var arr = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) arr.SetValue(CopyValue(a.GetValue(i), map, depth), i);
                    return arr;
                case IList list when v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    var copy = (IList)Activator.CreateInstance(v.GetType());
                    foreach (var item in list) copy.Add(CopyValue(item, map, depth));
                    return copy;
            }
            var t = v.GetType();
            if (t.IsValueType || depth > 7) return v;
            var made = Activator.CreateInstance(t, true);
            CopySerialized(v, made, map, depth + 1);
            return made;
        }
        static void Remap(Component c, Dictionary<Object, Object> map)
        {
            for (var type = c.GetType(); type != null && type != typeof(Component); type = type.BaseType)
            {
                foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (typeof(Object).IsAssignableFrom(f.FieldType))
                    {
                        if (f.GetValue(c) is Object o && map.TryGetValue(o, out var to)) f.SetValue(c, to);
                    }
                    else if (f.FieldType.IsArray && typeof(Object).IsAssignableFrom(f.FieldType.GetElementType()))
                    {
                        if (!(f.GetValue(c) is Array a)) continue;
                        var copy = (Array)a.Clone();
                        for (int i = 0; i < copy.Length; i++)
                            if (copy.GetValue(i) is Object o && map.TryGetValue(o, out var to)) copy.SetValue(to, i);
                        f.SetValue(c, copy);
                    }
                }
            }
        }
    }
}
