// Stand-in for Unity's Graphics, ScreenCapture and ImageConversion (the real Unity cannot be had here); only what src/ uses.
// Nothing is rendered: images written are blank PNGs of the right size.
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace UnityEngine
{
    public static class Graphics
    {
        /// <summary>
        /// Blit copies nothing in this stub, unlike Unity, which draws source into dest.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest) {}
    }

    public static class ScreenCapture
    {
        // Paths of the screenshots written, in order.
        public static readonly System.Collections.Generic.List<string> Captured = new System.Collections.Generic.List<string>();

        /// <summary>
        /// This stub writes the file at once, while Unity writes it only after the current frame
        /// has been rendered.
        /// </summary>
        public static void CaptureScreenshot(string filename)
        {
            File.WriteAllBytes(filename, ImageConversion.BlankPng(Screen.width, Screen.height));
            Captured.Add(filename);
        }
    }

    public static class ImageConversion
    {
        public static byte[] EncodeToPNG(this Texture2D tex) => BlankPng(tex.width, tex.height);

        // Takes the size from a PNG's header; false (texture unchanged) when the data is not a PNG.
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            // This stub returns false for JPG data, though Unity's LoadImage loads JPG as well as
            // PNG.
            if (data == null || data.Length < 24 || data[0] != 0x89 || data[1] != (byte)'P' || data[2] != (byte)'N' || data[3] != (byte)'G') return false;
            int w = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            int h = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            tex.Reinitialize(w, h);
            return true;
        }

        // A transparent RGBA image of that size.
        public static byte[] BlankPng(int width, int height)
        {
            width = Math.Max(1, width);
            height = Math.Max(1, height);
            MemoryStream png = new MemoryStream();
            png.Write(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A }, 0, 8);
            byte[] ihdr = new byte[13];
            WriteInt(ihdr, 0, width);
            WriteInt(ihdr, 4, height);
            ihdr[8] = 8;
            ihdr[9] = 6;
            Chunk(png, "IHDR", ihdr);
            MemoryStream raw = new MemoryStream();
            using (ZLibStream z = new ZLibStream(raw, CompressionLevel.Optimal, true))
            {
                byte[] row = new byte[1 + width * 4];
                for (int y = 0; y < height; y++) z.Write(row, 0, row.Length);
            }
            Chunk(png, "IDAT", raw.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        private static void WriteInt(byte[] b, int at, int v)
        {
            b[at] = (byte)(v >> 24);
            b[at + 1] = (byte)(v >> 16);
            b[at + 2] = (byte)(v >> 8);
            b[at + 3] = (byte)v;
        }

        private static void Chunk(Stream s, string type, byte[] data)
        {
            byte[] head = new byte[8];
            WriteInt(head, 0, data.Length);
            Encoding.ASCII.GetBytes(type, 0, 4, head, 4);
            s.Write(head, 0, 8);
            s.Write(data, 0, data.Length);
            uint crc = 0xFFFFFFFFu;
            crc = Crc(crc, head, 4, 4);
            crc = Crc(crc, data, 0, data.Length);
            byte[] tail = new byte[4];
            WriteInt(tail, 0, (int)(crc ^ 0xFFFFFFFFu));
            s.Write(tail, 0, 4);
        }

        private static uint Crc(uint crc, byte[] b, int start, int count)
        {
            for (int i = start; i < start + count; i++)
            {
                crc ^= b[i];
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
            }
            return crc;
        }
    }
}
