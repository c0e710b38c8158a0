// Stand-in for the Unity engine (UnityEngine, UnityEngine.UI, UnityEngine.EventSystems): only what the
// plug-in and the game and mod stand-ins call, plus Engine, the host's side that runs the frames.
#pragma warning disable CS0660, CS0661 // value types compare by their own == as in Unity
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using UnityEngine.UI;

namespace UnityEngine
{
    public class Object
    {
        private bool destroyed;
        public string name;

        /// <summary>A destroyed object compares equal to null, as in Unity.</summary>
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.destroyed, bNull = ReferenceEquals(b, null) || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && this == null;
        public override int GetHashCode() => base.GetHashCode();

        public static T Instantiate<T>(T original) where T : Object
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            return (T)original.Clone();
        }

        internal Object Copy() => (Object)MemberwiseClone();
        protected virtual Object Clone() { Object copy = Copy(); copy.name = name + "(Clone)"; return copy; }

        /// <summary>Marks the object destroyed; a game object takes its components and children with it.</summary>
        public static void Destroy(Object obj) { if (obj != null) obj.MarkDestroyed(); }
        /// <summary>
        /// Destroy takes effect at once here. Unity delays destruction until after the current
        /// Update loop, so in Unity the object still compares unequal to null for the rest of that
        /// frame.
        /// </summary>
        internal virtual void MarkDestroyed() => destroyed = true;
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        private int layerValue;
        public string tag = "Untagged";
        public bool activeSelf { get; private set; } = true;
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            all.Add(this);
        }

        public int layer
        {
            get => layerValue;
            set
            {
                if (value < 0 || value > 31) throw new ArgumentException("A game object can only be in one layer. The layer needs to be in the range [0...31]");
                layerValue = value;
            }
        }

        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Unity calls Awake of a new behaviour before AddComponent returns.</summary>
        public Component AddComponent(Type type)
        {
            // Awake is sent even when the object is inactive, where Unity waits until the object
            // is activated. Start and OnEnable are never sent.
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            (component as MonoBehaviour)?.Send("Awake");
            return component;
        }

        public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault(c => c != null);
        public T GetComponentInParent<T>() where T : Component =>
            GetComponent<T>() ?? transform.parent?.gameObject.GetComponentInParent<T>();

        protected override Object Clone()
        {
            // The copy gets no children and its components are memberwise copies. Unity's
            // Instantiate clones the whole hierarchy and calls Awake on the copied behaviours.
            var copy = new GameObject(name + "(Clone)") { tag = tag, layerValue = layerValue, activeSelf = activeSelf };
            foreach (Component c in components.Skip(1))
            {
                var cc = (Component)c.Copy();
                cc.gameObject = copy;
                copy.components.Add(cc);
            }
            return copy;
        }

        internal override void MarkDestroyed()
        {
            base.MarkDestroyed();
            all.Remove(this);
            foreach (Transform child in transform.children.ToList()) child.gameObject.MarkDestroyed();
            foreach (Component c in components) c.MarkDestroyed();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        /// <summary>Instantiating a component clones its game object and returns the copy's component.</summary>
        protected override Object Clone() => ((GameObject)Instantiate(gameObject)).components[gameObject.components.IndexOf(this)];
    }

    /// <summary>Positions add up along the parents; the stand-in applies no rotation or scale.</summary>
    public class Transform : Component
    {
        private Transform parentValue;
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Vector3 localScale = Vector3.one;
        public Quaternion localRotation = Quaternion.identity;

        public Transform parent
        {
            get => parentValue;
            // Assigning parent keeps localPosition, so the world position moves. Unity's parent
            // setter keeps the world position and adjusts the local one instead.
            set { parentValue?.children.Remove(this); parentValue = value; value?.children.Add(this); }
        }

        public Vector3 position => parent == null ? localPosition : parent.position + localPosition;
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>Runs the routine to its first yield at once, then once a frame (see Engine.Frame).</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(this, routine);
            if (coroutine.Step()) Engine.coroutines.Add(coroutine);
            return coroutine;
        }

        public void StopAllCoroutines() => Engine.coroutines.RemoveAll(c => c.owner == this);

        /// <summary>Calls a message method (Awake, Update) as Unity does, whatever its visibility.</summary>
        internal void Send(string message)
        {
            for (Type type = GetType(); type != typeof(MonoBehaviour); type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method == null) continue;
                try { method.Invoke(this, null); }
                catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
                return;
            }
        }
    }

    /// <summary>
    /// Anything yielded that is not a CustomYieldInstruction resumes on the next frame, so a
    /// yielded Coroutine is not waited for as in Unity.
    /// </summary>
    public sealed class Coroutine
    {
        internal readonly MonoBehaviour owner;
        private readonly IEnumerator routine;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; this.routine = routine; }

        /// <summary>Resumes the routine unless what it yielded still waits; false once it has ended.</summary>
        internal bool Step() => routine.Current is CustomYieldInstruction wait && wait.keepWaiting || routine.MoveNext();
    }

    public abstract class CustomYieldInstruction
    {
        public abstract bool keepWaiting { get; }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => !predicate();
    }

    /// <summary>The host's side of the engine: it runs the frames.</summary>
    public static class Engine
    {
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();

        /// <summary>One frame: the input of the frame, Update of every enabled behaviour on an active object, then the coroutines.</summary>
        public static void Frame()
        {
            Time.frameCount++;
            Input.NextFrame();
            foreach (GameObject go in GameObject.all.ToList())
                if (go.activeInHierarchy)
                    foreach (MonoBehaviour behaviour in go.components.OfType<MonoBehaviour>().ToList())
                        if (behaviour != null && behaviour.enabled) behaviour.Send("Update");
            // Coroutines stop only when their owner is destroyed. Unity also stops them when the
            // owner's game object is deactivated.
            foreach (Coroutine c in coroutines.ToList())
                if (coroutines.Contains(c) && (c.owner == null || !c.Step())) coroutines.Remove(c);
        }
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }
    }

    /// <summary>The host sets the pointer and the buttons held; each frame reads them (see Engine.Frame).</summary>
    public static class Input
    {
        private static readonly bool[] next = new bool[3], held = new bool[3], down = new bool[3];
        public static Vector3 mousePosition { get; set; }
        public static void SetMouseButton(int button, bool pressed) => next[button] = pressed;
        public static bool GetMouseButton(int button) => held[button];
        public static bool GetMouseButtonDown(int button) => down[button];

        internal static void NextFrame()
        {
            for (int b = 0; b < next.Length; b++) { down[b] = next[b] && !held[b]; held[b] = next[b]; }
        }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => default;
        public static Vector3 one => new Vector3(1, 1, 1);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0, 0, 0, 1);
        public static bool operator ==(Quaternion a, Quaternion b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w > 0.999999f;
        public static bool operator !=(Quaternion a, Quaternion b) => !(a == b);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1, 1, 1);
        public static Color operator *(Color x, Color y) => new Color(x.r * y.r, x.g * y.g, x.b * y.b, x.a * y.a);
        /// <summary>
        /// Components are compared exactly, where Unity compares colours with a small tolerance.
        /// </summary>
        public static bool operator ==(Color x, Color y) => x.r == y.r && x.g == y.g && x.b == y.b && x.a == y.a;
        public static bool operator !=(Color x, Color y) => !(x == y);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public bool Contains(Vector2 p) => p.x >= x && p.x < x + width && p.y >= y && p.y < y + height;
    }

    public class Material : Object
    {
        private Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        public Color color = Color.white;
        public void SetTexture(string property, Texture texture) => textures[property] = texture;
        public Texture GetTexture(string property) => textures.TryGetValue(property, out Texture t) ? t : null;

        protected override Object Clone()
        {
            var copy = (Material)base.Clone();
            copy.textures = new Dictionary<string, Texture>(textures);
            return copy;
        }
    }

    public class Texture : Object { }

    /// <summary>LoadImage keeps the encoded bytes; the stand-in decodes no image.</summary>
    public class Texture2D : Texture
    {
        public byte[] imageData;
        public Texture2D(int width, int height) { }
        /// <summary>
        /// Any non-empty byte array succeeds here. Unity returns false when the bytes are not a
        /// valid PNG or JPG.
        /// </summary>
        public bool LoadImage(byte[] data) { imageData = data; return data.Length > 0; }
    }

    /// <summary>Six faces of width² pixels, all faces in one array.</summary>
    public class Cubemap : Texture
    {
        private Color[] pixels;
        public readonly int width;
        public Cubemap(int width) { this.width = width; pixels = Enumerable.Repeat(Color.white, 6 * width * width).ToArray(); }
        public Color[] GetPixels() => (Color[])pixels.Clone();
        public void SetPixels(Color[] colors) => pixels = (Color[])colors.Clone();
    }

    public class AudioClip : Object { }

    public class Renderer : Component
    {
        public bool enabled = true;
    }

    public class MeshRenderer : Renderer { }

    public class SphereCollider : Component
    {
        public float radius = 0.5f;
    }

    public class Camera : Behaviour
    {
        public int cullingMask = -1;

        /// <summary>The first enabled camera on an active object tagged MainCamera.</summary>
        public static Camera main => GameObject.all.Where(go => go.activeInHierarchy && go.tag == "MainCamera")
            .Select(go => go.GetComponent<Camera>()).FirstOrDefault(c => c != null && c.enabled);
    }
}

