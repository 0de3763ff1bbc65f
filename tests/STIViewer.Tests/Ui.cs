using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace StiViewer.Tests
{
    /// <summary>Drives a shown MainForm the way a user does, under Xvfb.</summary>
    internal static class Ui
    {
        static readonly List<Form> closed = new List<Form>();
        static Action<Form> looking;

        public static MainForm Show(string path)
        {
            var form = new MainForm(null);
            Guard(form);
            form.Show();
            if (path != null) form.OpenPath(path);
            Application.DoEvents();
            return form;
        }

        /// <summary>
        /// While form is open, every other window that shows (message box, dialog) is closed at
        /// once and noted, so a failing step ends its test instead of waiting for a click.
        /// </summary>
        public static void Guard(Form form)
        {
            var timer = new Timer { Interval = 50 };
            timer.Tick += delegate
            {
                foreach (Form open in Application.OpenForms.Cast<Form>().ToList())
                    if (open != form && open.Visible && !closed.Contains(open)) { closed.Add(open); if (looking != null) looking(open); open.Close(); }
            };
            timer.Start();
            form.Disposed += delegate { timer.Dispose(); };
        }

        /// <summary>Runs action and returns the windows it opened, looked at before they closed.</summary>
        public static List<Form> Dismiss(Action action, Action<Form> look = null)
        {
            closed.Clear();
            looking = look;
            action();
            looking = null;
            return new List<Form>(closed);
        }

        public static IEnumerable<T> All<T>(Control root) where T : Control
        {
            foreach (Control child in root.Controls)
            {
                if (child is T) yield return (T)child;
                foreach (T inner in All<T>(child)) yield return inner;
            }
        }

        public static ToolStripMenuItem Menu(MainForm form, string text)
        {
            var items = new List<ToolStripMenuItem>();
            foreach (ToolStripMenuItem top in form.MainMenuStrip.Items)
            {
                items.Add(top);
                items.AddRange(top.DropDownItems.OfType<ToolStripMenuItem>());
            }
            return items.First(item => item.Text.StartsWith(text));
        }

        static void Call(Control control, string method, object argument)
        {
            control.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(control, new[] { argument });
        }

        /// <summary>The client point over pixel x, y of the canvas's current frame.</summary>
        public static Point Over(SpriteCanvas canvas, int x, int y)
        {
            Rectangle r = canvas.PlacedRect();
            return new Point(r.X + (int)((x + 0.5) * canvas.Zoom), r.Y + (int)((y + 0.5) * canvas.Zoom));
        }

        public static void Move(SpriteCanvas canvas, int x, int y, MouseButtons button = MouseButtons.None)
        {
            Point p = Over(canvas, x, y);
            Call(canvas, "OnMouseMove", new MouseEventArgs(button, 0, p.X, p.Y, 0));
        }

        /// <summary>Press at the first pixel, move through the others, release at the last.</summary>
        public static void Drag(SpriteCanvas canvas, params Point[] pixels)
        {
            Point first = Over(canvas, pixels[0].X, pixels[0].Y), last = Over(canvas, pixels[pixels.Length - 1].X, pixels[pixels.Length - 1].Y);
            Call(canvas, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, first.X, first.Y, 0));
            foreach (Point p in pixels.Skip(1)) Move(canvas, p.X, p.Y, MouseButtons.Left);
            Call(canvas, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, last.X, last.Y, 0));
            Application.DoEvents();
        }

        public static bool Key(MainForm form, Keys key)
        {
            var message = new Message();
            var arguments = new object[] { message, key };
            return (bool)typeof(MainForm).GetMethod("ProcessCmdKey", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, arguments);
        }

        /// <summary>Paints the canvas into a bitmap through its own OnPaint.</summary>
        public static Bitmap Paint(SpriteCanvas canvas)
        {
            var bitmap = new Bitmap(canvas.ClientSize.Width, canvas.ClientSize.Height);
            using (Graphics g = Graphics.FromImage(bitmap))
                Call(canvas, "OnPaint", new PaintEventArgs(g, canvas.ClientRectangle));
            return bitmap;
        }

        public static byte At(StiFrame frame, int x, int y) { return frame.Pixels[y * frame.Width + x]; }
        public static bool Clear(StiFrame frame, int x, int y) { return frame.Transparent[y * frame.Width + x] != 0; }
    }
}
