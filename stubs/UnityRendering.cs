/*
 * Stand-in for Unity's cameras, textures and materials, written for this plug-in. Nothing is
 * drawn (a renderer is not rebuilt): a camera "renders" by raising Camera.onPreCull once a frame,
 * textures keep their pixels in memory, and a render texture reads back as black. Camera
 * projection is real maths.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreCull;

        private readonly Dictionary<Rendering.CameraEvent, List<Rendering.CommandBuffer>> buffers =
            new Dictionary<Rendering.CameraEvent, List<Rendering.CommandBuffer>>();

        public float fieldOfView = 60f;
        public float depth;
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public int cullingMask = -1;
        public bool orthographic;
        public float nearClipPlane = 0.3f, farClipPlane = 1000f;
        public bool allowHDR = true, allowMSAA = true, useOcclusionCulling = true;
        public Color backgroundColor;

        /// <summary>
        /// Read-only and taken from the screen here; Unity's aspect is settable and follows the
        /// camera's pixel rect.
        /// </summary>
        public float aspect { get { return Screen.width / (float)Math.Max(1, Screen.height); } }

        /// <summary>The first enabled camera tagged MainCamera.</summary>
        public static Camera main
        {
            get { return FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled && c.tag == "MainCamera"); }
        }

        public void AddCommandBuffer(Rendering.CameraEvent evt, Rendering.CommandBuffer buffer)
        {
            if (!buffers.TryGetValue(evt, out var list)) buffers[evt] = list = new List<Rendering.CommandBuffer>();
            list.Add(buffer);
        }

        public void RemoveCommandBuffer(Rendering.CameraEvent evt, Rendering.CommandBuffer buffer)
        {
            if (buffers.TryGetValue(evt, out var list)) list.Remove(buffer);
        }

        /// <summary>Viewport coordinates: 0..1 across the view, z the distance along the view axis.</summary>
        public Vector3 WorldToViewportPoint(Vector3 p)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (p - transform.position);
            float tanV = (float)Math.Tan(fieldOfView * 0.5 * Math.PI / 180.0);
            if (Mathf.Abs(local.z) < 1e-6f) return new Vector3(0.5f, 0.5f, local.z);
            // Always a perspective projection here; the orthographic flag is ignored, unlike
            // Unity.
            return new Vector3(0.5f + 0.5f * local.x / (local.z * tanV * aspect), 0.5f + 0.5f * local.y / (local.z * tanV), local.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            Vector3 v = WorldToViewportPoint(p);
            return new Vector3(v.x * Screen.width, v.y * Screen.height, v.z);
        }

        /// <summary>The frame's rendering: each enabled camera in depth order is about to cull.</summary>
        internal static void RenderAll()
        {
            foreach (Camera c in FindObjectsOfType<Camera>().Where(c => c.enabled).OrderBy(c => c.depth))
                onPreCull?.Invoke(c);
        }
    }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        private Color32[] pixels;
        private byte[] raw;
        private bool readable = true;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height, format, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear)
        {
            this.width = width; this.height = height;
            pixels = new Color32[width * height];
        }

        /// <summary>
        /// Raw data is kept apart from the pixels, so GetPixels32 does not see it, and its length
        /// is not checked; in Unity loaded raw data replaces the pixels and too little data is an
        /// error.
        /// </summary>
        public void LoadRawTextureData(byte[] data) { Readable(); raw = (byte[])data.Clone(); }
        public void SetPixels32(Color32[] colors) { Readable(); pixels = (Color32[])colors.Clone(); }
        public Color32[] GetPixels32() { Readable(); return (Color32[])pixels.Clone(); }

        /// <summary>Reads the active render texture into this one; nothing is ever drawn there, so it is black.</summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            Readable();
            // Unity reads from the screen when no render texture is active; this stub throws
            // instead.
            if (RenderTexture.active == null) throw new InvalidOperationException("ReadPixels with no active render texture");
            for (int y = 0; y < (int)source.height && destY + y < height; y++)
                for (int x = 0; x < (int)source.width && destX + x < width; x++)
                    pixels[(destY + y) * width + destX + x] = new Color32(0, 0, 0, 255);
        }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) { readable = false; raw = null; pixels = null; } }

        private void Readable() { if (!readable) throw new InvalidOperationException("Texture '" + name + "' is not readable"); }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { this.width = width; this.height = height; }

        public bool Create() { return true; }
        public void Release() { }
    }

    public class Shader : Object { }

    public class Material : Object
    {
        private readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        private readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        private readonly HashSet<string> keywords = new HashSet<string>();

        public Material(Material source)
        {
            name = source.name;
            foreach (var kv in source.floats) floats[kv.Key] = kv.Value;
            foreach (var kv in source.textures) textures[kv.Key] = kv.Value;
            keywords.UnionWith(source.keywords);
            properties = source.properties;
        }

        /// <summary>A material whose shader declares these properties.</summary>
        public Material(params string[] shaderProperties) { properties = new HashSet<string>(shaderProperties); }

        private readonly HashSet<string> properties;

        public bool HasProperty(string n) { return properties.Contains(n); }
        public void SetFloat(string n, float v) { floats[n] = v; }
        public float GetFloat(string n) { return floats.TryGetValue(n, out float v) ? v : 0f; }
        public void SetTexture(string n, Texture t) { textures[n] = t; }
        public void DisableKeyword(string k) { keywords.Remove(k); }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        /// <summary>
        /// The rect and pivot are ignored here; Unity's sprite takes its area and pivot from these
        /// arguments.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) { return new Sprite { texture = texture }; }
    }
}

namespace UnityEngine.Rendering
{
    public enum CameraEvent { BeforeForwardAlpha = 6, AfterForwardAlpha = 7, AfterEverything = 20 }
    public enum BuiltinRenderTextureType { CurrentActive = 1, CameraTarget = 2 }

    /// <summary>Rendering commands a camera runs; nothing is drawn here, so they have no effect.</summary>
    public class CommandBuffer
    {
        public string name { get; set; }

        public void Blit(BuiltinRenderTextureType source, RenderTexture dest) { }
        public void Release() { }
    }
}
