// Stand-in for UnityEngine (not Unity): the PNG coding behind EncodeToPNG and LoadImage (8-bit, non-interlaced).
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace UnityEngine
{
    internal static class Png
    {
        private static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
        private static readonly uint[] CrcTable = MakeCrcTable();

        private static uint[] MakeCrcTable()
        {
            var table = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                table[n] = c;
            }
            return table;
        }

        private static uint Crc(byte[] type, byte[] data)
        {
            uint c = 0xFFFFFFFFu;
            foreach (byte b in type) c = CrcTable[(c ^ b) & 0xFF] ^ (c >> 8);
            foreach (byte b in data) c = CrcTable[(c ^ b) & 0xFF] ^ (c >> 8);
            return c ^ 0xFFFFFFFFu;
        }

        private static void WriteUInt(Stream s, uint v)
        {
            s.WriteByte((byte)(v >> 24)); s.WriteByte((byte)(v >> 16)); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v);
        }

        private static void WriteChunk(Stream s, string type, byte[] data)
        {
            byte[] t = Encoding.ASCII.GetBytes(type);
            WriteUInt(s, (uint)data.Length);
            s.Write(t, 0, 4);
            s.Write(data, 0, data.Length);
            WriteUInt(s, Crc(t, data));
        }

        private static byte ToByte(float f) => (byte)Mathf.RoundToInt(Mathf.Clamp01(f) * 255f);

        public static byte[] Encode(Texture2D tex)
        {
            int w = tex.width, h = tex.height;
            var raw = new MemoryStream();
            for (int y = h - 1; y >= 0; y--)
            {
                raw.WriteByte(0);
                for (int x = 0; x < w; x++)
                {
                    Color c = tex.pixels[y * w + x];
                    raw.WriteByte(ToByte(c.r)); raw.WriteByte(ToByte(c.g)); raw.WriteByte(ToByte(c.b)); raw.WriteByte(ToByte(c.a));
                }
            }
            var packed = new MemoryStream();
            using (var z = new ZLibStream(packed, CompressionLevel.Optimal, true)) raw.WriteTo(z);
            var header = new MemoryStream();
            WriteUInt(header, (uint)w);
            WriteUInt(header, (uint)h);
            header.Write(new byte[] { 8, 6, 0, 0, 0 }, 0, 5);
            var png = new MemoryStream();
            png.Write(Signature, 0, 8);
            WriteChunk(png, "IHDR", header.ToArray());
            WriteChunk(png, "IDAT", packed.ToArray());
            WriteChunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        private static int ReadInt(byte[] d, int i) => (d[i] << 24) | (d[i + 1] << 16) | (d[i + 2] << 8) | d[i + 3];

        /// <summary>
        /// Only 8-bit, non-interlaced PNG is read; any other data throws a FormatException, which
        /// Texture2D.LoadImage turns into false. This includes JPG, which Unity's LoadImage also
        /// accepts.
        /// </summary>
        public static void Decode(byte[] data, Texture2D tex)
        {
            for (int i = 0; i < 8; i++) if (data[i] != Signature[i]) throw new FormatException("not a PNG");
            int w = 0, h = 0, colorType = 0, pos = 8;
            byte[] palette = null;
            var idat = new MemoryStream();
            while (pos + 8 <= data.Length)
            {
                int len = ReadInt(data, pos);
                string type = Encoding.ASCII.GetString(data, pos + 4, 4);
                if (type == "IHDR")
                {
                    w = ReadInt(data, pos + 8);
                    h = ReadInt(data, pos + 12);
                    colorType = data[pos + 17];
                    if (data[pos + 16] != 8 || data[pos + 20] != 0) throw new FormatException("unsupported PNG");
                }
                else if (type == "PLTE") palette = data.AsSpan(pos + 8, len).ToArray();
                else if (type == "IDAT") idat.Write(data, pos + 8, len);
                else if (type == "IEND") break;
                pos += 12 + len;
            }
            int bpp = colorType switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => throw new FormatException("unsupported PNG") };
            idat.Position = 0;
            var raw = new MemoryStream();
            using (var z = new ZLibStream(idat, CompressionMode.Decompress)) z.CopyTo(raw);
            byte[] r = raw.ToArray();
            int stride = w * bpp;
            var prev = new byte[stride];
            var cur = new byte[stride];
            tex.Allocate(w, h);
            for (int row = 0; row < h; row++)
            {
                int filter = r[row * (stride + 1)];
                Array.Copy(r, row * (stride + 1) + 1, cur, 0, stride);
                for (int i = 0; i < stride; i++)
                {
                    int a = i >= bpp ? cur[i - bpp] : 0, b = prev[i], c = i >= bpp ? prev[i - bpp] : 0;
                    int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
                    int add = filter switch { 1 => a, 2 => b, 3 => (a + b) / 2, 4 => pa <= pb && pa <= pc ? a : pb <= pc ? b : c, _ => 0 };
                    cur[i] = (byte)(cur[i] + add);
                }
                for (int x = 0; x < w; x++)
                {
                    int o = x * bpp;
                    byte cr, cg, cb, ca = 255;
                    switch (colorType)
                    {
                        case 0: cr = cg = cb = cur[o]; break;
                        case 2: cr = cur[o]; cg = cur[o + 1]; cb = cur[o + 2]; break;
                        case 3: cr = palette[cur[o] * 3]; cg = palette[cur[o] * 3 + 1]; cb = palette[cur[o] * 3 + 2]; break;
                        case 4: cr = cg = cb = cur[o]; ca = cur[o + 1]; break;
                        default: cr = cur[o]; cg = cur[o + 1]; cb = cur[o + 2]; ca = cur[o + 3]; break;
                    }
                    tex.pixels[(h - 1 - row) * w + x] = new Color(cr / 255f, cg / 255f, cb / 255f, ca / 255f);
                }
                (prev, cur) = (cur, prev);
            }
        }
    }
}
