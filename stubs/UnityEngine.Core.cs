// Stand-in for Unity's object model and player loop: objects, components, transforms with parents,
// Awake, coroutines, Instantiate and Destroy, and Engine.RunFrame, the one call that runs a frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.AI;

namespace UnityEngine;

public enum HideFlags { None = 0, HideAndDontSave = 61 }
public enum FindObjectsSortMode { None }

public class Object
{
    static int _nextId;
    int _id = ++_nextId;
    internal bool destroyed;
    string _name;

    public virtual string name { get => _name; set => _name = value; }
    public HideFlags hideFlags { get; set; }
    public int GetInstanceID() => _id;

    // A destroyed object compares equal to null, as in Unity.
    public static bool operator ==(Object a, Object b)
    {
        bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
        return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
    }
    public static bool operator !=(Object a, Object b) => !(a == b);

    internal Object CloneShallow()
    {
        var o = (Object)MemberwiseClone();
        o._id = ++_nextId;
        return o;
    }

    /// <summary>Destroyed at the end of the frame.</summary>
    public static void Destroy(Object obj) { if (obj is not null) Engine.DestroyQueue.Add(obj); }
    // Nothing loads scenes here, so every object outlives them already.
    public static void DontDestroyOnLoad(Object target) { }

    public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Component =>
        Engine.Objects.Where(g => !g.destroyed && g.activeInHierarchy).SelectMany(g => g.Components.OfType<T>()).ToArray();
    public static T FindAnyObjectByType<T>() where T : Component => FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault();

    /// <summary>Clones the object's whole hierarchy and its components; references inside it point at the clones.</summary>
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
    {
        GameObject src = original as GameObject ?? ((Component)(Object)original).gameObject;
        var map = new Dictionary<Object, Object>();
        GameObject copy = Clone(src, null, map);
        copy.transform.SetPositionAndRotation(position, rotation);
        foreach (Object o in map.Values)
            if (o is Component c && c is not Transform) Remap(c, map);
        if (copy.activeInHierarchy) Engine.Wake(copy);
        return (T)map[original];
    }

    static GameObject Clone(GameObject src, Transform parent, Dictionary<Object, Object> map)
    {
        // The root clone keeps the source's name here, unlike Unity, which appends "(Clone)" to
        // it.
        var go = new GameObject(src.name) { layer = src.layer, hideFlags = src.hideFlags };
        go.activeSelfField = src.activeSelf;
        map[src] = go;
        map[src.transform] = go.transform;
        go.transform.SetParent(parent, false);
        go.transform.localPosition = src.transform.localPosition;
        go.transform.localRotation = src.transform.localRotation;
        go.transform.localScale = src.transform.localScale;
        foreach (Component c in src.Components.Where(c => c is not Transform))
        {
            // MemberwiseClone copies every field, private and non-serialized ones included, where
            // Unity copies only serialized fields and leaves the rest at their initial values.
            var copy = (Component)c.CloneShallow();
            copy.gameObject = go;
            copy.awoken = false;
            go.Components.Add(copy);
            map[c] = copy;
        }
        foreach (Transform child in src.transform.Children.ToList()) Clone(child.gameObject, go.transform, map);
        return go;
    }

    static void Remap(Component c, Dictionary<Object, Object> map)
    {
        // Only fields holding a single Object or a Transform array are pointed at the clones;
        // lists and other arrays keep referencing the originals, unlike Unity, which remaps every
        // serialized reference inside the cloned hierarchy.
        for (Type t = c.GetType(); t != typeof(Component); t = t.BaseType)
            foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                object v = f.GetValue(c);
                if (v is Object o && map.TryGetValue(o, out Object n)) f.SetValue(c, n);
                else if (v is Transform[] arr) f.SetValue(c, arr.Select(x => x != null && map.TryGetValue(x, out Object m) ? (Transform)m : x).ToArray());
            }
    }
}

public sealed class GameObject : Object
{
    internal readonly List<Component> Components = new();
    internal bool activeSelfField = true;

    public Transform transform { get; }
    public int layer { get; set; }

