/*
 * Checks that PaletteIO reads and writes palettes as .stp, .col, .act, .txt and .pal, chosen by
 * the file extension, and that every malformed file raises InvalidDataException with a message.
 * Round trips go through an EditorSession, so the loaded colours must also survive serialising and
 * reparsing the STI file. Text and Lines build text palettes from generated lines.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace StiViewer.Tests
{
    /// <summary>J12: palette files in and out, and the files that are refused.</summary>
    public class PaletteTests
    {
        static string Text(string name, string text) { return Sti.Write(name, Encoding.UTF8.GetBytes(text)); }
        static string Lines(int count, System.Func<int, string> line) { return string.Join("\n", Enumerable.Range(0, count).Select(line)); }

        [Fact]
        public void J12_EachFormatRoundTripsIntoTheDocument()
        {
            // The 256 colours vary in every channel, so a shifted or reordered palette fails the
            // comparison.
            Color[] colors = Enumerable.Range(0, 256).Select(i => Color.FromArgb(255 - i, i, (i * 7) & 255)).ToArray();
            var session = new EditorSession();
            session.Open(Sti.Write("GUN07.sti", Sti.Indexed(null, Sti.Solid(2, 2, 1))));
            foreach (string extension in new[] { ".stp", ".col", ".act", ".txt", ".pal" })
            {
                string path = Path.Combine(Sti.Folder, "palette" + extension);
                PaletteIO.Save(path, colors);
                Color[] loaded = PaletteIO.Load(path);
                // Each load is applied as a change and undone after the check, so every format
                // starts from the file's original palette.
                session.Change("Загрузка палитры", d => d.Palette = loaded);
                Assert.Equal(colors.Select(c => c.ToArgb()), StiDocument.Parse(session.Document.Serialize()).Palette.Select(c => c.ToArgb()));
                session.Undo();
            }
            // The text form starts with a header, a version line and a count, followed by colour
            // 0, which the generator makes (255, 0, 0).
            Assert.StartsWith("JASC-PAL\r\n0100\r\n256\r\n255 0 0\r\n", File.ReadAllText(Path.Combine(Sti.Folder, "palette.pal")));
            // The .col file is 776 bytes, 8 more than 256 × 3.
            Assert.Equal(776, new FileInfo(Path.Combine(Sti.Folder, "palette.col")).Length);
            // Other text forms: index R G B, #RRGGBB, comments and separators.
            Assert.Equal(Color.FromArgb(1, 2, 3).ToArgb(), PaletteIO.Load(Text("a.txt", "; comment\n" + Lines(256, i => i + ", 1; 2: 3"))).Last().ToArgb());
            Assert.Equal(Color.FromArgb(255, 128, 0).ToArgb(), PaletteIO.Load(Text("b.txt", Lines(256, i => "#FF8000"))).First().ToArgb());
            byte[] counted = new byte[772];
            counted[768] = 1;
            // A 772-byte .act file with byte 768 set to 1 still loads as 256 colours.
            Assert.Equal(256, PaletteIO.Load(Sti.Write("c.act", counted)).Length);
        }

        [Fact]
        public void J12_BadPaletteFilesAreRefusedWithAMessage()
        {
            byte[] col = PaletteIO.Serialize(Sti.Ramp(), ".col");
            // Zeroing the first byte spoils an otherwise valid .col file.
            col[0] = 0;
            byte[] act = new byte[772];
            act[769] = 16;
            foreach (string path in new[]
            {
                Sti.Write("short.stp", new byte[767]),
                Sti.Write("bad.col", col),
                Sti.Write("sixteen.act", act),
                Text("few.txt", Lines(255, i => "1 2 3")),
                Text("many.txt", Lines(257, i => "1 2 3")),
                Text("range.txt", Lines(256, i => "1 2 256")),
                Text("order.txt", Lines(256, i => (i == 7 ? 8 : i) + " 1 2 3")),
                Text("version.pal", "JASC-PAL\n0200\n256\n" + Lines(256, i => "1 2 3")),
            })
                Assert.False(string.IsNullOrEmpty(Assert.Throws<InvalidDataException>(() => PaletteIO.Load(path)).Message));
            // Saving with an extension outside the five formats, here .bmp, is refused.
            Assert.Throws<InvalidDataException>(() => PaletteIO.Save(Path.Combine(Sti.Folder, "palette.bmp"), Sti.Ramp()));
        }
    }
}
