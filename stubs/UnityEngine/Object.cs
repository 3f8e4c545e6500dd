// Stand-in for UnityEngine.Object, GameObject and Component (not the real ones): ids, names, registry, destroy, clone, components.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.SceneManagement;

namespace UnityEngine;

/// <summary>
/// Only DontUnloadUnusedAsset is defined in this stub, while Unity's HideFlags has further flags.
/// </summary>
[Flags] public enum HideFlags { DontUnloadUnusedAsset = 32 }

public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

public class Object : Il2CppSystem.Object
{
    // Every live object, in creation order.
    internal static readonly LinkedList<Object> _all = new LinkedList<Object>();
    private static int _nextId;
    private static readonly List<(Object obj, float at)> _pendingDestroy = new List<(Object, float)>();

    [NonSerialized] private LinkedListNode<Object> _node;
    [NonSerialized] private readonly int _id;
    [NonSerialized] internal bool _destroyed;
    [NonSerialized] private string _name = "";
    [NonSerialized] private HideFlags _hideFlags;

    public Object() { _id = ++_nextId; _node = _all.AddLast(this); }

    public virtual string name { get => _name; set => _name = value ?? ""; }
    public HideFlags hideFlags { get => _hideFlags; set => _hideFlags = value; }
    public int GetInstanceID() => _id;

    internal static bool IsNull(Object o) => ReferenceEquals(o, null) || o._destroyed;
    public static bool operator ==(Object a, Object b) => IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b);
    public static bool operator !=(Object a, Object b) => !(a == b);
    public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);
    public override int GetHashCode() => _id;
    public override string ToString() => IsNull(this) ? "null" : $"{name} ({GetType().FullName})";

    // ---- destroy ----
    public static void Destroy(Object obj) => Destroy(obj, 0f);
    public static void Destroy(Object obj, float t) { if (!IsNull(obj)) _pendingDestroy.Add((obj, Time.time + t)); }
    /// <summary>
    /// The allowDestroyingAssets argument is ignored here, while Unity refuses to destroy an asset
    /// unless it is true.
    /// </summary>
    public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false) { if (!IsNull(obj)) obj.DestroyNow(); }

    internal virtual void DestroyNow() => MarkDestroyed();

    internal void MarkDestroyed()
    {
        if (_destroyed) return;
        _destroyed = true;
        if (_node != null) { _all.Remove(_node); _node = null; }
    }

    // End of frame: objects whose delay has run out go now.
    internal static void FlushDestroyed()
    {
        var due = _pendingDestroy.Where(p => p.at <= Time.time).ToList();
        _pendingDestroy.RemoveAll(p => p.at <= Time.time);
        foreach (var p in due) if (!IsNull(p.obj)) p.obj.DestroyNow();
    }

    internal static void ForgetAll()
    {
        foreach (Object o in _all) { o._destroyed = true; o._node = null; }
        _all.Clear();
        _pendingDestroy.Clear();
    }

    public static void DontDestroyOnLoad(Object target)
    {
        GameObject go = target as GameObject;
        // Only a GameObject is kept in this stub, so a component argument is silently ignored,
        // while Unity keeps the component's GameObject hierarchy.
        if (IsNull(go)) return;
        go.transform.root.gameObject._sceneHandle = SceneManager.DontDestroyHandle;
    }

    // ---- find ----
    // Live scene objects: GameObjects and components in loaded scenes (not assets).
    internal static IEnumerable<T> Live<T>(bool includeInactive)
    {
        foreach (Object o in _all.ToList())
        {
            if (!(o is T t) || o._destroyed) continue;
            GameObject go = o as GameObject ?? (o as Component)?.gameObject;
            if (go == null || !go.scene.isLoaded) continue;
            if (!includeInactive && !go.activeInHierarchy) continue;
            yield return t;
        }
    }

    public static T FindObjectOfType<T>(bool includeInactive = false) where T : Object => Live<T>(includeInactive).FirstOrDefault();
    public static Il2CppArrayBase<T> FindObjectsOfType<T>(bool includeInactive = false) where T : Object => new Il2CppReferenceArray<T>(Live<T>(includeInactive).ToArray());

    // ---- instantiate ----
    public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
    public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        => (T)CloneOf(original, parent, worldPositionStays, null);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        => (T)CloneOf(original, null, true, (position, rotation));

    private static Object CloneOf(Object original, Transform parent, bool worldStays, (Vector3 p, Quaternion r)? pose)
    {
        if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
        // Only GameObjects can be cloned in this stub, so passing a component throws an
        // InvalidCastException, while Unity clones the component's GameObject and returns the
        // matching component of the copy.
        return GameObject.CloneHierarchy((GameObject)original, parent, worldStays, pose);
    }

    private static readonly Dictionary<(Type, Type), FieldInfo[]> _fieldCache = new Dictionary<(Type, Type), FieldInfo[]>();

    // Copies the instance fields declared below 'stop' (exclusive), remapping references to objects in 'map'.
    internal static void CopyFields(object from, object to, Type stop, Dictionary<Object, Object> map)
    {
        Type type = from.GetType();
        if (!_fieldCache.TryGetValue((type, stop), out FieldInfo[] fields))
        {
            var list = new List<FieldInfo>();
            for (Type t = type; t != null && t != stop && t != typeof(object); t = t.BaseType)
                list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .Where(f => !f.IsNotSerialized && !f.IsInitOnly));
            _fieldCache[(type, stop)] = fields = list.ToArray();
        }
        foreach (FieldInfo f in fields)
        {
            object v = Remap(f.GetValue(from), map);
            if (v != Keep) f.SetValue(to, v);
        }
    }

    // Like Unity's serializer: values, strings, objects (remapped into the copy) and object arrays are copied;
    // other references (lists, dictionaries, delegates, ...) keep what the copy's constructor gave it.
    private static readonly object Keep = new object();
    private static object Remap(object value, Dictionary<Object, Object> map)
    {
        switch (value)
        {
            case null: return null;
            case Object o: return map != null && map.TryGetValue(o, out Object m) ? m : o;
            case string _: case ValueType _: case Il2CppSystem.Object _ when !(value is IEnumerable): return value;
            case Array a when a.GetType().GetElementType().IsClass:
                Array na = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) na.SetValue(Remap(a.GetValue(i), map), i);
                return na;
            // Unity's serializer also copies List<T> fields of serializable elements, which this
            // stub leaves as the constructor made them.
            default: return Keep;
        }
    }
}

