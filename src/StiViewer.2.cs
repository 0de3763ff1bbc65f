using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Globalization;

namespace StiViewer
{
    // Copy/paste of a single STI frame. The format stores only the current frame as a normal STI
    // stream, so pasting needs no translation tables, while the PNG and CF_DIB variants let the target
    // program's own compatibility conversion handle other color depths and palettes. The negotiated
    // custom format is used between two copies of this editor when formats match.
    public static class ImageClipboard
    {
        /// <summary>
        /// Clipboard format name for the native single-frame stream. Copies of this editor look for
        /// this exact string, so changing it stops pasting between old and new builds.
        /// </summary>
        public const string FrameFormat = "JA2.STIViewer.Frame.v1";

        /// <summary>
        /// Puts one frame on the clipboard in three forms: the native STI stream, PNG, and a plain
        /// bitmap. index must be a valid frame of source.
        /// </summary>
        public static void Copy(StiDocument source, int index, bool hideZero)
        {
            // Works on a clone so the open document keeps its other frames and extra data. The
            // copy is cut down to the selected frame, with aux and trailing bytes emptied, so the
            // stream holds only that frame.
            var one = source.Clone();
            StiFrame selected = one.Frames[index];
            one.Frames.Clear();
            one.Frames.Add(selected);
            one.HasAux = false;
            one.AppExtra = new byte[0];
            one.Tail = new byte[0];
            one.Dirty = true;
            one.Original = null;

            // The bitmap and the streams are not disposed: once on the clipboard they belong to
            // it, and Mono reads them only when the data is asked for.
            Bitmap image = source.Render(index, hideZero);
            MemoryStream png = new MemoryStream();
            MemoryStream native = new MemoryStream(one.Serialize());
            {
                // Rewinds the PNG stream so readers start at its first byte.
                image.Save(png, ImageFormat.Png);
                png.Position = 0;
                DataObject data = new DataObject();
                data.SetData(FrameFormat, false, native);
                data.SetData("PNG", false, png);
                // autoConvert true lets the system offer this bitmap in other image formats as
                // well.
                data.SetData(DataFormats.Bitmap, true, image);
                // copy true keeps the data after this program exits. It retries 5 times, 60 ms
                // apart, while another process holds the clipboard.
                Clipboard.SetDataObject(data, true, 5, 60);
            }
        }

        /// <summary>
        /// Returns a new frame placed at x, y for the target document. It tries the native stream
        /// first, then PNG (which keeps alpha), then any image the clipboard can supply. It throws
        /// when none is usable.
        /// </summary>
        public static StiFrame Read(StiDocument target, short x, short y)
        {
            IDataObject data = Clipboard.GetDataObject();
            if (data == null)
                throw new InvalidOperationException("В буфере нет изображения.");

            if (data.GetDataPresent(FrameFormat, false))
            {
                MemoryStream native = data.GetData(FrameFormat, false) as MemoryStream;
                if (native != null)
                {
                    StiDocument d = StiDocument.Parse(native.ToArray());
                    // Raw pixels can be reused only when both documents read them the same way.
                    // Indexed documents need the same depth and all 256 palette entries. 16-bit
                    // documents need the same header bytes 24..43, which hold the channel masks,
                    // and the same flags and transparent key at offset 12.
                    bool exact = d.Indexed == target.Indexed && d.Depth == target.Depth;
                    if (exact && d.Indexed)
                        for (int i = 0; i < 256; i++)
                            if (d.Palette[i].ToArgb() != target.Palette[i].ToArgb()) { exact = false; break; }
                    if (exact && !d.Indexed)
                        for (int i = 24; i < 44; i++)
                            if (d.Header[i] != target.Header[i]) { exact = false; break; }
                    if (exact && !d.Indexed && (d.Flags != target.Flags ||
                        StiDocument.U32(d.Header, 12) != StiDocument.U32(target.Header, 12)))
                        exact = false;
                    if (exact)
                    {
                        // The frame is cloned so the parsed document is left as it was. Aux data
                        // is dropped because it belonged to the source document.
                        StiFrame f = d.Frames[0].Clone();
                        f.X = x;
                        f.Y = y;
                        f.Aux = null;
                        f.Changed = true;
                        return f;
                    }
                    // Translate through a rendered bitmap instead of raw indexes/components.
                    using (Bitmap image = d.Render(0, true)) return target.Import(image, x, y);
                }
            }

            // If the native data is missing or is not a MemoryStream, reading falls through to
            // here.
            if (data.GetDataPresent("PNG", false))
            {
                MemoryStream png = data.GetData("PNG", false) as MemoryStream;
                if (png != null)
                {
                    png.Position = 0;
                    using (Image image = Image.FromStream(png))
                    using (Bitmap bitmap = new Bitmap(image)) return target.Import(bitmap, x, y);
                }
            }

            if (Clipboard.ContainsImage())
            using (Image image = Clipboard.GetImage())
            using (Bitmap bitmap = new Bitmap(image)) return target.Import(bitmap, x, y);

            throw new InvalidOperationException("В буфере нет картинки. Скопируйте изображение, а не файл в Проводнике.");
        }
    }

