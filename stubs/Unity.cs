// Stand-in for the Unity engine: its object model, frames, math and a renderer that draws nothing.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public class Object
{
    public string name;
    private bool destroyed;

    public static bool operator ==(Object a, Object b) => a is null || a.destroyed ? b is null || b.destroyed : ReferenceEquals(a, b);
    public static bool operator !=(Object a, Object b) => !(a == b);

    public static void Destroy(Object obj)
    {
        // Takes effect at once here; Unity's Destroy waits until after the current Update loop.
        obj.destroyed = true;
        if (obj is GameObject go)
        {
            GameObject.live.Remove(go);
            go.transform.SetParent(null, true);
            go.components.ForEach(c => c.destroyed = true);
            go.transform.children.ToList().ForEach(t => Destroy(t.gameObject));
        }
    }

    public static T[] FindObjectsOfType<T>() => GameObject.live.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();
}

public class GameObject : Object
{
    internal static readonly List<GameObject> live = new();
    internal readonly List<Component> components = new();
    public readonly Transform transform;
    public int layer;
    public bool activeSelf = true;

    public GameObject(string name = "GameObject")
    {
        this.name = name;
        live.Add(this);
        transform = AddComponent<Transform>();
    }

    public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

    public void SetActive(bool value)
    {
        activeSelf = value;
        components.OfType<MonoBehaviour>().ToList().ForEach(b => b.Wake());
    }

    public T AddComponent<T>() where T : Component, new()
    {
        var component = new T { gameObject = this };
        components.Add(component);
        (component as MonoBehaviour)?.Wake();
        return component;
    }

    public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

    /// <summary>
    /// includeInactive is ignored, so inactive children are always searched; Unity skips them by
    /// default.
    /// </summary>
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
        components.OfType<T>().Concat(transform.children.SelectMany(t => t.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
}

public class Component : Object
{
    public GameObject gameObject;
    public Transform transform => gameObject.transform;
    public T GetComponent<T>() => gameObject.GetComponent<T>();
}

public class Behaviour : Component
{
    public bool enabled = true;
}

public class MonoBehaviour : Behaviour
{
    private bool awake, started;

    internal void Wake()
    {
        if (!awake && gameObject.activeInHierarchy)
        {
            awake = true;
            Call("Awake");
        }
    }

    private void Call(string message) => GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);

    /// <summary>One frame: Start where it hasn't run, then every Update.</summary>
    public static void RunFrame(float deltaTime)
    {
        Time.deltaTime = deltaTime;
        MonoBehaviour[] fresh;
        while ((fresh = FindObjectsOfType<MonoBehaviour>().Where(b => !b.started).ToArray()).Length > 0)
        {
            foreach (var b in fresh)
            {
                b.started = true;
                b.Call("Start");
            }
        }
        foreach (var b in FindObjectsOfType<MonoBehaviour>())
        {
            if (b != null) b.Call("Update");
        }
    }
}

public class Transform : Component
{
    public Transform parent;
    internal readonly List<Transform> children = new();
    public Vector3 localPosition;
    public Vector3 localScale;
    public Quaternion localRotation, rotation;

    public Vector3 position
    {
        // Parent rotation and scale are ignored and only positions add, unlike Unity.
        get => parent == null ? localPosition : parent.position + localPosition;
        set => localPosition = parent == null ? value : value - parent.position;
    }

    public Matrix4x4 localToWorldMatrix, worldToLocalMatrix;

    public void SetParent(Transform newParent, bool worldPositionStays)
    {
        var world = position;
        parent?.children.Remove(this);
        parent = newParent;
        newParent?.children.Add(this);
        if (worldPositionStays) position = world;
    }

    /// <summary>
    /// Does nothing here, while Unity's LookAt turns the transform.
    /// </summary>
    public void LookAt(Vector3 target) { }
}

public class ScriptableObject : Object
{
    public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
}

public static class Time
{
    public static float deltaTime;
}

public static class Random
{
    private static readonly System.Random rng = new();
    /// <summary>
    /// The float Range here never returns max; Unity's float Range can.
    /// </summary>
    public static float Range(float min, float max) => min + (float)rng.NextDouble() * (max - min);
    public static int Range(int min, int max) => rng.Next(min, max);
}

public static class Mathf
{
    public static float Max(float a, float b) => Math.Max(a, b);
}

public struct Vector2
{
    public Vector2(float x, float y) { }
}

public struct Vector3
{
    public float x, y, z;
    public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    public static Vector3 zero => new Vector3(0, 0, 0);
    public float magnitude => MathF.Sqrt(x * x + y * y + z * z);
    public Vector3 normalized => this * (1f / magnitude);
    public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
    public static implicit operator Vector3(Vector4 v) => new Vector3(v.x, v.y, v.z);
    public override string ToString() => $"({x:0.0}, {y:0.0}, {z:0.0})";
}

public struct Vector4
{
    public float x, y, z;
}

public struct Quaternion { }

public struct Matrix4x4
{
    public Quaternion rotation;
    public Vector3 lossyScale;
    /// <summary>
    /// Returns the left matrix unchanged instead of the product Unity computes.
    /// </summary>
    public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b) => a;
    public Vector4 GetColumn(int index) => default;
}

public struct Bounds
{
    public Vector3 center, extents;
    public void Encapsulate(Bounds bounds) { }
}

public struct Rect
{
    public Rect(float x, float y, float width, float height) { }
}

public struct Color
{
    public Color(float r, float g, float b, float a) { }
}

public struct Color32
{
    public byte r, g, b, a;
}

public enum CameraClearFlags { SolidColor }
public enum LightType { Directional }
public enum RenderTextureFormat { ARGB32 }
public enum TextureFormat { RGBA32 }

public class Mesh : Object { }
public class Material : Object { }
public class MeshFilter : Component { public Mesh sharedMesh; }

public class Renderer : Component
{
    public Material[] sharedMaterials;
    public Bounds bounds => new Bounds { center = transform.position };
}

public class MeshRenderer : Renderer { }

public class Camera : Behaviour
{
    public bool orthographic;
    public float orthographicSize, nearClipPlane, farClipPlane;
    public CameraClearFlags clearFlags;
    public Color backgroundColor;
    public int cullingMask;
    public RenderTexture targetTexture;
    /// <summary>
    /// Draws nothing, and ReadPixels below copies nothing either. GetPixels32 therefore always
    /// gives default pixels, unlike Unity, which renders the camera's view.
    /// </summary>
    public void Render() { }
}

public class Light : Behaviour
{
    public LightType type;
    public float intensity;
    public int cullingMask;
}

public class Texture2D : Object
{
    public int width, height;
    public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; }
    public void ReadPixels(Rect source, int destX, int destY) { }
    public void Apply() { }
    public Color32[] GetPixels32() => new Color32[width * height];
}

public class RenderTexture : Object
{
    public static RenderTexture active;
    public static RenderTexture GetTemporary(int width, int height, int depth, RenderTextureFormat format) => new RenderTexture();
    public static void ReleaseTemporary(RenderTexture texture) { }
}

public class Sprite : Object
{
    public Texture2D texture;
    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture };
}

public static class ImageConversion
{
    // Reads the PNG's size only; the pixels stay blank.
    public static bool LoadImage(Texture2D texture, byte[] data)
    {
        if (data.Length < 24 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G') return false;
        texture.width = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16));
        texture.height = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(20));
        return true;
    }
}
