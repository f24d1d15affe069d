// Stand-in for UnityEngine's rendering side (Camera, Renderer kinds, Mesh, Sprite, Texture, ImageConversion, Screen):
// plain replacement so the plugin runs; not the real UnityEngine. Nothing is drawn; cameras project for real.
namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Bilinear = 1 }
    public enum TextureWrapMode { Clamp = 1 }
    public enum SpriteDrawMode { Simple = 0 }

    public static class Screen
    {
        /// <summary>
        /// Screen size is a fixed 1920 by 1080 unless a test sets it, and here it can be set; Unity
        /// gives no setter and reports the real display or window size.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public class Camera : Behaviour
    {
        public Camera(IntPtr pointer) : base(pointer) { }

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.05f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        /// <summary>Normalized viewport rectangle on the target.</summary>
        public Rect rect { get; set; } = new Rect(0, 0, 1, 1);
        public RenderTexture? targetTexture { get; set; }
        public int cullingMask { get; set; } = -1;

        private int TargetWidth => targetTexture != null ? targetTexture.width : Screen.width;
        private int TargetHeight => targetTexture != null ? targetTexture.height : Screen.height;
        public int pixelWidth => (int)MathF.Round(TargetWidth * rect.width);
        public int pixelHeight => (int)MathF.Round(TargetHeight * rect.height);
        public float aspect => pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f;

        /// <summary>x, y in 0..1 across the camera's rect (y up); z is the depth in metres along forward.</summary>
        public Vector3 WorldToViewportPoint(Vector3 world)
        {
            var p = Quaternion.Inverse(transform.rotation) * (world - transform.position);
            float halfH = orthographic ? orthographicSize : p.z * MathF.Tan(fieldOfView * Mathf.Deg2Rad * 0.5f);
            float halfW = halfH * aspect;
            return new Vector3(0.5f + p.x / (2f * halfW), 0.5f + p.y / (2f * halfH), p.z);
        }

        /// <summary>Pixels on the target with y growing upward from the bottom; z is the depth in metres.</summary>
        public Vector3 WorldToScreenPoint(Vector3 world)
        {
            var v = WorldToViewportPoint(world);
            return new Vector3(rect.x * TargetWidth + v.x * pixelWidth, rect.y * TargetHeight + v.y * pixelHeight, v.z);
        }
    }

    public class Mesh : Object
    {
        public Mesh() { }
        public int vertexCount { get; set; }
    }

    public class MeshFilter : Component
    {
        public MeshFilter(IntPtr pointer) : base(pointer) { }
        public Mesh? sharedMesh { get; set; }
    }

    /// <summary>Shared by Renderer and Collider: a box in local space, returned as a world AABB.</summary>
    internal static class LocalBox
    {
        public static Bounds ToWorld(Transform t, Bounds local)
        {
            Bounds world = default;
            bool first = true;
            for (int i = 0; i < 8; i++)
            {
                var e = local.extents;
                var corner = local.center + new Vector3((i & 1) != 0 ? e.x : -e.x, (i & 2) != 0 ? e.y : -e.y, (i & 4) != 0 ? e.z : -e.z);
                var p = t.TransformPoint(corner);
                if (first) { world = new Bounds(p, Vector3.zero); first = false; }
                else world.Encapsulate(p);
            }
            return world;
        }
    }

    public class Renderer : Component
    {
        public Renderer(IntPtr pointer) : base(pointer) { }

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        /// <summary>The renderer's box in its transform's space (unit cube by default).</summary>
        public Bounds localBounds { get; set; } = new Bounds(Vector3.zero, Vector3.one);
        /// <summary>World-space AABB of localBounds under the transform.</summary>
        public Bounds bounds
        {
            // Unity's Renderer.bounds follows the mesh or sprite actually drawn; here it comes
            // only from localBounds, a unit cube unless a test sets it, whatever mesh or sprite is
            // assigned.
            get => LocalBox.ToWorld(transform, localBounds);
        }
    }

    public class MeshRenderer : Renderer
    {
        public MeshRenderer(IntPtr pointer) : base(pointer) { }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public SkinnedMeshRenderer(IntPtr pointer) : base(pointer) { }
        public Mesh? sharedMesh { get; set; }
    }

    public class Sprite : Object
    {
        public Sprite() { }
        public Bounds bounds { get; set; } = new Bounds(Vector3.zero, Vector3.one);
    }

    public class SpriteRenderer : Renderer
    {
        public SpriteRenderer(IntPtr pointer) : base(pointer) { }
        public Sprite? sprite { get; set; }
        public SpriteDrawMode drawMode { get; set; } = SpriteDrawMode.Simple;
        public Vector2 size { get; set; } = Vector2.one;
    }

    public class Texture : Object
    {
        public Texture() { }
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public class Texture2D : Texture
    {
        private static Texture2D? _white;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        /// <summary>
        /// textureFormat and mipChain are ignored here and no pixel memory exists; Unity allocates
        /// the texture in the given format, with mipmaps when mipChain is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }


        public static Texture2D whiteTexture
        {
            get
            {
                if (_white == null) _white = new Texture2D(4, 4) { name = "whiteTexture" };
                return _white;
            }
        }
    }

    public class RenderTexture : Texture { }

    public static class ImageConversion
    {
        private static readonly byte[] PngSignature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

        /// <summary>Accepts PNG only: checks the signature and the leading IHDR chunk, then sizes the texture.</summary>
        public static bool LoadImage(Texture2D tex, Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<byte> data) => LoadImage(tex, data, false);

        /// <summary>
        /// Unity decodes PNG and JPG data into the texture's pixels and honours markNonReadable;
        /// here only a PNG header is read to set width and height, JPG data returns false, and
        /// markNonReadable is ignored.
        /// </summary>
        public static bool LoadImage(Texture2D tex, Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<byte> data, bool markNonReadable)
        {
            if (tex == null || data == null) return false;
            byte[] bytes = data;
            if (bytes.Length < 33) return false;
            for (int i = 0; i < PngSignature.Length; i++) if (bytes[i] != PngSignature[i]) return false;
            int length = ReadBigEndian(bytes, 8);
            if (length != 13 || bytes[12] != (byte)'I' || bytes[13] != (byte)'H' || bytes[14] != (byte)'D' || bytes[15] != (byte)'R') return false;
            int width = ReadBigEndian(bytes, 16), height = ReadBigEndian(bytes, 20);
            if (width <= 0 || height <= 0) return false;
            tex.width = width;
            tex.height = height;
            return true;
        }

        private static int ReadBigEndian(byte[] b, int at) => (b[at] << 24) | (b[at + 1] << 16) | (b[at + 2] << 8) | b[at + 3];
    }
}