    // Palette import/export supports STP (256 RGB colors, no header), Autodesk Animator Pro
    // .COL (8-byte header + the same 256 RGB colors), Adobe ACT (768 bytes, optionally
    // followed by a 4-byte color count), plus text palettes: JASC-PAL and simple R G B or #RRGGBB
    // lists. For ACT, only the exact 256-color form is accepted because fewer colors do not define a
    // complete STI palette. All formats contain 256 RGB colors only.
    public static class PaletteIO
    {
        public const string Filter =
            "Все палитры|*.stp;*.col;*.act;*.txt;*.pal" +
            "|STP — RGB 256|*.stp|COL — Autodesk Animator Pro|*.col" +
            "|ACT — Adobe Color Table|*.act|Текст — RGB / HEX / JASC|*.txt;*.pal";
        public const string SaveFilter =
            "STP — RGB 256|*.stp|COL — Autodesk Animator Pro|*.col" +
            "|ACT — Adobe Color Table|*.act|Текст — RGB|*.txt";

        /// <summary>
        /// Format is chosen by extension only. A .col file without the 0xB123 word at offset 4 is
        /// read as a headerless 768-byte palette.
        /// </summary>
        public static Color[] Load(string path)
        {
            byte[] data = File.ReadAllBytes(path);
            string extension = Path.GetExtension(path).ToLowerInvariant();
            if (extension == ".txt" || extension == ".pal")
                return ParseText(File.ReadAllText(path));
            int offset = 0;
            if (extension == ".col" && data.Length >= 8 && StiDocument.U16(data, 4) == 0xB123)
            {
                // The COL header stores the total file size, which must be 8 + 768 = 776, followed
                // by a zero word.
                if (StiDocument.U32(data, 0) != (uint)data.Length || StiDocument.U16(data, 6) != 0)
                    throw new InvalidDataException("Некорректный заголовок COL.");
                offset = 8;
            }
            // ACT of 772 bytes is 768 color bytes plus a 4-byte tail. Only the count in its first
            // two bytes is checked; the last two are ignored.
            bool actCountedEmpty = extension == ".act" && data.Length == 772;
            if (data.Length - offset != 768 && !actCountedEmpty)
                throw new InvalidDataException("Ожидаются 256 цветов RGB (768 байт), COL с заголовком или ACT.");
            if (actCountedEmpty)
            {
                // Example: bytes 0x01 0x00 give 256. A count of 0 is treated as a full table.
                int count = (data[768] << 8) | data[769]; // ACT count is big-endian
                if (count != 0 && count != 256)
                    throw new InvalidDataException("Для STI требуется ACT со всеми 256 цветами.");
            }
            Color[] colors = new Color[256];
            for (int i = 0; i < 256; i++)
                colors[i] = Color.FromArgb(data[offset + i * 3], data[offset + i * 3 + 1],
                    data[offset + i * 3 + 2]);
            return colors;
        }

