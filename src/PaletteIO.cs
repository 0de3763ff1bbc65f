/*
 * Reads and writes palettes of exactly 256 RGB colors in binary and text forms. Load picks the
 * parser by file extension: .txt and .pal go to ParseText, while other files are checked for an
 * optional COL header or a 772-byte ACT form before 768 bytes of RGB triples are read. Serialize
 * works the other way by extension, and Save hands its bytes to StiDocument.AtomicWrite. Load,
 * ParseText and Serialize each reject any palette that is not exactly 256 colors.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Globalization;

namespace StiViewer
{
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

        public static Color[] Load(string path)
        {
            byte[] data = File.ReadAllBytes(path);
            string extension = Path.GetExtension(path).ToLowerInvariant();
            if (extension == ".txt" || extension == ".pal")
                return ParseText(File.ReadAllText(path));
            int offset = 0;
            // The COL header is recognized only by the 0xB123 word at offset 4; a .col file
            // without it is read as plain 768-byte RGB data.
            if (extension == ".col" && data.Length >= 8 && StiDocument.U16(data, 4) == 0xB123)
            {
                // A valid header stores the whole file length at offset 0 and a zero word at
                // offset 6, so a correct file is 8 + 768 = 776 bytes, the same fields Serialize
                // writes.
                if (StiDocument.U32(data, 0) != (uint)data.Length || StiDocument.U16(data, 6) != 0)
                    throw new InvalidDataException("Некорректный заголовок COL.");
                offset = 8;
            }
            // Only a 772-byte .act takes this branch; a 768-byte ACT passes the plain length check
            // below instead.
            bool actWithCount = extension == ".act" && data.Length == 772;
            // With a COL header the offset is 8, so a 776-byte COL leaves 768 bytes and passes.
            if (data.Length - offset != 768 && !actWithCount)
                throw new InvalidDataException("Ожидаются 256 цветов RGB (768 байт), COL с заголовком или ACT.");
            if (actWithCount)
            {
                // For example, bytes 01 00 give 256; a count of 0 is also accepted.
                int count = (data[768] << 8) | data[769]; // ACT count is big-endian
                if (count != 0 && count != 256)
                    throw new InvalidDataException("Для STI требуется ACT со всеми 256 цветами.");
            }
            // Triples are read from the offset past any header, and Color.FromArgb(r, g, b) makes
            // every color fully opaque.
            Color[] colors = new Color[256];
            for (int i = 0; i < 256; i++)
                colors[i] = Color.FromArgb(data[offset + i * 3], data[offset + i * 3 + 1],
                    data[offset + i * 3 + 2]);
            return colors;
        }

        public static Color[] ParseText(string text)
        {
            // Dropping CR lets CRLF and LF files split into the same lines.
            string[] lines = text.Replace("\r", "").Split('\n');
            List<Color> colors = new List<Color>();
            bool jasc = false;
            int jascState = 0;
            foreach (string raw in lines)
            {
                // The byte-order mark is stripped after trimming so that a first line such as
                // JASC-PAL still matches.
                string line = raw.Trim().TrimStart('\uFEFF');
                if (line.Length == 0 || line.StartsWith("//") || line.StartsWith(";") || line.StartsWith("!"))
                    continue;
                // jascState counts the header lines still expected: 2 needs the version 0100, then
                // 1 needs the count 256. Blank and comment lines between them are skipped first.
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
                // Example: #FF8000 gives v = 0xFF8000, so R 255, G 128, B 0.
                Match hex = Regex.Match(line, "^(?:#|0x)([0-9a-fA-F]{6})$");
                if (hex.Success)
                {
                    int v = Int32.Parse(hex.Groups[1].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                    colors.Add(Color.FromArgb((v >> 16) & 255, (v >> 8) & 255, v & 255));
                    continue;
                }
                // Runs after the hex test, so #RRGGBB color lines are kept while other # lines,
                // such as the header Serialize writes for .txt, are skipped.
                if (line.StartsWith("#")) continue;
                // Example: "3: 10, 20, 30" splits into 3, 10, 20, 30; four parts mean the first is
                // an index.
                string[] parts = Regex.Split(line, "[\\s,;:]+");
                int indexedShift = parts.Length == 4 ? 1 : 0;
                if (parts.Length != 3 && parts.Length != 4)
                    throw new InvalidDataException("Строка палитры: ожидается R G B, индекс R G B или #RRGGBB.");
                if (indexedShift == 1)
                {
                    int index;
                    // The index must equal the number of colors read so far, so indexed lines run
                    // 0, 1, 2 with no gaps. They may mix with unindexed lines as long as that
                    // order holds.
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
            // A nonzero jascState means a JASC file ended before its version or count line.
            if (colors.Count != 256 || (jasc && jascState != 0))
                throw new InvalidDataException("Палитра должна содержать ровно 256 цветов; прочитано " +
                    colors.Count + ".");
            return colors.ToArray();
        }

        public static byte[] Serialize(Color[] colors, string extension)
        {
            if (colors == null || colors.Length != 256)
                throw new InvalidDataException("Требуются 256 цветов.");
            string ext = extension.ToLowerInvariant();
            if (ext == ".txt" || ext == ".pal")
            {
                StringBuilder sb = new StringBuilder();
                // Both headers are skipped by ParseText, so text output can be read back by Load.
                if (ext == ".pal") sb.Append("JASC-PAL\r\n0100\r\n256\r\n");
                else sb.Append("# STI Viewer palette — 256 RGB colors, indices 0..255\r\n");
                foreach (Color c in colors)
                    sb.AppendFormat(CultureInfo.InvariantCulture, "{0} {1} {2}\r\n", c.R, c.G, c.B);
                // UTF8Encoding(false) writes no byte-order mark.
                return new UTF8Encoding(false).GetBytes(sb.ToString());
            }
            if (ext != ".stp" && ext != ".col" && ext != ".act")
                throw new InvalidDataException("Выберите STP, COL, ACT или TXT.");
            using (MemoryStream ms = new MemoryStream())
            using (BinaryWriter bw = new BinaryWriter(ms))
            {
                // 776u equals 8 + 768, the file length that Load checks against. BinaryWriter
                // writes little-endian. ACT and STP get no header, so ACT comes out as the
                // 768-byte form.
                if (ext == ".col") { bw.Write(776u); bw.Write((ushort)0xB123); bw.Write((ushort)0); }
                foreach (Color c in colors) { bw.Write(c.R); bw.Write(c.G); bw.Write(c.B); }
                return ms.ToArray();
            }
        }

        public static void Save(string path, Color[] colors)
        {
            // The extension of the target path selects the format.
            StiDocument.AtomicWrite(path, Serialize(colors, Path.GetExtension(path)));
        }
    }
}
