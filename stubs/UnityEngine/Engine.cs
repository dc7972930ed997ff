// Stand-in for the Unity engine's frame loop, time, input, screen and assets (sprites, textures,
// materials, canvas): not Unity. There is no renderer; a sprite or font is a blank placeholder.
// Frame.Run is the host's frame: Update, then LateUpdate, then the canvas pass.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace UnityEngine
{
    public static class Frame
    {
        /// <summary>
        /// Runs frames: Update then LateUpdate on every enabled behaviour in an active hierarchy,
        /// then the canvas pass (rect changes, text layout, meshes).
        /// </summary>
        public static void Run(int count = 1)
        {
            for (int frame = 0; frame < count; frame++)
            {
                Time.Step();
                Dispatch("Update");
                Dispatch("LateUpdate");
                CanvasUpdateRegistry.PerformUpdate();
            }
        }

        private static void Dispatch(string message)
        {
            foreach (Behaviour behaviour in ActiveBehaviours().Where(b => Lifecycle.Find(b.GetType(), message) != null).ToList())
                if (behaviour && behaviour.isActiveAndEnabled) Lifecycle.Send(behaviour, message);
        }

        internal static IEnumerable<Behaviour> ActiveBehaviours()
        {
            var result = new List<Behaviour>();
            foreach (GameObject root in GameObject.s_roots.ToArray())
                result.AddRange(root.GetComponentsInChildren<Behaviour>().Where(behaviour => behaviour.isActiveAndEnabled));
            return result;
        }
    }

    public static class Time
    {
        public const double FrameStep = 1d / 60d;
        public static double unscaledTimeAsDouble { get; set; }
        public static float unscaledTime { get => (float)unscaledTimeAsDouble; set => unscaledTimeAsDouble = value; }
        public static int frameCount { get; private set; }

        internal static void Step()
        {
            frameCount++;
            unscaledTimeAsDouble += FrameStep;
        }
    }

    public enum KeyCode { None, Tab, Escape, LeftShift, RightShift }

    /// <summary>Keys and mouse buttons are set by the host and read in the next frame.</summary>
    public static class Input
    {
        private static readonly Dictionary<KeyCode, int> Pressed = new Dictionary<KeyCode, int>();
        private static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        private static readonly bool[] Mouse = new bool[3];

        public static void Press(KeyCode key)
        {
            Pressed[key] = Time.frameCount + 1;
            Held.Add(key);
        }

        public static void Release(KeyCode key) => Held.Remove(key);
        public static void SetMouseButton(int button, bool down) => Mouse[button] = down;
        public static bool GetKeyDown(KeyCode key) => Pressed.TryGetValue(key, out int frame) && frame == Time.frameCount;
        public static bool GetKey(KeyCode key) => Held.Contains(key);
        public static bool GetMouseButton(int button) => Mouse[button];

        internal static void Reset()
        {
            Pressed.Clear();
            Held.Clear();
            Array.Clear(Mouse);
        }
    }

    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextureFormat { RGBA32, ARGB32 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Material : Object { }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        public TextureDimension dimension => TextureDimension.Tex2D;
    }

    /// <summary>Pixels only: Apply keeps them, as there is no graphics device to upload to.</summary>
    public class Texture2D : Texture
    {
        private Color[] m_pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            m_pixels = new Color[width * height];
        }

        public void SetPixels(Color[] colors) => m_pixels = (Color[])colors.Clone();
        public Color GetPixel(int x, int y) => m_pixels[y * width + x];
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) =>
            new Sprite { texture = texture, rect = rect, pivot = pivot, name = texture ? texture.name : "" };
    }

    /// <summary>The root of a UI; with no parent it spans the screen, in pixels.</summary>
    public class Canvas : Behaviour
    {
        public float scaleFactor = 1f;
    }
}

namespace UnityEngine.Rendering
{
    public enum TextureDimension { Tex2D }
}