    public GameObject(string name = "New Game Object")
    {
        this.name = name;
        transform = new Transform { gameObject = this, awoken = true };
        Components.Add(transform);
        Engine.Objects.Add(this);
    }

    public bool activeSelf => activeSelfField;
    public bool activeInHierarchy => activeSelfField && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

    public void SetActive(bool value)
    {
        activeSelfField = value;
        if (activeInHierarchy) Engine.Wake(this);
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    public Component AddComponent(Type type)
    {
        var c = (Component)Activator.CreateInstance(type, true);
        c.gameObject = this;
        Components.Add(c);
        if (activeInHierarchy) Engine.Wake(c);
        return c;
    }

    public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);
}

public class Component : Object
{
    internal bool awoken;
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
    public override string name { get => gameObject.name; set => gameObject.name = value; }

    public T GetComponent<T>() => gameObject.GetComponent<T>();
    public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;

    /// <summary>This object first, then each parent up to the root.</summary>
    public T GetComponentInParent<T>()
    {
        for (Transform t = transform; t is not null; t = t.parent)
            if (t.GetComponent<T>() is T found) return found;
        return default;
    }

    public T[] GetComponentsInChildren<T>(bool includeInactive = false)
    {
        var list = new List<T>();
        void Walk(Transform t)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            list.AddRange(t.gameObject.Components.OfType<T>());
            foreach (Transform c in t.Children) Walk(c);
        }
        Walk(transform);
        return list.ToArray();
    }
}

public sealed class Transform : Component
{
    internal readonly List<Transform> Children = new();
    public Transform parent { get; private set; }
    public Vector3 localPosition { get; set; }
    public Quaternion localRotation { get; set; } = Quaternion.identity;
    public Vector3 localScale { get; set; } = Vector3.one;

    public Transform root => parent is null ? this : parent.root;

    public void SetParent(Transform newParent, bool worldPositionStays)
    {
        Vector3 p = position; Quaternion r = rotation;
        parent?.Children.Remove(this);
        parent = newParent;
        newParent?.Children.Add(this);
        if (worldPositionStays) { position = p; rotation = r; }
    }

    public Vector3 lossyScale => parent is null ? localScale : Vector3.Scale(parent.lossyScale, localScale);

    public Vector3 position
    {
        get => parent is null ? localPosition : parent.TransformPoint(localPosition);
        set => localPosition = parent is null ? value : parent.InverseTransformPoint(value);
    }

    public Quaternion rotation
    {
        get => parent is null ? localRotation : parent.rotation * localRotation;
        set => localRotation = parent is null ? value : Quaternion.Inverse(parent.rotation) * value;
    }

    public Vector3 forward => rotation * Vector3.forward;
    public Vector3 up => rotation * Vector3.up;
    public Vector3 right => rotation * Vector3.right;

    public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }

    public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
    public Vector3 InverseTransformPoint(Vector3 p)
    {
        Vector3 s = lossyScale, l = Quaternion.Inverse(rotation) * (p - position);
        return new Vector3(l.x / s.x, l.y / s.y, l.z / s.z);
    }
}

public class Behaviour : Component
{
    public bool enabled { get; set; } = true;
}

public class MonoBehaviour : Behaviour
{
    /// <summary>Runs at once up to its first yield, then on from the frame's coroutine step.</summary>
    public Coroutine StartCoroutine(IEnumerator routine)
    {
        var c = new Coroutine(this, routine);
        Engine.Coroutines.Add(c);
        c.Step();
        return c;
    }
}

public sealed class Coroutine
{
    internal readonly MonoBehaviour Owner;
    internal readonly int StartFrame = Time.frameCount;
    readonly Stack<IEnumerator> _stack = new();
    AsyncOperation _waitFor;

    internal Coroutine(MonoBehaviour owner, IEnumerator routine) { Owner = owner; _stack.Push(routine); }

    internal bool Done => _stack.Count == 0;
    internal bool Waiting => _waitFor != null && !_waitFor.isDone;

