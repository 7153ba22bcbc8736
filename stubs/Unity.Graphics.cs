// Stand-in for Unity's graphics (Texture2D, RenderTexture, Sprite, Graphics.Blit, ImageConversion, Camera,
// Light, Renderer, MeshFilter, Mesh, Material): textures hold real RGBA pixels (rows bottom-up, as Unity),
// EncodeToPNG writes a real PNG and LoadImage reads one back, and Camera.Render does no shading: it fills
// the screen rectangle that each visible renderer's world bounds project to with the renderer's plain
// colour (magenta without a material) and clears the rest to the camera's background colour.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public enum CameraClearFlags
    {
        Skybox = 1,
        SolidColor = 2
    }

    public enum LightType
    {
        Directional = 1,
        Point = 2
    }

    /// <summary>A texture: a width x height block of 8-bit RGBA pixels, row 0 at the bottom.</summary>
    public partial class Texture : Object
    {
        internal int m_width;
        internal int m_height;
        internal Color32[] m_pixels = new Color32[0];

        public int width
        {
            get { return m_width; }
        }

        public int height
        {
            get { return m_height; }
        }

        internal void Allocate(int w, int h)
        {
            m_width = Math.Max(0, w);
            m_height = Math.Max(0, h);
            m_pixels = new Color32[m_width * m_height];
        }

        internal override void OnCloned(Object original)
        {
            m_pixels = (Color32[])m_pixels.Clone();
        }

        internal Color PixelClamped(int x, int y)
        {
            x = Mathf.Clamp(x, 0, m_width - 1);
            y = Mathf.Clamp(y, 0, m_height - 1);
            return m_pixels[y * m_width + x];
        }

        /// <summary>Bilinear sample at normalised coordinates (u, v), clamped at the edges.</summary>
        internal Color SampleBilinear(float u, float v)
        {
            if (m_width == 0 || m_height == 0)
                return Color.clear;
            float fx = u * m_width - 0.5f;
            float fy = v * m_height - 0.5f;
            int x0 = (int)Math.Floor(fx);
            int y0 = (int)Math.Floor(fy);
            float tx = fx - x0;
            float ty = fy - y0;
            var bottom = Color.Lerp(PixelClamped(x0, y0), PixelClamped(x0 + 1, y0), tx);
            var top = Color.Lerp(PixelClamped(x0, y0 + 1), PixelClamped(x0 + 1, y0 + 1), tx);
            return Color.Lerp(bottom, top, ty);
        }
    }

    public partial class Texture2D : Texture
    {
        /// <summary>
        /// The format and mipChain arguments are ignored in this stub, so every texture holds
        /// RGBA32 pixels with no mip levels; Unity allocates the format asked for, plus a mip chain
        /// when mipChain is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            Allocate(width, height);
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= m_width || y >= m_height)
                return;
            m_pixels[y * m_width + x] = color;
        }

        public Color32[] GetPixels32()
        {
            return (Color32[])m_pixels.Clone();
        }

        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length != m_pixels.Length)
                throw new ArgumentException("Texture2D.SetPixels: array size does not match the texture");
            for (int i = 0; i < colors.Length; i++)
                m_pixels[i] = colors[i];
        }

        /// <summary>Copies the source rectangle of RenderTexture.active to (destX, destY) of this texture.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var from = RenderTexture.active;
            // Unity reads from the screen's back buffer when active is null, but this stub throws
            // instead.
            if (from == null)
                throw new InvalidOperationException("ReadPixels: no active RenderTexture (the back buffer is not available headless)");
            int sx = (int)source.x, sy = (int)source.y, w = (int)source.width, h = (int)source.height;
            if (sx < 0 || sy < 0 || sx + w > from.m_width || sy + h > from.m_height)
                throw new ArgumentException("ReadPixels was called to read pixels from outside of the RenderTexture bounds");
            for (int j = 0; j < h; j++)
                for (int i = 0; i < w; i++)
                    SetPixel(destX + i, destY + j, from.m_pixels[(sy + j) * from.m_width + sx + i]);
        }

        /// <summary>Uploads to the GPU in Unity; the pixels here are already where readers look.</summary>
        public void Apply()
        {
        }
    }

    public partial class RenderTexture : Texture
    {
        private static RenderTexture s_active;

        /// <summary>
        /// The depth argument is ignored in this stub; Unity creates a depth buffer with that many
        /// bits.
        /// </summary>
        public RenderTexture(int width, int height, int depth)
        {
            Allocate(width, height);
        }

        /// <summary>The texture ReadPixels reads from; null means the screen.</summary>
        public static RenderTexture active
        {
            get { return s_active; }
            set { s_active = value; }
        }

        /// <summary>
        /// This stub always allocates a new texture, where Unity may hand back a pooled one that
        /// was released earlier with the same settings.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0)
        {
            var rt = new RenderTexture(width, height, depthBuffer);
            rt.name = "TempBuffer " + rt.GetInstanceID() + " " + width + "x" + height;
            return rt;
        }

        /// <summary>
        /// This stub destroys the texture at once, where Unity returns it to its pool so a later
        /// GetTemporary can reuse it.
        /// </summary>
        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp == null)
                return;
            if (s_active == temp)
                s_active = null;
            DestroyImmediate(temp);
        }

        internal void Fill(Color c)
        {
            Color32 c32 = c;
            for (int i = 0; i < m_pixels.Length; i++)
                m_pixels[i] = c32;
        }
    }

    public static partial class Graphics
    {
        /// <summary>Copies source into dest, scaled bilinearly to dest's size.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (source == null)
                throw new ArgumentNullException(nameof(source));
            // A null dest blits to the screen in Unity; this stub does nothing.
            if (dest == null)
                return;
            int w = dest.m_width, h = dest.m_height;
            var result = new Color32[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    result[y * w + x] = source.SampleBilinear((x + 0.5f) / w, (y + 0.5f) / h);
            dest.m_pixels = result;
        }
    }

    public static partial class ImageConversion
    {
        /// <summary>A real PNG: 8-bit RGBA, no interlace, zlib stream of filter-0 scanlines, top row first.</summary>
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            if (tex == null)
                throw new ArgumentNullException(nameof(tex));
            int w = tex.width, h = tex.height;
            var raw = new byte[h * (w * 4 + 1)];
            int o = 0;
            var pixels = tex.m_pixels;
            for (int y = h - 1; y >= 0; y--)
            {
                raw[o++] = 0;
                for (int x = 0; x < w; x++)
                {
                    var c = pixels[y * w + x];
                    raw[o++] = c.r;
                    raw[o++] = c.g;
                    raw[o++] = c.b;
                    raw[o++] = c.a;
                }
            }
            using (var png = new MemoryStream())
            {
                png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, 0, 8);
                var ihdr = new byte[13];
                PutInt(ihdr, 0, w);
                PutInt(ihdr, 4, h);
                ihdr[8] = 8;  // bit depth
                ihdr[9] = 6;  // colour type RGBA
                WriteChunk(png, "IHDR", ihdr);
                WriteChunk(png, "IDAT", Zlib(raw));
                WriteChunk(png, "IEND", new byte[0]);
                return png.ToArray();
            }
        }

        /// <summary>Decodes a real PNG (8-bit RGB or RGBA, not interlaced, the form EncodeToPNG writes) into the
        /// texture, resizing it as Unity does.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            if (tex == null || data == null || data.Length < 8 || data[0] != 0x89 || data[1] != 0x50)
                return false;
            int w = 0, h = 0, channels = 0;
            var idat = new MemoryStream();
            for (int pos = 8; pos + 8 <= data.Length;)
            {
                int len = GetInt(data, pos);
                string type = System.Text.Encoding.ASCII.GetString(data, pos + 4, 4);
                int body = pos + 8;
                if (len < 0 || body + len > data.Length)
                    return false;
                if (type == "IHDR")
                {
                    w = GetInt(data, body);
                    h = GetInt(data, body + 4);
                    if (data[body + 8] != 8 || data[body + 12] != 0)
                        return false;
                    channels = data[body + 9] == 6 ? 4 : data[body + 9] == 2 ? 3 : 0;
                }
                else if (type == "IDAT")
                    idat.Write(data, body, len);
                else if (type == "IEND")
                    break;
                pos = body + len + 4;
            }
            if (w <= 0 || h <= 0 || channels == 0 || idat.Length < 2)
                return false;

            int stride = w * channels;
            var raw = new byte[h * (stride + 1)];
            idat.Position = 2; // zlib header; DeflateStream reads the raw stream after it
            using (var inflate = new DeflateStream(idat, CompressionMode.Decompress))
            {
                int read = 0, n;
                while (read < raw.Length && (n = inflate.Read(raw, read, raw.Length - read)) > 0)
                    read += n;
                if (read < raw.Length)
                    return false;
            }

            var rows = new byte[h * stride];
            for (int row = 0; row < h; row++)
            {
                int filter = raw[row * (stride + 1)];
                for (int i = 0; i < stride; i++)
                {
                    int x = raw[row * (stride + 1) + 1 + i];
                    int a = i >= channels ? rows[row * stride + i - channels] : 0;
                    int b = row > 0 ? rows[(row - 1) * stride + i] : 0;
                    int c = i >= channels && row > 0 ? rows[(row - 1) * stride + i - channels] : 0;
                    switch (filter)
                    {
                        case 1: x += a; break;
                        case 2: x += b; break;
                        case 3: x += (a + b) / 2; break;
                        case 4:
                            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
                            x += pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
                            break;
                    }
                    rows[row * stride + i] = (byte)x;
                }
            }

            tex.Allocate(w, h);
            for (int row = 0; row < h; row++)
                for (int x = 0; x < w; x++)
                {
                    int o = row * stride + x * channels;
                    // PNG rows run top-down; the texture's row 0 is the bottom one.
                    tex.m_pixels[(h - 1 - row) * w + x] =
                        new Color32(rows[o], rows[o + 1], rows[o + 2], channels == 4 ? rows[o + 3] : (byte)255);
                }
            return true;
        }

        private static byte[] Zlib(byte[] data)
        {
            using (var ms = new MemoryStream())
            {
                ms.WriteByte(0x78);
                ms.WriteByte(0x9C);
                using (var deflate = new DeflateStream(ms, CompressionLevel.Optimal, true))
                    deflate.Write(data, 0, data.Length);
                uint a = 1, b = 0;
                foreach (var d in data)
                {
                    a = (a + d) % 65521;
                    b = (b + a) % 65521;
                }
                var adler = new byte[4];
                PutInt(adler, 0, (int)((b << 16) | a));
                ms.Write(adler, 0, 4);
                return ms.ToArray();
            }
        }

        private static void WriteChunk(Stream s, string type, byte[] data)
        {
            var head = new byte[8];
            PutInt(head, 0, data.Length);
            for (int i = 0; i < 4; i++)
                head[4 + i] = (byte)type[i];
            s.Write(head, 0, 8);
            s.Write(data, 0, data.Length);
            uint crc = Crc32(head, 4, 4, 0xFFFFFFFFu);
            crc = Crc32(data, 0, data.Length, crc) ^ 0xFFFFFFFFu;
            var tail = new byte[4];
            PutInt(tail, 0, (int)crc);
            s.Write(tail, 0, 4);
        }

        private static uint[] s_crcTable;

        private static uint Crc32(byte[] data, int offset, int count, uint crc)
        {
            if (s_crcTable == null)
            {
                var table = new uint[256];
                for (uint n = 0; n < 256; n++)
                {
                    uint c = n;
                    for (int k = 0; k < 8; k++)
                        c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                    table[n] = c;
                }
                s_crcTable = table;
            }
            for (int i = offset; i < offset + count; i++)
                crc = s_crcTable[(crc ^ data[i]) & 0xFF] ^ (crc >> 8);
            return crc;
        }

        private static void PutInt(byte[] b, int at, int v)
        {
            b[at] = (byte)(v >> 24);
            b[at + 1] = (byte)(v >> 16);
            b[at + 2] = (byte)(v >> 8);
            b[at + 3] = (byte)v;
        }

        private static int GetInt(byte[] b, int at)
        {
            return (b[at] << 24) | (b[at + 1] << 16) | (b[at + 2] << 8) | b[at + 3];
        }
    }

    public partial class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        public Rect rect { get; private set; }

        /// <summary>A sprite over the rect of the texture; pivot is normalised (0..1).</summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            if (texture == null)
                throw new ArgumentNullException(nameof(texture));
            if (rect.x < 0 || rect.y < 0 || rect.xMax > texture.width || rect.yMax > texture.height)
                throw new ArgumentException("Could not create sprite: rectangle outside the texture");
            return new Sprite { texture = texture, rect = rect };
        }

        /// <summary>Host side: the blank sprite that stands in for art the game would have loaded.</summary>
        public static Sprite Blank(string name, int size)
        {
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = name };
            var sprite = Create(tex, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f));
            sprite.name = name;
            return sprite;
        }
    }

    public partial class Shader : Object
    {
        /// <summary>
        /// This stub always returns a new shader, even for a name that no shader has, where Unity
        /// returns null for an unknown name.
        /// </summary>
        public static Shader Find(string name)
        {
            return new Shader { name = name };
        }
    }

    public partial class Material : Object
    {
        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader != null ? shader.name : "";
        }

        public Shader shader { get; private set; }

        public Color color { get; set; } = Color.white;
    }

    public partial class Mesh : Object
    {
        public Bounds bounds { get; set; }
    }

    public partial class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public partial class Renderer : Component
    {
        public bool enabled { get; set; } = true;

        public Material sharedMaterial { get; set; }

        /// <summary>The mesh's bounds, in the renderer's own space.</summary>
        internal virtual Bounds MeshBounds()
        {
            var filter = GetComponent<MeshFilter>();
            return filter != null && filter.sharedMesh != null ? filter.sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
        }

        /// <summary>The world-space box around the mesh bounds under the transform's position, rotation and scale.</summary>
        public Bounds bounds
        {
            get
            {
                var local = MeshBounds();
                var t = transform;
                var mn = local.min;
                var mx = local.max;
                var first = t.TransformPoint(mn);
                var result = new Bounds(first, Vector3.zero);
                for (int i = 1; i < 8; i++)
                {
                    var corner = new Vector3((i & 1) != 0 ? mx.x : mn.x, (i & 2) != 0 ? mx.y : mn.y, (i & 4) != 0 ? mx.z : mn.z);
                    result.Encapsulate(t.TransformPoint(corner));
                }
                return result;
            }
        }

        /// <summary>The flat colour Camera.Render draws: the material colour, or magenta with no material or shader.</summary>
        internal Color DrawColour
        {
            get
            {
                var m = sharedMaterial;
                if (m == null || m.shader == null)
                    return Color.magenta;
                var c = m.color;
                c.a = 1f;
                return c;
            }
        }
    }

    public partial class MeshRenderer : Renderer
    {
    }

    public partial class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }

        internal override Bounds MeshBounds()
        {
            return sharedMesh != null ? sharedMesh.bounds : base.MeshBounds();
        }
    }

    public partial class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;

        public int cullingMask { get; set; } = -1;
    }

    public partial class Camera : Behaviour
    {
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);

        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;

        public float fieldOfView { get; set; } = 60f;

        /// <summary>
        /// The near plane is fixed at 0.3, Unity's default, where Unity's Camera has a
        /// nearClipPlane that can be set.
        /// </summary>
        private const float NearClipPlane = 0.3f;

        public float farClipPlane { get; set; } = 1000f;

        public int cullingMask { get; set; } = -1;

        public RenderTexture targetTexture { get; set; }

        /// <summary>Projects a world point to pixel coordinates of the target (z = distance along the view axis).</summary>
        private Vector3 Project(Vector3 position, int pixelWidth, int pixelHeight)
        {
            float aspect = (float)pixelWidth / pixelHeight;
            var local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float halfH = local.z * Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float halfW = halfH * aspect;
            float nx = halfW != 0f ? local.x / halfW : 0f;
            float ny = halfH != 0f ? local.y / halfH : 0f;
            return new Vector3((nx + 1f) * 0.5f * pixelWidth, (ny + 1f) * 0.5f * pixelHeight, local.z);
        }

        /// <summary>Draws into targetTexture: background, then each visible renderer's projected bounds as a flat rectangle.</summary>
        public void Render()
        {
            var target = targetTexture;
            // With no targetTexture Unity renders to the screen, but this stub draws nothing and
            // returns.
            if (target == null || target.height == 0)
                return;
            // No sky is drawn: both clear flags clear to the background colour.
            target.Fill(backgroundColor);
            int w = target.width, h = target.height;
            var drawn = FindObjectsByType<Renderer>(FindObjectsSortMode.InstanceID)
                .Where(r => r.enabled && (cullingMask & (1 << r.gameObject.layer)) != 0)
                .Select(r => new { r, depth = Project(r.bounds.center, w, h).z })
                .OrderByDescending(x => x.depth);
            foreach (var item in drawn)
            {
                var b = item.r.bounds;
                var mn = b.min;
                var mx = b.max;
                float x0 = float.MaxValue, y0 = float.MaxValue, x1 = float.MinValue, y1 = float.MinValue;
                bool visible = false;
                for (int i = 0; i < 8; i++)
                {
                    var corner = new Vector3((i & 1) != 0 ? mx.x : mn.x, (i & 2) != 0 ? mx.y : mn.y, (i & 4) != 0 ? mx.z : mn.z);
                    var p = Project(corner, w, h);
                    if (p.z < NearClipPlane || p.z > farClipPlane)
                        continue;
                    visible = true;
                    x0 = Math.Min(x0, p.x);
                    y0 = Math.Min(y0, p.y);
                    x1 = Math.Max(x1, p.x);
                    y1 = Math.Max(y1, p.y);
                }
                if (!visible)
                    continue;
                int px0 = Math.Max(0, (int)Math.Round(x0)), py0 = Math.Max(0, (int)Math.Round(y0));
                int px1 = Math.Min(w, (int)Math.Round(x1)), py1 = Math.Min(h, (int)Math.Round(y1));
                Color32 colour = item.r.DrawColour;
                for (int y = py0; y < py1; y++)
                    for (int x = px0; x < px1; x++)
                        target.m_pixels[y * w + x] = colour;
            }
        }
    }
}
