// Stand-in for the Unity engine's UnityEngine module, which these machines don't have: objects,
// their hierarchy, components and time, with only the members that the plug-in and its example
// call. It renders nothing.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public class Object
{
    private const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    // Every live object, inactive ones included, for Resources.FindObjectsOfTypeAll.
    internal static readonly List<Object> Live = new();
    private bool _destroyed;

    public Object()
    {
        Live.Add(this);
    }

    public virtual string name { get; set; }

    public static void Destroy(Object obj)
    {
        if (obj != null)
        {
            obj.DestroyNow();
        }
    }

    // The engine destroys at the end of the frame; this stand-in does it at once.
    internal virtual void DestroyNow()
    {
        _destroyed = true;
        Live.Remove(this);
    }

    // As in the engine, a destroyed object compares equal to null.
    public static bool operator ==(Object a, Object b) => ReferenceEquals(Alive(a), Alive(b));

    public static bool operator !=(Object a, Object b) => !(a == b);

    public override bool Equals(object other) => base.Equals(other);

    public override int GetHashCode() => base.GetHashCode();

    private static Object Alive(Object obj) => obj is { _destroyed: false } ? obj : null;

    // Calls one of the messages that the engine sends to a behaviour, such as Awake or Update.
    internal void SendMessage(string method) => GetType().GetMethod(method, AnyInstance, null, Type.EmptyTypes, null)?.Invoke(this, null);
}

public class GameObject : Object
{
    internal readonly List<Component> Components = new();
    private bool _active = true;

    public GameObject(string name, params Type[] components)
    {
        this.name = name;
        transform = (Transform)AddComponent(components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform));
        foreach (var type in components.Where(t => !typeof(Transform).IsAssignableFrom(t)))
        {
            AddComponent(type);
        }
    }

    public Transform transform { get; }

    public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

    /// <summary>
    /// Only the flag changes; Unity also sends OnEnable or OnDisable.
    /// </summary>
    public void SetActive(bool value) => _active = value;

    public Component AddComponent(Type type)
    {
        var component = (Component)Activator.CreateInstance(type, true);
        component.gameObject = this;
        Components.Add(component);
        // Awake is sent even on an inactive object, and Start is never sent; Unity delays Awake
        // until activation and calls Start before the first Update.
        component.SendMessage("Awake");
        return component;
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();

    internal override void DestroyNow()
    {
        transform.SetParent(null);
        foreach (var child in transform.Children.ToList())
        {
            Destroy(child.gameObject);
        }
        foreach (var component in Components.ToList())
        {
            Destroy(component);
        }
        base.DestroyNow();
    }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }

    public Transform transform => gameObject.transform;

    /// <summary>
    /// Only the getter is overridden, so setting a component's name changes nothing that name
    /// returns; Unity renames the GameObject.
    /// </summary>
    public override string name => gameObject.name;

    public T GetComponent<T>() => gameObject.GetComponent<T>();

    internal override void DestroyNow()
    {
        gameObject.Components.Remove(this);
        base.DestroyNow();
        SendMessage("OnDestroy");
    }
}

public class Behaviour : Component
{
    public bool enabled { get; set; } = true;
}

public class MonoBehaviour : Behaviour
{
}

public class Transform : Component
{
    internal readonly List<Transform> Children = new();

    public Transform parent { get; private set; }

    public Vector3 localScale { get; set; } = new(1f, 1f, 1f);

    public int childCount => Children.Count;

    public Transform GetChild(int index) => Children[index];

    /// <summary>
    /// This stub matches direct children by name only; Unity's Find also follows paths such as
    /// "a/b".
    /// </summary>
    public Transform Find(string childName) => Children.FirstOrDefault(c => c.name == childName);

    public void SetParent(Transform newParent, bool worldPositionStays = true)
    {
        parent?.Children.Remove(this);
        parent = newParent;
        parent?.Children.Add(this);
    }

    /// <summary>
    /// A root object gives 0 here; Unity gives its index among the scene's roots.
    /// </summary>
    public int GetSiblingIndex() => parent?.Children.IndexOf(this) ?? 0;

    public void SetSiblingIndex(int index)
    {
        parent.Children.Remove(this);
        parent.Children.Insert(Math.Min(index, parent.Children.Count), this);
    }
}

public class RectTransform : Transform
{
    public Vector2 anchorMin { get; set; }
    public Vector2 anchorMax { get; set; }
    public Vector2 pivot { get; set; }
    public Vector2 anchoredPosition { get; set; }
    public Vector2 sizeDelta { get; set; }
}

public static class Resources
{
    public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
}

public static class Time
{
    public static float unscaledTime { get; internal set; }
}

// The stand-in's own member: what the engine's player loop does by itself every frame.
public static class StandInEngine
{
    // Kept in double so that a poll set one second ahead falls due after ten frames of 0.1 s.
    private static double _time;

    public static void RunFrame(float seconds)
    {
        _time += seconds;
        Time.unscaledTime = (float)_time;
        foreach (var behaviour in Object.Live.OfType<MonoBehaviour>().ToList())
        {
            if (behaviour != null && behaviour.enabled && behaviour.gameObject.activeInHierarchy)
            {
                behaviour.SendMessage("Update");
            }
        }
    }
}

public class Texture2D : Object
{
    private Color[] _pixels;

    public Texture2D(int width, int height, TextureFormat format, bool mipChain)
    {
        this.width = width;
    }

    public int width { get; }

    public FilterMode filterMode { get; set; }

    public TextureWrapMode wrapMode { get; set; }

    public void SetPixels(Color[] colors) => _pixels = colors;

    public void Apply()
    {
    }

    /// <summary>
    /// Coordinates outside the texture throw here; Unity clamps or repeats them by wrapMode.
    /// </summary>
    public Color GetPixel(int x, int y) => _pixels[y * width + x];
}

public class Sprite : Object
{
    public Texture2D texture { get; private set; }

    /// <summary>
    /// The pivot and pixelsPerUnit are dropped too.
    /// </summary>
    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new() { texture = texture };
}

public struct Color
{
    public float r, g, b, a;

    public Color(float r, float g, float b, float a)
    {
        this.r = r;
        this.g = g;
        this.b = b;
        this.a = a;
    }
}

public struct Vector2
{
    public float x, y;

    public Vector2(float x, float y)
    {
        this.x = x;
        this.y = y;
    }
}

public struct Vector3
{
    public float x, y, z;

    public Vector3(float x, float y, float z)
    {
        this.x = x;
        this.y = y;
        this.z = z;
    }
}

public struct Rect
{
    // Sprite.Create takes the whole texture here, so the rect is not kept.
    public Rect(float x, float y, float width, float height)
    {
    }
}

public enum TextureFormat
{
    RGBA32,
}

public enum FilterMode
{
    Bilinear,
}

public enum TextureWrapMode
{
    Clamp,
}