        /// <summary>
        /// Accepts JASC-PAL, "R G B", "index R G B" and "#RRGGBB" or "0xRRGGBB" lines. It always
        /// returns exactly 256 colors or throws.
        /// </summary>
        public static Color[] ParseText(string text)
        {
            string[] lines = text.Replace("\r", "").Split('\n');
            List<Color> colors = new List<Color>();
            bool jasc = false;
            int jascState = 0;
            foreach (string raw in lines)
            {
                // Trim does not remove U+FEFF, so a byte order mark that survived decoding is
                // stripped separately.
                string line = raw.Trim().TrimStart('\uFEFF');
                if (line.Length == 0 || line.StartsWith("//") || line.StartsWith(";") || line.StartsWith("!"))
                    continue;
                // The two lines after the JASC header must be the version "0100" and then the
                // count "256". jascState counts down through them.
                if (line == "JASC-PAL") { jasc = true; jascState = 2; continue; }
                if (jascState > 0)
                {
                    if (jascState == 2 && line != "0100")
                        throw new InvalidDataException("Неподдерживаемая версия JASC-PAL.");
                    if (jascState == 1 && line != "256")
                        throw new InvalidDataException("Нужно 256 цветов JASC-PAL.");
                    jascState--;
                    continue;
                }
                // Example: "#FF8000" gives 255, 128, 0.
                Match hex = Regex.Match(line, "^(?:#|0x)([0-9a-fA-F]{6})$");
                if (hex.Success)
                {
                    int v = Int32.Parse(hex.Groups[1].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                    colors.Add(Color.FromArgb((v >> 16) & 255, (v >> 8) & 255, v & 255));
                    continue;
                }
                // Any other line starting with "#" is a comment. This test must come after the hex
                // match, or hex colors would be skipped too.
                if (line.StartsWith("#")) continue;
                // Values may be separated by whitespace, commas, semicolons or colons.
                string[] parts = Regex.Split(line, "[\\s,;:]+");
                int indexedShift = parts.Length == 4 ? 1 : 0;
                if (parts.Length != 3 && parts.Length != 4)
                    throw new InvalidDataException("Строка палитры: ожидается R G B, индекс R G B или #RRGGBB.");
                if (indexedShift == 1)
                {
                    int index;
                    // The index column must equal the number of colors read so far, so indexed
                    // lines must run 0, 1, 2 ... without gaps or repeats.
                    if (!Int32.TryParse(parts[0], out index) || index != colors.Count)
                        throw new InvalidDataException("Индексы текстовой палитры должны идти от 0 до 255 по порядку.");
                }
                int r, g, b;
                if (!Int32.TryParse(parts[indexedShift], out r) || !Int32.TryParse(parts[indexedShift + 1], out g) ||
                    !Int32.TryParse(parts[indexedShift + 2], out b) || r < 0 || r > 255 || g < 0 || g > 255 ||
                    b < 0 || b > 255)
                    throw new InvalidDataException("Компоненты RGB должны быть от 0 до 255.");
                colors.Add(Color.FromArgb(r, g, b));
            }
            // Also rejects a JASC header cut off before its count line.
            if (colors.Count != 256 || (jasc && jascState != 0))
                throw new InvalidDataException("Палитра должна содержать ровно 256 цветов; прочитано " +
                    colors.Count + ".");
            return colors.ToArray();
        }

        /// <summary>
        /// .pal is written as JASC-PAL and .txt as plain "R G B" lines. The .txt header starts with
        /// "#", which ParseText skips, so both formats read back unchanged.
        /// </summary>
        public static byte[] Serialize(Color[] colors, string extension)
        {
            if (colors == null || colors.Length != 256)
                throw new InvalidDataException("Требуются 256 цветов.");
            string ext = extension.ToLowerInvariant();
            if (ext == ".txt" || ext == ".pal")
            {
                StringBuilder sb = new StringBuilder();
                if (ext == ".pal") sb.Append("JASC-PAL\r\n0100\r\n256\r\n");
                else sb.Append("# STI Viewer palette — 256 RGB colors, indices 0..255\r\n");
                foreach (Color c in colors)
                    sb.AppendFormat(CultureInfo.InvariantCulture, "{0} {1} {2}\r\n", c.R, c.G, c.B);
                // UTF-8 without a byte order mark.
                return new UTF8Encoding(false).GetBytes(sb.ToString());
            }
            if (ext != ".stp" && ext != ".col" && ext != ".act")
                throw new InvalidDataException("Выберите STP, COL, ACT или TXT.");
            using (MemoryStream ms = new MemoryStream())
            using (BinaryWriter bw = new BinaryWriter(ms))
            {
                // BinaryWriter is little-endian. This writes size 776, magic 0xB123 and a zero
                // word, the exact header Load checks.
                if (ext == ".col") { bw.Write(776u); bw.Write((ushort)0xB123); bw.Write((ushort)0); }
                // ACT is written as the bare 768-byte form, without the optional count.
                foreach (Color c in colors) { bw.Write(c.R); bw.Write(c.G); bw.Write(c.B); }
                return ms.ToArray();
            }
        }

        public static void Save(string path, Color[] colors)
        {
            StiDocument.AtomicWrite(path, Serialize(colors, Path.GetExtension(path)));
        }
    }

