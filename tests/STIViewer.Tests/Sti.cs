using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace StiViewer.Tests
{
    /// <summary>
    /// Writes the test's own STI bytes: a 64-byte STCI header, a 768-byte palette, the ETRLE frame
    /// table, the frames and 16-byte aux records; 16-bit files use masks 0xF800/0x07E0/0x001F.
    /// </summary>
    internal static class Sti
    {
        /// <summary>
        /// One folder for the whole run. The theme setting goes there too (XDG_CONFIG_HOME), so
        /// tests never touch the user's own.
        /// </summary>
        public static readonly string Folder = MakeFolder();

        static string MakeFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "sti-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(folder, "config"));
            return folder;
        }

        public sealed class Frame
        {
            public int Width, Height;
            public short X, Y;
            /// <summary>Palette index per pixel, row by row; -1 is a transparent pixel.</summary>
            public int[] Pixels;
            public byte[] Aux;
        }

        /// <summary>A frame of one index, with its left column transparent.</summary>
        public static Frame Solid(int width, int height, int index, short x = 0, short y = 0)
        {
            var pixels = new int[width * height];
            for (int i = 0; i < pixels.Length; i++) pixels[i] = i % width == 0 ? -1 : index;
            return new Frame { Width = width, Height = height, X = x, Y = y, Pixels = pixels };
        }

        /// <summary>Index i is (i, 255 - i, i / 2) unless palette gives another.</summary>
        public static Color[] Ramp()
        {
            var colors = new Color[256];
            for (int i = 0; i < 256; i++) colors[i] = Color.FromArgb(i, 255 - i, i / 2);
            return colors;
        }

        public static byte[] Etrle(Frame f)
        {
            var output = new List<byte>();
            for (int y = 0; y < f.Height; y++)
            {
                for (int x = 0; x < f.Width;)
                {
                    bool clear = f.Pixels[y * f.Width + x] < 0;
                    int n = 1;
                    while (x + n < f.Width && n < 127 && (f.Pixels[y * f.Width + x + n] < 0) == clear) n++;
                    output.Add((byte)(n | (clear ? 128 : 0)));
                    if (!clear) for (int i = 0; i < n; i++) output.Add((byte)f.Pixels[y * f.Width + x + i]);
                    x += n;
                }
                output.Add(0);
            }
            return output.ToArray();
        }

        /// <summary>An 8-bit ETRLE file. Aux records are written when the first frame has one.</summary>
        public static byte[] Indexed(Color[] palette, params Frame[] frames)
        {
            var streams = new List<byte[]>();
            int size = 0, width = 0, height = 0;
            foreach (Frame f in frames)
            {
                streams.Add(Etrle(f));
                size += streams[streams.Count - 1].Length;
                width = Math.Max(width, f.Width); height = Math.Max(height, f.Height);
            }
            bool aux = frames[0].Aux != null;
            var s = new MemoryStream();
            var w = new BinaryWriter(s);
            w.Write(Header(8 | 32, width, height, 8, size, aux ? frames.Length * 16 : 0, 256, (uint)frames.Length, 0, 0));
            foreach (Color c in palette ?? Ramp()) { w.Write(c.R); w.Write(c.G); w.Write(c.B); }
            uint offset = 0;
            for (int i = 0; i < frames.Length; i++)
            {
                Frame f = frames[i];
                w.Write(offset); w.Write((uint)streams[i].Length); w.Write(f.X); w.Write(f.Y); w.Write((ushort)f.Height); w.Write((ushort)f.Width);
                offset += (uint)streams[i].Length;
            }
            foreach (byte[] stream in streams) w.Write(stream);
            if (aux) foreach (Frame f in frames) w.Write(f.Aux);
            return s.ToArray();
        }

        /// <summary>
        /// Directions of equal length. Explicit groups mark every first frame (byte 8 the count,
        /// bit 2 of byte 9); implicit ones mark only frame 0's count.
        /// </summary>
        public static Frame[] Animation(int directions, int perDirection, bool explicitMarks)
        {
            var frames = new Frame[directions * perDirection];
            for (int i = 0; i < frames.Length; i++)
            {
                frames[i] = Solid(4 + i % 3, 5, 1 + i, (short)(-2 - i % 3), (short)(-5 + i % 2));
                frames[i].Aux = new byte[16];
                if (i % perDirection == 0 && (explicitMarks || i == 0)) frames[i].Aux[8] = (byte)perDirection;
                if (i % perDirection == 0 && explicitMarks) frames[i].Aux[9] = 2;
            }
            return frames;
        }

        /// <summary>A 16-bit RGB 565 file, optionally ZLIB-packed.</summary>
        public static byte[] Rgb16(int width, int height, Func<int, int, ushort> pixel, bool zlib)
        {
            var raw = new byte[width * height * 2];
            for (int i = 0; i < width * height; i++) BitConverter.GetBytes(pixel(i % width, i / width)).CopyTo(raw, i * 2);
            byte[] body = zlib ? Zlib(raw) : raw;
            var s = new MemoryStream();
            var w = new BinaryWriter(s);
            w.Write(Header(4 | (zlib ? 16u : 0), width, height, 16, body.Length, 0, 0xF800, 0x07E0, 0x001F, (uint)raw.Length));
            w.Write(body);
            return s.ToArray();
        }

        static byte[] Header(uint flags, int width, int height, int depth, int size, int auxSize, uint at24, uint at28, uint at32, uint original)
        {
            var h = new byte[64];
            h[0] = (byte)'S'; h[1] = (byte)'T'; h[2] = (byte)'C'; h[3] = (byte)'I';
            BitConverter.GetBytes(original).CopyTo(h, 4);
            BitConverter.GetBytes(size).CopyTo(h, 8);
            BitConverter.GetBytes(flags).CopyTo(h, 16);
            BitConverter.GetBytes((ushort)height).CopyTo(h, 20);
            BitConverter.GetBytes((ushort)width).CopyTo(h, 22);
            BitConverter.GetBytes(at24).CopyTo(h, 24);
            // For 8-bit files the frame count is the low word at 28; at32 is unused there.
            if (depth == 8) BitConverter.GetBytes((ushort)at28).CopyTo(h, 28); else BitConverter.GetBytes(at28).CopyTo(h, 28);
            BitConverter.GetBytes(at32).CopyTo(h, 32);
            if (depth == 16) { h[40] = 5; h[41] = 6; h[42] = 5; }
            h[44] = (byte)depth;
            BitConverter.GetBytes(auxSize).CopyTo(h, 48);
            return h;
        }

        /// <summary>zlib wrapping: header 78 9C, raw deflate, big-endian Adler-32.</summary>
        public static byte[] Zlib(byte[] raw)
        {
            var s = new MemoryStream();
            s.WriteByte(0x78); s.WriteByte(0x9C);
            using (var d = new DeflateStream(s, CompressionMode.Compress, true)) d.Write(raw, 0, raw.Length);
            uint a = 1, b = 0;
            foreach (byte x in raw) { a = (a + x) % 65521; b = (b + a) % 65521; }
            uint adler = (b << 16) | a;
            s.WriteByte((byte)(adler >> 24)); s.WriteByte((byte)(adler >> 16)); s.WriteByte((byte)(adler >> 8)); s.WriteByte((byte)adler);
            return s.ToArray();
        }

        /// <summary>Writes the bytes under a fresh sub-folder, keeping the name as given.</summary>
        public static string Write(string name, byte[] data)
        {
            string folder = Path.Combine(Folder, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, name);
            File.WriteAllBytes(path, data);
            return path;
        }
    }
}
