/*
 * Loads, edits and saves STCI image files. Parse checks the 64-byte header, reads a 256-color
 * palette or 16-bit channel masks, and turns ETRLE, zlib or raw pixel data into StiFrame buffers:
 * pixel bytes plus a per-pixel transparency map. Serialize writes the frames back, returning the
 * loaded bytes untouched when nothing changed, and AtomicWrite puts the result on disk through a
 * temporary file. EditorSession holds one document, takes a full clone before each Change so Undo
 * can restore it, and uses revision numbers to report unsaved edits. Program either runs a test
 * mode picked by the first argument or opens MainForm.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Windows.Forms;
using System.Text;
using System.Threading;
using System.Runtime.InteropServices;

namespace StiViewer {
internal static class Program {
    [STAThread]
    private static int Main(string[] args) {
        // Anything Run throws ends here: the stack trace goes to sti-crash.txt in the temp folder
        // and 99 is returned so a calling script sees failure; an IOException while writing that
        // file is ignored.
        try { return Run(args); }
        catch (Exception ex) {
            try { File.WriteAllText(Path.Combine(Path.GetTempPath(), "sti-crash.txt"), ex.ToString(), Encoding.UTF8); }
            catch (IOException) { }
            return 99;
        }
    }

    private static int Run(string[] args) {
        // Runs before the mode switches below, so the test modes see the loaded theme too.
        Theme.Load();
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Each switch also needs enough arguments; for example "--theme-shot a b" has only three,
        // fails the check above, and falls through to MainForm with "--theme-shot" passed as the
        // file to open.
        if (args.Length > 2 && args[0] == "--about-shot") return SelfTest.AboutShot(args[1], args[2]);
        if (args.Length > 3 && args[0] == "--theme-shot") return SelfTest.ThemeShots(args[1], args[2], args[3]);
        if (args.Length > 2 && args[0] == "--self-test") return SelfTest.Run(args[1], args[2]);
        if (args.Length > 2 && args[0] == "--ui-test") return SelfTest.RunUi(args[1], args[2]);
        // Only the interactive path installs this handler: UI-thread exceptions are appended to
        // STIViewer-error.log next to the executable and shown in a message box instead of ending
        // the process. A failed log write is swallowed so the box still appears.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += delegate(object sender, ThreadExceptionEventArgs e) {
            string log = Path.Combine(Application.StartupPath, "STIViewer-error.log");
            try { File.AppendAllText(log, DateTime.Now.ToString("s") + "\r\n" + e.Exception.ToString() + "\r\n", Encoding.UTF8); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            MessageBox.Show("Ошибка редактора: " + e.Exception.Message + "\n\nСохраните работу под другим именем. Подробности: " + log,
                "STI Viewer", MessageBoxButtons.OK, MessageBoxIcon.Error);
        };
        // The first argument, if present, is the file handed to MainForm; with no arguments it
        // receives null.
        Application.Run(new MainForm(args.Length > 0 ? args[0] : null));
        return 0;
    }
}

/// <summary>
/// Pixels holds Width*Height bytes for 8-bit files or twice that for 16-bit; Transparent has one
/// byte per pixel, nonzero marking a skipped pixel; Encoded keeps the ETRLE bytes read from the
/// file; Aux is the frame's 16-byte record when the document has one.
/// </summary>
public sealed class StiFrame {
    public int Width;
    public int Height;
    public short X;
    public short Y;
    public byte[] Pixels;
    public byte[] Transparent;
    public byte[] Encoded;
    public byte[] Aux;
    /// <summary>
    /// Serialize re-encodes an ETRLE frame only when this is set or Encoded is null.
    /// </summary>
    public bool Changed;

    /// <summary>
    /// Pixels, Transparent and Aux are copied into new arrays, while Encoded stays the same array
    /// reference as in the source frame through MemberwiseClone.
    /// </summary>
    public StiFrame Clone() {
        StiFrame result = (StiFrame)MemberwiseClone();
        result.Pixels = (byte[])Pixels.Clone();
        result.Transparent = (byte[])Transparent.Clone();
        result.Aux = Aux == null ? null : (byte[])Aux.Clone();
        return result;
    }
}

/// <summary>
/// Covers frames Start through Start+Count-1; Explicit is true when read from a frame's Aux marker
/// and false when Groups inferred it.
/// </summary>
public sealed class AnimationGroup {
    public int Start;
    public int Count;
    public bool Explicit;
    public override string ToString() {
        return "Направление с кадра " + Start + "  ·  " + Count + " кадр.";
    }
}

/// <summary>
/// Header is the 64-byte file header; Original is the whole file as last loaded or saved; AppExtra
/// holds aux-block bytes not split into frame records, and Tail any bytes after the aux block. Both
/// are written back byte for byte.
/// </summary>
public sealed class StiDocument {
    public byte[] Header;
    public byte[] Original;
    public Color[] Palette;
    public byte[] AppExtra = new byte[0];
    public byte[] Tail = new byte[0];
    public bool Dirty;
    public bool HasAux;
    public readonly List<StiFrame> Frames = new List<StiFrame>();

    /// <summary>
    /// Bits as the code uses them: 8 indexed, 4 the 16-bit alternative (exactly one of these is
    /// set), 16 zlib, 32 ETRLE, 2 alpha channel, 1 a transparent key color at header offset 12.
    /// </summary>
    public uint Flags { get { return U32(Header, 16); } }
    public bool Indexed { get { return (Flags & 8) != 0; } }
    public bool Etrle { get { return (Flags & 32) != 0; } }
    public int Depth { get { return Header[44]; } }
    /// <summary>
    /// Insertion requires an indexed ETRLE file whose aux block, if any, was split into per-frame
    /// records.
    /// </summary>
    public bool CanInsert { get { return Indexed && Etrle && !HasOpaqueAppData; } }

    /// <summary>
    /// True when an aux block exists but was kept whole, for example a non-ETRLE file with a
    /// nonzero aux size.
    /// </summary>
    public bool HasOpaqueAppData { get { return !HasAux && AppExtra.Length > 0; } }

    /// <summary>
    /// Width is read from offset 22 and height from 20, height coming first in the header.
    /// </summary>
    public int CanvasWidth { get { return U16(Header, 22); } }
    public int CanvasHeight { get { return U16(Header, 20); } }

    /// <summary>
    /// These use the machine byte order through BitConverter; Put16 keeps only the low 16 bits, so
    /// 70000 is stored as 4464.
    /// </summary>
    public static ushort U16(byte[] b, int p) { return BitConverter.ToUInt16(b, p); }
    public static uint U32(byte[] b, int p) { return BitConverter.ToUInt32(b, p); }
    public static void Put16(byte[] b, int p, int v) { Buffer.BlockCopy(BitConverter.GetBytes((ushort)v), 0, b, p, 2); }
    public static void Put32(byte[] b, int p, uint v) { Buffer.BlockCopy(BitConverter.GetBytes(v), 0, b, p, 4); }

    private static void Need(bool ok, string message) { if (!ok) throw new InvalidDataException(message); }

    /// <summary>
    /// The bounds test is done in long so at+size cannot wrap; a truncated file therefore fails
    /// with InvalidDataException instead of an index error.
    /// </summary>
    private static byte[] Slice(byte[] b, int at, int size) {
        Need(at >= 0 && size >= 0 && (long)at + size <= b.Length, "Файл обрезан: блок выходит за границы STI.");
        byte[] r = new byte[size];
        Buffer.BlockCopy(b, at, r, 0, size);
        return r;
    }

    /// <summary>
    /// Caps a frame at 64 million pixels: 8000x8000 passes, 8001x8000 fails. The long product is
    /// tested first so the checked int multiply cannot overflow.
    /// </summary>
    private static int PixelCount(int w, int h) {
        Need(w > 0 && h > 0 && (long)w * h <= 64000000L, "Недопустимый размер кадра.");
        return checked(w * h);
    }

    public static StiDocument Load(string path) { return Parse(File.ReadAllBytes(path)); }

    public static StiDocument Parse(byte[] data) {
        // Needs at least a full header and the STCI signature.
        Need(data.Length >= 64 && data[0] == 'S' && data[1] == 'T' && data[2] == 'C' && data[3] == 'I', "Это не файл STI (STCI).");
        StiDocument d = new StiDocument();
        d.Header = Slice(data, 0, 64);
        d.Original = data;
        // Exactly one of bit 8 (indexed) and bit 4 must be set.
        Need(((d.Flags & 8) != 0) != ((d.Flags & 4) != 0), "Некорректные флаги RGB / indexed.");
        Need(d.Indexed ? d.Depth == 8 : d.Depth == 16, "Поддерживаются палитровые 8-bit и RGB 16-bit STI.");
        Need(!d.Etrle || d.Indexed, "ETRLE допускается только для палитровых STI.");
        Need(!d.Etrle || (d.Flags & 16) == 0, "Одновременное ETRLE и ZLIB не поддерживается движком.");
        // o walks forward through header, palette, frame table, pixel stream, aux block and tail;
        // frames stays 1 for non-ETRLE files, which hold one canvas-sized image.
        int o = 64, frames = 1, i;
        if (d.Indexed) {
            // A count above int.MaxValue makes the checked cast throw OverflowException rather
            // than InvalidDataException.
            int colors = checked((int)U32(data, 24));
            Need(colors == 256, "Палитра STI должна содержать 256 цветов.");
            byte[] pal = Slice(data, o, colors * 3);
            o += pal.Length;
            d.Palette = new Color[256];
            for (i = 0; i < 256; i++) d.Palette[i] = Color.FromArgb(pal[i * 3], pal[i * 3 + 1], pal[i * 3 + 2]);
            if (d.Etrle) {
                frames = U16(data, 28);
                Need(frames > 0, "В STI нет кадров.");
            }
        } else {
            // For 16-bit files, offsets 24 to 36 hold the red, green, blue and alpha masks; the
            // color masks must be nonzero, fit in 16 bits and not overlap, e.g. 0xF800, 0x07E0,
            // 0x001F with alpha 0 passes.
            uint rm = U32(data, 24), gm = U32(data, 28), bm = U32(data, 32), am = U32(data, 36);
            Need(rm != 0 && gm != 0 && bm != 0 && ((rm | gm | bm | am) & 0xffff0000) == 0 && (rm & gm) == 0 && (rm & bm) == 0 && (gm & bm) == 0 && (am & (rm | gm | bm)) == 0,
                "Некорректные маски 16-bit RGB.");
        }

        // offs marks the frame table: 16 bytes per frame holding data offset, data size, X, Y,
        // height, width.
        int offs = o;
        if (d.Etrle) o = checked(o + frames * 16);
        // Offset 8 gives the pixel stream length, offset 48 the aux block length.
        int dataSize = checked((int)U32(data, 8));
        int auxSize = checked((int)U32(data, 48));
        byte[] stream = Slice(data, o, dataSize);
        byte[] inflated = stream;
        // A zlib stream must unpack to exactly canvas width*height*bytes per pixel.
        if ((d.Flags & 16) != 0) {
            inflated = Inflate(stream, checked(PixelCount(d.CanvasWidth, d.CanvasHeight) * (d.Depth / 8)));
        }

        long total = 0;
        for (i = 0; i < frames; i++) {
            StiFrame f = new StiFrame();
            if (d.Etrle) {
                int h = offs + i * 16;
                f.X = (short)U16(data, h + 8);
                f.Y = (short)U16(data, h + 10);
                f.Height = U16(data, h + 12);
                f.Width = U16(data, h + 14);
                // Frame offsets count from the start of the pixel stream, not the file.
                f.Encoded = checked(Slice(stream, (int)U32(data, h), (int)U32(data, h + 4)));
            } else {
                f.Width = d.CanvasWidth;
                f.Height = d.CanvasHeight;
            }
            int count = PixelCount(f.Width, f.Height);
            total += count;
            // The running total over all frames is capped at 128 million pixels.
            Need(total <= 128000000L, "Суммарный размер кадров превышает 128 млн пикселей.");
            f.Pixels = new byte[checked(count * (d.Depth / 8))];
            f.Transparent = new byte[count];
            if (d.Etrle) Decode(f);
            else {
                // The single non-ETRLE frame takes the whole stream, whose length must match
                // exactly.
                Need(inflated.Length == f.Pixels.Length, "Размер пиксельных данных не соответствует размерам картинки.");
                Buffer.BlockCopy(inflated, 0, f.Pixels, 0, inflated.Length);
            }
            d.Frames.Add(f);
        }
        byte[] tail = Slice(data, checked(o + dataSize), auxSize);
        // Aux is split into 16-byte frame records only for ETRLE files with room for all of them;
        // with 3 frames and an aux size of 40, which is under 48, the block stays whole in
        // AppExtra and CanInsert becomes false.
        d.HasAux = d.Etrle && !(auxSize < frames * 16);
        if (d.HasAux) {
            for (i = 0; i < frames; i++) d.Frames[i].Aux = Slice(tail, i * 16, 16);
            d.AppExtra = Slice(tail, frames * 16, tail.Length - frames * 16);
        } else d.AppExtra = tail;
        // Whatever follows the aux block is kept unparsed as Tail.
        d.Tail = Slice(data, checked(o + dataSize + auxSize), data.Length - checked(o + dataSize + auxSize));
        return d;
    }

    /// <summary>
    /// Each row is a series of control bytes: 0 ends the row, which must be exactly filled; a set
    /// high bit skips the low-7-bit count of transparent pixels, leaving their values 0; otherwise
    /// that many literal pixel bytes follow. On width 5, bytes 83 02 AA BB 00 give three
    /// transparent pixels, then AA and BB.
    /// </summary>
    private static void Decode(StiFrame f) {
        int pos = 0;
        byte[] e = f.Encoded;
        for (int row = 0; row < f.Height; row++) {
            int x = 0;
            while (true) {
                Need(pos < e.Length, "Оборвана строка ETRLE.");
                byte r = e[pos++];
                if (r == 0) { Need(x == f.Width, "Длина строки ETRLE не совпадает с шириной кадра."); break; }
                int length = r & 127;
                Need(length > 0 && x + length <= f.Width, "Некорректный прогон ETRLE.");
                if ((r & 128) != 0) {
                    for (int i = 0; i < length; i++) f.Transparent[row * f.Width + x + i] = 1;
                } else {
                    Need(pos + length <= e.Length, "Оборван пиксельный прогон ETRLE.");
                    Buffer.BlockCopy(e, pos, f.Pixels, row * f.Width + x, length);
                    pos += length;
                }
                x += length;
            }
        }
    }

    /// <summary>
    /// Inverse of Decode: runs of equal transparency are split at 127 and never cross a row, and
    /// each row ends with 0. A fully transparent row of width 300 becomes FF FF AE 00, since 300 =
    /// 127 + 127 + 46 and 46|128 is AE.
    /// </summary>
    public static byte[] Encode(StiFrame f) {
        using (MemoryStream ms = new MemoryStream()) {
            for (int y = 0; y < f.Height; y++) {
                int x = 0;
                while (x < f.Width) {
                    int at = y * f.Width + x;
                    bool skip = f.Transparent[at] != 0;
                    int n = 1;
                    while (x + n < f.Width && n < 127 && (f.Transparent[at + n] != 0) == skip) n++;
                    ms.WriteByte((byte)(n | (skip ? 128 : 0)));
                    if (!skip) ms.Write(f.Pixels, at, n);
                    x += n;
                }
                ms.WriteByte(0);
            }
            return ms.ToArray();
        }
    }

    /// <summary>
    /// Adler-32 as used by zlib; an empty array gives 1.
    /// </summary>
    private static uint Adler(byte[] b) {
        uint a = 1, s = 0;
        foreach (byte x in b) { a = (a + x) % 65521; s = (s + a) % 65521; }
        return (s << 16) | a;
    }

    /// <summary>
    /// Accepts only a zlib header with method 8, a header value divisible by 31 (0x789C = 31*996)
    /// and no preset dictionary. The bytes between the 2-byte header and 4-byte trailer go to
    /// DeflateStream, output must be exactly expected long, and the big-endian Adler-32 trailer
    /// must match.
    /// </summary>
    private static byte[] Inflate(byte[] b, int expected) {
        Need(b.Length >= 6 && (b[0] & 15) == 8 && (((b[0] << 8) + b[1]) % 31) == 0 && (b[1] & 32) == 0,
            "Некорректный заголовок ZLIB.");
        byte[] r = new byte[expected];
        int size = 0;
        using (MemoryStream ms = new MemoryStream(b, 2, b.Length - 6)) {
            using (DeflateStream ds = new DeflateStream(ms, CompressionMode.Decompress)) {
                while (size < expected) {
                    int n = ds.Read(r, size, expected - size);
                    Need(n > 0, "Оборваны данные ZLIB.");
                    size += n;
                }
                // Any further byte means the stream unpacks to more than expected.
                Need(ds.ReadByte() == -1, "Лишние распакованные данные ZLIB.");
            }
        }
        int t = b.Length - 4;
        uint want = ((uint)b[t] << 24) | ((uint)b[t + 1] << 16) | ((uint)b[t + 2] << 8) | b[t + 3];
        Need(Adler(r) == want, "Контрольная сумма ZLIB не совпадает.");
        return r;
    }

    /// <summary>
    /// Wraps raw deflate output in the same 78 9C header and big-endian Adler-32 trailer that
    /// Inflate checks; leaveOpen lets disposing the DeflateStream flush its final block while ms
    /// stays usable for the trailer.
    /// </summary>
    private static byte[] Deflate(byte[] raw) {
        using (MemoryStream ms = new MemoryStream()) {
            ms.WriteByte(0x78); ms.WriteByte(0x9c);
            using (DeflateStream ds = new DeflateStream(ms, CompressionMode.Compress, true)) ds.Write(raw, 0, raw.Length);
            uint a = Adler(raw);
            ms.WriteByte((byte)(a >> 24)); ms.WriteByte((byte)(a >> 16)); ms.WriteByte((byte)(a >> 8)); ms.WriteByte((byte)a);
            return ms.ToArray();
        }
    }

    /// <summary>
    /// Rebuilds the file from a header copy with updated size fields, then palette, frame table,
    /// pixel data, aux records, AppExtra and Tail. An unchanged ETRLE frame reuses its Encoded
    /// bytes.
    /// </summary>
    public byte[] Serialize() {
        if (!Dirty && Original != null) return Original;
        byte[] head = (byte[])Header.Clone();
        List<byte[]> packed = new List<byte[]>();
        int total = 0;
        foreach (StiFrame f in Frames) {
            byte[] raw = Etrle ? (!f.Changed && f.Encoded != null ? f.Encoded : Encode(f)) : f.Pixels;
            // With the zlib flag each frame's data is compressed on its own.
            if ((Flags & 16) != 0) raw = Deflate(raw);
            packed.Add(raw);
            total = checked(total + raw.Length);
        }
        Put32(head, 8, (uint)total);
        if (Etrle) Put16(head, 28, Frames.Count);
        else { Put16(head, 22, Frames[0].Width); Put16(head, 20, Frames[0].Height); Put32(head, 4, (uint)Frames[0].Pixels.Length); }
        // Aux size is 16 bytes per frame plus AppExtra; 5 frames and 10 extra bytes give 90.
        Put32(head, 48, (uint)(AppExtra.Length + (HasAux ? Frames.Count * 16 : 0)));

        MemoryStream ms = new MemoryStream();
        using (BinaryWriter w = new BinaryWriter(ms)) {
            w.Write(head);
            if (Indexed) { foreach (Color c in Palette) { w.Write(c.R); w.Write(c.G); w.Write(c.B); } }
            if (Etrle) {
                // Offsets accumulate so table entries point into the new stream: sizes 100 and 40
                // get offsets 0 and 100.
                uint off = 0;
                for (int i = 0; i < Frames.Count; i++) {
                    StiFrame f = Frames[i];
                    w.Write(off); w.Write((uint)packed[i].Length); w.Write(f.X); w.Write(f.Y); w.Write((ushort)f.Height); w.Write((ushort)f.Width);
                    off += (uint)packed[i].Length;
                }
            }
            foreach (byte[] p in packed) w.Write(p);
            // A frame without Aux gets 16 zero bytes, so records stay one per frame.
            if (HasAux) foreach (StiFrame f in Frames) w.Write(f.Aux ?? new byte[16]);
            w.Write(AppExtra);
            w.Write(Tail);
            w.Flush();
            return ms.ToArray();
        }
    }

    /// <summary>
    /// Data goes to a uniquely named temporary file beside the target, is flushed to disk, then
    /// replaces the existing file or is moved into place. CreateNew throws rather than overwrite a
    /// colliding name, and finally removes the temporary file if it is still there after a failure.
    /// </summary>
    public static void AtomicWrite(string path, byte[] data) {
        string full = Path.GetFullPath(path);
        string tmp = full + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            using (FileStream fs = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                fs.Write(data, 0, data.Length);
                fs.Flush(true);
            }
            if (File.Exists(full)) File.Replace(tmp, full, null);
            else File.Move(tmp, full);
        } finally { if (File.Exists(tmp)) File.Delete(tmp); }
    }

    /// <summary>
    /// Header, palette and frames are copied; Original, AppExtra and Tail stay shared with this
    /// document. EditorSession.Change keeps such clones as undo snapshots.
    /// </summary>
    public StiDocument Clone() {
        StiDocument d = new StiDocument();
        d.Header = (byte[])Header.Clone();
        d.Original = Original;
        d.Palette = Palette == null ? null : (Color[])Palette.Clone();
        d.AppExtra = AppExtra;
        d.Tail = Tail;
        d.HasAux = HasAux;
        d.Dirty = Dirty;
        foreach (StiFrame f in Frames) d.Frames.Add(f.Clone());
        return d;
    }

    /// <summary>
    /// In an Aux record, bit 2 of byte 9 marks a group member, byte 7 is its place in the group and
    /// byte 8 the group size, so the group starts at i - a[7]. If frame 0 gives a size n dividing
    /// the frame count and no explicit group conflicts, the rest is split into blocks of n: 16
    /// frames with frame 0 byte 8 set to 8 and no markers yield groups at 0 and 8.
    /// </summary>
    public List<AnimationGroup> Groups() {
        SortedDictionary<int, AnimationGroup> map = new SortedDictionary<int, AnimationGroup>();
        if (!HasAux) return new List<AnimationGroup>();
        for (int i = 0; i < Frames.Count; i++) {
            byte[] a = Frames[i].Aux;
            if (a == null || (a[9] & 2) == 0 || a[8] == 0) continue;
            int start = i - a[7];
            int count = a[8];
            // A later marker naming the same start replaces the earlier one; groups running past
            // the last frame are dropped.
            if (start >= 0 && start + count <= Frames.Count) map[start] = new AnimationGroup { Start = start, Count = count, Explicit = true };
        }
        if (Frames.Count > 0 && Frames[0].Aux != null && Frames[0].Aux[8] > 0 &&
            (map.Count == 0 || (map.ContainsKey(0) && map[0].Count == Frames[0].Aux[8]))) {
            int n = Frames[0].Aux[8];
            if (Frames.Count % n == 0)
                for (int start = 0; start < Frames.Count; start += n)
                    if (!map.ContainsKey(start)) map[start] = new AnimationGroup { Start = start, Count = n };
        }
        return new List<AnimationGroup>(map.Values);
    }

    /// <summary>
    /// Recomputes all groups on each call and returns the first that contains frame, or null.
    /// </summary>
    public AnimationGroup GroupAt(int frame) {
        foreach (AnimationGroup g in Groups()) if (frame >= g.Start && frame < g.Start + g.Count) return g;
        return null;
    }

    /// <summary>
    /// Inserts a copy at current or current+1 with a zeroed Aux record. If current lies in a group,
    /// that group's markers are cleared, then every group's first frame is rewritten: the
    /// containing group grows by one and later groups shift. With groups 0(4) and 4(4), inserting
    /// after frame 3 gives 0(5) and 5(4).
    /// </summary>
    public void Insert(int current, bool after, StiFrame frame) {
        Need(CanInsert && Frames.Count < ushort.MaxValue, "В этот STI нельзя добавить кадр: формат или служебные данные не допускают вставку.");
        int at = current + (after ? 1 : 0);
        List<AnimationGroup> groups = Groups();
        AnimationGroup g = groups.Find(delegate(AnimationGroup item) { return current >= item.Start && current < item.Start + item.Count; });
        // Group size is stored in one Aux byte, so 255 is the limit.
        Need(g == null || g.Count < 255, "В одном направлении допускается не более 255 кадров.");
        StiFrame copy = frame.Clone();
        copy.Aux = HasAux ? new byte[16] : null;
        Frames.Insert(at, copy);
        if (g != null) {
            for (int i = 0; i < g.Count; i++) {
                int old = g.Start + i;
                int now = old >= at ? old + 1 : old;
                Frames[now].Aux[7] = 0; Frames[now].Aux[8] = 0; Frames[now].Aux[9] = (byte)(Frames[now].Aux[9] & ~2);
            }
            foreach (AnimationGroup item in groups) {
                int newStart = item == g ? item.Start : (item.Start >= at ? item.Start + 1 : item.Start);
                int count = item.Count + (item == g ? 1 : 0);
                byte[] a = Frames[newStart].Aux;
                a[7] = 0; a[8] = (byte)count; a[9] |= 2;
            }
        }
        Dirty = true;
    }

    /// <summary>
    /// Shifts the mask to its low bits and scales the field to 0..255 with rounding: with mask
    /// 0x1F, a field of 16 gives (16*255+15)/31 = 132.
    /// </summary>
    private static int Channel(uint value, uint mask) {
        if (mask == 0) return 0;
        int shift = 0;
        while ((mask & 1) == 0) { mask >>= 1; shift++; }
        uint raw = (value >> shift) & mask;
        return (int)((raw * 255 + mask / 2) / mask);
    }

    /// <summary>
    /// Inverse of Channel: 132 into mask 0xF800 gives (132*31+127)/255 = 16, shifted left by 11.
    /// </summary>
    internal static uint Pack(int channel, uint mask) {
        if (mask == 0) return 0;
        int shift = 0;
        while ((mask & 1) == 0) { mask >>= 1; shift++; }
        return ((uint)(channel * (int)mask + 127) / 255) << shift;
    }

    public Bitmap Render(int index, bool hideZero) {
        StiFrame f = Frames[index];
        return RenderBuffers(f.Width, f.Height, f.Pixels, f.Transparent, hideZero);
    }

    /// <summary>
    /// Indexed pixels marked transparent show palette entry 0; with hideZero, transparent and
    /// index-0 pixels keep their color but get alpha 0. For 16-bit data, alpha comes from the mask
    /// when flag 2 is set, the key color becomes clear under flag 1, and without hideZero every
    /// pixel is opaque.
    /// </summary>
    internal Bitmap RenderBuffers(int width, int height, byte[] source, byte[] transparent, bool hideZero) {
        Bitmap bmp = new Bitmap(width, height, PixelFormat.Format32bppArgb);
        int[] px = new int[width * height];
        uint rm = Indexed ? 0 : U32(Header, 24), gm = Indexed ? 0 : U32(Header, 28), bm = Indexed ? 0 : U32(Header, 32), am = Indexed ? 0 : U32(Header, 36);
        for (int i = 0; i < px.Length; i++) {
            if (Indexed) {
                int idx = source[i];
                bool t = transparent[i] != 0 || (hideZero && idx == 0);
                Color c = Palette[transparent[i] != 0 ? 0 : idx];
                px[i] = (hideZero && t) ? (c.ToArgb() & 0xffffff) : c.ToArgb();
            } else {
                uint v = U16(source, i * 2);
                int a = (Flags & 2) != 0 && am != 0 ? Channel(v, am) : 255;
                if (hideZero && (Flags & 1) != 0 && v == U32(Header, 12)) a = 0;
                if (!hideZero) a = 255;
                px[i] = (a << 24) | (Channel(v, rm) << 16) | (Channel(v, gm) << 8) | Channel(v, bm);
            }
        }
        BitmapData data = bmp.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
        // Copied row by row because Stride can exceed width*4.
        try { for (int y = 0; y < height; y++) Marshal.Copy(px, y * width, IntPtr.Add(data.Scan0, y * data.Stride), width); }
        finally { bmp.UnlockBits(data); }
        return bmp;
    }

    /// <summary>
    /// Builds a new frame, not added to the document, marked Changed. The image is first drawn into
    /// 32-bit ARGB with SourceCopy so its alpha is kept. Indexed: alpha under 128 or the RGB of
    /// palette entry 0 becomes transparent, and other colors take the nearest of entries 1 to 255
    /// by squared RGB distance, cached per color. 16-bit: channels are packed with the header
    /// masks, and alpha under 128 with flag 1 becomes the key color.
    /// </summary>
    public StiFrame Import(Bitmap image, short x, short y) {
        int count = PixelCount(image.Width, image.Height);
        // Frame sizes are written as ushort in the frame table.
        Need(image.Width <= ushort.MaxValue && image.Height <= ushort.MaxValue, "Размер картинки превышает поле STI.");
        StiFrame f = new StiFrame { Width = image.Width, Height = image.Height, X = x, Y = y,
            Pixels = new byte[count * (Depth / 8)], Transparent = new byte[count], Changed = true };
        Bitmap src = new Bitmap(image.Width, image.Height, PixelFormat.Format32bppArgb);
        try {
        using (Graphics g = Graphics.FromImage(src)) { g.CompositingMode = CompositingMode.SourceCopy; g.DrawImage(image, new Rectangle(0, 0, image.Width, image.Height)); }
        BitmapData data = src.LockBits(new Rectangle(0, 0, src.Width, src.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        int[] argb = new int[count];
        try { for (int row = 0; row < src.Height; row++) Marshal.Copy(IntPtr.Add(data.Scan0, row * data.Stride), argb, row * src.Width, src.Width); }
        finally { src.UnlockBits(data); }

        Dictionary<int, byte> cache = new Dictionary<int, byte>();
        for (int i = 0; i < count; i++) {
            Color c = Color.FromArgb(argb[i]);
            if (Indexed) {
                if (c.A < 128 || (c.ToArgb() & 0xffffff) == (Palette[0].ToArgb() & 0xffffff)) { f.Transparent[i] = 1; continue; }
                int key = c.ToArgb() & 0xffffff;
                byte best;
                if (!cache.TryGetValue(key, out best)) {
                    int bestDistance = int.MaxValue, bestIndex = 1;
                    for (int p = 1; p < 256; p++) {
                        Color q = Palette[p];
                        int dr = c.R - q.R, dg = c.G - q.G, db = c.B - q.B, d = dr * dr + dg * dg + db * db;
                        if (d < bestDistance) { bestDistance = d; bestIndex = p; if (d == 0) break; }
                    }
                    best = (byte)bestIndex;
                    cache[key] = best;
                }
                f.Pixels[i] = best;
            } else {
                uint v = Pack(c.R, U32(Header, 24)) | Pack(c.G, U32(Header, 28)) | Pack(c.B, U32(Header, 32));
                if ((Flags & 2) != 0) v |= Pack(c.A, U32(Header, 36));
                if (c.A < 128 && (Flags & 1) != 0) v = U32(Header, 12);
                Put16(f.Pixels, i * 2, (int)v);
            }
        }
        } finally { src.Dispose(); }
        return f;
    }
}

/// <summary>
/// Every Change takes a fresh number from nextRevision; Undo brings back the number saved with the
/// snapshot, and Modified compares it with the last saved one. Open (0), change (1), save, change
/// (2), undo (1) therefore reads as unmodified.
/// </summary>
public sealed class EditorSession {
    private sealed class UndoState {
        public StiDocument Document;
        public int Frame;
        public int Revision;
        public string Name;
        public long Size;
    }

    private readonly List<UndoState> undo = new List<UndoState>();
    private int revision;
    private int savedRevision;
    private int nextRevision;
    /// <summary>
    /// Estimated from the pixel and transparency arrays of the stored snapshots.
    /// </summary>
    private long undoBytes;
    public StiDocument Document;
    public int Frame;
    public string PathName;

    public bool Modified { get { return Document != null && revision != savedRevision; } }
    public bool CanUndo { get { return undo.Count > 0; } }
    public string UndoName { get { return CanUndo ? undo[undo.Count - 1].Name : ""; } }

    public void Open(string path) {
        StiDocument d = StiDocument.Load(path);
        Document = d;
        PathName = Path.GetFullPath(path);
        Frame = 0;
        undo.Clear();
        undoBytes = 0;
        revision = savedRevision = nextRevision = 0;
    }

    /// <summary>
    /// The document is cloned before operation runs; if it throws, the clone and frame index are
    /// restored, the exception is rethrown and no undo entry is added.
    /// </summary>
    public void Change(string name, Action<StiDocument> operation) {
        StiDocument before = Document.Clone();
        int frame = Frame;
        try { operation(Document); }
        catch { Document = before; Frame = frame; throw; }
        long size = 0;
        foreach (StiFrame f in before.Frames)
            size += f.Pixels.Length + f.Transparent.Length + 16;
        undo.Add(new UndoState { Document = before, Frame = frame, Revision = revision, Name = name, Size = size });
        undoBytes += size;
        // The oldest entries are dropped while there are over 32 or over 128 MiB, but the newest
        // always stays even if it alone is larger.
        while (undo.Count > 1 && (undo.Count > 32 || undoBytes > 128L * 1024 * 1024)) {
            undoBytes -= undo[0].Size;
            undo.RemoveAt(0);
        }
        // Setting Dirty makes Serialize rebuild the file instead of returning Original.
        Document.Dirty = true;
        revision = ++nextRevision;
    }

    /// <summary>
    /// Drops the newest snapshot and makes it current; nothing is kept for redo.
    /// </summary>
    public void Undo() {
        if (!CanUndo) return;
        UndoState state = undo[undo.Count - 1];
        undo.RemoveAt(undo.Count - 1);
        undoBytes -= state.Size;
        Document = state.Document;
        Frame = state.Frame;
        revision = state.Revision;
    }

    /// <summary>
    /// If serializing or writing throws, session state is unchanged. On success Original holds the
    /// written bytes and Dirty is cleared, so saving again without edits writes them as they are.
    /// </summary>
    public void Save(string path) {
        byte[] data = Document.Serialize();
        StiDocument.AtomicWrite(path, data);
        Document.Original = data;
        Document.Dirty = false;
        savedRevision = revision;
        PathName = Path.GetFullPath(path);
    }
}
}