    internal static class PixelOps
    {
        public static bool Differs(byte[] a, byte[] b)
        {
            if (a == null || b == null || a.Length != b.Length) return true;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return true;
            return false;
        }

        /// <summary>
        /// Uses half-open bounds: Right and Bottom are outside. For ovals, a pixel counts when its
        /// center lies in the inscribed ellipse. Example: in a 4x4 area at 0,0, pixel (0,0) gives
        /// 0.375² + 0.375² ≈ 0.281 and is left out, while pixel (1,0) gives 0.156 and is inside.
        /// </summary>
        public static bool Inside(Rectangle area, bool oval, int x, int y)
        {
            if (area.Width < 1 || area.Height < 1 || x < area.Left || y < area.Top ||
                x >= area.Right || y >= area.Bottom) return false;
            if (!oval) return true;
            double nx = (x + 0.5 - area.X) / area.Width - 0.5;
            double ny = (y + 0.5 - area.Y) / area.Height - 0.5;
            return nx * nx + ny * ny <= 0.25; // inscribed ellipse, not a bounding box
        }

        /// <summary>
        /// Bresenham walk from (x0,y0) to (x1,y1), with both ends included, stamping the brush at
        /// each step. It works in every direction.
        /// </summary>
        public static void Stroke(StiDocument doc, byte[] pixels, byte[] transparent, int width, int height,
            int x0, int y0, int x1, int y1, int size, bool erase, int index, Color color)
        {
            int dx = Math.Abs(x1 - x0), dy = Math.Abs(y1 - y0);
            int sx = x0 < x1 ? 1 : -1, sy = y0 < y1 ? 1 : -1;
            int e = dx - dy;
            while (true)
            {
                Brush(doc, pixels, transparent, width, height, x0, y0, size, erase, index, color);
                if (x0 == x1 && y0 == y1) break;
                int e2 = e * 2;
                if (e2 > -dy) { e -= dy; x0 += sx; }
                if (e2 < dx) { e += dx; y0 += sy; }
            }
        }

        public static void Fill(StiDocument doc, byte[] pixels, byte[] transparent, int width, int height,
            int x, int y, int index, Color color)
        {
            Fill(doc, pixels, transparent, width, height, x, y, index, color, false, Rectangle.Empty, false);
        }

