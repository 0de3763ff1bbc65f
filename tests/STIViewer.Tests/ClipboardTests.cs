/*
 * Checks copying one frame of a generated STI file to the clipboard and bringing it back, either
 * as a new frame beside the current one or pasted over it. Each test builds a sample with the Sti
 * helpers and opens it in a shown MainForm through Ui.Show. It then clicks buttons and menu items
 * and reads back the document's frames, its animation groups and the name of the last undo step.
 * Pasting into a file with another palette must map colours by value. A 16-bit file refuses
 * inserts, and a clipboard that holds only text refuses a paste.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace StiViewer.Tests
{
    /// <summary>J10: copy a frame, paste it over a frame or insert it as a new one.</summary>
    public class ClipboardTests
    {
        /// <summary>
        /// Two directions of three frames each, so the file starts with six frames grouped 0:3 and
        /// 3:3; the group strings asserted below are counted from that.
        /// </summary>
        static string Animation() { return Sti.Write("ANIM.sti", Sti.Indexed(null, Sti.Animation(2, 3, true))); }

        [Fact]
        public void J10_InsertsTheCopiedFrameRightAndLeft()
        {
            using (MainForm form = Ui.Show(Animation()))
            {
                form.SelectFrame(1);
                Ui.Menu(form, "Копировать картинку").PerformClick();
                StiFrame copied = form.Session.Document.Frames[1];
                // Inserting right of frame 1 puts the copy at index 2 and selects it. The first
                // group grows from 3 to 4 frames, which moves the second group's start from 3 to
                // 4, giving "0:4 4:3".
                form.InsertRight.PerformClick();
                Assert.Equal(7, form.Session.Document.Frames.Count);
                Assert.Equal(2, form.Session.Frame);
                StiFrame added = form.Session.Document.Frames[2];
                Assert.Equal(copied.Pixels, added.Pixels);
                Assert.Equal(copied.Transparent, added.Transparent);
                Assert.Equal("0:4 4:3", string.Join(" ", form.Session.Document.Groups().Select(g => g.Start + ":" + g.Count)));

                // With frame 2 selected, inserting left puts a new copy at index 2 and pushes the
                // earlier copy to 3. The selection stays on 2, and the first group grows to 5, so
                // the second now starts at 5.
                form.InsertLeft.PerformClick();
                Assert.Equal(2, form.Session.Frame);
                Assert.Equal(copied.Pixels, form.Session.Document.Frames[2].Pixels);
                Assert.Equal("0:5 5:3", string.Join(" ", form.Session.Document.Groups().Select(g => g.Start + ":" + g.Count)));
                Assert.Equal("Вставка кадра слева", form.Session.UndoName);
            }
        }

        [Fact]
        public void J10_PastesOverTheCurrentFrame()
        {
            using (MainForm form = Ui.Show(Animation()))
            {
                form.SelectFrame(1);
                form.CopyImage();
                // The target frame is captured before the paste so its X offset can be compared: a
                // paste replaces the pixels but keeps the frame's offset and the frame count of 6.
                StiFrame old = form.Session.Document.Frames[5];
                form.SelectFrame(5);
                form.PasteButton.PerformClick();
                StiFrame pasted = form.Session.Document.Frames[5];
                Assert.Equal(form.Session.Document.Frames[1].Pixels, pasted.Pixels);
                Assert.Equal(old.X, pasted.X);
                Assert.Equal(6, form.Session.Document.Frames.Count);
                Assert.Equal("Вставка картинки", form.Session.UndoName);
            }
        }

        [Fact]
        public void J10_PasteMatchesTheColoursToAnotherPalette()
        {
            Color red = Color.FromArgb(250, 10, 10);
            // Red sits at index 5 in the source palette and at 77 in the target, so a paste that
            // matched indices instead of colours would leave 5 and fail the check below.
            Color[] source = Sti.Ramp(), target = Sti.Ramp();
            source[5] = red;
            target[77] = red;
            using (MainForm form = Ui.Show(Sti.Write("A.sti", Sti.Indexed(source, Sti.Solid(4, 3, 5)))))
            {
                form.CopyImage();
                form.OpenPath(Sti.Write("B.sti", Sti.Indexed(target, Sti.Solid(6, 6, 1))));
                form.PasteImage();
                StiFrame frame = form.Session.Document.Frames[0];
                Assert.Equal(4, frame.Width);
                // The frame takes the copied picture's width of 4 rather than the target's 6.
                // Clear pixels stay clear at column 0, and the painted column carries the matched
                // index 77.
                Assert.True(Ui.Clear(frame, 0, 2) && Ui.At(frame, 3, 2) == 77);
            }
        }

        [Fact]
        public void J10_InsertIntoRgbAndPasteWithoutAPictureAreRefused()
        {
            using (MainForm form = Ui.Show(Animation()))
            {
                form.CopyImage();
                form.OpenPath(Sti.Write("LS_A.sti", Sti.Rgb16(3, 3, (x, y) => 7, false)));
                // A 16-bit RGB document offers no frame insert: both the button and CanInsert are
                // false, and calling InsertFrame(true) anyway leaves the single frame.
                Assert.False(form.InsertRight.Enabled || form.Session.Document.CanInsert);
                form.InsertFrame(true);
                Assert.Single(form.Session.Document.Frames);

                Clipboard.SetText("не картинка");
                // With only text on the clipboard, ImageClipboard.Read throws
                // InvalidOperationException; only the start of its message is checked.
                Assert.StartsWith("В буфере нет картинки", Assert.Throws<InvalidOperationException>(() => ImageClipboard.Read(form.Session.Document, 0, 0)).Message);
                StiDocument before = form.Session.Document;
                // Through the form, the same failure shows exactly one dialog, which Ui.Dismiss
                // closes. The document object stays the same instance, and no undo step is
                // recorded.
                Assert.Single(Ui.Dismiss(form.PasteImage));
                Assert.Same(before, form.Session.Document);
                Assert.False(form.Session.CanUndo);
            }
        }
    }
}
