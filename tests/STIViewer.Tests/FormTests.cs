/*
 * Drives MainForm the way a user would: starting with and without a file, moving between frames,
 * editing offsets, playing animation, changing view options, undoing, editing the palette, keeping
 * the theme and showing the about window. Tests set control values or click buttons directly, then
 * read back the session's document, current frame and undo name. The sample has twelve frames in
 * three directions of four, so many expected frame numbers follow from group borders at 0, 4 and
 * 8.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace StiViewer.Tests
{
    /// <summary>The main window's jobs: J1, J4–J7, J9, J11, J13 and J14.</summary>
    public class FormTests
    {
        static string Animation() { return Sti.Write("ANIM.sti", Sti.Indexed(null, Sti.Animation(3, 4, true))); }

        [Fact]
        public void J1_StartsEmptyAndOnAFile()
        {
            using (MainForm empty = Ui.Show(null))
            {
                Assert.Null(empty.Session.Document);
                Assert.False(empty.Play.Enabled);
            }
            string path = Animation();
            using (var form = new MainForm(path))
            {
                Ui.Guard(form);
                form.Show();
                Application.DoEvents();
                Assert.Equal(path, form.Session.PathName);
                // The window title joins the file name to the viewer's name with a dash.
                Assert.Equal("ANIM.sti — STI Viewer", form.Text);
                Assert.True(form.Play.Enabled && form.InsertRight.Enabled);
            }
        }

        [Fact]
        public void J4_MovesBetweenFrames()
        {
            using (MainForm form = Ui.Show(Animation()))
            {
                form.SelectFrame(form.Session.Frame + 1);
                Assert.Equal(1, form.Session.Frame);
                // 99 is clamped to the last frame, 11.
                form.SelectFrame(99);
                Assert.Equal(11, form.Session.Frame);
                // Wheeling −2 from frame 11 reaches 9, which lies in the third direction (frames 8
                // to 11), so the directions box moves to index 2.
                form.WheelFrames(-2);
                Assert.Equal(9, form.Session.Frame);
                Assert.Equal(2, form.Directions.SelectedIndex);
                form.FrameNumber.Value = 5;
                Assert.Equal(5, form.Session.Frame);
                // Choosing direction 0 jumps to its first frame, 0.
                form.Directions.SelectedIndex = 0;
                Assert.Equal(0, form.Session.Frame);
                form.Strip.SelectedChanged(6);
                Assert.Equal(6, form.Session.Frame);
                Assert.Equal(6, form.FrameNumber.Value);
            }
        }

        [Fact]
        public void J5_EditsAFrameOffset()
        {
            using (MainForm form = Ui.Show(Animation()))
            {
                form.SelectFrame(2);
                form.OffsetX.Value = 12;
                form.OffsetY.Value = -30;
                StiFrame frame = form.Session.Document.Frames[2];
                Assert.Equal(12, frame.X);
                Assert.Equal(-30, frame.Y);
                Assert.Equal("Смещения кадра", form.Session.UndoName);
                // Frame 1 keeps the −3 X offset from the generator, so the edit touched only the
                // selected frame.
                Assert.Equal(-3, form.Session.Document.Frames[1].X);
                form.OpenPath(Sti.Write("LS_A.sti", Sti.Rgb16(2, 2, (x, y) => 1, false)));
                Assert.False(form.OffsetX.Enabled || form.OffsetY.Enabled);
            }
        }

        [Fact]
        public void J6_PlaysTheDirectionOrTheWholeFile()
        {
            using (MainForm form = Ui.Show(Animation()))
            {
                form.Fps.Value = 60;
                form.Play.PerformClick();
                Assert.True(form.Playing);
                var clock = Stopwatch.StartNew();
                while (form.Session.Frame == 0 && clock.ElapsedMilliseconds < 2000) Application.DoEvents();
                form.Play.PerformClick();
                Assert.False(form.Playing);
                Assert.InRange(form.Session.Frame, 1, 3);

                form.SelectFrame(7);
                // From 7, the last frame of direction 4 to 7, one step wraps back to 4 while
                // playback is limited to the current direction.
                form.AdvanceAnimation();
                Assert.Equal(4, form.Session.Frame);
                form.AllFrames.Checked = true;
                Assert.False(form.CurrentDirection.Enabled);
                form.SelectFrame(7);
                // With all frames playing, 7 steps across the border to 8, and 11 wraps to 0; the
                // current-direction option is disabled meanwhile.
                form.AdvanceAnimation();
                Assert.Equal(8, form.Session.Frame);
                form.SelectFrame(11);
                form.AdvanceAnimation();
                Assert.Equal(0, form.Session.Frame);
            }
        }

        [Fact]
        public void J7_ViewOptionsChangeTheViewOnly()
        {
            // Index 0 is opaque here: hidden, the checker shows through; shown, its colour does.
            var frame = Sti.Solid(4, 4, 0);
            frame.Pixels[0] = 7;
            Color[] palette = Sti.Ramp();
            palette[0] = Color.FromArgb(255, 0, 255);
            using (MainForm form = Ui.Show(Sti.Write("GUN07.sti", Sti.Indexed(palette, frame))))
            {
                Ui.All<RadioButton>(form).First(r => r.Text == "8×").Checked = true;
                Assert.Equal(8f, form.Canvas.Zoom);
                // Four image pixels at 8× span 32 screen pixels.
                Assert.Equal(32, form.Canvas.PlacedRect().Width);
                // Ui.Over gives the canvas point over image pixel (2,2), which holds index 0.
                Point zero = Ui.Over(form.Canvas, 2, 2);
                using (Bitmap hidden = Ui.Paint(form.Canvas)) Assert.NotEqual(palette[0].ToArgb(), hidden.GetPixel(zero.X, zero.Y).ToArgb());
                form.HideZero.Checked = false;
                Assert.Equal("Показать цвет № 0", form.HideZero.Text);
                using (Bitmap shown = Ui.Paint(form.Canvas)) Assert.Equal(palette[0].ToArgb(), shown.GetPixel(zero.X, zero.Y).ToArgb());

                Ui.All<RadioButton>(form).First(r => r.Text == "0,25×").Checked = true;
                Assert.Equal(0.25f, form.Canvas.Zoom);
                form.OffsetsPreview.Checked = false;
                Assert.False(form.Canvas.UseOffsets);
                Ui.All<RadioButton>(form).First(r => r.Text == "Оси").Checked = true;
                Assert.False(form.Canvas.GuideTile);
                // Zoom, offsets preview and guide changes alter only the view, so the document
                // stays unmodified.
                Assert.False(form.Session.Modified);

                // At 8× the axes from offset 0 reach far left of and above the frame, yet start inside the view.
                form.OpenPath(Sti.Write("FAR.sti", Sti.Indexed(null, Sti.Solid(4, 4, 5, 200, 100))));
                form.OffsetsPreview.Checked = true;
                Ui.All<RadioButton>(form).First(r => r.Text == "8×").Checked = true;
                Rectangle placed = form.Canvas.PlacedRect();
                // The placed rectangle leaves at least 200 × 8 screen pixels to its left and 100 ×
                // 8 above it, so the axes drawn from offset 0 start inside the view.
                Assert.True(placed.X - 8 * 200 >= 0 && placed.Y - 8 * 100 >= 0);
            }
        }

        [Fact]
        public void J9_UndoesTheLastChangeNamedInMenuAndStatus()
        {
            using (MainForm form = Ui.Show(Animation()))
            {
                Assert.False(form.UndoButton.Enabled);
                form.Palette.Selected = 4;
                form.SetColor(Color.FromArgb(1, 2, 3));
                // The undo command and the status label both carry the last step's name, which
                // includes the palette index 4.
                Assert.Equal("Отменить: Цвет индекса 4", Ui.Menu(form, "Отменить").Text);
                Assert.Contains(Ui.All<Label>(form), l => l.Text.EndsWith("Ctrl+Z: Цвет индекса 4"));
                Assert.Contains("*", form.Text);
                Ui.Menu(form, "Отменить").PerformClick();
                // Undo restores the ramp colour, clears the modified flag and disables the undo
                // button because no step remains.
                Assert.Equal(Sti.Ramp()[4], form.Session.Document.Palette[4]);
                Assert.False(form.Session.Modified || form.UndoButton.Enabled);
                Assert.Equal("Отменить", Ui.Menu(form, "Отменить").Text);
            }
        }

        [Fact]
        public void J11_EditsThePalette()
        {
            using (MainForm form = Ui.Show(Animation()))
            {
                form.Palette.Selected = 9;
                // Selecting a palette entry also sets the canvas's paint index.
                Assert.Equal(9, form.Canvas.PaintIndex);
                form.Red.Value = 10; form.Green.Value = 20; form.Blue.Value = 30;
                form.ApplyColor.PerformClick();
                Assert.Equal(Color.FromArgb(10, 20, 30).ToArgb(), form.Session.Document.Palette[9].ToArgb());
                // Swap exchanges the selected index 9 with index 0 and records both numbers in the
                // undo name; with 0 selected there is nothing to swap, so the button is disabled.
                form.SwapButton.PerformClick();
                Assert.Equal(Color.FromArgb(10, 20, 30).ToArgb(), form.Session.Document.Palette[0].ToArgb());
                Assert.Equal(Sti.Ramp()[0].ToArgb(), form.Session.Document.Palette[9].ToArgb());
                Assert.Equal("Обмен цветов 0 и 9", form.Session.UndoName);
                form.Palette.Selected = 0;
                Assert.False(form.SwapButton.Enabled);

                // In a 16-bit file R, G and B set the paint colour.
                form.OpenPath(Sti.Write("LS_A.sti", Sti.Rgb16(2, 2, (x, y) => 1, false)));
                Assert.False(form.Palette.Enabled);
                form.Red.Value = 200; form.Green.Value = 0; form.Blue.Value = 5;
                // In an RGB file the palette is disabled, and the R, G and B values become the
                // canvas's paint colour.
                Color paint = form.Canvas.PaintColor;
                Assert.Equal(Color.FromArgb(200, 0, 5).ToArgb(), paint.ToArgb());
            }
        }

        [Fact]
        public void J13_ThemeIsKeptForTheNextStart()
        {
            using (MainForm form = Ui.Show(null))
            {
                Ui.Menu(form, "Светлая тема").PerformClick();
                // Theme.Load reads the stored setting again, so seeing the same value after it
                // shows that the choice was kept for the next start.
                Assert.True(Theme.Light);
                Assert.Equal(Theme.Panel, form.Strip.BackColor);
                Theme.Load();
                Assert.True(Theme.Light);
                Ui.All<RadioButton>(form).First(r => r.Text == "Тёмная").Checked = true;
                Assert.False(Theme.Light);
                Assert.Equal(Color.FromArgb(48, 56, 65), form.Strip.BackColor);
                Theme.Load();
                Assert.False(Theme.Light);
            }
        }

        [Fact]
        public void J14_AboutWindowShowsThePictureAndTwoLinks()
        {
            using (MainForm form = Ui.Show(null))
            {
                int picture = 0;
                string[] links = null;
                // Ui.Dismiss runs the click, passes each form that opens to the callback, closes
                // it, and returns the shown forms.
                var shown = Ui.Dismiss(() => Ui.Menu(form, "О программе").PerformClick(), about =>
                {
                    picture = Ui.All<PictureBox>(about).Single().Image.Width;
                    links = Ui.All<LinkLabel>(about).Select(l => l.Text).ToArray();
                });
                Assert.IsType<AboutForm>(shown.Single());
                Assert.Equal(64, picture);
                Assert.Equal(new[] { "http://forum.example", "https://t.me/examplechannel" }, links);
            }
        }
    }
}
