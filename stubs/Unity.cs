// Stand-in for the Unity engine (UnityEngine), which can't be had here: only the members the
// plugin, the example host and the tests call, with one entry (Engine.RunFrame) for the host's loop.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public class Object
{
    private bool _destroyed;

    public virtual string name { get; set; } = "";

    // Unity's null rule: a destroyed object compares equal to null and is false as a bool.
    private static bool IsNull(Object? o) => o is null || o._destroyed;

    public static bool operator ==(Object? a, Object? b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);

    public static bool operator !=(Object? a, Object? b) => !(a == b);

    public static implicit operator bool(Object? o) => !IsNull(o);

    public override bool Equals(object? other) => ReferenceEquals(this, other);

    public override int GetHashCode() => base.GetHashCode();

    /// <summary>Like Unity, destroys the object once the current frame's updates are done.</summary>
    public static void Destroy(Object obj) => Engine.Pending.Add(obj);

    /// <summary>Destroys at once; a GameObject takes its components and children with it.</summary>
    public static void DestroyImmediate(Object obj)
    {
        if (IsNull(obj))
            return;

        obj._destroyed = true;
        switch (obj)
        {
            case GameObject go:
                foreach (Transform child in go.transform.children.ToList())
                    DestroyImmediate(child.gameObject);
                go.transform.SetParent(null, false);
                foreach (Component component in go.Components.ToList())
                    DestroyImmediate(component);
                break;
            case Component component:
                component.gameObject.Components.Remove(component);
                if (component is MonoBehaviour behaviour)
                {
                    Engine.Behaviours.Remove(behaviour);
                    Engine.Call(behaviour, "OnDestroy");
                }
                break;
        }
    }
}

public class GameObject : Object
{
    internal readonly List<Component> Components = [];

    public GameObject(string name, params Type[] components)
    {
        this.name = name;
        transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
        transform.gameObject = this;
        Components.Add(transform);
        foreach (Type type in components.Where(t => t != typeof(RectTransform)))
            AddComponent(type);
    }

    public Transform transform { get; }

    public bool activeSelf { get; private set; } = true;

    public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

    /// <summary>
    /// Unlike Unity, which also sends OnEnable or OnDisable to the object's behaviours, this stub
    /// only sets the flag; Update still checks it through activeInHierarchy.
    /// </summary>
    public void SetActive(bool value) => activeSelf = value;

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    public Component AddComponent(Type type)
    {
        var component = (Component)Activator.CreateInstance(type)!;
        component.gameObject = this;
        Components.Add(component);
        // Like Unity, Awake runs as the component is added.
        if (component is MonoBehaviour behaviour)
        {
            Engine.Behaviours.Add(behaviour);
            Engine.Call(behaviour, "Awake");
        }
        return component;
    }

    public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault()!;
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; } = null!;

    public Transform transform => gameObject.transform;

    public override string name { get => gameObject.name; set => gameObject.name = value; }

    public T GetComponent<T>() => gameObject.GetComponent<T>();
}

public class Behaviour : Component
{
    /// <summary>
    /// In this stub setting enabled only stores the flag; Unity also sends OnEnable or OnDisable
    /// when it changes.
    /// </summary>
    public bool enabled { get; set; } = true;
}

public class MonoBehaviour : Behaviour
{
}

public class Transform : Component
{
    internal readonly List<Transform> children = [];

    public Transform? parent { get; private set; }

    public Vector3 localPosition { get; set; }

    /// <summary>
    /// Unlike Unity, which also applies the parents' rotation and scale, this stub only adds up
    /// local positions along the parent chain.
    /// </summary>
    public Vector3 position
    {
        get => parent == null ? localPosition : parent.position + localPosition;
        set => localPosition = parent == null ? value : value - parent.position;
    }

    public IEnumerable<Transform> Children => children;

    public void SetParent(Transform? newParent, bool worldPositionStays)
    {
        Vector3 world = position;
        parent?.children.Remove(this);
        parent = newParent;
        parent?.children.Add(this);
        if (worldPositionStays)
            position = world;
    }

    /// <summary>
    /// Matches only a direct child's exact name, while Unity's Find also takes a slash-separated
    /// path to deeper children.
    /// </summary>
    public Transform? Find(string childName) => children.FirstOrDefault(c => c.name == childName);

    public void SetAsFirstSibling()
    {
        parent?.children.Remove(this);
        parent?.children.Insert(0, this);
    }
}

public class RectTransform : Transform
{
    public Vector2 anchorMin { get; set; }
    public Vector2 anchorMax { get; set; }
    public Vector2 anchoredPosition { get; set; }
    public Vector2 sizeDelta { get; set; }
    public Vector2 pivot { get; set; }
    public Vector2 offsetMin { get; set; }
    public Vector2 offsetMax { get; set; }
}

public enum LightType { Spot, Directional, Point }

public enum LightShadows { None, Hard, Soft }

