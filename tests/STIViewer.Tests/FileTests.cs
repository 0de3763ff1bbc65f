/*
 * Covers opening and saving STI files and the format rules beneath them: ETRLE runs in 8-bit
 * frames, ZLIB in 16-bit ones, header checks, animation groups kept in per-frame aux records, and
 * EditorSession's undo history. The Sti helpers build files byte by byte. They are either written
 * to disk and opened through MainForm, or handed straight to StiDocument.Parse. Broken variants
 * are made by patching bytes at chosen offsets and must raise InvalidDataException. Form-level
 * failures are counted as the dialogs Ui.Dismiss closes.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace StiViewer.Tests
{
    /// <summary>J2 and J3, and the file rules they rest on: ETRLE, ZLIB, animation groups, undo.</summary>
    public class FileTests
    {
        [Fact]
        public void J2_OpensEveryKindOfFile()
        {
            // Each tuple holds a file name, its bytes, the expected frame count, the expected
            // group count, and a sample value. For indexed files the sample is the index at (1,1);
            // for RGB files it is the 16-bit value at (3,2).
            var kinds = new[]
            {
                Tuple.Create("GUN07.sti", Sti.Indexed(null, Sti.Solid(6, 4, 9)), 1, 0, 9),
                Tuple.Create("MDGUNS.sti", Sti.Indexed(null, Sti.Solid(6, 4, 9), Sti.Solid(3, 2, 10), Sti.Solid(5, 5, 11)), 3, 0, 9),
                Tuple.Create("ANIM.sti", Sti.Indexed(null, Sti.Animation(4, 3, true)), 12, 4, 1),
                Tuple.Create("LS_RGB.sti", Sti.Rgb16(8, 6, (x, y) => (ushort)(x * y), false), 1, 0, 6),
                Tuple.Create("LS_ZLIB.sti", Sti.Rgb16(8, 6, (x, y) => (ushort)(x * y), true), 1, 0, 6),
            };
            foreach (var kind in kinds)
                using (MainForm form = Ui.Show(Sti.Write(kind.Item1, kind.Item2)))
                {
                    StiDocument document = form.Session.Document;
                    Assert.Equal(kind.Item3, document.Frames.Count);
                    Assert.Equal(kind.Item4, document.Groups().Count);
                    // The directions list keeps one entry even for a file without groups, hence
                    // Math.Max(1, groups).
                    Assert.Equal(Math.Max(1, kind.Item4), form.Directions.Items.Count);
                    if (document.Indexed)
                        Assert.True(Ui.Clear(document.Frames[0], 0, 1) && Ui.At(document.Frames[0], 1, 1) == kind.Item5);
                    else
                        Assert.Equal(kind.Item5, StiDocument.U16(document.Frames[0].Pixels, (2 * 8 + 3) * 2));
                }
        }

        [Fact]
        public void J2_BrokenFileGivesAWarningNotACrash()
        {
            byte[] good = Sti.Indexed(null, Sti.Solid(6, 4, 9));
            // Dropping the last five bytes cuts the frame data short, so loading must fail with
            // one warning and no document.
            string cut = Sti.Write("CUT.sti", good.Take(good.Length - 5).ToArray());
            using (var form = new MainForm(cut))
            {
                Ui.Guard(form);
                var warnings = Ui.Dismiss(() => { form.Show(); Application.DoEvents(); });
                Assert.Single(warnings);
                Assert.Null(form.Session.Document);
                // A broken file dropped on the window keeps the open document.
                form.OpenPath(Sti.Write("GUN07.sti", good));
                // OpenDropped is not public and is reached by reflection. It is fed a 100-byte
                // file of zeros, which must show one warning while GUN07.sti stays open.
                MethodInfo drop = typeof(MainForm).GetMethod("OpenDropped", BindingFlags.Instance | BindingFlags.NonPublic);
                Assert.Single(Ui.Dismiss(() => drop.Invoke(form, new object[] { Sti.Write("NOTSTI.sti", new byte[100]) })));
                Assert.Equal("GUN07.sti", Path.GetFileName(form.Session.PathName));
            }
        }

        [Fact]
        public void J3_SaveWritesAnUneditedFileByteForByteAndReencodesAnEditedOne()
        {
            // Header field 4 holds 0, where a re-encode would write the pixel byte count.
            byte[] rgb = Sti.Rgb16(4, 3, (x, y) => (ushort)(x + y * 4 + 1), false);
            // The later byte-for-byte comparison can then pass only if saving an unedited file
            // writes the loaded bytes back rather than re-encoding them.
            Array.Clear(rgb, 4, 4);
            string rgbPath = Sti.Write("LS_A.sti", rgb);
            string path = Sti.Write("ANIM.sti", Sti.Indexed(null, Sti.Animation(2, 2, true)));
            using (MainForm form = Ui.Show(rgbPath))
            {
                Ui.Menu(form, "Сохранить").PerformClick();
                Assert.Equal(rgb, File.ReadAllBytes(rgbPath));

                form.OpenPath(path);
                form.SelectFrame(1);
                form.OffsetX.Value = 7;
                StiFrame frame = form.Session.Document.Frames[1];
                byte[] pixels = (byte[])frame.Pixels.Clone(), transparent = (byte[])frame.Transparent.Clone();
                pixels[0] = 200; transparent[0] = 0;
                // The first pixel becomes index 200 with its transparent flag set to 0, recorded
                // under the pencil's undo name, which makes the document modified and forces a
                // re-encode on save.
                form.ApplyPixels("Карандаш", pixels, transparent);
                Assert.True(form.Session.Modified);
                Ui.Menu(form, "Сохранить").PerformClick();
                Assert.False(form.Session.Modified);
            }
            // Reading the file back after the form is closed shows that the offset, the edited
            // pixel and both groups survived the re-encode.
            StiDocument saved = StiDocument.Load(path);
            Assert.Equal(7, saved.Frames[1].X);
            Assert.Equal(200, saved.Frames[1].Pixels[0]);
            Assert.Equal(0, saved.Frames[1].Transparent[0]);
            Assert.Equal(2, saved.Groups().Count);
        }

        [Fact]
        public void EtrleRunsSplitAt127AndCoverTheRowExactly()
        {
            // A single 300-pixel row: the first 290 pixels cycle through 1 to 250, and the last 10
            // are transparent (-1).
            var row = new Sti.Frame { Width = 300, Height = 1, Pixels = Enumerable.Range(0, 300).Select(i => i < 290 ? i % 250 + 1 : -1).ToArray() };
            StiDocument document = StiDocument.Parse(Sti.Indexed(null, row));
            StiFrame frame = document.Frames[0];
            Assert.Equal(201, Ui.At(frame, 200, 0));
            Assert.True(Ui.Clear(frame, 290, 0) && !Ui.Clear(frame, 289, 0));
            byte[] encoded = StiDocument.Encode(frame);
            // The 290 opaque pixels split into literal runs of 127, 127 and 36, each count
            // followed by its pixels, so the counts sit at bytes 0, 128 and 256. The 36 pixels
            // fill bytes 257 to 292. Byte 293 is 128|10 for the ten transparent pixels, and byte
            // 294 is the 0 that ends the row.
            Assert.Equal(new byte[] { 127, 127, 36, 128 | 10, 0 }, new[] { encoded[0], encoded[128], encoded[256], encoded[293], encoded[294] });

            // A row shorter or longer than the frame, a zero-length run and a cut stream are refused.
            foreach (byte[] stream in new[]
            {
                new byte[] { 2, 5, 5, 0 }, new byte[] { 130, 2, 5, 5, 0 }, new byte[] { 128, 3, 5, 5, 5, 0 }, new byte[] { 3, 5, 5 }, new byte[] { 131 },
            })
            {
                // Each stream replaces the last five bytes of a valid 3×1 file. For example, 130
                // then 2,5,5 covers 2 + 2 = 4 pixels of a 3-wide row, and 128 is a transparent run
                // of length zero.
                byte[] data = Sti.Indexed(null, Sti.Solid(3, 1, 5));
                byte[] broken = data.Take(data.Length - 5).Concat(stream).ToArray();
                // The length is written both at header offset 8 and into the frame record that
                // follows the 64-byte header and the 768-byte palette. The sizes therefore agree,
                // and only the stream's content is wrong.
                BitConverter.GetBytes(stream.Length).CopyTo(broken, 8);
                BitConverter.GetBytes(stream.Length).CopyTo(broken, 64 + 768 + 4);
                Assert.Throws<InvalidDataException>(() => StiDocument.Parse(broken));
            }
        }

        [Fact]
        public void HeaderAndZlibChecksRefuseBrokenData()
        {
            byte[] zlib = Sti.Rgb16(4, 2, (x, y) => (ushort)(x * 1000 + y), true);
            // The pixel at x 1, y 0 is 1 × 1000 + 0, and it is the second 16-bit value, at byte
            // offset 2.
            Assert.Equal(1000, StiDocument.U16(StiDocument.Parse(zlib).Frames[0].Pixels, 2));
            // Each case clones the bytes before patching, so every broken file differs from the
            // intact one in just the patched place.
            Func<byte[], Action<byte[]>, byte[]> patched = (data, patch) => { byte[] copy = (byte[])data.Clone(); patch(copy); return copy; };
            // 18 bytes inflate to more than the 4 × 2 × 2 = 16 bytes of the canvas. The case keeps
            // the first 64 header bytes, appends this stream and sets byte 8 to its length.
            byte[] longer = Sti.Rgb16(4, 2, (x, y) => 1, true);
            byte[] extra = Sti.Zlib(new byte[18]);
            foreach (byte[] broken in new[]
            {
                patched(zlib, d => d[64] = 0x79),                          // not deflate
                patched(zlib, d => d[d.Length - 1] ^= 1),                 // Adler-32 differs
                patched(zlib, d => d[20] = 3),                            // inflates to less than the canvas
                longer.Take(64).Concat(extra).ToArray().Select((b, i) => i == 8 ? (byte)extra.Length : b).ToArray(),   // more than the canvas
                patched(zlib, d => d[0] = (byte)'X'),                     // not STCI
                patched(zlib, d => d[16] |= 8),                           // indexed and RGB at once
                patched(zlib, d => d[16] |= 32),                          // ETRLE on RGB
                patched(zlib, d => d[28] = 0xFF),                         // overlapping masks
                patched(Sti.Indexed(null, Sti.Solid(2, 2, 1)), d => d[24] = 255),   // 255 colours
                patched(Sti.Indexed(null, Sti.Solid(2, 2, 1)), d => d[44] = 16),    // 8-bit file of depth 16
            })
                Assert.Throws<InvalidDataException>(() => StiDocument.Parse(broken));
        }

        [Fact]
        public void AnimationGroupsAreReadAndInsertGrowsTheirDirection()
        {
            // Four directions of three frames without explicit marks: the groups are implied by
            // frame 0's count of 3 and start at 0, 3, 6 and 9.
            Assert.Equal(new[] { 0, 3, 6, 9 }, StiDocument.Parse(Sti.Indexed(null, Sti.Animation(4, 3, false))).Groups().Select(g => g.Start));
            // Frame 0's count must divide the frame count for implicit groups.
            Sti.Frame[] uneven = Sti.Animation(4, 3, false);
            // A count of 5 does not divide 12 frames, so no implicit groups are formed.
            uneven[0].Aux[8] = 5;
            Assert.Empty(StiDocument.Parse(Sti.Indexed(null, uneven)).Groups());
            // A mark on a later frame points back (byte 7) to its start; a group past the end is dropped.
            Sti.Frame[] marked = Sti.Animation(3, 3, true);
            // Frame 5 points two frames back to start 3 and gives that group 4 frames. Frame 7's
            // group of 5 would run past the ninth frame and is dropped, leaving 0:3 3:4 6:3.
            marked[5].Aux[7] = 2; marked[5].Aux[8] = 4; marked[5].Aux[9] = 2;
            marked[7].Aux[8] = 5; marked[7].Aux[9] = 2;
            Assert.Equal("0:3 3:4 6:3", string.Join(" ", StiDocument.Parse(Sti.Indexed(null, marked)).Groups().Select(g => g.Start + ":" + g.Count)));

            StiDocument document = StiDocument.Parse(Sti.Indexed(null, Sti.Animation(3, 3, false)));
            StiFrame added = document.Frames[0].Clone();
            // Inserting right of frame 4 grows the middle group to 4 and shifts the last group to
            // start 7. All groups are then explicit, so they serialise and parse back unchanged.
            document.Insert(4, true, added);
            Assert.Equal("0:3 3:4 7:3", string.Join(" ", document.Groups().Select(g => g.Start + ":" + g.Count)));
            Assert.True(document.Groups().All(g => g.Explicit));
            Assert.Equal("0:3 3:4 7:3", string.Join(" ", StiDocument.Parse(document.Serialize()).Groups().Select(g => g.Start + ":" + g.Count)));

            // Aux data shorter than one record a frame is kept whole and blocks inserting.
            byte[] opaque = Sti.Indexed(null, Sti.Solid(2, 2, 1), Sti.Solid(2, 2, 1)).Concat(new byte[] { 1, 2, 3 }).ToArray();
            // Offset 48 is set to 3, matching the three bytes appended after two frames, which is
            // less than one record a frame.
            BitConverter.GetBytes(3).CopyTo(opaque, 48);
            StiDocument blocked = StiDocument.Parse(opaque);
            // Even when marked dirty, the document serialises to exactly the loaded bytes, the
            // three aux bytes included, and inserting throws.
            blocked.Dirty = true;
            Assert.False(blocked.CanInsert);
            Assert.Throws<InvalidDataException>(() => blocked.Insert(0, true, blocked.Frames[0]));
            Assert.Equal(opaque, blocked.Serialize());
        }

        [Fact]
        public void UndoKeeps32StepsAndRollsBackAFailedChange()
        {
            var session = new EditorSession();
            session.Open(Sti.Write("GUN07.sti", Sti.Indexed(null, Sti.Solid(3, 3, 4))));
            // Forty changes each add 1 to Y. History keeps 32, so undoing everything stops at Y =
            // 40 − 32 = 8.
            for (int i = 1; i <= 40; i++) session.Change("Шаг " + i, d => d.Frames[0].Y++);
            int steps = 0;
            while (session.CanUndo) { session.Undo(); steps++; }
            Assert.Equal(32, steps);
            Assert.Equal(8, session.Document.Frames[0].Y);

            // The change sets X to 9 and then throws. The session restores X to 0 and records no
            // step, and with the history already emptied CanUndo stays false.
            Assert.Throws<InvalidOperationException>(() => session.Change("Сбой", d => { d.Frames[0].X = 9; throw new InvalidOperationException(); }));
            Assert.Equal(0, session.Document.Frames[0].X);
            Assert.False(session.CanUndo);

            // Undoing past a save marks the document modified; a new edit never counts as saved.
            session.Save(session.PathName);
            // Change A then Undo returns to the saved state, so the document is not modified.
            // After B is saved, undoing B leaves the saved state, so it is modified. C writes X =
            // 2, the same value as the saved file, yet it still counts as modified.
            session.Change("A", d => d.Frames[0].X = 1);
            session.Undo();
            Assert.False(session.Modified);
            session.Change("B", d => d.Frames[0].X = 2);
            session.Save(session.PathName);
            session.Undo();
            Assert.True(session.Modified);
            session.Change("C", d => d.Frames[0].X = 2);
            Assert.True(session.Modified);
        }
    }
}
