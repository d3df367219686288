// Stand-in for UnityEngine's GameObject, Component, Behaviour and MonoBehaviour: components on an object in a hierarchy,
// active state, the component searches (self, children, parents), enabled state and coroutines. The lifecycle calls
// (Awake, OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy) are made by Engine.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine;

public sealed class GameObject : Object
{
    [NonSerialized] internal readonly List<Component> m_components = new List<Component>();
    [NonSerialized] internal Transform m_transform;
    [NonSerialized] internal bool m_active = true;

    public GameObject() : this("New Game Object") { }

    /// <summary>A RectTransform among the types replaces the Transform; the others are added in order.</summary>
    public GameObject(string name, params Type[] components)
    {
        this.name = name;
        Engine.s_objects.Add(this);
        Attach(Array.IndexOf(components, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform());
        foreach (Type type in components) AddComponent(type);
    }

    internal GameObject(string name, bool bare) { this.name = name; Engine.s_objects.Add(this); }

    public Transform transform => m_transform;
    public int layer { get; set; }
    public bool activeSelf => m_active;
    public bool activeInHierarchy => m_active && (m_transform?.m_parent == null || m_transform.m_parent.m_gameObject.activeInHierarchy);

    public void SetActive(bool value)
    {
        if (m_active == value) return;
        m_active = value;
        Engine.Refresh(this);
    }

    internal void Attach(Component c)
    {
        c.m_gameObject = this;
        m_components.Add(c);
        if (c is Transform t && m_transform == null) m_transform = t;
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    /// <summary>Awake, then OnEnable, run at once when the object is active in the hierarchy.</summary>
    public Component AddComponent(Type componentType)
    {
        if (typeof(Transform).IsAssignableFrom(componentType))
            return componentType == typeof(RectTransform) && !(m_transform is RectTransform) ? ToRectTransform() : m_transform;
        var c = (Component)Activator.CreateInstance(componentType, true);
        Attach(c);
        c.OnAdded();
        if (c is MonoBehaviour mb) { Engine.s_behaviours.Add(mb); Engine.Refresh(mb); }
        return c;
    }

    private RectTransform ToRectTransform()
    {
        Transform old = m_transform;
        var rect = new RectTransform { m_gameObject = this, m_parent = old.m_parent, m_children = old.m_children };
        rect.m_localRotation = old.m_localRotation;
        rect.m_localScale = old.m_localScale;
        foreach (Transform child in rect.m_children) child.m_parent = rect;
        if (old.m_parent != null) old.m_parent.m_children[old.m_parent.m_children.IndexOf(old)] = rect;
        m_components[m_components.IndexOf(old)] = rect;
        m_transform = rect;
        old.m_destroyed = true;
        return rect;
    }

    public Component GetComponent(Type type)
    {
        foreach (Component c in m_components) if (type.IsInstanceOfType(c)) return c;
        return null;
    }

    public T GetComponent<T>() => GetComponent(typeof(T)) is T t ? t : default;

    public T[] GetComponents<T>()
    {
        var found = new List<T>();
        foreach (Component c in m_components) if (c is T t) found.Add(t);
        return found.ToArray();
    }


    public T GetComponentInChildren<T>(bool includeInactive = false)
    {
        var found = new List<T>();
        Children(m_transform, includeInactive, ParentActive(), found, true);
        return found.Count > 0 ? found[0] : default;
    }

    public T[] GetComponentsInChildren<T>(bool includeInactive = false) { var found = new List<T>(); GetComponentsInChildren(includeInactive, found); return found.ToArray(); }
    public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); Children(m_transform, includeInactive, ParentActive(), results, false); }

    public T GetComponentInParent<T>(bool includeInactive = false)
    {
        var found = new List<T>();
        Parents(includeInactive, found, true);
        return found.Count > 0 ? found[0] : default;
    }

    public T[] GetComponentsInParent<T>(bool includeInactive = false) { var found = new List<T>(); GetComponentsInParent(includeInactive, found); return found.ToArray(); }
    public void GetComponentsInParent<T>(bool includeInactive, List<T> results) { results.Clear(); Parents(includeInactive, results, false); }

    private bool ParentActive() => m_transform.m_parent == null || m_transform.m_parent.m_gameObject.activeInHierarchy;

