// Stand-in for the Unity engine (UnityEngine, UnityEngine.UI, TMPro): a tree of GameObjects with
// components, a frame that the host runs, the keys and mouse the host holds or presses, materials
// with named colours and textures, and textures that hold their pixels.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum KeyCode
    {
        None, LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public enum TextureFormat { RGBA32 }
    public enum RenderTextureFormat { ARGB32 }
    public enum RenderTextureReadWrite { Linear }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public static Color white => new Color(1f, 1f, 1f);

        public override string ToString() =>
            string.Format(CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public static class Mathf
    {
        public static float Abs(float f) => Math.Abs(f);

        public static int Clamp(int value, int min, int max) => Math.Min(Math.Max(value, min), max);
    }

    public static class Time
    {
        public static int frameCount { get; private set; }

        // Sixty frames a second.
        public static float time => frameCount / 60f;

        internal static void Step() => frameCount++;
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), pressed = new HashSet<KeyCode>();
        static bool clicked;

        public static bool GetKey(KeyCode key) => held.Contains(key) || pressed.Contains(key);

        public static bool GetKeyDown(KeyCode key) => pressed.Contains(key);

        public static bool GetMouseButtonDown(int button) => button == 0 && clicked;

        // The host's side: what the player holds down, lets go, or presses or clicks for one frame.
        public static void Hold(KeyCode key) => held.Add(key);

        public static void Release(KeyCode key) => held.Remove(key);

        public static void Press(KeyCode key) => pressed.Add(key);

        public static void Click() => clicked = true;

        internal static void EndFrame() { pressed.Clear(); clicked = false; }
    }

    // The host's frame: the clock goes on, every behaviour of an active object runs its Update, then
    // the keys pressed for the frame are let go.
    public static class Engine
    {
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();

        public static void RunFrame()
        {
            Time.Step();
            // Only Update is called, on every behaviour of an active object. Unity also calls
            // Start before a behaviour's first Update and LateUpdate afterwards, and it skips
            // disabled behaviours.
            foreach (MonoBehaviour b in Behaviours.ToArray())
                if (b != null && b.gameObject.activeInHierarchy)
                    b.GetType().GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                        ?.Invoke(b, null);
            Input.EndFrame();
        }
    }

    public class Object : Il2CppSystem.Object
    {
        string objectName;
        internal bool destroyed;

        public Object() { }

        public Object(IntPtr pointer) : base(pointer) { }

        public virtual string name { get => objectName; set => objectName = value; }

        public override string ToString() => $"{name} ({GetType().Name})";

        // A destroyed object compares equal to null, as in Unity.
        public static bool operator ==(Object a, Object b) =>
            a is null || a.destroyed ? b is null || b.destroyed : ReferenceEquals(a, b);

        public static bool operator !=(Object a, Object b) => !(a == b);

        /// <summary>
        /// Destruction is immediate here: the object compares equal to null at once, and its
        /// behaviours leave the update list straight away. Unity destroys objects at the end of the
        /// frame.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (o is null) return;
            o.destroyed = true;
            if (o is GameObject go)
            {
                go.transform.parent = null;
                foreach (GameObject g in go.Walk(true))
                {
                    g.destroyed = true;
                    foreach (Component c in g.components) Destroy(c);
                }
            }
            else if (o is MonoBehaviour b) Engine.Behaviours.Remove(b);
        }

        /// <summary>
        /// Behaviours on inactive objects are found too in this stub, unlike Unity's
        /// FindObjectOfType, which skips inactive objects by default.
        /// </summary>
        public static T FindObjectOfType<T>() where T : Object => Engine.Behaviours.OfType<T>().FirstOrDefault();

        // A copy of the tree, named "name(Clone)"; renderers keep their shared materials.
        public static GameObject Instantiate(GameObject original)
        {
            GameObject copy = Copy(original, null);
            copy.name = original.name + "(Clone)";
            return copy;
        }

        static GameObject Copy(GameObject source, Transform parent)
        {
            GameObject go = new GameObject(source.name);
            go.transform.parent = parent;
            go.activeSelf = source.activeSelf;
            foreach (Component c in source.components)
                if (!(c is Transform)) go.Register(c.CloneTo(go));
            foreach (Transform child in source.transform.children)
                Copy(child.gameObject, go.transform);
            return go;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Register(transform);
        }

        public Transform transform { get; }

        public bool activeSelf { get; internal set; } = true;

        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Unlike Unity, this stub calls neither Awake nor OnEnable when a component is added.
        /// </summary>
        public T AddComponent<T>() where T : Component
        {
            ConstructorInfo withPointer = typeof(T).GetConstructor(new[] { typeof(IntPtr) });
            T c = withPointer != null ? (T)withPointer.Invoke(new object[] { Il2CppObjectBase.NewPointer() }) : Activator.CreateInstance<T>();
            return (T)Register(c);
        }

        internal Component Register(Component c)
        {
            c.gameObject = this;
            components.Add(c);
            if (c is MonoBehaviour b) Engine.Behaviours.Add(b);
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) =>
            new Il2CppArrayBase<T>(Walk(includeInactive).SelectMany(g => g.components.OfType<T>()).ToArray());

        // This object and those under it, depth first; inactive ones only when asked for.
        internal IEnumerable<GameObject> Walk(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (Transform child in transform.children.ToArray())
                foreach (GameObject g in child.gameObject.Walk(includeInactive))
                    yield return g;
        }

        // Turning an object on calls OnEnable on the behaviours that it brings into the scene.
        public void SetActive(bool value)
        {
            bool was = activeInHierarchy;
            activeSelf = value;
            if (was || !activeInHierarchy) return;
            // Only public OnEnable methods are found here, and deactivating calls no OnDisable.
            // Unity calls both, whatever their access.
            foreach (GameObject g in Walk(false))
                foreach (MonoBehaviour b in g.components.OfType<MonoBehaviour>().ToArray())
                    b.GetType().GetMethod("OnEnable", BindingFlags.Instance | BindingFlags.Public)?.Invoke(b, null);
        }
    }

    public class Component : Object
    {
        public Component() { }

        public Component(IntPtr pointer) : base(pointer) { }

        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);


        internal Component CloneTo(GameObject go)
        {
            Component copy = (Component)MemberwiseClone();
            copy.Pointer = Il2CppObjectBase.NewPointer();
            copy.gameObject = go;
            return copy;
        }
    }

    public class Transform : Component
    {
        Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent
        {
            get => parentTransform;
            set
            {
                parentTransform?.children.Remove(this);
                parentTransform = value;
                value?.children.Add(this);
            }
        }
    }

    public class RectTransform : Component { }

    public class MonoBehaviour : Component
    {
        public MonoBehaviour() { }

        public MonoBehaviour(IntPtr pointer) : base(pointer) { }
    }

    public class Renderer : Component
    {
        public Material sharedMaterial;
    }

    public class MeshRenderer : Renderer { }

    // Colour and texture properties by name; a property exists once it is set.
    public class Material : Object
    {
        readonly Dictionary<string, Color> colours = new Dictionary<string, Color>();
        readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();

        public Material() { }

        public Material(Material source)
        {
            name = source.name;
            colours = new Dictionary<string, Color>(source.colours);
            textures = new Dictionary<string, Texture>(source.textures);
        }

        public bool HasProperty(string property) => colours.ContainsKey(property) || textures.ContainsKey(property);

        public Color GetColor(string property) => colours.TryGetValue(property, out Color c) ? c : default;

        public void SetColor(string property, Color colour) => colours[property] = colour;

        public Texture GetTexture(string property) => textures.TryGetValue(property, out Texture t) ? t : null;

        public void SetTexture(string property, Texture texture) => textures[property] = texture;
    }

    public class Texture : Object
    {
        internal Color[] pixels;

        internal Texture(int width, int height)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }

        public int width { get; }

        public int height { get; }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) : base(width, height) { }

        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear) : base(width, height) { }

        public void SetPixels(Color[] colours) => pixels = (Color[])colours.Clone();

        public Color[] GetPixels() => (Color[])pixels.Clone();

        // Copies a block of the active render texture into this texture.
        public void ReadPixels(Rect source, int destX, int destY)
        {
            Texture from = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    pixels[(destY + y) * width + destX + x] = from.pixels[((int)source.y + y) * from.width + (int)source.x + x];
        }

        // Uploads to the graphics card in Unity; the pixels are already where they are read from here.
        public void Apply() { }
    }

    public class RenderTexture : Texture
    {
        RenderTexture(int width, int height) : base(width, height) { }

        public static RenderTexture active { get; set; }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) =>
            new RenderTexture(width, height);

        public static void ReleaseTemporary(RenderTexture temp) => Destroy(temp);
    }

    public static class Graphics
    {
        // Scales the source into the destination, taking the nearest pixel.
        public static void Blit(Texture source, RenderTexture dest)
        {
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest.pixels[y * dest.width + x] = source.pixels[y * source.height / dest.height * source.width + x * source.width / dest.width];
        }
    }
}

namespace UnityEngine.UI
{
    public class Button : MonoBehaviour
    {
        public bool interactable = true;
    }
}

namespace UnityEngine.EventSystems
{
    // Only makes the namespace exist; nothing of it is called.
    public class EventSystem : MonoBehaviour { }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.MonoBehaviour
    {
        public string text;
    }

    public class TMP_InputField : UnityEngine.MonoBehaviour
    {
        public string text = "";
    }
}