        /// <summary>
        /// A 4-connected flood fill. When clip is set, both the seed and the spread are limited to
        /// limit, or to its ellipse if oval is set.
        /// </summary>
        public static void Fill(StiDocument doc, byte[] pixels, byte[] transparent, int width, int height,
            int x, int y, int index, Color color, bool clip, Rectangle limit, bool oval)
        {
            if (x < 0 || y < 0 || x >= width || y >= height) return;
            if (clip && !Inside(limit, oval, x, y)) return;
            int start = y * width + x;
            // Filling a pixel that already has the wanted color leaves the buffers untouched.
            if (Already(doc, pixels, transparent, start, index, color)) return;
            int target = doc.Indexed ? pixels[start] : StiDocument.U16(pixels, start * 2);
            byte targetTransparent = transparent[start];
            // A pixel is marked when queued rather than when plotted, so each one enters the queue
            // at most once.
            bool[] seen = new bool[width * height];
            Queue<int> queue = new Queue<int>();
            queue.Enqueue(start); seen[start] = true;
            while (queue.Count > 0)
            {
                int i = queue.Dequeue();
                Plot(doc, pixels, transparent, width, height, i % width, i / width, false, index, color);
                int px = i % width, py = i / width;
                if (px > 0) Enqueue(queue, seen, doc, pixels, transparent, width, i - 1, target, targetTransparent, clip, limit, oval);
                if (px + 1 < width) Enqueue(queue, seen, doc, pixels, transparent, width, i + 1, target, targetTransparent, clip, limit, oval);
                if (py > 0) Enqueue(queue, seen, doc, pixels, transparent, width, i - width, target, targetTransparent, clip, limit, oval);
                if (py + 1 < height) Enqueue(queue, seen, doc, pixels, transparent, width, i + width, target, targetTransparent, clip, limit, oval);
            }
        }

        /// <summary>
        /// Rebuilds the frame from the source buffers. It clears the selection, then copies the
        /// selected pixels shifted by dx, dy. Reading from the source buffers means overlapping
        /// areas are not read after being overwritten. Pixels shifted outside the image are
        /// dropped.
        /// </summary>
        public static void Move(StiDocument doc, byte[] sourcePixels, byte[] sourceTransparent, byte[] pixels,
            byte[] transparent, int width, int height, Rectangle area, bool oval, int dx, int dy)
        {
            Buffer.BlockCopy(sourcePixels, 0, pixels, 0, sourcePixels.Length);
            Buffer.BlockCopy(sourceTransparent, 0, transparent, 0, sourceTransparent.Length);
            for (int y = area.Top; y < area.Bottom; y++)
                for (int x = area.Left; x < area.Right; x++)
                    if (Inside(area, oval, x, y))
                        Plot(doc, pixels, transparent, width, height, x, y, true, 0, Color.Black);
            for (int y = area.Top; y < area.Bottom; y++)
                for (int x = area.Left; x < area.Right; x++)
                {
                    if (!Inside(area, oval, x, y)) continue;
                    int to_x = x + dx, to_y = y + dy;
                    if (to_x < 0 || to_y < 0 || to_x >= width || to_y >= height) continue;
                    int from = y * width + x, to = to_y * width + to_x;
                    if (doc.Indexed) pixels[to] = sourcePixels[from];
                    else { pixels[to * 2] = sourcePixels[from * 2]; pixels[to * 2 + 1] = sourcePixels[from * 2 + 1]; }
                    transparent[to] = sourceTransparent[from];
                }
        }

        public static void Clear(StiDocument doc, byte[] pixels, byte[] transparent, int width, int height,
            Rectangle area, bool oval)
        {
            for (int y = area.Top; y < area.Bottom; y++)
                for (int x = area.Left; x < area.Right; x++)
                    if (Inside(area, oval, x, y))
                        Plot(doc, pixels, transparent, width, height, x, y, true, 0, Color.Black);
        }

