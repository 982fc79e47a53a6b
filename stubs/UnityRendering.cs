// Stand-in for Unity's rendering, UI, TextMeshPro, HDRP and audio (UnityEngine, UnityEngine.UI, TMPro,
// UnityEngine.Rendering, UnityEngine.Audio): a renderer that draws no pixels. A camera "renders" by carrying
// the texts under it into its target texture, and a sound "plays" as a line on the console.
// Not Unity: a plain replacement so the plug-in can run outside the game.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Texts move from a camera's child graphics into its target RenderTexture on Render, then from
    /// RenderTexture.active into a Texture2D on ReadPixels, so a picture's content can be checked
    /// as strings; most other members only keep their settings.
    /// </summary>
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : ScriptableObject { }
}

namespace UnityEngine
{
    public class Mesh : Object
    {
        /// <summary>
        /// Gets return the stored array itself, here and for normals, uv and triangles, unlike
        /// Unity, which hands back a fresh copy on every get.
        /// </summary>
        public Vector3[] vertices { get; set; } = Array.Empty<Vector3>();
        public Vector3[] normals { get; set; } = Array.Empty<Vector3>();
        public Vector2[] uv { get; set; } = Array.Empty<Vector2>();
        public int[] triangles { get; set; } = Array.Empty<int>();
        public Bounds bounds { get; set; }

        public void RecalculateBounds()
        {
            if (vertices == null || vertices.Length == 0) { bounds = default; return; }
            Vector3 lo = vertices[0], hi = vertices[0];
            foreach (Vector3 v in vertices)
            {
                lo = new Vector3(Math.Min(lo.x, v.x), Math.Min(lo.y, v.y), Math.Min(lo.z, v.z));
                hi = new Vector3(Math.Max(hi.x, v.x), Math.Max(hi.y, v.y), Math.Max(hi.z, v.z));
            }
            Bounds b = default;
            b.SetMinMax(lo, hi);
            bounds = b;
        }
        /// <summary>
        /// Leaves the mesh unchanged, unlike Unity, which computes tangents.
        /// </summary>
        public void RecalculateTangents() { }
        public void UploadMeshData(bool markNoLongerReadable) { }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public class Renderer : Component
    {
        Material[] _mats = Array.Empty<Material>();
        public bool enabled { get; set; } = true;
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;

        public Material[] sharedMaterials { get => (Material[])_mats.Clone(); set => _mats = value == null ? Array.Empty<Material>() : (Material[])value.Clone(); }
        public Material sharedMaterial
        {
            get => _mats.Length > 0 ? _mats[0] : null;
            set { if (_mats.Length == 0) _mats = new Material[1]; _mats[0] = value; }
        }
        // No per-renderer copy is made: the same as sharedMaterial.
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }

        // The mesh's bounds moved to the world (rotation and scale ignored).
        public Bounds bounds
        {
            get
            {
                Mesh m = GetComponent<MeshFilter>()?.sharedMesh;
                return m == null ? new Bounds(transform.position, Vector3.zero)
                    : new Bounds(transform.TransformPoint(m.bounds.center), m.bounds.size);
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> Known = new Dictionary<string, Shader>();
        Shader() { }

        // The shaders the game has: HDRP/Lit, HDRP/Unlit and Standard; null for any other name.
        public static Shader Find(string name)
        {
            if (name != "HDRP/Lit" && name != "HDRP/Unlit" && name != "Standard") return null;
            if (!Known.TryGetValue(name, out Shader s) || s == null) Known[name] = s = new Shader { name = name };
            return s;
        }
    }

    public class Material : Object
    {
        // Textures, colours and floats by property name.
        readonly Dictionary<string, object> _props = new Dictionary<string, object>();

        public Shader shader { get; set; }
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            _props = new Dictionary<string, object>(source._props);
        }

        // A stand-in shader has every property.
        public bool HasProperty(string name) => shader != null;
        public void SetTexture(string name, Texture value) { _props[name] = value; }
        public Texture GetTexture(string name) => _props.TryGetValue(name, out object v) ? v as Texture : null;
        public void SetColor(string name, Color value) { _props[name] = value; }
        public void SetFloat(string name, float value) { _props[name] = value; }
        public void DisableKeyword(string keyword) { }
    }

    public enum TextureFormat { ARGB32 = 5, RGB24 = 3, RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum RenderTextureFormat { ARGB32 }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
        // What the picture "shows": the texts a camera carried in.
        public List<string> Texts = new List<string>();
    }

