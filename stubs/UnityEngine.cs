// Stand-in for UnityEngine, the game engine: plain objects that hold what is set on them and keep
// the engine's own bookkeeping (components, Awake, Update and OnDestroy, destroyed objects that
// compare equal to null). Nothing is drawn; Engine.RunFrame is the host's way to run one frame.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// HideFlags.None
    /// </summary>
    public enum HideFlags { None, HideAndDontSave = 61 }

    public enum KeyCode { LeftAlt, RightAlt, LeftControl, RightControl, LeftShift, RightShift }

    public class Object
    {
        public string name = "";
        public HideFlags hideFlags;
        private bool _destroyed;

        public static void Destroy(Object obj)
        {
            if (!obj)
                return;
            // Destruction happens at once here, children and components included; Unity defers
            // Destroy until after the current frame's Update loop, so code after the call still
            // finds the object there.
            obj._destroyed = true;
            obj.OnDestroyed();
        }

        private protected virtual void OnDestroyed() { }

        /// <summary>
        /// The live components of that type on active objects, in the order they were added.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Component =>
            Engine.Live.OfType<T>().Where(component => component.gameObject.activeInHierarchy).ToArray();

        public static implicit operator bool(Object obj) => obj is not null && !obj._destroyed;
        public static bool operator ==(Object a, Object b) => !a || !b ? !a && !b : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object obj && this == obj;
        public override int GetHashCode() => base.GetHashCode();
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new();
        public readonly Transform transform;
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Every object reports the default scene here, unlike Unity, which gives the scene the
        /// object belongs to.
        /// </summary>
        public SceneManagement.Scene scene => default;

        public GameObject(string name = "")
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        /// <summary>
        /// Adds the component and, for a MonoBehaviour, runs its Awake at once.
        /// </summary>
        public T AddComponent<T>() where T : Component, new()
        {
            T component = new() { gameObject = this };
            _components.Add(component);
            Engine.Live.Add(component);
            // Awake runs even when the GameObject is inactive; Unity waits until the object is
            // first activated.
            if (component is MonoBehaviour)
                Engine.Call(component, "Awake");
            return component;
        }

        public T GetComponent<T>() where T : Component => _components.OfType<T>().FirstOrDefault();

        public void SetActive(bool value) => activeSelf = value;

        internal void Remove(Component component) => _components.Remove(component);

        private protected override void OnDestroyed()
        {
            foreach (Transform child in transform.children.ToArray())
                Destroy(child.gameObject);
            foreach (Component component in _components.ToArray())
                Destroy(component);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();

        private protected override void OnDestroyed()
        {
            gameObject.Remove(this);
            Engine.Live.Remove(this);
            if (this is MonoBehaviour)
                Engine.Call(this, "OnDestroy");
        }
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new();
        public Transform parent { get; private set; }
        public Vector3 position;

        /// <summary>
        /// worldPositionStays is ignored and position is a plain field, so reparenting never moves
        /// or recomputes it, unlike Unity's world-space position.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            this.parent?.children.Remove(this);
            this.parent = parent;
            parent?.children.Add(this);
        }

        private protected override void OnDestroyed()
        {
            parent?.children.Remove(this);
            base.OnDestroyed();
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour { }

    /// <summary>
    /// The host's side of the engine: the live components, and the frame that runs them.
    /// </summary>
    public static class Engine
    {
        internal static readonly List<Component> Live = new();

        /// <summary>
        /// Advances the clock and runs Update on every live, enabled behaviour.
        /// </summary>
        public static void RunFrame(float deltaTime)
        {
            Time.frameCount++;
            Time.unscaledTime += deltaTime;
            foreach (MonoBehaviour behaviour in Live.OfType<MonoBehaviour>().ToArray())
                if (behaviour && behaviour.isActiveAndEnabled)
                    Call(behaviour, "Update");
        }

        /// <summary>
        /// Destroys every live object, as leaving the world does.
        /// </summary>
        public static void DestroyAll()
        {
            foreach (Component component in Live.ToArray())
                Object.Destroy(component.gameObject);
        }

        /// <summary>
        /// Calls the engine message by name, private or not, as the engine does.
        /// </summary>
        internal static void Call(Component component, string message)
        {
            for (Type type = component.GetType(); type != null; type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public |
                    BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                if (method != null)
                {
                    method.Invoke(component, BindingFlags.DoNotWrapExceptions, null, null, null);
                    return;
                }
            }
        }
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }
        public static float unscaledTime { get; internal set; }
    }

    public record struct Vector3(float x, float y, float z)
    {
        public static Vector3 zero => default;
        public static Vector3 up => new(0f, 1f, 0f);
        public static Vector3 right => new(1f, 0f, 0f);
        public float sqrMagnitude => x * x + y * y + z * z;
        /// <summary>
        /// Only an exactly zero vector normalizes to zero here; Unity also returns zero for
        /// magnitudes below a small epsilon.
        /// </summary>
        public Vector3 normalized => sqrMagnitude > 0f ? this * (1f / MathF.Sqrt(sqrMagnitude)) : zero;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
    }

    public record struct Vector2(float x, float y);

    public record struct Color(float r, float g, float b, float a)
    {
        public static Color clear => default;
        public static Color white => new(1f, 1f, 1f, 1f);

        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }
    }

    public static class Mathf
    {
        public const float PI = MathF.PI;
        public static float Abs(float value) => MathF.Abs(value);
        public static float Sin(float value) => MathF.Sin(value);
        public static float Cos(float value) => MathF.Cos(value);
        public static float Pow(float value, float power) => MathF.Pow(value, power);
        public static float Sqrt(float value) => MathF.Sqrt(value);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static int CeilToInt(float value) => (int)MathF.Ceiling(value);
        public static int FloorToInt(float value) => (int)MathF.Floor(value);
    }

    /// <summary>
    /// Find never fails in this stub and makes a new Shader for any name, while Unity returns null
    /// for a shader it cannot find.
    /// </summary>
    public sealed class Shader : Object
    {
        /// <summary>
        /// The plain engine has every shader that is asked for.
        /// </summary>
        public static Shader Find(string name) => new() { name = name };
    }

    public sealed class Material : Object
    {
        public readonly Shader shader;
        public Color color;

        public Material(Shader shader) => this.shader = shader;
    }

    public sealed class Mesh : Object
    {
        private readonly List<Vector3> _vertices = new();
        private readonly List<Color> _colors = new();
        private readonly List<int> _triangles = new();
        public int vertexCount => _vertices.Count;

        /// <summary>
        /// Both do nothing here; Unity's RecalculateBounds updates the mesh bounds from its
        /// vertices.
        /// </summary>
        public void MarkDynamic() { }
        public void RecalculateBounds() { }

        public void Clear()
        {
            _vertices.Clear();
            _colors.Clear();
            _triangles.Clear();
        }

        public void SetVertices(List<Vector3> vertices) => Replace(_vertices, vertices);
        public void SetColors(List<Color> colors) => Replace(_colors, colors);
        /// <summary>
        /// The submesh argument is ignored, and the indices are not checked against the vertex
        /// count as Unity does.
        /// </summary>
        public void SetTriangles(List<int> triangles, int submesh) => Replace(_triangles, triangles);

        private static void Replace<T>(List<T> list, List<T> values)
        {
            list.Clear();
            list.AddRange(values);
        }
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material sharedMaterial;
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
        public bool receiveShadows = true;
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public sealed class LineRenderer : Renderer
    {
        private Vector3[] _positions = Array.Empty<Vector3>();
        public bool useWorldSpace, loop;
        public float widthMultiplier = 1f;
        public int numCornerVertices;
        public Color startColor, endColor;

        public int positionCount
        {
            get => _positions.Length;
            set => Array.Resize(ref _positions, value);
        }

        public void SetPosition(int index, Vector3 position) => _positions[index] = position;
        public Vector3 GetPosition(int index) => _positions[index];
    }
}

namespace UnityEngine.UI
{
    public sealed class Text
    {
        public string text = "";
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public int handle;
    }

    public static class SceneManager
    {
        public static event Action<Scene> sceneUnloaded;

        /// <summary>
        /// Called by the host when it leaves the world.
        /// </summary>
        public static void UnloadScene(Scene scene) => sceneUnloaded?.Invoke(scene);
    }
}