// Scene object: a name, a layer, a tag, active state, a transform and components.
public sealed class GameObject : Object
{
    [NonSerialized] internal readonly List<Component> _components = new List<Component>();
    [NonSerialized] internal Transform _transform;
    [NonSerialized] internal int _sceneHandle;
    [NonSerialized] private bool _activeSelf = true;

    public GameObject(string name) : this(name, null) { }
    public GameObject(string name, params Type[] components)
    {
        this.name = name;
        _sceneHandle = SceneManager.HandleForNewObject();
        bool rect = components != null && components.Any(t => typeof(RectTransform).IsAssignableFrom(t));
        _transform = rect ? new RectTransform() : new Transform();
        _transform._gameObject = this;
        _components.Add(_transform);
        if (components != null)
            foreach (Type t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
    }

    public Transform transform => _transform;
    public int layer { get; set; }
    public string tag { get; set; } = "Untagged";
    public Scene scene => new Scene(IsNull(this) ? 0 : _transform.root.gameObject._sceneHandle);
    public bool activeSelf => _activeSelf;
    public bool activeInHierarchy
    {
        get
        {
            for (Transform t = _transform; t != null; t = t._parent) if (!t._gameObject._activeSelf) return false;
            return _transform.root.gameObject._sceneHandle != SceneManager.AssetHandle;
        }
    }

    public void SetActive(bool value)
    {
        if (_activeSelf == value) return;
        var before = Behaviours().Where(b => b.gameObject.activeInHierarchy).ToList();
        _activeSelf = value;
        MonoBehaviour.ActivationChanged(Behaviours(), before);
    }

    internal IEnumerable<Behaviour> Behaviours()
        => _transform.Subtree().SelectMany(t => t._gameObject._components.OfType<Behaviour>()).ToList();

    // ---- components ----
    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    public Component AddComponent(Il2CppSystem.Type type) => AddComponent(type.ManagedType);
    public Component AddComponent(Type type)
    {
        if (IsNull(this)) throw new NullReferenceException("AddComponent on a destroyed GameObject");
        if (typeof(Transform).IsAssignableFrom(type))
        {
            if (type == typeof(RectTransform) && !(_transform is RectTransform)) _transform.ReplaceWith(new RectTransform());
            return _transform;
        }
        var c = (Component)Activator.CreateInstance(type, true);
        Attach(c);
        return c;
    }

    internal void Attach(Component c)
    {
        c._gameObject = this;
        _components.Add(c);
        c.OnAttached();
        if (c is MonoBehaviour mb && activeInHierarchy) mb.Awaken();
    }

    public T GetComponent<T>() { foreach (Component c in _components) if (c is T t) return t; return default; }
    public Component GetComponent(Type type) => _components.FirstOrDefault(type.IsInstanceOfType);
    public Component GetComponent(Il2CppSystem.Type type) => GetComponent(type.ManagedType);

    public T GetComponentInChildren<T>(bool includeInactive = false) => Of<T>(_transform.Subtree(), includeInactive).FirstOrDefault();
    public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive = false) => Il2CppArrayBase<T>.Wrap(Of<T>(_transform.Subtree(), includeInactive).ToArray());
    public T GetComponentInParent<T>(bool includeInactive = false) => Of<T>(Parents(), includeInactive).FirstOrDefault();