    public class Texture2D : Texture
    {
        public TextureFormat format { get; private set; }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
        }

        // Takes the texts of the active render texture.
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            // Ignores the rectangle and offsets and copies the whole list; with no active render
            // texture the list becomes empty, where Unity reads the screen.
            Texts = new List<string>(RenderTexture.active?.Texts ?? new List<string>());
        }
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    }

    public static class ImageConversion
    {
        static readonly byte[] Png = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

        // Reads only a PNG's size, from its IHDR chunk.
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            // Non-PNG data, JPG included, returns false and keeps the old size, unlike Unity,
            // which also decodes JPG.
            if (tex == null || data == null || data.Length < 24 || !data.Take(8).SequenceEqual(Png)) return false;
            tex.width = BigEndian(data, 16);
            tex.height = BigEndian(data, 20);
            return true;
        }

        static int BigEndian(byte[] d, int i) => (d[i] << 24) | (d[i + 1] << 16) | (d[i + 2] << 8) | d[i + 3];
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format = RenderTextureFormat.ARGB32)
        {
            this.width = width;
            this.height = height;
            this.depth = depth;
            this.format = format;
        }
        public bool Create() => true;
        public void Release() { }
    }

    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }

    public class Camera : Behaviour
    {
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; }
        public int cullingMask { get; set; } = -1;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public RenderTexture targetTexture { get; set; }

        // Carries the text of every active TextMeshProUGUI under this camera's object, and the name
        // of every picture there in brackets, into the target.
        public void Render()
        {
            if (targetTexture == null) return;
            // Culling mask, clear flags and clip planes are ignored and only the camera's own
            // children count, unlike Unity, which draws whatever its mask and view take in.
            targetTexture.Texts = GetComponentsInChildren<UI.Graphic>()
                .Select(g => g is TMPro.TextMeshProUGUI t ? t.text ?? "" : g is UI.RawImage i ? $"[{i.texture?.name}]" : null)
                .Where(t => t != null).ToList();
        }
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
        public float planeDistance { get; set; } = 100f;
        public static void ForceUpdateCanvases() { }
    }

    // ---- audio ----

    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public class AudioClip : Object
    {
        AudioClip() { }
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency };
        /// <summary>
        /// Stores no samples and only checks the arguments, where Unity copies the samples into the
        /// clip.
        /// </summary>
        public bool SetData(float[] data, int offsetSamples) => data != null && offsetSamples >= 0;
    }

    public class AudioSource : Behaviour
    {
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;
        public float volume { get; set; } = 1f;
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }

        // The speakers' stand-in: one line per sound, from an enabled source on an active object.
        public void PlayOneShot(AudioClip clip, float volumeScale = 1f)
        {
            if (clip == null || !isActiveAndEnabled) return;
            Console.Out.WriteLine(string.Format(CultureInfo.InvariantCulture, "[Audio] {0} at volume {1:0.00}", clip.name, volumeScale * volume));
        }
    }
}

namespace UnityEngine.UI
{
    public class CanvasScaler : MonoBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
    }

    public abstract class Graphic : MonoBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
    }

    public class RawImage : Graphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
    }

    public class Image : Graphic { }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public class HDAdditionalCameraData : MonoBehaviour
    {
        public enum ClearColorMode { Sky, Color, None }
        public ClearColorMode clearColorMode { get; set; }
        public UnityEngine.Color backgroundColorHDR { get; set; }
        public LayerMask volumeLayerMask { get; set; } = -1;
    }
}

namespace TMPro
{
    using UnityEngine;

    public enum TextAlignmentOptions
    {
        TopLeft, Top, TopRight, Left, Center, Right, BottomLeft, Bottom, BottomRight, Justified
    }

    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4 }

    public enum TextOverflowModes { Overflow, Ellipsis, Truncate }

    public class TMP_FontAsset : ScriptableObject { }

    public static class TMP_Settings
    {
        public static TMP_FontAsset defaultFontAsset { get; set; }
    }

    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public bool enableAutoSizing { get; set; }
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public FontStyles fontStyle { get; set; }
        public bool enableWordWrapping { get; set; } = true;
        public TextOverflowModes overflowMode { get; set; }
        public void ForceMeshUpdate() { }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : MonoBehaviour
    {
        public string text { get; set; } = "";
        public TMP_Text textComponent { get; set; }
    }
}
