/*
 * Draws on a frame by feeding the canvas simulated mouse moves and drags through the Ui helpers,
 * as its handlers would receive them. The frame is 12×10 and filled with index 5, with a clear
 * column 0. One test uses the pencil, fill, eraser and rectangle selection in turn. Each step
 * leaves pixels and an undo name that the next step relies on, and the test ends by clearing and
 * dropping the selection with keys.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace StiViewer.Tests
{
    /// <summary>J8: drawing on a frame with the mouse, through the canvas's own handlers.</summary>
    public class DrawTests
    {
        /// <summary>
        /// A tool is chosen by checking the radio button whose Tag equals the DrawTool value; First
        /// throws if no button carries that tool.
        /// </summary>
        static void Use(MainForm form, DrawTool tool) { Ui.All<RadioButton>(form).First(r => tool.Equals(r.Tag)).Checked = true; }

        [Fact]
        public void J8_DrawsFillsErasesAndMovesASelection()
        {
            using (MainForm form = Ui.Show(Sti.Write("GUN07.sti", Sti.Indexed(null, Sti.Solid(12, 10, 5)))))
            {
                SpriteCanvas canvas = form.Canvas;
                // At 2× the pencil's cursor is 10 pixels wide, not a multiple of 8.
                Ui.All<RadioButton>(form).First(r => r.Text == "2×").Checked = true;
                Ui.Move(canvas, 3, 3);
                form.Palette.Selected = 9;
                // A drag from (2,2) to (6,2) paints five pixels, x 2 through 6 on row 2, with
                // index 9, while x 7 keeps the fill index 5.
                Ui.Drag(canvas, new Point(2, 2), new Point(6, 2));
                StiFrame frame = form.Session.Document.Frames[0];
                Assert.True(Enumerable.Range(2, 5).All(x => Ui.At(frame, x, 2) == 9) && Ui.At(frame, 7, 2) == 5);
                Assert.Equal("Карандаш", form.Session.UndoName);
                // A press one screen pixel left of the image paints nothing.
                Ui.Drag(canvas, new Point(-1, 4));
                Assert.True(Ui.Clear(form.Session.Document.Frames[0], 0, 4));

                form.Palette.Selected = 20;
                Use(form, DrawTool.Fill);
                // Filling at (10,1) turns the connected 5s into 20, reaching (1,9). It stops at
                // the pencil's 9s and does not spread into the clear column 0.
                Ui.Drag(canvas, new Point(10, 1));
                frame = form.Session.Document.Frames[0];
                Assert.True(Ui.At(frame, 10, 1) == 20 && Ui.At(frame, 1, 9) == 20 && Ui.At(frame, 3, 2) == 9 && Ui.Clear(frame, 0, 5));
                Assert.Equal("Заливка", form.Session.UndoName);

                Use(form, DrawTool.Eraser);
                Ui.All<RadioButton>(form).First(r => r.Text == "3").Checked = true;
                // With size 3, an eraser press at (9,7) clears the square from (8,6) to (10,8);
                // (11,7) and (9,5), one step outside it, keep their colour.
                Ui.Drag(canvas, new Point(9, 7));
                frame = form.Session.Document.Frames[0];
                Assert.True(Ui.Clear(frame, 8, 6) && Ui.Clear(frame, 10, 8) && !Ui.Clear(frame, 11, 7) && !Ui.Clear(frame, 9, 5));
                Assert.Equal("Ластик", form.Session.UndoName);

                // A rectangle over the pencil's 9s, dragged three rows down.
                Use(form, DrawTool.Rect);
                // Selects x 2 to 4 of row 2; the 9s at x 5 and 6 stay outside the selection.
                Ui.Drag(canvas, new Point(2, 2), new Point(4, 2));
                Assert.True(canvas.HasSelection);
                // A drag that starts inside the selection moves those three pixels from row 2 to
                // row 5, leaving row 2 clear where they were, while x 5 of row 2 keeps its 9.
                Ui.Drag(canvas, new Point(3, 2), new Point(3, 5));
                frame = form.Session.Document.Frames[0];
                Assert.True(Enumerable.Range(2, 3).All(x => Ui.At(frame, x, 5) == 9 && Ui.Clear(frame, x, 2)) && Ui.At(frame, 5, 2) == 9);
                Assert.Equal("Сдвиг выделения", form.Session.UndoName);

                // Delete clears the selection at its new place, x 2 to 4 of row 5, and leaves the
                // fill's 20 at x 5.
                Assert.True(Ui.Key(form, Keys.Delete));
                frame = form.Session.Document.Frames[0];
                Assert.True(Enumerable.Range(2, 3).All(x => Ui.Clear(frame, x, 5)) && Ui.At(frame, 5, 5) == 20);
                Assert.Equal("Очистка выделения", form.Session.UndoName);
                // Ui.Key returns whether the form handled the key: the first Escape drops the
                // selection, and the second has nothing to drop, so it returns false.
                Assert.True(Ui.Key(form, Keys.Escape));
                Assert.False(canvas.HasSelection);
                Assert.False(Ui.Key(form, Keys.Escape));
            }
        }
    }
}
