using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace StiViewer
{
    // The about window: title and author blocks with clickable links to
    // the two communities, a picture built from the embedded icon beside them,
    // and a scrolling help area describing the file formats and the editing
    // tools. The links open in the system browser; the body is plain text.
    internal sealed class AboutForm : Form
    {
        private const string ForumUrl = "http://forum.example";
        private const string TelegramUrl = "https://t.me/examplechannel";
        private const int Edge = 32;

        public AboutForm(Icon icon)
        {
            Text = "STI Viewer";
            Font = new Font("Tahoma", 12F);
            BackColor = Theme.Background;
            ForeColor = Theme.Text;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(490, 408);
            if (icon != null) { Icon = icon; }

            int right = ClientSize.Width - Edge;

            AddLabel("Редактор графики для игры Jagged Alliance 2/ 2.5", Edge, 24);
            AddLabel("Разработано для", 118, 74);
            AddLabel("Автор:  Иван Примеров (ИП).", Edge, 140);
            Label city = AddLabel("Энск, ноябрь 2026г.", 0, 140);
            // Right-aligns against the same edge as the links: with a 490 wide client, right is
            // 458, so a 150 wide label starts at 308.
            city.Left = right - city.PreferredWidth;

            AddLink(ForumUrl, right, 74);
            AddLink(TelegramUrl, right, 100);

            // The icon at 64x64 next to the text block.
            PictureBox picture = new PictureBox();
            picture.Bounds = new Rectangle(Edge, 54, 64, 64);
            picture.BackColor = Theme.Background;
            picture.Image = LoadPicture();
            Controls.Add(picture);

            TextBox body = new TextBox();
            body.Multiline = true;
            body.ReadOnly = true;
            body.BorderStyle = BorderStyle.FixedSingle;
            body.BackColor = Theme.Field;
            body.ForeColor = Theme.Text;
            body.Font = new Font("Tahoma", 9.75F);
            body.ScrollBars = ScrollBars.Vertical;
            body.WordWrap = true;
            // Width right - Edge gives 426, leaving 32 on both sides; the bottom at 376 leaves 32
            // below within the 408 height.
            body.Bounds = new Rectangle(Edge, 184, right - Edge, 192);
            body.Lines = new string[]
            {
                "Открывает и сохраняет файлы STI: 8-битные (ETRLE), многокадровые, анимационные и 16-битные RGB.",
                "",
                "Правит палитру (STP, COL, ACT, текст), смещения кадров, вставляет и копирует картинки через буфер обмена. Для анимаций показывает ключевые кадры направлений и проигрывает их.",
                "",
                "Масштаб 0,25× / 0,5× / 2× / 4× / 8× и скрытие цвета № 0 меняют только просмотр, сам файл остаётся прежним. Ctrl+Z отменяет последнее действие."
            };
            // Clears any selection and puts the caret at the top, so focusing the box starts at
            // the first line.
            body.Select(0, 0);
            Controls.Add(body);

            // Focus goes to the help text rather than a link.
            ActiveControl = body;
        }

        private void AddLink(string url, int right, int y)
        {
            LinkLabel link = new LinkLabel();
            link.Text = url;
            link.AutoSize = true;
            link.Font = new Font("Tahoma", 12F, FontStyle.Bold | FontStyle.Underline);
            // PreferredWidth is read only after Text, AutoSize and the bold font are set, so the
            // right edge lines up for the width actually drawn; moving this line earlier misplaces
            // the link.
            link.Location = new Point(right - link.PreferredWidth, y);
            Color linkColor = Theme.Light ? Color.FromArgb(0, 70, 170) : Color.FromArgb(232, 200, 110);
            Color activeColor = Theme.Light ? Color.FromArgb(0, 110, 230) : Color.FromArgb(250, 226, 150);
            link.LinkColor = linkColor;
            link.ActiveLinkColor = activeColor;
            // Visited links keep the unvisited colour, so the look does not change after a click.
            link.VisitedLinkColor = linkColor;
            link.BackColor = Theme.Background;
            link.LinkBehavior = LinkBehavior.AlwaysUnderline;
            link.LinkClicked += delegate
            {
                // On .NET Framework this goes through the shell, so the URL opens in the default
                // browser. Any failure is swallowed so a click never takes down the dialog.
                try { Process.Start(url); }
                catch (Exception) { /* no browser available; nothing to do */ }
            };
            Controls.Add(link);
        }

        // The form icon, laid out at the 64x64 the window uses and returned as a
        // plain bitmap so nothing holds the source icon open afterwards.
        public static Bitmap LoadPicture()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            using (Stream stream = assembly.GetManifestResourceStream("App.ico"))
            {
                // A missing resource leaves the picture box empty instead of throwing.
                if (stream == null) { return null; }
                using (Icon icon = new Icon(stream, 64, 64))
                {
                    return icon.ToBitmap();
                }
            }
        }

        /// <summary>
        /// The label inherits the form's 12pt font. It is returned so callers can reposition it
        /// once its width is known.
        /// </summary>
        private Label AddLabel(string text, int x, int y)
        {
            Label label = new Label();
            label.Text = text;
            label.AutoSize = true;
            label.ForeColor = Theme.Text;
            label.BackColor = Theme.Background;
            label.Location = new Point(x, y);
            Controls.Add(label);
            return label;
        }
    }
}