namespace UnityEngine.UI
{
    public class Selectable : MonoBehaviour { }

    public class Slider : Selectable
    {
        private float current;
        public event Action<float> onValueChanged;

        public float value
        {
            get => current;
            // Unlike Unity's Slider, the value is not clamped to a min and max or rounded.
            // onValueChanged is a plain C# event, not a SliderEvent with AddListener.
            set { if (current == value) return; current = value; onValueChanged?.Invoke(value); }
        }
    }

    /// <summary>What the UI draws; rect is its rectangle on screen, where the UI raycast finds it.</summary>
    public class Graphic : MonoBehaviour
    {
        public Rect rect;
    }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; private set; }
        private void Awake() => current = this;

        /// <summary>Every graphic on an active object whose rectangle holds the pointer position.</summary>
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            // Unity sorts hits front to back through its raycasters. Here they come in the order
            // the game objects were created.
            raycastResults.Clear();
            foreach (GameObject go in GameObject.all)
                if (go.activeInHierarchy)
                    foreach (Graphic graphic in go.components.OfType<Graphic>())
                        if (graphic != null && graphic.enabled && graphic.rect.Contains(eventData.position))
                            raycastResults.Add(new RaycastResult { gameObject = go });
        }
    }

    public class PointerEventData
    {
        public Vector2 position;
        public PointerEventData(EventSystem eventSystem) { }
    }

    public struct RaycastResult
    {
        public GameObject gameObject;
    }
}