    private IEnumerable<Transform> Parents() { for (Transform t = _transform; t != null; t = t._parent) yield return t; }
    private static IEnumerable<T> Of<T>(IEnumerable<Transform> ts, bool includeInactive)
        => ts.Where(t => includeInactive || t._gameObject.activeInHierarchy).SelectMany(t => t._gameObject._components.OfType<T>().ToList());

    // ---- find ----
    public static GameObject Find(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        // Only an exact name match is found here, while Unity treats a name containing '/' as a
        // path through the hierarchy.
        foreach (GameObject go in Live<GameObject>(false))
            if (go.name == name) return go;
        return null;
    }

    public static GameObject CreatePrimitive(PrimitiveType type) => Primitives.Create(type);

    // ---- destroy / clone ----
    internal override void DestroyNow()
    {
        if (_destroyed) return;
        foreach (Transform child in _transform._children.ToList()) child._gameObject.DestroyNow();
        foreach (Component c in _components.ToList()) if (!(c is Transform)) c.DestroyNow();
        _transform.DetachFromParent();
        _transform.MarkDestroyed();
        MarkDestroyed();
    }

    internal static GameObject CloneHierarchy(GameObject src, Transform parent, bool worldStays, (Vector3 p, Quaternion r)? pose)
    {
        var map = new Dictionary<Object, Object>();
        var pairs = new List<(GameObject from, GameObject to)>();
        GameObject Shell(GameObject from, GameObject toParent)
        {
            var go = new GameObject(from.name, from._transform is RectTransform ? new[] { typeof(RectTransform) } : null);
            go._activeSelf = from._activeSelf;
            go.layer = from.layer; go.tag = from.tag; go.hideFlags = from.hideFlags;
            go._sceneHandle = SceneManager.AssetHandle; // nothing wakes until the copy is complete
            if (toParent != null) { go._transform._parent = toParent._transform; toParent._transform._children.Add(go._transform); }
            map[from] = go; map[from._transform] = go._transform;
            pairs.Add((from, go));
            foreach (Component c in from._components)
            {
                if (c is Transform) continue;
                var nc = (Component)Activator.CreateInstance(c.GetType(), true);
                nc._gameObject = go;
                go._components.Add(nc);
                map[c] = nc;
            }
            foreach (Transform child in from._transform._children) Shell(child._gameObject, go);
            return go;
        }
        GameObject root = Shell(src, null);
        root.name = src.name + "(Clone)";
        foreach (var (from, to) in pairs)
        {
            CopyFields(from._transform, to._transform, typeof(Component), map);
            for (int i = 0; i < from._components.Count; i++)
                if (!(from._components[i] is Transform)) CopyFields(from._components[i], to._components[i], typeof(Component), map);
        }
        root._sceneHandle = SceneManager.HandleForNewObject();
        Transform rt = root._transform, st = src._transform;
        if (pose.HasValue) { rt._localPosition = pose.Value.p; rt._localRotation = pose.Value.r; }
        else if (parent == null || worldStays) { rt._localPosition = st.position; rt._localRotation = st.rotation; rt._localScale = st.lossyScale; }
        if (parent != null) rt.SetParent(parent, pose.HasValue || worldStays);
        foreach (var (_, to) in pairs)
            foreach (Component c in to._components.ToList()) c.OnAttached();
        if (root.activeInHierarchy)
            foreach (Behaviour b in root.Behaviours()) if (b is MonoBehaviour mb && mb.gameObject.activeInHierarchy) mb.Awaken();
        return root;
    }
}

public class Component : Object
{
    [NonSerialized] internal GameObject _gameObject;

    public GameObject gameObject => _gameObject;
    public Transform transform => _gameObject?._transform;
    public override string name { get => _gameObject?.name; set { if (_gameObject != null) _gameObject.name = value; } }
    public bool CompareTag(string t) => _gameObject.tag == t;

    internal virtual void OnAttached() { }

    public T GetComponent<T>() => _gameObject.GetComponent<T>();
    public T GetComponentInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentInChildren<T>(includeInactive);
    public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentsInChildren<T>(includeInactive);
    public T GetComponentInParent<T>(bool includeInactive = false) => _gameObject.GetComponentInParent<T>(includeInactive);

    internal override void DestroyNow()
    {
        if (_destroyed) return;
        if (this is Transform) { _gameObject?.DestroyNow(); return; }
        OnDestroying();
        _gameObject?._components.Remove(this);
        MarkDestroyed();
    }

    internal virtual void OnDestroying() { }
}
