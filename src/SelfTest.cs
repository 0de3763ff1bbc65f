/*
 * Runs the viewer's built-in checks and produces screenshots. Run walks every sample .sti under a
 * data folder, then checks the palette formats, an edit session, a hand-built 16-bit file and the
 * paint tools. It writes a PASS/FAIL report and returns 0 or 1 as a process exit code. Each check
 * reports a problem by throwing InvalidDataException, and Run turns that into one FAIL line.
 * AboutShot, ThemeShots and RunUi drive real forms and save PNG captures; RunUi returns a distinct
 * nonzero code for each UI check that fails.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace StiViewer {
    internal static class SelfTest {
        /// <summary>
        /// Each sample file, the palette, session, zlib and paint checks is caught separately, so
        /// one failure is counted and the rest still run. A problem before or between them, such as
        /// a missing folder, too few samples or no GUN07.STI, reaches the outer catch instead. That
        /// ends the run with one extra failure. Returns 0 only when nothing failed.
        /// </summary>
        public static int Run(string dataRoot, string reportPath) {
            int failures = 0;
            StringBuilder report = new StringBuilder();
            try {
                if (string.IsNullOrEmpty(dataRoot) || !Directory.Exists(dataRoot)) throw new DirectoryNotFoundException("Нет папки Data.");
                List<string> files = new List<string>();
                foreach (string path in Directory.GetFiles(dataRoot, "*.sti", SearchOption.AllDirectories)) {
                    // Paths containing a "\BUILD\" segment are left out. The test uses
                    // backslashes, so it expects Windows separators.
                    if (path.IndexOf("\\BUILD\\", StringComparison.OrdinalIgnoreCase) < 0) files.Add(path);
                }
                // Sorting case-insensitively keeps the report order the same between runs,
                // whatever order the file system returns.
                files.Sort(StringComparer.OrdinalIgnoreCase);
                if (files.Count < 8) throw new InvalidDataException("Найдено слишком мало примеров STI: " + files.Count);
                foreach (string file in files) {
                    try { CheckFile(file, report); report.AppendLine("OK  " + file); }
                    catch (Exception ex) { failures++; report.AppendLine("FAIL " + file + " — " + ex.Message); }
                }
                try { CheckPalette(); report.AppendLine("OK  palette stp/col/act/txt"); }
                catch (Exception ex) { failures++; report.AppendLine("FAIL palette — " + ex.Message); }
                // GUN07.STI must be present because CheckSession and CheckPaint both use it. If it
                // is missing, the throw on the next line skips all the later checks.
                string gun = files.Find(delegate(string path) { return Path.GetFileName(path).Equals("GUN07.STI", StringComparison.OrdinalIgnoreCase); });
                if (gun == null) throw new FileNotFoundException("GUN07.STI");
                try { CheckSession(gun); report.AppendLine("OK  undo/save/insert"); }
                catch (Exception ex) { failures++; report.AppendLine("FAIL session — " + ex.Message); }
                try { CheckZlib(); report.AppendLine("OK  zlib 16-bit"); }
                catch (Exception ex) { failures++; report.AppendLine("FAIL zlib — " + ex.Message); }
                // This is null when no LS_ sample exists. CheckPaint then skips its 16-bit part.
                string rgb = files.Find(delegate(string path) { return Path.GetFileName(path).StartsWith("LS_", StringComparison.OrdinalIgnoreCase); });
                try { CheckPaint(gun, rgb); report.AppendLine("OK  paint tools"); }
                catch (Exception ex) { failures++; report.AppendLine("FAIL paint — " + ex.Message); }
            } catch (Exception ex) {
                failures++;
                report.AppendLine("FAIL " + ex.Message);
            }
            // The verdict goes on the first line, above the per-file lines, for example "FAIL 2"
            // when two checks failed.
            report.Insert(0, (failures == 0 ? "PASS" : "FAIL " + failures) + Environment.NewLine);
            // The report is written as UTF-8 without a byte order mark. An empty reportPath sends
            // it to the console only.
            if (!string.IsNullOrEmpty(reportPath)) File.WriteAllText(reportPath, report.ToString(), new UTF8Encoding(false));
            Console.Write(report.ToString());
            return failures == 0 ? 0 : 1;
        }

        /// <summary>
        /// Parses one sample and checks it. Serializing the unchanged document must give the
        /// original bytes exactly. Every frame must be non-empty with buffers of the right size.
        /// The direction grouping must match the known layout for named samples, and both render
        /// modes must work. Appends a one-line summary to the report.
        /// </summary>
        static void CheckFile(string path, StringBuilder report) {
            byte[] original = File.ReadAllBytes(path);
            StiDocument doc = StiDocument.Parse(original);
            byte[] copy = doc.Serialize();
            if (!Same(original, copy)) throw new InvalidDataException("Неизменённый файл сериализуется не байт-в-байт.");
            string name = Path.GetFileName(path);
            // For indexed frames this counts pixels whose transparency byte is 0. For 16-bit
            // frames it adds the whole byte length, so a 2x3 frame adds 12.
            int opaque = 0;
            for (int i = 0; i < doc.Frames.Count; i++) {
                StiFrame f = doc.Frames[i];
                if (f.Width < 1 || f.Height < 1) throw new InvalidDataException("Пустой кадр " + i);
                if (doc.Indexed) {
                    // An indexed frame stores one index byte and one transparency byte per pixel,
                    // so both buffers must hold exactly Width*Height entries.
                    if (f.Pixels.Length != f.Width * f.Height || f.Transparent.Length != f.Pixels.Length) throw new InvalidDataException("Размер буфера кадра " + i);
                    for (int p = 0; p < f.Transparent.Length; p++) if (f.Transparent[p] == 0) opaque++;
                } else {
                    // A 16-bit frame stores two bytes per pixel.
                    if (f.Pixels.Length != f.Width * f.Height * 2) throw new InvalidDataException("Размер 16-bit кадра");
                    opaque += f.Pixels.Length;
                }
            }
            if (opaque == 0) throw new InvalidDataException("Все пиксели пустые.");
            List<AnimationGroup> groups = doc.Groups();
            // Known animation sheets must split into an exact grid of directions. Known item
            // sheets must have a fixed frame count and no groups. LS_ images must be a single
            // 16-bit 1280x960 frame. Any other sample must be one ungrouped 8-bit frame, which is
            // why GUN07.STI is treated as a single frame later.
            if (name.Equals("Scorpion1_EXP1.sti", StringComparison.OrdinalIgnoreCase)) ExpectGrid(groups, doc.Frames.Count, 8, 9);
            else if (name.Equals("Scorpion1_SHT.sti", StringComparison.OrdinalIgnoreCase)) ExpectGrid(groups, doc.Frames.Count, 8, 8);
            else if (name.Equals("Scorpion1_MOV.sti", StringComparison.OrdinalIgnoreCase)
                    || name.Equals("Scorpion1_ROT.sti", StringComparison.OrdinalIgnoreCase)) ExpectGrid(groups, doc.Frames.Count, 32, 1);
            else if (name.Equals("MDGUNS.sti", StringComparison.OrdinalIgnoreCase)) {
                if (doc.Frames.Count != 887 || groups.Count != 0) throw new InvalidDataException("MDGUNS: " + doc.Frames.Count + " кадров, " + groups.Count + " направлений");
            } else if (name.Equals("MDP2ITEMS.STI", StringComparison.OrdinalIgnoreCase)) {
                if (doc.Frames.Count != 245 || groups.Count != 0) throw new InvalidDataException("MDP2ITEMS");
            } else if (name.StartsWith("LS_", StringComparison.OrdinalIgnoreCase)) {
                if (doc.Indexed || doc.Frames.Count != 1 || doc.Frames[0].Width != 1280 || doc.Frames[0].Height != 960) throw new InvalidDataException("16-bit размер");
            } else if (groups.Count != 0 || doc.Frames.Count != 1 || !doc.Indexed) {
                throw new InvalidDataException("Ожидался одиночный 8-bit кадр.");
            }
            // GUN09.STI is expected to carry a negative Y offset of -1, so signed offsets survive
            // parsing.
            if (name.Equals("GUN09.STI", StringComparison.OrdinalIgnoreCase) && doc.Frames[0].Y != -1) throw new InvalidDataException("Смещение Y GUN09");
            // The re-encode check is skipped for LS_ images and for MDGUNS.sti.
            if (!name.StartsWith("LS_", StringComparison.OrdinalIgnoreCase) && !name.Equals("MDGUNS.sti", StringComparison.OrdinalIgnoreCase)) RoundTripPixels(doc);
            // Render with true must keep the frame width. Render with false must give 32-bit ARGB.
            using (Bitmap indexed = doc.Render(0, true), rgb = doc.Render(0, false)) {
                if (indexed.Width != doc.Frames[0].Width || rgb.PixelFormat != PixelFormat.Format32bppArgb) throw new InvalidDataException("Render");
            }
            report.AppendLine("  " + name + "  frames=" + doc.Frames.Count + "  dirs=" + groups.Count + "  " + doc.Frames[0].Width + "x" + doc.Frames[0].Height + "  opaque=" + opaque);
        }

        /// <summary>
        /// The frame count must equal directions times perDirection, and group i must start at
        /// i*perDirection. For 8 directions of 9 frames that is 72 frames, and the third group must
        /// start at 18 and hold 9.
        /// </summary>
        static void ExpectGrid(List<AnimationGroup> groups, int frames, int directions, int perDirection) {
            if (frames != directions * perDirection || groups.Count != directions) throw new InvalidDataException("Сетка направлений: " + groups.Count + " x ? при " + frames + " кадрах");
            for (int i = 0; i < directions; i++) {
                if (groups[i].Start != i * perDirection || groups[i].Count != perDirection) throw new InvalidDataException("Ключ направления " + (i + 1) + " = " + groups[i].Start);
            }
        }

        /// <summary>
        /// Works on a clone, so the parsed sample stays untouched. All frames are marked changed,
        /// the document is marked dirty and Original is cleared before serializing. The result is
        /// parsed again and checked frame by frame against the source.
        /// </summary>
        static void RoundTripPixels(StiDocument doc) {
            StiDocument edited = doc.Clone();
            edited.Dirty = true;
            edited.Original = null;
            foreach (StiFrame frame in edited.Frames) frame.Changed = true;
            StiDocument reread = StiDocument.Parse(edited.Serialize());
            if (reread.Frames.Count != doc.Frames.Count) throw new InvalidDataException("Число кадров после перекодирования");
            for (int i = 0; i < doc.Frames.Count; i++) {
                StiFrame a = doc.Frames[i], b = reread.Frames[i];
                if (a.Width != b.Width || a.Height != b.Height || a.X != b.X || a.Y != b.Y) throw new InvalidDataException("Геометрия кадра " + i);
                if (doc.Indexed) {
                    for (int p = 0; p < a.Transparent.Length; p++) {
                        if (a.Transparent[p] != b.Transparent[p]) throw new InvalidDataException("Прозрачность кадра " + i);
                        // A pixel index is compared only where the pixel is opaque. Transparent
                        // pixels only have to keep their transparency.
                        if (a.Transparent[p] == 0 && a.Pixels[p] != b.Pixels[p]) throw new InvalidDataException("Индекс пикселя кадра " + i);
                    }
                } else if (!Same(a.Pixels, b.Pixels)) {
                    throw new InvalidDataException("Пиксели 16-bit");
                }
            }
        }

        /// <summary>
        /// Saves a 256-colour test palette in each of the four file formats and loads it back. Then
        /// it parses two text layouts directly. Every colour must match exactly.
        /// </summary>
        static void CheckPalette() {
            Color[] colors = new Color[256];
            // R, G and B are all different for each index. For example, i=100 gives (100, 44,
            // 155), so a swapped channel or a shifted index shows up.
            for (int i = 0; i < 256; i++) colors[i] = Color.FromArgb(i, (i * 3) & 255, 255 - i);
            // A GUID-named temp folder keeps separate runs apart. The finally block deletes it
            // even when a check throws.
            string folder = Path.Combine(Path.GetTempPath(), "sti-viewer-pal-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try {
                foreach (string ext in new string[] { ".stp", ".col", ".act", ".txt" }) {
                    string target = Path.Combine(folder, "palette" + ext);
                    PaletteIO.Save(target, colors);
                    Color[] loaded = PaletteIO.Load(target);
                    for (int i = 0; i < 256; i++) if (loaded[i].ToArgb() != colors[i].ToArgb()) throw new InvalidDataException(ext + " индекс " + i);
                }
                // The text form is a three-line header followed by the lines from TextBody. The
                // second form is the bare hex lines from HexBody.
                Color[] pal = PaletteIO.ParseText("JASC-PAL\r\n0100\r\n256\r\n" + TextBody(colors));
                Color[] hex = PaletteIO.ParseText(HexBody(colors));
                for (int i = 0; i < 256; i++) if (pal[i].ToArgb() != colors[i].ToArgb() || hex[i].ToArgb() != colors[i].ToArgb()) throw new InvalidDataException("Текст палитры");
            } finally {
                Directory.Delete(folder, true);
            }
        }

        /// <summary>
        /// Builds one "index R G B" line per colour, CRLF-terminated. Index 100 from CheckPalette
        /// becomes "100 100 44 155".
        /// </summary>
        static string TextBody(Color[] colors) {
            StringBuilder s = new StringBuilder();
            for (int i = 0; i < colors.Length; i++) s.Append(i).Append(' ').Append(colors[i].R).Append(' ').Append(colors[i].G).Append(' ').Append(colors[i].B).Append("\r\n");
            return s.ToString();
        }

        /// <summary>
        /// Builds one "#RRGGBB" line per colour with upper-case hex. (100, 44, 155) becomes
        /// "#642C9B".
        /// </summary>
        static string HexBody(Color[] colors) {
            StringBuilder s = new StringBuilder();
            foreach (Color color in colors) s.Append('#').Append(color.R.ToString("X2")).Append(color.G.ToString("X2")).Append(color.B.ToString("X2")).Append("\r\n");
            return s.ToString();
        }

        /// <summary>
        /// Works on a temp copy of a sample, so the sample itself is never written. Checks that
        /// undo reverses edits in the right order and clears Modified once back at the opened
        /// state. Checks that an inserted frame survives a save. Then checks that undoing the
        /// insertion and saving again gives the original bytes exactly.
        /// </summary>
        static void CheckSession(string sample) {
            string folder = Path.Combine(Path.GetTempPath(), "sti-viewer-edit-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try {
                string path = Path.Combine(folder, "sample.sti");
                File.Copy(sample, path);
                EditorSession session = new EditorSession();
                session.Open(path);
                short oldY = session.Document.Frames[0].Y;
                session.Change("Смещение", delegate(StiDocument d) { d.Frames[0].Y = (short)(oldY + 3); });
                // The offset edit must both apply and mark the session modified. One Undo must
                // restore the old Y and clear Modified.
                if (!session.Modified || session.Document.Frames[0].Y != oldY + 3) throw new InvalidDataException("Правка смещения");
                session.Undo();
                if (session.Modified || session.Document.Frames[0].Y != oldY) throw new InvalidDataException("Отмена смещения");
                // The palette and insertion steps apply only to indexed documents. A 16-bit sample
                // ends the check here without failing.
                if (!session.Document.Indexed) return;
                Color oldColor = session.Document.Palette[1];
                session.Change("Цвет", delegate(StiDocument d) { d.Palette[1] = Color.FromArgb(1, 2, 3); });
                session.Change("Обмен", delegate(StiDocument d) {
                    Color tmp = d.Palette[0]; d.Palette[0] = d.Palette[1]; d.Palette[1] = tmp;
                });
                // Undo goes from the newest change back. The first Undo cancels only the swap, so
                // colour 1 must still be (1,2,3). The second Undo restores the original colour.
                session.Undo();
                if (session.Document.Palette[1].ToArgb() != Color.FromArgb(1, 2, 3).ToArgb()) throw new InvalidDataException("Отмена обмена");
                session.Undo();
                if (session.Document.Palette[1].ToArgb() != oldColor.ToArgb() || session.Modified) throw new InvalidDataException("Отмена цвета");
                // Insertion is checked only when the document allows it.
                if (!session.Document.CanInsert) return;
                StiFrame extra = session.Document.Frames[0].Clone();
                extra.Changed = true;
                // Inserting a clone of frame 0 must leave exactly two frames. That relies on the
                // sample being a single-frame file, which CheckFile requires of GUN07.STI. The
                // delegate also moves the session's current frame to the new frame.
                session.Change("Кадр", delegate(StiDocument d) { d.Insert(0, true, extra); session.Frame = 1; });
                if (session.Document.Frames.Count != 2 || session.Frame != 1) throw new InvalidDataException("Вставка кадра");
                string saved = Path.Combine(folder, "saved.sti");
                session.Save(saved);
                StiDocument reread = StiDocument.Load(saved);
                if (reread.Frames.Count != 2 || reread.Frames[1].Width != extra.Width) throw new InvalidDataException("Сохранение вставленного кадра");
                session.Undo();
                session.Save(path);
                // After undoing the insertion, saving over the copy must reproduce the sample byte
                // for byte.
                if (!Same(File.ReadAllBytes(sample), File.ReadAllBytes(path))) throw new InvalidDataException("Сохранение после отмены отличается от оригинала");
            } finally {
                Directory.Delete(folder, true);
            }
        }

        /// <summary>
        /// Builds a minimal 64-byte header with the four characters S, T, C and I, plus fixed
        /// values at fixed offsets, followed by 8 bytes of pixel data. The byte counts at offsets 4
        /// and 8 are both 8. After parsing, the value at offset 16 is changed from 4 to 20 and the
        /// document is serialized. Parsing that output must return the same 8 pixel bytes. Finally,
        /// a 2x2 bitmap is imported and must keep its width and the offsets (4, -2).
        /// </summary>
        static void CheckZlib() {
            byte[] header = new byte[64];
            header[0] = (byte)'S'; header[1] = (byte)'T'; header[2] = (byte)'C'; header[3] = (byte)'I';
            StiDocument.Put32(header, 16, 4);
            StiDocument.Put16(header, 20, 2);
            StiDocument.Put16(header, 22, 2);
            StiDocument.Put32(header, 24, 63488);
            StiDocument.Put32(header, 28, 2016);
            StiDocument.Put32(header, 32, 31);
            header[40] = 5; header[41] = 6; header[42] = 5; header[44] = 16;
            byte[] pixels = new byte[] { 0, 0xF8, 0xE0, 0x07, 0x1F, 0x00, 0xFF, 0xFF };
            StiDocument.Put32(header, 4, (uint)pixels.Length);
            StiDocument.Put32(header, 8, (uint)pixels.Length);
            byte[] data = new byte[64 + pixels.Length];
            Buffer.BlockCopy(header, 0, data, 0, 64);
            Buffer.BlockCopy(pixels, 0, data, 64, pixels.Length);
            StiDocument doc = StiDocument.Parse(data);
            // Pixels[1] is the second raw byte, 0xF8. This shows the pixel bytes are kept in file
            // order.
            if (doc.Depth != 16 || doc.Frames[0].Pixels[1] != 0xF8) throw new InvalidDataException("Синтетический 16-bit");
            doc.Dirty = true;
            doc.Original = null;
            // Clearing Original and setting Dirty beforehand makes Serialize build new output from
            // the changed header.
            StiDocument.Put32(doc.Header, 16, 20);
            StiDocument zlib = StiDocument.Parse(doc.Serialize());
            if (zlib.Frames[0].Width != 2 || !Same(zlib.Frames[0].Pixels, pixels)) throw new InvalidDataException("ZLIB не восстановил пиксели");
            using (Bitmap bmp = new Bitmap(2, 2, PixelFormat.Format32bppArgb)) {
                bmp.SetPixel(0, 0, Color.FromArgb(255, 0, 0));
                bmp.SetPixel(1, 0, Color.FromArgb(0, 255, 0));
                bmp.SetPixel(0, 1, Color.FromArgb(0, 0, 255));
                bmp.SetPixel(1, 1, Color.Transparent);
                // The header is changed again before Import, to 5 at offset 16 and 0 at offset 12.
                // Only the imported frame's width and offsets are checked.
                StiDocument.Put32(doc.Header, 16, 5);
                StiDocument.Put32(doc.Header, 12, 0);
                StiFrame f = doc.Import(bmp, 4, -2);
                if (f.Width != 2 || f.X != 4 || f.Y != -2) throw new InvalidDataException("Импорт 16-bit");
            }
        }

        // Инструменты рисования: штрих собирается в кадр и проходит запись в .sti.
        static void CheckPaint(string indexedPath, string rgbPath) {
            // Each tool must have a cursor. The Line tool must not fall back to the stock Cross
            // cursor.
            if (ToolCursors.For(DrawTool.Pencil) == null || ToolCursors.For(DrawTool.Line) == Cursors.Cross
                || ToolCursors.For(DrawTool.Eraser) == null || ToolCursors.For(DrawTool.Rect) == null
                || ToolCursors.For(DrawTool.Oval) == null || ToolCursors.For(DrawTool.Fill) == null) {
                throw new InvalidDataException("Курсор инструмента не собран.");
            }
            if (BrushIcons.ForSize(1, 1f) == null || BrushIcons.ForSize(5, 8f) == null) {
                throw new InvalidDataException("Курсор размера кисти не собран.");
            }
            StiDocument doc = StiDocument.Parse(File.ReadAllBytes(indexedPath));
            StiFrame f = doc.Frames[0];
            // The stroke starts at (3,3), clamped inside the frame, and runs up to 6 pixels to the
            // right at width 3. It draws into copies, so the parsed frame stays as it was for
            // comparison.
            int x = Math.Min(3, f.Width - 1), y = Math.Min(3, f.Height - 1);
            byte[] px = (byte[])f.Pixels.Clone(), tr = (byte[])f.Transparent.Clone();
            PixelOps.Stroke(doc, px, tr, f.Width, f.Height, x, y,
                    Math.Min(x + 6, f.Width - 1), y, 3, false, 222, Color.Black);
            // Цвет на первом проходе мог не лечь; проверяем инструмент дважды, меняя цвет.
            if (!PixelOps.Differs(px, f.Pixels) && !PixelOps.Differs(tr, f.Transparent)) {
                // If the frame already held index 222 along the stroke, the first pass leaves no
                // difference. A second pass with 223 must then change something.
                px = (byte[])f.Pixels.Clone(); tr = (byte[])f.Transparent.Clone();
                PixelOps.Stroke(doc, px, tr, f.Width, f.Height, x, y,
                        Math.Min(x + 6, f.Width - 1), y, 3, false, 223, Color.Black);
            }
            if (!PixelOps.Differs(px, f.Pixels) && !PixelOps.Differs(tr, f.Transparent)) {
                throw new InvalidDataException("Карандаш не изменил кадр.");
            }
            // Заливка: замкнём участок цветом, снаружи должен остаться прежний.
            if (f.Width >= 3 && f.Height >= 3) {
                byte[] fpx = (byte[])f.Pixels.Clone(), ftr = (byte[])f.Transparent.Clone();
                for (int i = 0; i < 3; i++) {
                    // This makes the top-left 3x3 block opaque index 1. The centre cell (1,1) is
                    // then set to 2. The fill from (1,1) must recolour only that cell, because it
                    // spreads only over the seed's own colour. Corner (0,0) must keep index 1.
                    for (int j = 0; j < 3; j++) { fpx[i * f.Width + j] = 1; ftr[i * f.Width + j] = 0; }
                }
                fpx[f.Width + 1] = 2;                  // внутренний пиксель другого цвета
                PixelOps.Fill(doc, fpx, ftr, f.Width, f.Height, 1, 1, 4, Color.Black);
                if (fpx[f.Width + 1] != 4 || ftr[f.Width + 1] != 0 || fpx[0] != 1) {
                    throw new InvalidDataException("Заливка вышла за свой цвет.");
                }
                // В выделении заливка идёт только внутри него.
                byte[] spx = (byte[])f.Pixels.Clone(), str = (byte[])f.Transparent.Clone();
                // On a frame filled entirely with opaque index 3, a fill limited to the 2x2
                // selection at the origin must colour its four cells with 7. The cell at x=2 must
                // keep 3.
                for (int i = 0; i < spx.Length; i++) { spx[i] = 3; str[i] = 0; }
                PixelOps.Fill(doc, spx, str, f.Width, f.Height, 0, 0, 7, Color.Black,
                        true, new Rectangle(0, 0, 2, 2), false);
                if (spx[0] != 7 || spx[1] != 7 || spx[f.Width] != 7 || spx[f.Width + 1] != 7) {
                    throw new InvalidDataException("Заливка не покрыла выделение.");
                }
                if (f.Width > 2 && spx[2] != 3) throw new InvalidDataException("Заливка вышла за выделение.");
                // Овал: пиксель в центре залит, в углу — нет.
                if (f.Width > 4) {
                    // The oval fill seeds at (2,1) inside a 5x4 ellipse. Cell (2,0) at the top
                    // middle must become 8, corner cell (4,0) must keep 3, and cell (0,0) must
                    // keep its earlier 7.
                    PixelOps.Fill(doc, spx, str, f.Width, f.Height, 2, 1, 8, Color.Black,
                            true, new Rectangle(0, 0, 5, 4), true);
                    if (spx[2] != 8 || spx[4] != 3 || spx[0] != 7) {
                        throw new InvalidDataException("Заливка вышла за овал.");
                    }
                }
            }
            // In a 5x4 ellipse, the centre-line cell (2,1) counts as inside and corner (0,0) does
            // not.
            if (!PixelOps.Inside(new Rectangle(0, 0, 5, 4), true, 2, 1)
                    || PixelOps.Inside(new Rectangle(0, 0, 5, 4), true, 0, 0)) {
                throw new InvalidDataException("Овал выделен неверно.");
            }
            // Сдвиг выделения: пиксель переезжает, исходная клетка очищается.
            if (f.Width >= 2) {
                byte[] mpx = (byte[])f.Pixels.Clone(), mtr = (byte[])f.Transparent.Clone();
                // Move writes into separate output buffers, so the result is read from opx/otr and
                // not from the source arrays.
                byte[] opx = new byte[f.Pixels.Length], otr = new byte[f.Transparent.Length];
                mpx[0] = 40; mtr[0] = 0;
                PixelOps.Move(doc, mpx, mtr, opx, otr, f.Width, f.Height,
                        new Rectangle(0, 0, 1, 1), false, 1, 0);
                if (opx[1] != 40) throw new InvalidDataException("Сдвиг не перенёс пиксель.");
                // Cell (0,0) is given opaque index 40 and moved one cell right, so output cell 1
                // must hold 40. Only for ETRLE documents must the vacated cell be left
                // transparent.
                if (doc.Etrle && otr[0] == 0) throw new InvalidDataException("Сдвиг не очистил исходную клетку.");
            }
            // И нарисованное сохраняется в .sti.
            f.Pixels = px; f.Transparent = tr;
            // Clearing Encoded and marking the frame and document changed goes before serializing.
            // The stroke's start pixel must then read back with the same index and transparency.
            f.Changed = true; f.Encoded = null;
            doc.Dirty = true;
            StiDocument again = StiDocument.Parse(doc.Serialize());
            int start = y * f.Width + x;
            if (again.Frames[0].Pixels[start] != px[start] || again.Frames[0].Transparent[start] != tr[start]) {
                throw new InvalidDataException("Штрих не сохранился в STI.");
            }
            // 16-битный кадр из RGB-файла: штрих заменяет пиксель, ластик должен его очистить.
            if (string.IsNullOrEmpty(rgbPath)) return;
            // In the 16-bit frame, red is stroked at x=1 and green at x=2, then x=2 is erased. U16
            // reads two bytes, so byte offsets 2 and 4 are pixels x=1 and x=2 of the first row.
            // Pixel x=1 must be nonzero. Pixel x=2 must be zero only when bit 0 of Flags is clear.
            StiDocument rdoc = StiDocument.Parse(File.ReadAllBytes(rgbPath));
            StiFrame rf = rdoc.Frames[0];
            byte[] rpx = (byte[])rf.Pixels.Clone(), rtr = (byte[])rf.Transparent.Clone();
            PixelOps.Stroke(rdoc, rpx, rtr, rf.Width, rf.Height, 1, 0, 1, 0, 1, false, 0, Color.FromArgb(255, 0, 0));
            PixelOps.Stroke(rdoc, rpx, rtr, rf.Width, rf.Height, 2, 0, 2, 0, 1, false, 0, Color.FromArgb(0, 255, 0));
            PixelOps.Stroke(rdoc, rpx, rtr, rf.Width, rf.Height, 2, 0, 2, 0, 1, true, 0, Color.Black);
            if (StiDocument.U16(rpx, 2) == 0) throw new InvalidDataException("16-bit карандаш не записал цвет.");
            if ((rdoc.Flags & 1) == 0 && StiDocument.U16(rpx, 4) != 0) {
                throw new InvalidDataException("Ластик 16-bit должен очистить пиксель.");
            }
        }

        /// <summary>
        /// Returns 2 when no icon can be taken from the executable, 3 when the About picture is
        /// missing or not 64 pixels wide, and 0 after writing all captures. It first saves a strip
        /// with the icon at 16, 32, 48 and 64 pixels, placed at x = 8, 36, 80 and 140. Then it
        /// captures the About dialog in dark and then light theme.
        /// </summary>
        public static int AboutShot(string shot, string iconShot) {
            Icon icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            if (icon == null) return 2;
            using (Bitmap picture = AboutForm.LoadPicture()) {
                // The icon is disposed here because this early return skips the finally block
                // further down.
                if (picture == null || picture.Width != 64) { icon.Dispose(); return 3; }
            }
            using (Bitmap bmp = new Bitmap(240, 80)) {
                using (Graphics graphics = Graphics.FromImage(bmp)) {
                    graphics.Clear(Color.White);
                    int x = 8;
                    foreach (int size in new int[] { 16, 32, 48, 64 }) {
                        using (Icon part = new Icon(icon, size, size)) {
                            graphics.DrawIcon(part, new Rectangle(x, 8, size, size));
                        }
                        x += size + 12;
                    }
                    bmp.Save(iconShot, ImageFormat.Png);
                }
            }
            bool old = Theme.Light;
            try {
                // The theme flag and Theme.Use are both set for each pass. The finally block
                // restores the user's previous theme and disposes the icon even if a capture
                // throws.
                foreach (bool light in new bool[] { false, true }) {
                    Theme.Light = light;
                    Theme.Use(light);
                    using (AboutForm dialog = new AboutForm(icon)) {
                        dialog.StartPosition = FormStartPosition.CenterScreen;
                        dialog.Show();
                        Application.DoEvents();
                        dialog.Refresh();
                        using (Bitmap bmp = new Bitmap(dialog.Width, dialog.Height)) {
                            dialog.DrawToBitmap(bmp, new Rectangle(0, 0, bmp.Width, bmp.Height));
                            // The two captures are named by replacing ".png" in shot with
                            // "-light.png" or "-dark.png".
                            bmp.Save(light ? shot.Replace(".png", "-light.png") : shot.Replace(".png", "-dark.png"), ImageFormat.Png);
                        }
                        dialog.Close();
                    }
                }
            } finally {
                Theme.Light = old;
                Theme.Use(old);
                icon.Dispose();
            }
            return 0;
        }

        /// <summary>
        /// Opens the file in the main window and captures it in dark theme, then light theme. It
        /// switches back to dark before closing. Always returns 0.
        /// </summary>
        public static int ThemeShots(string file, string darkShot, string lightShot) {
            using (MainForm form = new MainForm(null)) {
                form.Show();
                form.OpenPath(file);
                form.UseTheme(false);
                // DoEvents and Refresh let pending layout and paint messages run before
                // DrawToBitmap captures the window.
                Application.DoEvents();
                form.Refresh();
                using (Bitmap bmp = new Bitmap(form.Width, form.Height)) {
                    form.DrawToBitmap(bmp, new Rectangle(0, 0, form.Width, form.Height));
                    bmp.Save(darkShot, ImageFormat.Png);
                }
                form.UseTheme(true);
                Application.DoEvents();
                form.Refresh();
                using (Bitmap bmp = new Bitmap(form.Width, form.Height)) {
                    form.DrawToBitmap(bmp, new Rectangle(0, 0, form.Width, form.Height));
                    bmp.Save(lightShot, ImageFormat.Png);
                }
                form.UseTheme(false);
                form.Close();
            }
            return 0;
        }

        /// <summary>
        /// Drives the main window through frame switching, offset placement, playback, direction
        /// looping, offset and palette editing with undo, zoom and a pencil edit. Returns 0 on
        /// success, 2 if the file did not open, and a distinct code from 3 to 17 for the first
        /// check that fails. A screenshot failure is written to a ".error.txt" file next to the
        /// shot instead of failing the run.
        /// </summary>
        public static int RunUi(string file, string shot) {
            using (MainForm form = new MainForm(null)) {
            form.Show();
            form.OpenPath(file);
            Application.DoEvents();
            if (form.Session.Document == null) return 2;
            bool indexed0 = form.Session.Document.Indexed;
            int count0 = form.Session.Document.Frames.Count;
            // Turning HideZero off and then on fires its change handling. The label must then read
            // the expected "hidden" text.
            form.HideZero.Checked = false;
            form.HideZero.Checked = true;
            if (form.HideZero.Text != "Цвет № 0 скрыт") return 3;
            if (count0 > 1) {
                form.SelectFrame(0);
                form.WheelFrames(1);
                if (form.Session.Frame != 1) return 11;
                form.WheelFrames(-1);
                if (form.Session.Frame != 0) return 12;
                // This jumps to frame 8, or the last frame if there are fewer, and back to 0
                // before the offset checks.
                form.SelectFrame(Math.Min(8, count0 - 1));
                form.SelectFrame(0);
                if (form.Session.Document.Etrle && form.Canvas.UseOffsets) {
                    bool grouped = form.Session.Document.Groups().Count > 0;
                    StiFrame first = form.Session.Document.Frames[0];
                    int cx = form.Canvas.ClientSize.Width / 2, cy = form.Canvas.ClientSize.Height / 2;
                    // Only the first frame whose offset differs from frame 0 is checked. In
                    // grouped documents, the placed rectangle must move by exactly the offset
                    // difference. In ungrouped documents, both rectangles must stay centred within
                    // 1 pixel of the canvas centre.
                    for (int i = 1; i < count0; i++) {
                        StiFrame f = form.Session.Document.Frames[i];
                        if (f.X == first.X && f.Y == first.Y) continue;
                        Rectangle r1 = form.Canvas.PlacedRect();
                        form.SelectFrame(i);
                        Rectangle r2 = form.Canvas.PlacedRect();
                        if (grouped) {
                            if (r2.X - r1.X != f.X - first.X || r2.Y - r1.Y != f.Y - first.Y) return 13;
                        } else if (Math.Abs(r1.X + r1.Width / 2 - cx) > 1 || Math.Abs(r1.Y + r1.Height / 2 - cy) > 1
                                || Math.Abs(r2.X + r2.Width / 2 - cx) > 1 || Math.Abs(r2.Y + r2.Height / 2 - cy) > 1) {
                            return 13;
                        }
                        form.SelectFrame(0);
                        break;
                    }
                }
                form.Start();
                if (!form.Playing) return 4;
                int before = form.Session.Frame;
                form.AdvanceAnimation();
                if (form.Session.Frame == before) return 5;
                form.Stop();
                form.SelectFrame(0);
                AnimationGroup current = form.Session.Document.GroupAt(0);
                // Runs only when the first direction has more than one frame and other frames
                // follow it. From its last frame, with direction-only looping, playback must wrap
                // to the group's Start. With AllFrames, it must continue to Start+Count. For a
                // group at 0 of 9 frames, that is frame 0 and frame 9.
                if (current != null && current.Count > 1 && count0 > current.Count) {
                    form.CurrentDirection.Checked = true;
                    form.AllFrames.Checked = false;
                    form.SelectFrame(current.Count - 1);
                    form.AdvanceAnimation();
                    if (form.Session.Frame != current.Start) return 16;
                    form.AllFrames.Checked = true;
                    form.SelectFrame(current.Count - 1);
                    form.AdvanceAnimation();
                    if (form.Session.Frame != current.Start + current.Count) return 17;
                    form.AllFrames.Checked = false;
                    form.SelectFrame(0);
                }
            }
            if (form.Session.Document.Etrle) {
                short oldY = form.Session.Document.Frames[0].Y;
                // Choosing 31 when Y is already 30 makes sure the value really changes, so an undo
                // entry is created.
                form.OffsetY.Value = oldY == 30 ? 31 : 30;
                if (!form.Session.CanUndo || form.Session.Document.Frames[0].Y == oldY) return 6;
                form.Undo();
                if (form.Session.Modified || form.Session.Document.Frames[0].Y != oldY) return 7;
            }
            if (indexed0) {
                form.Palette.Selected = 4;
                Color oldColor = form.Session.Document.Palette[4];
                // SetColor writes to the selected index 4, and SwapColor is expected to move that
                // colour into index 0. Two Undo calls must then restore index 4.
                form.SetColor(Color.FromArgb(9, 8, 7));
                form.SwapColor();
                if (form.Session.Document.Palette[0].ToArgb() != Color.FromArgb(9, 8, 7).ToArgb()) return 8;
                form.Undo();
                form.Undo();
                if (form.Session.Document.Palette[4].ToArgb() != oldColor.ToArgb()) return 9;
            }
            // Zoom values are set in both directions, and 0.5 must read back unchanged before zoom
            // returns to 1.
            form.Canvas.Zoom = 0.25f;
            form.Canvas.Zoom = 0.5f;
            if (form.Canvas.Zoom != 0.5f) return 10;
            form.Canvas.Zoom = 8f;
            form.Canvas.Zoom = 1f;
            // Рисование: штрих попадает в кадр и уходит в отмену.
            StiFrame paintFrame = form.Session.Document.Frames[0];
            // The cell is (1,1), at index Width+1, clamped to the last pixel for tiny frames. Its
            // new value is 9, or 10 if it already held 9, so the edit always changes the index. It
            // is made opaque when the document is indexed.
            int cell = Math.Min(paintFrame.Pixels.Length - 1, paintFrame.Width + 1);
            byte oldIndex = paintFrame.Pixels[cell];
            byte[] drawnPixels = (byte[])paintFrame.Pixels.Clone();
            byte[] drawnTransparent = (byte[])paintFrame.Transparent.Clone();
            drawnPixels[cell] = (byte)(oldIndex == 9 ? 10 : 9);
            if (form.Session.Document.Indexed) drawnTransparent[cell] = 0;
            form.ApplyPixels("Карандаш", drawnPixels, drawnTransparent);
            if (form.Session.Document.Frames[0].Pixels[cell] == oldIndex) return 14;
            // The edit must be recorded under the name given to ApplyPixels. One Undo must restore
            // the index and clear Modified.
            if (form.Session.UndoName != "Карандаш") return 14;
            form.Undo();
            if (form.Session.Document.Frames[0].Pixels[cell] != oldIndex || form.Session.Modified) return 15;
            Application.DoEvents();
            form.Refresh();
            try {
                using (Bitmap bmp = new Bitmap(form.Width, form.Height)) {
                    form.DrawToBitmap(bmp, new Rectangle(0, 0, form.Width, form.Height));
                    bmp.Save(shot, ImageFormat.Png);
                }
            } catch (Exception ex) {
                File.WriteAllText(shot + ".error.txt", ex.ToString(), new UTF8Encoding(false));
            }
            form.Close();
            }
            return 0;
        }

        /// <summary>
        /// Compares length first, then each byte in order. It returns false at the first
        /// difference.
        /// </summary>
        static bool Same(byte[] a, byte[] b) {
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }
    }
}
