// Stand-in for UnityEngine's Object: instance ids, names, equality with null once destroyed, Destroy (at the end of the
// frame), DestroyImmediate, Instantiate (a deep copy of a GameObject hierarchy) and FindObjectsByType; plus the small
// enums and attributes beside it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace UnityEngine;

[Flags]
public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
public enum FindObjectsInactive { Exclude, Include }
public enum FindObjectsSortMode { None, InstanceID }

[AttributeUsage(AttributeTargets.Class)]
public sealed class DefaultExecutionOrder : Attribute
{
    public DefaultExecutionOrder(int order) { this.order = order; }
    public int order { get; }
}

public class Object
{
    private static int s_nextId;
    [NonSerialized] internal int m_id = ++s_nextId;
    [NonSerialized] internal bool m_destroyed, m_destroyQueued;
    [NonSerialized] private string m_name = "";

    public string name { get => GetName(); set => SetName(value); }
    internal virtual string GetName() => m_name;
    internal virtual void SetName(string value) => m_name = value;
    public HideFlags hideFlags { get; set; }
    public int GetInstanceID() => m_id;

    private static bool IsNull(Object o) => (object)o == null || o.m_destroyed;
    public static bool operator ==(Object x, Object y) => IsNull(x) || IsNull(y) ? IsNull(x) && IsNull(y) : ReferenceEquals(x, y);
    public static bool operator !=(Object x, Object y) => !(x == y);
    public static implicit operator bool(Object exists) => !IsNull(exists);
    public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);
    public override int GetHashCode() => m_id;
    public override string ToString() => IsNull(this) ? "null" : name + " (" + GetType().FullName + ")";

    /// <summary>Takes effect at the end of the frame (Engine.Step); until then the object is still found and not null.</summary>
    public static void Destroy(Object obj)
    {
        if (IsNull(obj) || obj.m_destroyQueued) return;
        obj.m_destroyQueued = true;
        Engine.s_pending.Add(obj);
    }

    public static void DestroyImmediate(Object obj) { if (!IsNull(obj)) Engine.DestroyNow(obj); }

    public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);

    /// <summary>Objects in creation order; Exclude leaves out those on objects inactive in the hierarchy.</summary>
    public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
    {
        var found = new List<T>();
        foreach (GameObject go in Engine.s_objects.ToArray())
        {
            if (go.m_destroyed || findObjectsInactive == FindObjectsInactive.Exclude && !go.activeInHierarchy) continue;
            if (go is T t) found.Add(t);
            foreach (Component c in go.m_components) if (c is T ct) found.Add(ct);
        }
        return found.ToArray();
    }

    public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null);

    /// <summary>The copy keeps its local position, rotation and scale under the new parent.</summary>
    public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent);

    // Instantiate copies a GameObject hierarchy (or a component's, returning the copied component) like this:
    // every GameObject with its name, active state, layer and hideFlags; every component as a new instance of its
    // class (its constructor and field initializers run), then each instance field of the class and its base classes,
    // public or private, except [NonSerialized] ones: values and strings as they are; references to GameObjects and
    // components inside the hierarchy point at their copies, other Object references are shared; arrays and List<T>
    // are new, their elements copied by these rules; instances of [Serializable] classes outside the core library are
    // copied by these rules too; anything else (delegates, dictionaries, other classes) keeps what the copy's own
    // initializer made. Then each copied component's OnInstantiated(original) hook runs, the copy is parented, and
    // Awake/OnEnable run for its active behaviours. Other Objects (textures, sprites, materials) are copied shallowly.
    private static Object Clone(Object original, Transform parent)
    {
        if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
        GameObject source = original as GameObject ?? (original as Component)?.gameObject;
        if (source == null)
        {
            var shallow = (Object)original.MemberwiseClone();
            shallow.m_id = ++s_nextId;
            shallow.m_destroyQueued = false;
            shallow.name = original.name + "(Clone)";
            return shallow;
        }
        var map = new Dictionary<object, object>(ReferenceComparer.Instance);
        var pairs = new List<KeyValuePair<Component, Component>>();
        GameObject copy = CopyTree(source, map, pairs);
        foreach (var pair in pairs) CopyFields(pair.Key, pair.Value, pair.Key.GetType(), map);
        copy.name = source.name + "(Clone)";
        foreach (var pair in pairs) pair.Value.OnInstantiated(pair.Key);
        if (parent != null) copy.transform.SetParent(parent, false);
        else
        {
            copy.transform.position = source.transform.position;
            copy.transform.rotation = source.transform.rotation;
            Engine.Refresh(copy);
        }
        return (Object)map[original];
    }

    private static GameObject CopyTree(GameObject source, Dictionary<object, object> map, List<KeyValuePair<Component, Component>> pairs)
    {
        var go = new GameObject(source.name, true) { layer = source.layer, hideFlags = source.hideFlags };
        go.m_active = source.m_active;
        map[source] = go;
        foreach (Component c in source.m_components.ToArray())
        {
            var d = (Component)Activator.CreateInstance(c.GetType(), true);
            go.Attach(d);
            if (d is MonoBehaviour mb) Engine.s_behaviours.Add(mb);
            map[c] = d;
            pairs.Add(new KeyValuePair<Component, Component>(c, d));
        }
        foreach (Transform child in source.transform.m_children)
        {
            Transform t = CopyTree(child.gameObject, map, pairs).transform;
            t.m_parent = go.transform;
            go.transform.m_children.Add(t);
        }
        return go;
    }

    private static readonly Dictionary<Type, FieldInfo[]> s_fields = new Dictionary<Type, FieldInfo[]>();

    private static void CopyFields(object source, object target, Type type, Dictionary<object, object> map)
    {
        if (!s_fields.TryGetValue(type, out FieldInfo[] fields))
        {
            var list = new List<FieldInfo>();
            for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsNotSerialized) list.Add(f);
            s_fields[type] = fields = list.ToArray();
        }
        foreach (FieldInfo f in fields)
            if (TryCopy(f.GetValue(source), map, false, out object value)) f.SetValue(target, value);
    }

    private static bool TryCopy(object value, Dictionary<object, object> map, bool element, out object result)
    {
        result = value;
        if (value == null || value is string || value.GetType().IsValueType) return true;
        if (map.TryGetValue(value, out object mapped)) { result = mapped; return true; }
        if (value is Object) return true;
        Type type = value.GetType();
        if (value is Array array && type.GetArrayRank() == 1)
        {
            Array copy = Array.CreateInstance(type.GetElementType(), array.Length);
            map[value] = result = copy;
            for (int i = 0; i < array.Length; i++) { TryCopy(array.GetValue(i), map, true, out object item); copy.SetValue(item, i); }
            return true;
        }
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
        {
            var copy = (IList)Activator.CreateInstance(type);
            map[value] = result = copy;
            foreach (object item in (IList)value) { TryCopy(item, map, true, out object itemCopy); copy.Add(itemCopy); }
            return true;
        }
        if (type.IsSerializable && !(value is Delegate) && type.Assembly != typeof(object).Assembly)
        {
            object copy = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(type, true) : FormatterServices.GetUninitializedObject(type);
            map[value] = result = copy;
            CopyFields(value, copy, type, map);
            return true;
        }
        return element;
    }

    private sealed class ReferenceComparer : IEqualityComparer<object>
    {
        internal static readonly ReferenceComparer Instance = new ReferenceComparer();
        public new bool Equals(object x, object y) => ReferenceEquals(x, y);
        public int GetHashCode(object obj) => RuntimeHelpers.GetHashCode(obj);
    }
}