        /// <summary>
        /// size is clamped to 1..5. Even sizes lean up-left: size 4 covers offsets -2..1, while
        /// size 3 covers -1..1.
        /// </summary>
        private static void Brush(StiDocument doc, byte[] pixels, byte[] transparent, int width, int height,
            int x, int y, int size, bool erase, int index, Color color)
        {
            size = Math.Max(1, Math.Min(5, size));
            int left = size / 2;
            for (int yy = -left; yy < size - left; yy++)
                for (int xx = -left; xx < size - left; xx++)
                    Plot(doc, pixels, transparent, width, height, x + xx, y + yy, erase, index, color);
        }

        /// <summary>
        /// Coordinates outside the image are ignored, so brushes and moves may reach past the
        /// edges. Indexed images use 1 byte per pixel and 16-bit images use 2, little-endian.
        /// </summary>
        private static void Plot(StiDocument doc, byte[] pixels, byte[] transparent, int width, int height,
            int x, int y, bool erase, int index, Color color)
        {
            if (x < 0 || y < 0 || x >= width || y >= height) return;
            int i = y * width + x;
            if (doc.Indexed)
            {
                if (erase)
                {
                    // ETRLE has a real per-pixel transparent state; non-ETRLE needs index 0.
                    if (doc.Etrle) transparent[i] = 1;
                    else { pixels[i] = 0; transparent[i] = 0; }
                }
                else { pixels[i] = (byte)index; transparent[i] = 0; }
                return;
            }
            uint packed;
            if (erase)
            {
                // If the source has a transparent RGB key, use it; otherwise write zero.
                packed = (doc.Flags & 1) != 0 ? StiDocument.U32(doc.Header, 12) : 0;
                StiDocument.Put16(pixels, i * 2, (int)(packed & 0xffff));
                transparent[i] = 1;
                return;
            }
            // Each channel is packed with the mask stored at header offsets 24, 28 and 32. Alpha
            // uses offset 36 only when flag bit 2 is set. Only the low 16 bits are stored.
            packed = StiDocument.Pack(color.R, StiDocument.U32(doc.Header, 24)) |
                StiDocument.Pack(color.G, StiDocument.U32(doc.Header, 28)) |
                StiDocument.Pack(color.B, StiDocument.U32(doc.Header, 32));
            if ((doc.Flags & 2) != 0) packed |= StiDocument.Pack(color.A, StiDocument.U32(doc.Header, 36));
            StiDocument.Put16(pixels, i * 2, (int)(packed & 0xffff));
            transparent[i] = 0;
        }

        /// <summary>
        /// This must encode colors the same way Plot does, or the no-op test in Fill would miss a
        /// match.
        /// </summary>
        private static bool Already(StiDocument doc, byte[] pixels, byte[] transparent, int i,
            int index, Color color)
        {
            if (doc.Indexed) return transparent[i] == 0 && pixels[i] == (byte)index;
            return transparent[i] == 0 && StiDocument.U16(pixels, i * 2) == PackColor(doc, color);
        }

        private static ushort PackColor(StiDocument doc, Color color)
        {
            uint packed = StiDocument.Pack(color.R, StiDocument.U32(doc.Header, 24)) |
                StiDocument.Pack(color.G, StiDocument.U32(doc.Header, 28)) |
                StiDocument.Pack(color.B, StiDocument.U32(doc.Header, 32));
            if ((doc.Flags & 2) != 0) packed |= StiDocument.Pack(color.A, StiDocument.U32(doc.Header, 36));
            return (ushort)packed;
        }

