/*
 * Stand-in for the Unity engine: objects in a hierarchy of transforms, components looked up by
 * type, Instantiate that copies a hierarchy with its components and data, MonoBehaviour events
 * run by a frame step that the host calls, and the math, handed on to System.Numerics.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using N = System.Numerics;

namespace UnityEngine;

public class Object
{
    private static readonly MethodInfo Clone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

    public virtual string name { get; set; } = "";

    /// <summary>
    /// Destruction happens at once in this stub, whereas Unity's Destroy waits until the end of the
    /// current frame.
    /// </summary>
    public static void Destroy(Object obj) => DestroyImmediate(obj);

    /// <summary>
    /// This stub sends no OnDisable or OnDestroy message, while Unity does; a destroyed GameObject
    /// is only detached from its parent, and its behaviours are taken off the Start and Update
    /// lists.
    /// </summary>
    public static void DestroyImmediate(Object obj)
    {
        if (obj is Component component)
        {
            component.gameObject.components.Remove(component);
            MonoBehaviour.Stop(component);
            return;
        }

        GameObject go = (GameObject)obj;
        go.transform.SetParent(null, false);
        foreach (Component c in go.GetComponentsInChildren<Component>(true))
        {
            MonoBehaviour.Stop(c);
        }
    }

    public static T Instantiate<T>(T original) where T : Object
    {
        Dictionary<Object, Object> map = [];
        CloneTree(original as GameObject ?? ((Component)(Object)original).gameObject, null, map);
        foreach (Component c in map.Values.OfType<Component>().Where(c => c is not Transform).ToList())
        {
            CopyFields(c, map);
            (c as MonoBehaviour)?.Wake();
        }
        return (T)map[original];
    }

    private static GameObject CloneTree(GameObject source, Transform parent, Dictionary<Object, Object> map)
    {
        // The copy keeps the source's name, whereas Unity adds "(Clone)" to the name of the copied
        // root.
        GameObject copy = new(source.name) { layer = source.layer };
        map[source] = copy;
        map[source.transform] = copy.transform;
        copy.transform.SetParent(parent, false);
        copy.transform.localPosition = source.transform.localPosition;
        copy.transform.localRotation = source.transform.localRotation;
        copy.transform.localScale = source.transform.localScale;
        foreach (Component c in source.components.Where(c => c is not Transform))
        {
            Component clone = (Component)Clone.Invoke(c, null);
            clone.gameObject = copy;
            copy.components.Add(clone);
            map[c] = clone;
        }
        foreach (Transform child in source.transform.children.ToList())
        {
            CloneTree(child.gameObject, copy.transform, map);
        }
        return copy;
    }

    // As the engine serializes: references into the copied hierarchy point at the copies, other
    // objects are shared, and serializable data (classes, lists, arrays) is copied by value.
    private static object Copy(object value, Dictionary<Object, Object> map)
    {
        if (value is Object obj)
        {
            return map.TryGetValue(obj, out Object copy) ? copy : obj;
        }
        if (value is Array array)
        {
            Array copy = (Array)array.Clone();
            for (int i = 0; i < copy.Length; i++)
            {
                copy.SetValue(Copy(copy.GetValue(i), map), i);
            }
            return copy;
        }
        if (value == null || value is string || value is Delegate || value.GetType().IsPrimitive || value.GetType().IsEnum || (value.GetType().Attributes & TypeAttributes.Serializable) == 0)
        {
            return value;
        }
        object clone = Clone.Invoke(value, null);
        CopyFields(clone, map);
        return clone;
    }

    private static void CopyFields(object target, Dictionary<Object, Object> map)
    {
        for (Type type = target.GetType(); type != typeof(Component) && type != typeof(object); type = type.BaseType)
        {
            foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                field.SetValue(target, Copy(field.GetValue(target), map));
            }
        }
    }
}

public sealed class GameObject : Object
{
    internal readonly List<Component> components = [];

    public GameObject(string name = "GameObject")
    {
        this.name = name;
        Transform t = new() { gameObject = this };
        components.Add(t);
        transform = t;
    }

    public int layer { get; set; }
    public Transform transform { get; }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    public Component AddComponent(Type type)
    {
        Component c = (Component)Activator.CreateInstance(type, true);
        c.gameObject = this;
        components.Add(c);
        (c as MonoBehaviour)?.Wake();
        return c;
    }

    public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
    public T[] GetComponents<T>() => components.OfType<T>().ToArray();
    public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

    /// <summary>
    /// includeInactive is ignored because this stub has no active state, so every object in the
    /// tree is searched; Unity skips inactive objects when the flag is false.
    /// </summary>
    public T[] GetComponentsInChildren<T>(bool includeInactive) =>
        GetComponents<T>().Concat(transform.children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;

    public override string name { get => gameObject.name; set => gameObject.name = value; }

    public T GetComponent<T>() => gameObject.GetComponent<T>();
    public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);

    public bool TryGetComponent<T>(out T component)
    {
        component = GetComponent<T>();
        return component != null;
    }

    public T GetComponentInParent<T>()
    {
        for (Transform t = transform; t != null; t = t.parent)
        {
            if (t.GetComponent<T>() is T found)
            {
                return found;
            }
        }
        return default;
    }
}

public sealed class Transform : Component
{
    internal readonly List<Transform> children = [];

    public Transform parent { get; private set; }
    public Vector3 localPosition { get; set; }
    public Quaternion localRotation { get; set; } = Quaternion.identity;
    public Vector3 localScale { get; set; } = Vector3.one;
    public int childCount => children.Count;

    public Matrix4x4 localToWorldMatrix => new(N.Matrix4x4.CreateScale(localScale) * N.Matrix4x4.CreateFromQuaternion(localRotation) * N.Matrix4x4.CreateTranslation(localPosition) * (parent?.localToWorldMatrix.m ?? N.Matrix4x4.Identity));
    public Matrix4x4 worldToLocalMatrix => N.Matrix4x4.Invert(localToWorldMatrix.m, out N.Matrix4x4 inverse) ? new(inverse) : default;

    public Transform GetChild(int index) => children[index];

    public Transform Find(string path)
    {
        Transform t = this;
        foreach (string part in path.Split('/'))
        {
            t = t?.children.Find(c => c.name == part);
        }
        return t;
    }

    /// <summary>
    /// worldPositionStays is ignored and the local values stay as they are, while Unity, when the
    /// flag is true, changes them so the world pose is kept.
    /// </summary>
    public void SetParent(Transform newParent, bool worldPositionStays)
    {
        parent?.children.Remove(this);
        parent = newParent;
        newParent?.children.Add(this);
    }
}

public class MonoBehaviour : Component
{
    private static readonly List<MonoBehaviour> Pending = [];
    private static readonly List<MonoBehaviour> Running = [];

    // One frame of the engine: Start for the behaviours added since the last one, then Update.
    public static void RunFrame(float seconds)
    {
        Time.time += seconds;
        foreach (MonoBehaviour b in Pending.ToList())
        {
            Pending.Remove(b);
            Running.Add(b);
            b.Call("Start");
        }
        foreach (MonoBehaviour b in Running.ToList())
        {
            b.Call("Update");
        }
    }

    internal void Wake()
    {
        Pending.Add(this);
        // Only Awake runs here, while Unity follows Awake with OnEnable for an enabled behaviour.
        Call("Awake");
    }

    internal static void Stop(Component c)
    {
        Pending.Remove(c as MonoBehaviour);
        Running.Remove(c as MonoBehaviour);
    }

    private void Call(string method) => GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
}

public static class Time
{
    public static float time { get; internal set; }
}

public sealed class Mesh : Object
{
    public Bounds bounds { get; set; }
}

public sealed class Material : Object { }
public sealed class Sprite : Object { }

public sealed class MeshFilter : Component
{
    public Mesh sharedMesh { get; set; }
}

public class Renderer : Component
{
    public bool enabled { get; set; } = true;
    public Material[] sharedMaterials { get; set; } = [];
}

public sealed class MeshRenderer : Renderer { }
public sealed class ParticleSystemRenderer : Renderer { }

public sealed class SkinnedMeshRenderer : Renderer
{
    public Mesh sharedMesh { get; set; }
}

public sealed class ParticleSystem : Component
{
    private bool emitting = true;

    public EmissionModule emission => new(this);

    public struct EmissionModule
    {
        private readonly ParticleSystem system;

        internal EmissionModule(ParticleSystem system) => this.system = system;

        public bool enabled { get => system.emitting; set => system.emitting = value; }
    }
}

public sealed class BoxCollider : Component
{
    public Vector3 center { get; set; }
    public Vector3 size { get; set; } = Vector3.one;
}

[Serializable]
public struct LOD
{
    public Renderer[] renderers;

    /// <summary>
    /// The transition height is dropped, whereas Unity's LOD stores it in
    /// screenRelativeTransitionHeight.
    /// </summary>
    public LOD(float screenRelativeTransitionHeight, Renderer[] renderers) => this.renderers = renderers;
}

public sealed class LODGroup : Component
{
    private LOD[] lods = [];

    public LOD[] GetLODs() => lods;
    public void SetLODs(LOD[] lods) => this.lods = lods;
}

public struct Vector3
{
    public float x, y, z;

    public Vector3(float x, float y, float z) => (this.x, this.y, this.z) = (x, y, z);

    public static Vector3 one => new(1f, 1f, 1f);

    public static Vector3 operator *(Vector3 v, float f) => new(v.x * f, v.y * f, v.z * f);
    public static Vector3 operator /(Vector3 v, float f) => new(v.x / f, v.y / f, v.z / f);
    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    public static implicit operator Vector3(Vector4 v) => new(v.x, v.y, v.z);
    public static implicit operator N.Vector3(Vector3 v) => new(v.x, v.y, v.z);
    public static implicit operator Vector3(N.Vector3 v) => new(v.X, v.Y, v.Z);

    public override string ToString() => $"({x:0.00}, {y:0.00}, {z:0.00})";
}

public struct Vector4
{
    public float x, y, z, w;
}

public struct Quaternion
{
    public float x, y, z, w;

    public static Quaternion identity => N.Quaternion.Identity;

    // Z, then X, then Y, in degrees.
    public static Quaternion Euler(float x, float y, float z) => N.Quaternion.CreateFromYawPitchRoll(y * MathF.PI / 180f, x * MathF.PI / 180f, z * MathF.PI / 180f);

    public static Quaternion operator *(Quaternion a, Quaternion b) => (N.Quaternion)a * (N.Quaternion)b;
    public static Vector3 operator *(Quaternion q, Vector3 v) => N.Vector3.Transform(v, q);
    public static implicit operator N.Quaternion(Quaternion q) => new(q.x, q.y, q.z, q.w);
    public static implicit operator Quaternion(N.Quaternion q) => new() { x = q.X, y = q.Y, z = q.Z, w = q.W };
}

// The engine's column-vector matrix, kept as its System.Numerics transpose.
public struct Matrix4x4
{
    internal N.Matrix4x4 m;

    internal Matrix4x4(N.Matrix4x4 m) => this.m = m;

    public Quaternion rotation => N.Matrix4x4.Decompose(m, out _, out N.Quaternion r, out _) ? r : Quaternion.identity;
    public Vector3 lossyScale => N.Matrix4x4.Decompose(m, out N.Vector3 s, out _, out _) ? s : Vector3.one;

    public Vector4 GetColumn(int index) => new() { x = m[index, 0], y = m[index, 1], z = m[index, 2], w = m[index, 3] };

    public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b) => new(b.m * a.m);
}

public struct Bounds
{
    public Bounds(Vector3 center, Vector3 size) => (this.center, this.size) = (center, size);

    public Vector3 center { get; set; }
    public Vector3 size { get; set; }
    public Vector3 min => center - (size / 2f);
    public Vector3 max => center + (size / 2f);
}

public static class Mathf
{
    public static float Max(float a, float b) => Math.Max(a, b);
}