    // Depth first, the object itself before its children; objects inactive in the hierarchy only when asked.
    private static void Children<T>(Transform t, bool includeInactive, bool parentActive, List<T> found, bool first)
    {
        bool active = parentActive && t.m_gameObject.m_active;
        if (!active && !includeInactive) return;
        foreach (Component c in t.m_gameObject.m_components) if (c is T x) { found.Add(x); if (first) return; }
        foreach (Transform child in t.m_children)
        {
            Children(child, includeInactive, active, found, first);
            if (first && found.Count > 0) return;
        }
    }

    private void Parents<T>(bool includeInactive, List<T> found, bool first)
    {
        for (Transform t = m_transform; t != null; t = t.m_parent)
        {
            if (!includeInactive && !t.m_gameObject.activeInHierarchy) continue;
            foreach (Component c in t.m_gameObject.m_components) if (c is T x) { found.Add(x); if (first) return; }
        }
    }
}

public class Component : Object
{
    [NonSerialized] internal GameObject m_gameObject;

    public GameObject gameObject => m_gameObject;
    public Transform transform => m_gameObject?.m_transform;
    internal override string GetName() => m_gameObject != null ? m_gameObject.name : base.GetName();
    internal override void SetName(string value) { if (m_gameObject != null) m_gameObject.name = value; else base.SetName(value); }

    /// <summary>Hook for stand-ins: runs right after AddComponent attached the component, before Awake.</summary>
    internal virtual void OnAdded() { }

    /// <summary>Hook for stand-ins: runs on a component made by Instantiate after its fields were copied, before Awake.</summary>
    internal virtual void OnInstantiated(Component original) { }

    public Component GetComponent(Type type) => m_gameObject.GetComponent(type);
    public T GetComponent<T>() => m_gameObject.GetComponent<T>();
    public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
    public T GetComponentInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
    public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => m_gameObject.GetComponentsInChildren(includeInactive, results);
    public T GetComponentInParent<T>(bool includeInactive = false) => m_gameObject.GetComponentInParent<T>(includeInactive);
    public T[] GetComponentsInParent<T>(bool includeInactive = false) => m_gameObject.GetComponentsInParent<T>(includeInactive);
    public void GetComponentsInParent<T>(bool includeInactive, List<T> results) => m_gameObject.GetComponentsInParent(includeInactive, results);
}

public class Behaviour : Component
{
    private bool m_Enabled = true;

    /// <summary>On a MonoBehaviour a change runs OnEnable/OnDisable when its object is active in the hierarchy.</summary>
    public bool enabled
    {
        get => m_Enabled;
        set
        {
            if (m_Enabled == value) return;
            m_Enabled = value;
            if (this is MonoBehaviour mb && m_gameObject != null) Engine.Refresh(mb);
        }
    }

    public bool isActiveAndEnabled => m_Enabled && m_gameObject != null && m_gameObject.activeInHierarchy;
}

/// <summary>
/// Lifecycle methods are found by name (private or public, on the class or a base class) and called by Engine. Start may
/// be a coroutine. An exception in one is logged (Debug.LogException) and the frame goes on.
/// </summary>
public class MonoBehaviour : Behaviour
{
    [NonSerialized] internal bool m_awoken, m_started, m_live;

    /// <summary>Runs the routine to its first yield now. On an object inactive in the hierarchy it logs an error and returns null.</summary>
    public Coroutine StartCoroutine(IEnumerator routine)
    {
        if (routine == null) throw new NullReferenceException("routine is null");
        if (m_gameObject == null || !m_gameObject.activeInHierarchy)
        {
            Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
            return null;
        }
        var coroutine = new Coroutine(this, routine);
        Engine.s_coroutines.Add(coroutine);
        coroutine.Advance();
        return coroutine;
    }

    public void StopCoroutine(Coroutine routine) { if (routine != null && routine.m_owner == this) routine.Finish(); }

    public void StopAllCoroutines()
    {
        foreach (Coroutine c in Engine.s_coroutines.ToArray()) if (c.m_owner == this) c.Finish();
    }

    internal void Call(string method)
    {
        System.Reflection.MethodInfo m = Engine.Method(GetType(), method);
        if (m == null) return;
        try
        {
            if (m.Invoke(this, null) is IEnumerator routine && m_gameObject.activeInHierarchy) StartCoroutine(routine);
        }
        catch (System.Reflection.TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
    }
}