public class Light : Behaviour
{
    public LightType type { get; set; }
    public LightShadows shadows { get; set; }
    public Color color { get; set; }
    public float intensity { get; set; }
    public float range { get; set; }
}

public class Sprite : Object
{
    public Vector4 border { get; set; }
}

public class Material : Object
{
}

public struct Vector2(float x, float y)
{
    public float x = x;
    public float y = y;

    public static Vector2 zero => new(0f, 0f);
    public static Vector2 one => new(1f, 1f);
}

public struct Vector3(float x, float y, float z)
{
    public float x = x;
    public float y = y;
    public float z = z;

    public static Vector3 zero => new(0f, 0f, 0f);

    public float sqrMagnitude => x * x + y * y + z * z;

    public static float Distance(Vector3 a, Vector3 b) => MathF.Sqrt((a - b).sqrMagnitude);

    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);

    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);

    public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);

    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:0.0}, {1:0.0}, {2:0.0})", x, y, z);
}

public struct Vector4(float x, float y, float z, float w)
{
    public float x = x;
    public float y = y;
    public float z = z;
    public float w = w;

    public static Vector4 zero => new(0f, 0f, 0f, 0f);

    public static bool operator ==(Vector4 a, Vector4 b) => a.x == b.x && a.y == b.y && a.z == b.z && a.w == b.w;

    public static bool operator !=(Vector4 a, Vector4 b) => !(a == b);

    public override bool Equals(object? other) => other is Vector4 v && this == v;

    public override int GetHashCode() => HashCode.Combine(x, y, z, w);
}

public struct Color(float r, float g, float b, float a = 1f)
{
    public float r = r;
    public float g = g;
    public float b = b;
    public float a = a;

    public static Color white => new(1f, 1f, 1f);
}

public static class ColorUtility
{
    private static string Hex(float channel) => ((int)MathF.Round(Mathf.Clamp01(channel) * 255f)).ToString("X2");

    public static string ToHtmlStringRGB(Color color) => Hex(color.r) + Hex(color.g) + Hex(color.b);

    /// <summary>Reads #RRGGBB or #RRGGBBAA.</summary>
    public static bool TryParseHtmlString(string text, out Color color)
    {
        // Reads only six or eight hex digits, where Unity also takes #RGB, #RGBA and colour names
        // such as red.
        color = default;
        string hex = text.TrimStart('#');
        if ((hex.Length != 6 && hex.Length != 8) || !uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out _))
            return false;

        float Channel(int i) => Convert.ToInt32(hex.Substring(i * 2, 2), 16) / 255f;
        color = new Color(Channel(0), Channel(1), Channel(2), hex.Length == 8 ? Channel(3) : 1f);
        return true;
    }
}

public static class Mathf
{
    public static float Max(float a, float b) => Math.Max(a, b);

    public static float Min(float a, float b) => Math.Min(a, b);

    public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);

    public static float Ceil(float value) => MathF.Ceiling(value);
}

/// <summary>
/// Member values here count up from zero, unlike Unity, where for example Space is 32 and A is 97,
/// so casts to or from int do not match.
/// </summary>
public enum KeyCode
{
    None, Space, Tab, Return, Escape,
    A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt, Mouse0, Mouse1
}

public static class Time
{
    public static float deltaTime { get; private set; }
    public static int frameCount { get; private set; }
    public static float time { get; private set; }

    internal static void Advance(float delta)
    {
        deltaTime = delta;
        time += delta;
        frameCount++;
    }
}

/// <summary>The engine's loop, which the host drives: one call is one frame.</summary>
public static class Engine
{
    internal static readonly List<MonoBehaviour> Behaviours = [];
    internal static readonly List<Object> Pending = [];

    /// <summary>
    /// Only Update is sent each frame: there is no Start, FixedUpdate or LateUpdate as in Unity,
    /// and pending destroys run after all updates.
    /// </summary>
    public static void RunFrame(float deltaTime)
    {
        Time.Advance(deltaTime);
        // A copy, as an Update may add or destroy behaviours.
        foreach (MonoBehaviour behaviour in Behaviours.ToList())
        {
            if (behaviour && behaviour.enabled && behaviour.gameObject.activeInHierarchy)
                Call(behaviour, "Update");
        }

        foreach (Object obj in Pending.ToList())
            Object.DestroyImmediate(obj);
        Pending.Clear();
    }

    /// <summary>Destroys every object still alive, as when the game closes.</summary>
    public static void DestroyAll()
    {
        Pending.Clear();
        foreach (MonoBehaviour behaviour in Behaviours.ToList())
            Object.DestroyImmediate(behaviour.gameObject);
    }

    // Unity finds these messages by name, private or not, on the class or a base class.
    internal static void Call(MonoBehaviour behaviour, string message)
    {
        for (Type? type = behaviour.GetType(); type != null; type = type.BaseType)
        {
            MethodInfo? method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
            if (method != null)
            {
                method.Invoke(behaviour, null);
                return;
            }
        }
    }
}
