/*
 * Theme keeps a light/dark flag and fifteen static colors that the rest of the interface reads.
 * Load reads the choice from a small text file under the user's application data folder, and Use
 * sets and saves it; both then run ApplyColors to fill every color field. The factory methods and
 * ToolIcon copy whichever colors are current when they are called, so Load or Use must run first,
 * or the fields still hold Color.Empty. Anything built before a later switch keeps the old colors
 * until it is rebuilt or restyled.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;

namespace StiViewer
{
    internal static class Theme
    {
        /// <summary>
        /// Assigning this directly recolors nothing; go through Use so ApplyColors runs and the
        /// choice is saved.
        /// </summary>
        public static bool Light;
        /// <summary>
        /// Like the fields below, this is reassigned by ApplyColors, so code that cached the value
        /// keeps the old one after a switch.
        /// </summary>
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

        /// <summary>
        /// Recomputed on every access. Only Use creates the STIViewer folder; Load just reads the
        /// file if it is there.
        /// </summary>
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
            // The comparison is case-sensitive, so "Light" gives the dark theme. If the file
            // disappears between Exists and ReadAllText, the FileNotFoundException is an
            // IOException and is caught, leaving Light false.
            try { Light = File.Exists(SettingsPath) && File.ReadAllText(SettingsPath).Trim() == "light"; }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
            // Runs outside the try so the dark colors are set even when reading failed.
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
                // Needed before the first save, when the folder may not exist yet; it does nothing
                // if the folder is already there.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // Load treats anything other than "light" as dark, so writing "dark" only makes
                // the choice explicit.
                File.WriteAllText(path, light ? "light" : "dark");
            }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Both branches must assign every color field. A field added to only one branch would keep
        /// its value from the previously applied theme.
        /// </summary>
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

        /// <summary>
        /// Each call creates a new Font that the caller must dispose.
        /// </summary>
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
            // Without UseVisualStyleBackColor false, the visual style paints over BackColor.
            // FlatStyle.Flat is what makes the FlatAppearance colors below take effect.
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
            // BackColor is left unset, so the label shows its parent's background. With AutoSize
            // off, text longer than width is clipped.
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
            // A Bitmap made this way is 32-bit ARGB, so the Clear below leaves every undrawn pixel
            // fully transparent.
            Bitmap bitmap = new Bitmap(26, 26);
            using (Graphics g = Graphics.FromImage(bitmap))
            using (Pen pen = new Pen(Text, 2.1f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            using (Pen accent = new Pen(Accent, 2.2f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            using (Pen dash = new Pen(Accent, 1.7f) { DashStyle = DashStyle.Dash })
            using (Brush dark = new SolidBrush(Text))
            using (Brush green = new SolidBrush(Accent))
            {
                // Antialiasing gives soft edges that blend into whatever button background the
                // icon sits on.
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
                    // The origin is moved to the icon center (13,13) before rotating. The
                    // rectangle is then given around that origin (-8..8 by -5..5), so it turns
                    // about its own middle and stays centered.
                    g.TranslateTransform(13, 13); g.RotateTransform(-35);
                    g.FillRectangle(green, -8, -5, 16, 10); g.DrawRectangle(pen, -8, -5, 16, 10);
                    g.ResetTransform();
                }
                else if (tool == DrawTool.Rect) g.DrawRectangle(dash, 4, 5, 17, 14);
                else if (tool == DrawTool.Oval) g.DrawEllipse(dash, 4, 5, 17, 14);
                else if (tool == DrawTool.Fill)
                {
                    // The five points outline a bucket filled in the Text color, with an Accent
                    // dot beside it.
                    g.FillPolygon(dark, new[] { new Point(6, 15), new Point(12, 8), new Point(18, 15),
                        new Point(16, 20), new Point(8, 20) });
                    g.FillEllipse(green, 16, 16, 6, 6);
                }
            }
            return bitmap;
        }
    }
}
