// Stand-in for Unity's ImageConversion.LoadImage: decodes a real PNG (8-bit RGB or RGBA, not interlaced,
// the form EncodeToPNG writes) into the texture, resizing it as Unity does. Used by the mod's icon disk cache.
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public static partial class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            if (tex == null || data == null || data.Length < 8 || data[0] != 0x89 || data[1] != 0x50)
                return false;
            int w = 0, h = 0, channels = 0;
            var idat = new MemoryStream();
            for (int pos = 8; pos + 8 <= data.Length;)
            {
                int len = CatgenReadBigEndian(data, pos);
                string type = System.Text.Encoding.ASCII.GetString(data, pos + 4, 4);
                int body = pos + 8;
                if (len < 0 || body + len > data.Length)
                    return false;
                if (type == "IHDR")
                {
                    w = CatgenReadBigEndian(data, body);
                    h = CatgenReadBigEndian(data, body + 4);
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

        private static int CatgenReadBigEndian(byte[] b, int o)
        {
            return (b[o] << 24) | (b[o + 1] << 16) | (b[o + 2] << 8) | b[o + 3];
        }
    }
}
