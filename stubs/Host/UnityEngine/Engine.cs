// Stand-in for Unity's player loop: `Engine` (stand-in only) runs a frame when the host calls Step and resets the world
// for a test with Reset. Also the stand-ins for UnityEngine's Time, Coroutine, YieldInstruction, WaitForEndOfFrame and
// WaitForSeconds.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public static class Engine
{
    internal static readonly List<GameObject> s_objects = new List<GameObject>();
    internal static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
    internal static readonly List<Object> s_pending = new List<Object>();
    internal static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
    internal static bool s_inStep, s_inEndOfFrame;
    private static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();
    private static readonly Dictionary<Type, int> s_orders = new Dictionary<Type, int>();

    /// <summary>
    /// One frame: Start of behaviours not yet started; Update; coroutines (yield null, WaitForSeconds, a finished
    /// nested coroutine); LateUpdate; Canvas.willRenderCanvases; WaitForEndOfFrame coroutines; pending Destroys (OnDisable,
    /// OnDestroy); Input's per-frame state cleared; Time advanced. Behaviours run in [DefaultExecutionOrder] order, then
    /// in the order they were added.
    /// </summary>
    public static void Step(float deltaTime = 1f / 60f)
    {
        Time.deltaTime = Time.unscaledDeltaTime = deltaTime;
        s_inStep = true;
        try
        {
            foreach (MonoBehaviour b in Ordered()) if (b.m_live && !b.m_started) { b.m_started = true; b.Call("Start"); }
            foreach (MonoBehaviour b in Ordered()) if (b.m_live && b.m_started) b.Call("Update");
            RunCoroutines(false);
            foreach (MonoBehaviour b in Ordered()) if (b.m_live && b.m_started) b.Call("LateUpdate");
            Canvas.SendWillRenderCanvases();
            s_inEndOfFrame = true;
            RunCoroutines(true);
            s_inEndOfFrame = false;
            while (s_pending.Count > 0)
            {
                Object[] due = s_pending.ToArray();
                s_pending.Clear();
                foreach (Object o in due) DestroyNow(o);
            }
        }
        finally { s_inStep = s_inEndOfFrame = false; }
        Input.EndFrame();
        Time.Advance(deltaTime);
    }

    /// <summary>Destroys every object now (OnDisable/OnDestroy run) and resets Time, Input and the static registries.</summary>
    public static void Reset()
    {
        foreach (GameObject go in s_objects.ToArray()) if (!go.m_destroyed && go.m_transform?.m_parent == null) DestroyNow(go);
        // Whatever an OnDestroy made meanwhile, or queued, goes too.
        foreach (GameObject go in s_objects) { go.m_destroyed = true; foreach (Component c in go.m_components) c.m_destroyed = true; }
        foreach (Object o in s_pending) o.m_destroyed = true;
        s_objects.Clear();
        s_behaviours.Clear();
        s_pending.Clear();
        s_coroutines.Clear();
        s_inStep = s_inEndOfFrame = false;
        Canvas.ResetStatics();
        Application.ResetStatics();
        Input.Reset();
        Time.Reset();
    }

    private static List<MonoBehaviour> Ordered() => s_behaviours.OrderBy(b => Order(b.GetType())).ToList();

    private static int Order(Type type)
    {
        if (!s_orders.TryGetValue(type, out int order))
            s_orders[type] = order = (type.GetCustomAttributes(typeof(DefaultExecutionOrder), true).FirstOrDefault() as DefaultExecutionOrder)?.order ?? 0;
        return order;
    }

    internal static MethodInfo Method(Type type, string name)
    {
        if (s_methods.TryGetValue((type, name), out MethodInfo found)) return found;
        for (Type t = type; found == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            found = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
        return s_methods[(type, name)] = found;
    }

    /// <summary>Brings the behaviours under an object in line with its active state (Awake, OnEnable, OnDisable).</summary>
    internal static void Refresh(GameObject go)
    {
        if (go == null) return;
        var behaviours = new List<MonoBehaviour>();
        Collect(go.m_transform, behaviours);
        foreach (MonoBehaviour b in behaviours) Refresh(b);
    }

    private static void Collect(Transform t, List<MonoBehaviour> behaviours)
    {
        foreach (Component c in t.m_gameObject.m_components) if (c is MonoBehaviour b) behaviours.Add(b);
        foreach (Transform child in t.m_children) Collect(child, behaviours);
    }

    internal static void Refresh(MonoBehaviour b)
    {
        if (b.m_destroyed || b.m_gameObject == null) return;
        bool active = b.m_gameObject.activeInHierarchy;
        if (active && !b.m_awoken)
        {
            b.m_awoken = true;
            b.Call("Awake");
            if (b.m_destroyed) return;
            active = b.m_gameObject.activeInHierarchy;
        }
        bool live = active && b.enabled;
        if (live == b.m_live) return;
        b.m_live = live;
        if (!active) b.StopAllCoroutines();
        b.Call(live ? "OnEnable" : "OnDisable");
    }

    /// <summary>What Destroy does at the end of the frame: a GameObject goes with its components and children.</summary>
    internal static void DestroyNow(Object obj)
    {
        if (obj.m_destroyed) return;
        if (obj is GameObject go)
        {
            var objects = new List<GameObject>();
            Gather(go.m_transform, objects);
            var behaviours = new List<MonoBehaviour>();
            Collect(go.m_transform, behaviours);
            foreach (MonoBehaviour b in behaviours) if (b.m_live) { b.m_live = false; b.StopAllCoroutines(); b.Call("OnDisable"); }
            foreach (MonoBehaviour b in behaviours) if (b.m_awoken && !b.m_destroyed) b.Call("OnDestroy");
            go.m_transform.m_parent?.m_children.Remove(go.m_transform);
            foreach (GameObject g in objects)
            {
                g.m_destroyed = true;
                s_objects.Remove(g);
                foreach (Component c in g.m_components) c.m_destroyed = true;
            }
            foreach (MonoBehaviour b in behaviours) { b.StopAllCoroutines(); s_behaviours.Remove(b); }
        }
        else if (obj is Component c)
        {
            if (c is Transform) return;
            if (c is MonoBehaviour b)
            {
                if (b.m_live) { b.m_live = false; b.StopAllCoroutines(); b.Call("OnDisable"); }
                if (b.m_awoken) b.Call("OnDestroy");
                b.StopAllCoroutines();
                s_behaviours.Remove(b);
            }
            c.m_gameObject.m_components.Remove(c);
            c.m_destroyed = true;
        }
        else obj.m_destroyed = true;
    }

    private static void Gather(Transform t, List<GameObject> objects)
    {
        objects.Add(t.m_gameObject);
        foreach (Transform child in t.m_children) Gather(child, objects);
    }

    private static void RunCoroutines(bool endOfFrame)
    {
        foreach (Coroutine c in s_coroutines.ToArray())
        {
            if (c.m_done) continue;
            object wait = c.m_wait;
            bool due = endOfFrame
                ? wait is WaitForEndOfFrame && Time.frameCount >= c.m_frame
                : wait is Coroutine nested ? nested.m_done
                : wait is WaitForSeconds ? Time.frameCount >= c.m_frame && Time.time >= c.m_until
                : !(wait is WaitForEndOfFrame) && Time.frameCount >= c.m_frame;
            if (due) c.Advance();
        }
    }
}

public class YieldInstruction { }

public sealed class WaitForEndOfFrame : YieldInstruction { }

public sealed class WaitForSeconds : YieldInstruction
{
    internal readonly float m_Seconds;
    public WaitForSeconds(float seconds) { m_Seconds = seconds; }
}

/// <summary>A running routine; yielding another Coroutine or an IEnumerator waits for it to finish.</summary>
public sealed class Coroutine : YieldInstruction
{
    internal readonly MonoBehaviour m_owner;
    internal readonly IEnumerator m_routine;
    internal bool m_done;
    internal object m_wait;
    internal int m_frame;
    internal float m_until;

    internal Coroutine(MonoBehaviour owner, IEnumerator routine) { m_owner = owner; m_routine = routine; }

    internal void Advance()
    {
        bool more;
        try { more = m_routine.MoveNext(); }
        catch (Exception e) { Debug.LogException(e); more = false; }
        if (!more || m_done)
        {
            Finish();
            // A routine waiting for this one goes on at once, as the nested routine ends.
            if (!more) foreach (Coroutine waiting in Engine.s_coroutines.ToArray()) if (waiting.m_wait == this && !waiting.m_done) waiting.Advance();
            return;
        }
        object wait = m_routine.Current;
        if (wait is IEnumerator nested) wait = m_owner.StartCoroutine(nested);
        m_wait = wait;
        // The host's input between frames belongs to the next Step (as the event system's Update): `yield return null`
        // resumes in the frame after that one, WaitForEndOfFrame at its end (or the next frame's, when yielded there).
        m_frame = Time.frameCount + (wait is WaitForEndOfFrame ? (Engine.s_inEndOfFrame ? 1 : 0) : 1);
        if (wait is WaitForSeconds seconds) m_until = Time.time + seconds.m_Seconds;
    }

    internal void Finish()
    {
        m_done = true;
        Engine.s_coroutines.Remove(this);
    }
}

/// <summary>Simulated clock advanced by Engine.Step: frame 0 runs at time 0.</summary>
public static class Time
{
    public static int frameCount { get; private set; }
    public static float time { get; private set; }
    public static float unscaledTime { get; private set; }
    public static float deltaTime { get; internal set; } = 1f / 60f;
    public static float unscaledDeltaTime { get; internal set; } = 1f / 60f;

    internal static void Advance(float deltaTime)
    {
        frameCount++;
        time += deltaTime;
        unscaledTime += deltaTime;
    }

    internal static void Reset()
    {
        frameCount = 0;
        time = unscaledTime = 0f;
        deltaTime = unscaledDeltaTime = 1f / 60f;
    }
}