        /// <summary>
        /// For indexed images, a transparent seed matches every transparent pixel whatever its
        /// index. For 16-bit images, only the packed value is compared and the transparency byte is
        /// ignored.
        /// </summary>
        private static bool Matches(StiDocument doc, byte[] pixels, byte[] transparent, int i,
            int target, byte targetTransparent)
        {
            if (doc.Indexed) return transparent[i] == targetTransparent &&
                (targetTransparent != 0 || pixels[i] == (byte)target);
            return StiDocument.U16(pixels, i * 2) == (ushort)target;
        }

        private static void Enqueue(Queue<int> queue, bool[] seen, StiDocument doc, byte[] pixels,
            byte[] transparent, int width, int i, int target, byte targetTransparent, bool clip,
            Rectangle limit, bool oval)
        {
            // && binds tighter than ||, so the clip test applies only when clip is set.
            if (seen[i] || clip && !Inside(limit, oval, i % width, i / width) ||
                !Matches(doc, pixels, transparent, i, target, targetTransparent)) return;
            seen[i] = true;
            queue.Enqueue(i);
        }
    }

    internal static class Theme
    {
        public static bool Light;
        public static Color Background;
        public static Color Panel;
        public static Color Raised;
        public static Color Field;
        public static Color Border;
        public static Color Text;
        public static Color Muted;
        public static Color Accent;
        public static Color Canvas;
        public static Color CheckerA;
        public static Color CheckerB;
        public static Color Hover;
        public static Color Pressed;
        public static Color Checked;
        public static Color SelectedFrame;

        private static string SettingsPath
        {
            get
            {
                string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "STIViewer");
                return Path.Combine(directory, "theme.txt");
            }
        }

        /// <summary>
        /// Any missing, unreadable or other content gives the dark theme. Only the trimmed text
        /// "light" selects the light one.
        /// </summary>
        public static void Load()
        {
            Light = false; // dark default
            try { Light = File.Exists(SettingsPath) && File.ReadAllText(SettingsPath).Trim() == "light"; }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
            ApplyColors();
        }

        /// <summary>
        /// Colors are applied before saving, so the switch still takes effect for this session if
        /// the file cannot be written.
        /// </summary>
        public static void Use(bool light)
        {
            Light = light;
            ApplyColors();
            try
            {
                string path = SettingsPath;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, light ? "light" : "dark");
            }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        private static void ApplyColors()
        {
            if (!Light)
            {
                // Balanced charcoal: checkered transparency remains dark enough for pixel work.
                Background = Color.FromArgb(36, 42, 49);
                Panel = Color.FromArgb(48, 56, 65);
                Raised = Color.FromArgb(64, 74, 85);
                Field = Color.FromArgb(30, 36, 42);
                Border = Color.FromArgb(86, 98, 112);
                Text = Color.FromArgb(236, 240, 244);
                Muted = Color.FromArgb(178, 190, 200);
                Accent = Color.FromArgb(108, 214, 192);
                Canvas = Color.FromArgb(30, 35, 41);
                CheckerA = Color.FromArgb(44, 50, 58);
                CheckerB = Color.FromArgb(66, 74, 84);
                Hover = Color.FromArgb(80, 94, 106);
                Pressed = Color.FromArgb(64, 114, 106);
                Checked = Color.FromArgb(58, 108, 100);
                SelectedFrame = Color.FromArgb(52, 84, 84);
            }
            else
            {
                // One neutral palette with a single teal accent.
                Background = Color.FromArgb(241, 244, 247);
                Panel = Color.FromArgb(255, 255, 255);
                Raised = Color.FromArgb(232, 237, 242);
                Field = Color.FromArgb(255, 255, 255);
                Border = Color.FromArgb(186, 196, 206);
                Text = Color.FromArgb(28, 36, 44);
                Muted = Color.FromArgb(90, 104, 116);
                Accent = Color.FromArgb(12, 122, 108);
                Canvas = Color.FromArgb(226, 231, 236);
                CheckerA = Color.FromArgb(206, 212, 218);
                CheckerB = Color.FromArgb(232, 236, 240);
                Hover = Color.FromArgb(220, 228, 234);
                Pressed = Color.FromArgb(190, 222, 214);
                Checked = Color.FromArgb(178, 214, 206);
                SelectedFrame = Color.FromArgb(210, 232, 226);
            }
        }