    internal void Step()
    {
        _waitFor = null;
        while (_stack.Count > 0)
        {
            IEnumerator top = _stack.Peek();
            if (!top.MoveNext()) { _stack.Pop(); continue; }
            // A nested IEnumerator runs at once; anything else waits for a later frame.
            if (top.Current is IEnumerator nested) { _stack.Push(nested); continue; }
            _waitFor = top.Current as AsyncOperation;
            return;
        }
    }
}

public class AsyncOperation
{
    public bool isDone { get; internal set; }
}

public static class Time
{
    public static float deltaTime { get; private set; }
    public static float time { get; private set; }
    public static int frameCount { get; private set; }

    internal static void Advance(float dt) { deltaTime = dt; time += dt; frameCount++; }
}

public sealed class Camera : Behaviour
{
    /// <summary>
    /// Returns any active camera, unlike Unity, which returns the first enabled camera tagged
    /// MainCamera.
    /// </summary>
    public static Camera main => Object.FindAnyObjectByType<Camera>();
}

/// <summary>The stand-in's player loop.</summary>
public static class Engine
{
    internal static readonly List<GameObject> Objects = new();
    internal static readonly List<Coroutine> Coroutines = new();
    internal static readonly List<Object> DestroyQueue = new();
    static readonly Dictionary<(Type, string), MethodInfo> Messages = new();

    /// <summary>Time, Update, coroutines, NavMesh agents, physics, LateUpdate, then destroys.</summary>
    public static void RunFrame(float deltaTime)
    {
        Time.Advance(deltaTime);
        // Only Update and LateUpdate run as messages; Start, FixedUpdate, OnEnable and OnDisable
        // are never sent, unlike Unity.
        Send("Update");
        foreach (Coroutine c in Coroutines.ToList())
        {
            if (c.Owner == null || c.Done) { Coroutines.Remove(c); continue; }
            // A coroutine whose owner's object is inactive only pauses here and goes on once the
            // object is active again, where Unity stops coroutines when their object is
            // deactivated.
            if (c.StartFrame < Time.frameCount && !c.Waiting && c.Owner.gameObject.activeInHierarchy) c.Step();
        }
        foreach (NavMeshAgent a in Object.FindObjectsByType<NavMeshAgent>(FindObjectsSortMode.None)) a.Step(deltaTime);
        Physics.Step(deltaTime);
        Send("LateUpdate");
        foreach (Object o in DestroyQueue.ToList()) Kill(o);
        DestroyQueue.Clear();
    }

    static void Send(string message)
    {
        foreach (GameObject g in Objects.ToList())
            if (!g.destroyed && g.activeInHierarchy)
                foreach (MonoBehaviour b in g.Components.OfType<MonoBehaviour>().ToList())
                    if (b.enabled && !b.destroyed) Invoke(b, message);
    }

    /// <summary>Calls a message method such as Update or OnTriggerEnter, if the component has one.</summary>
    internal static void Invoke(Component c, string message, params object[] args)
    {
        Type t = c.GetType();
        if (!Messages.TryGetValue((t, message), out MethodInfo m))
            Messages[(t, message)] = m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        m?.Invoke(c, args);
    }

    /// <summary>Awake for each component of the active hierarchy that has not had it yet.</summary>
    internal static void Wake(GameObject g)
    {
        foreach (Component c in g.GetComponentsInChildren<Component>()) Wake(c);
    }

    internal static void Wake(Component c)
    {
        if (c.awoken) return;
        c.awoken = true;
        if (c is MonoBehaviour) Invoke(c, "Awake");
    }

    static void Kill(Object o)
    {
        // Destroying sends no OnDisable or OnDestroy message, unlike Unity.
        if (o.destroyed) return;
        if (o is GameObject g)
        {
            foreach (Transform child in g.transform.Children.ToList()) Kill(child.gameObject);
            g.transform.SetParent(null, false);
            foreach (Component c in g.Components) c.destroyed = true;
            Objects.Remove(g);
        }
        else if (o is Component c) c.gameObject.Components.Remove(c);
        o.destroyed = true;
    }
}
