// Stand-in for Unity's object model (UnityEngine): Object, GameObject, Component, Behaviour, MonoBehaviour,
// ScriptableObject, attributes, LayerMask, Time and Debug. Plain: no rendering; lifecycle runs through Engine.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public partial class Object
{
    private static int nextId;
    private int id = ++nextId;
    private string objectName = "";
    internal bool destroyed, dying;

    public string name
    {
        get => this is Component c ? c.go.objectName : objectName;
        set { if (this is Component c) c.go.objectName = value; else objectName = value; }
    }
    public int GetInstanceID() => id;
    public override int GetHashCode() => id;
    public override bool Equals(object other) => other is Object o ? Same(this, o) : other == null && destroyed;
    public override string ToString() => $"{name} ({GetType().FullName})";
    private static bool Same(Object a, Object b) => a is null ? b is null || b.destroyed : b is null ? a.destroyed : ReferenceEquals(a, b);
    public static bool operator ==(Object a, Object b) => Same(a, b);
    public static bool operator !=(Object a, Object b) => !Same(a, b);
    public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;

    /// <summary>Copy of an asset (Instantiate of a Mesh, Material, ...); subclasses deep-copy their collections.</summary>
    internal virtual Object Copy()
    {
        var c = (Object)MemberwiseClone();
        c.id = ++nextId; c.destroyed = c.dying = false;
        return c;
    }

    public static T Instantiate<T>(T original) where T : Object => (T)Engine.Clone(original, null, false, null, default);
    public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Engine.Clone(original, parent, false, null, default);
    public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Engine.Clone(original, parent, worldPositionStays, null, default);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Engine.Clone(original, null, false, position, rotation);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Engine.Clone(original, parent, false, position, rotation);
    public static void Destroy(Object obj) => Engine.Destroy(obj);
    public static void Destroy(Object obj, float t) => Engine.DestroyLater(obj, t);
    /// <summary>
    /// This stub does nothing, whereas Unity keeps the target's root object alive when a new scene
    /// loads.
    /// </summary>
    public static void DontDestroyOnLoad(Object target) { }
    public static T[] FindObjectsOfType<T>() where T : Object => Engine.Live.OfType<T>().Where(o => o && ((Component)(Object)o).go.activeInHierarchy).ToArray();
}

public partial class GameObject : Object
{
    internal readonly List<Component> components = new();
    internal bool self = true;
    public int layer;
    public string tag = "Untagged";
    public Transform transform { get; }

    public GameObject() : this("New Game Object") { }
    public GameObject(string name)
    {
        this.name = name;
        transform = new Transform { go = this };
        components.Add(transform);
    }
    public GameObject(string name, params Type[] components) : this(name) { foreach (var t in components) AddComponent(t); }

    public GameObject gameObject => this;
    public bool activeSelf => self;
    public bool activeInHierarchy => self && (transform.p is null || transform.p.go.activeInHierarchy);
    /// <summary>
    /// Here an undefined tag simply compares unequal and gives false, whereas Unity reports an
    /// error for a tag that is not defined.
    /// </summary>
    public bool CompareTag(string tag) => this.tag == tag;

    public void SetActive(bool value)
    {
        if (self == value) return;
        bool was = activeInHierarchy;
        self = value;
        if (was != activeInHierarchy) Engine.Toggle(this, !was);
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    public Component AddComponent(Type componentType)
    {
        var c = Engine.Attach(this, componentType);
        var r = c is ParticleSystem && GetComponent<ParticleSystemRenderer>() is null ? Engine.Attach(this, typeof(ParticleSystemRenderer)) : null;
        if (activeInHierarchy) { Engine.Wake(c); if (r) Engine.Wake(r); }
        return c;
    }

    public T GetComponent<T>() { foreach (var c in components) if (c is T t) return t; return default; }
    public Component GetComponent(Type type) { foreach (var c in components) if (type.IsInstanceOfType(c)) return c; return null; }
    public T[] GetComponents<T>() => components.OfType<T>().ToArray();
    public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
    public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
    public T[] GetComponentsInChildren<T>(bool includeInactive = false)
    {
        var list = new List<T>();
        if (includeInactive || activeInHierarchy) Collect(this, includeInactive, list);
        return list.ToArray();
    }
    private static void Collect<T>(GameObject g, bool all, List<T> list)
    {
        foreach (var c in g.components) if (c is T t) list.Add(t);
        foreach (var child in g.transform.children) if (all || child.go.self) Collect(child.go, all, list);
    }
    public T GetComponentInParent<T>(bool includeInactive = false)
    {
        for (var t = transform; !(t is null); t = t.p)
            if ((includeInactive || t.go.activeInHierarchy) && t.go.GetComponent<T>() is T found && found != null) return found;
        return default;
    }
}

public partial class Component : Object
{
    internal GameObject go;
    internal bool awoken, on;
    public GameObject gameObject => go;
    public Transform transform => go.transform;
    public string tag { get => go.tag; set => go.tag = value; }
    public bool CompareTag(string tag) => go.tag == tag;
    public T GetComponent<T>() => go.GetComponent<T>();
    public Component GetComponent(Type type) => go.GetComponent(type);
    public T[] GetComponents<T>() => go.GetComponents<T>();
    public bool TryGetComponent<T>(out T component) => go.TryGetComponent(out component);
    public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
    public T GetComponentInParent<T>(bool includeInactive = false) => go.GetComponentInParent<T>(includeInactive);
}

public partial class Behaviour : Component
{
    internal bool en = true;
    public bool enabled { get => en; set => Engine.SetEnabled(this, value); }
    public bool isActiveAndEnabled => en && awoken && go.activeInHierarchy;
}

public partial class MonoBehaviour : Behaviour
{
    internal bool started;
}

public partial class ScriptableObject : Object
{
    public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
    public static ScriptableObject CreateInstance(Type type) => (ScriptableObject)Engine.New(type);
}

[AttributeUsage(AttributeTargets.Field)] public sealed partial class SerializeField : Attribute { }

public partial struct LayerMask
{
    private static readonly string[] Names =
    {
        "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", null, null, "effect", "character", "piece", "terrain",
        "item", "ghost", "character_trigger", "static_solid", "piece_nonsolid", "character_ghost", "hitbox", "skybox", "Default_small",
        "WaterVolume", "weapon", "blocker", "pathblocker", "viewblock", "character_net", "character_noenv", "vehicle", "smoke", null, null
    };
    public int value;
    public static implicit operator int(LayerMask mask) => mask.value;
    public static implicit operator LayerMask(int intVal) => new LayerMask { value = intVal };
    /// <summary>
    /// The layer names come from the fixed table above in this stub, whereas Unity reads them from
    /// the project's layer settings. An unknown or null name gives -1, as in Unity.
    /// </summary>
    public static int NameToLayer(string layerName) => layerName == null ? -1 : Array.IndexOf(Names, layerName);
    public static int GetMask(params string[] layerNames)
    {
        int mask = 0;
        foreach (var n in layerNames) { int l = NameToLayer(n); if (l >= 0) mask |= 1 << l; }
        return mask;
    }
}

public static partial class Time
{
    public static double timeAsDouble { get; internal set; }
    public static float time => (float)timeAsDouble;
    public static double unscaledTimeAsDouble { get; internal set; }
    public static float deltaTime { get; internal set; } = 0.02f;
    public static float fixedDeltaTime { get; set; } = 0.02f;
    public static int frameCount { get; internal set; }
}

public static partial class Debug
{
    /// <summary>
    /// These three write to the process console instead of Unity's log and console window.
    /// </summary>
    public static void Log(object message) => Console.WriteLine(message);
    public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
    public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
}