        public static Font Font(float size, FontStyle style = FontStyle.Regular)
        {
            return new Font("Segoe UI", size, style);
        }

        /// <summary>
        /// Copies the current theme colors into the button. Controls styled earlier keep their old
        /// colors after Use.
        /// </summary>
        public static void Style(Button b)
        {
            b.UseVisualStyleBackColor = false;
            b.FlatStyle = FlatStyle.Flat;
            b.BackColor = Raised;
            b.ForeColor = Text;
            b.FlatAppearance.BorderColor = Border;
            b.FlatAppearance.MouseOverBackColor = Hover;
            b.FlatAppearance.MouseDownBackColor = Pressed;
        }

        public static Button Button(string text, int width)
        {
            Button b = new Button { Text = text, Width = width, Height = 32,
                Margin = new Padding(3), Cursor = Cursors.Hand };
            Style(b);
            return b;
        }

        public static Label Label(string text, int width)
        {
            return new Label { Text = text, ForeColor = Muted, AutoSize = false, Width = width,
                Height = 25, TextAlign = ContentAlignment.MiddleLeft, Margin = new Padding(3, 4, 3, 2) };
        }

        /// <summary>
        /// Initializers run in order, so Minimum and Maximum are set before Value. A value outside
        /// that range still throws.
        /// </summary>
        public static NumericUpDown Number(int minimum, int maximum, int value, int width)
        {
            return new NumericUpDown { Minimum = minimum, Maximum = maximum, Value = value, Width = width,
                Height = 27, BackColor = Field, ForeColor = Text, BorderStyle = BorderStyle.FixedSingle,
                Margin = new Padding(3, 6, 3, 3) };
        }

        /// <summary>
        /// Drawn with the current Text and Accent colors, so icons must be rebuilt after a theme
        /// change. The caller owns the bitmap. Tools not listed here get a blank transparent icon.
        /// </summary>
        public static Bitmap ToolIcon(DrawTool tool)
        {
            Bitmap bitmap = new Bitmap(26, 26);
            using (Graphics g = Graphics.FromImage(bitmap))
            using (Pen pen = new Pen(Text, 2.1f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            using (Pen accent = new Pen(Accent, 2.2f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            using (Pen dash = new Pen(Accent, 1.7f) { DashStyle = DashStyle.Dash })
            using (Brush dark = new SolidBrush(Text))
            using (Brush green = new SolidBrush(Accent))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.Clear(Color.Transparent);
                if (tool == DrawTool.Pencil)
                {
                    // pen stroke with an accent tip
                    g.DrawLine(pen, 5, 21, 17, 7);
                    g.FillEllipse(green, 16, 3, 7, 7);
                }
                else if (tool == DrawTool.Line) g.DrawLine(accent, 4, 21, 22, 5);
                else if (tool == DrawTool.Eraser)
                {
                    g.TranslateTransform(13, 13); g.RotateTransform(-35);
                    g.FillRectangle(green, -8, -5, 16, 10); g.DrawRectangle(pen, -8, -5, 16, 10);
                    g.ResetTransform();
                }
                else if (tool == DrawTool.Rect) g.DrawRectangle(dash, 4, 5, 17, 14);
                else if (tool == DrawTool.Oval) g.DrawEllipse(dash, 4, 5, 17, 14);
                else if (tool == DrawTool.Fill)
                {
                    g.FillPolygon(dark, new[] { new Point(6, 15), new Point(12, 8), new Point(18, 15),
                        new Point(16, 20), new Point(8, 20) });
                    g.FillEllipse(green, 16, 16, 6, 6);
                }
            }
            return bitmap;
        }
    }
}
