/*
 * Builds and runs the main editor window for STI sprite files: a six-row layout with the menu, a
 * header, two button rows, a work area and a status line. The work area holds the drawing tools,
 * canvas, frame strip and palette sidebar. User actions edit the open document through the
 * EditorSession, mostly inside Session.Change. RefreshDocument then pushes the session's document,
 * current frame and undo state back into every control. The shared refreshing flag marks those
 * programmatic updates, so value-changed handlers don't turn them into new selections or edits. A
 * timer steps through animation frames, a message filter turns mouse-wheel notches into frame
 * steps, and ApplyTheme recolors the whole control tree when the theme changes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace StiViewer
{
    public sealed class MainForm : Form
    {
        /// <summary>
        /// The session holds what the form reads back on every refresh: the document, its path, the
        /// current frame index, the modified flag and the undo history. Edits made here go through
        /// Session.Change, or through Session.Undo for undo.
        /// </summary>
        internal readonly EditorSession Session = new EditorSession();
        internal readonly SpriteCanvas Canvas = new SpriteCanvas();
        internal readonly PaletteGrid Palette = new PaletteGrid();
        internal readonly FrameStrip Strip = new FrameStrip();
        /// <summary>
        /// FrameNumber starts with an empty range, and RefreshDocument raises its Maximum to the
        /// last frame index once a file is open. The offset fields span the full short range
        /// because OffsetChanged writes their values back into the frame as short.
        /// </summary>
        internal readonly NumericUpDown FrameNumber = Theme.Number(0, 0, 0, 76), OffsetX = Theme.Number(short.MinValue, short.MaxValue, 0, 76),
            OffsetY = Theme.Number(short.MinValue, short.MaxValue, 0, 76), Fps = Theme.Number(1, 60, 10, 52);
        /// <summary>
        /// For an indexed file these fields mirror the selected palette entry and feed Apply RGB.
        /// For a 16-bit file they are the paint color itself, read by RefreshColor.
        /// </summary>
        internal readonly NumericUpDown Red = Theme.Number(0, 255, 255, 60), Green = Theme.Number(0, 255, 255, 60), Blue = Theme.Number(0, 255, 255, 60);
        internal readonly ComboBox Directions = new ComboBox();
        internal readonly CheckBox HideZero = new CheckBox(), CurrentDirection = new CheckBox(),
            AllFrames = new CheckBox(), OffsetsPreview = new CheckBox();
        internal readonly Button Play = Theme.Button("Играть", 88), UndoButton = Theme.Button("Отменить", 112),
            PasteButton = Theme.Button("Вставить", 102), InsertLeft = Theme.Button("+ Слева", 92),
            InsertRight = Theme.Button("+ Справа", 92), SwapButton = Theme.Button("Обмен с № 0", 145),
            ApplyColor = Theme.Button("Применить RGB", 142);
        readonly Button open = Theme.Button("Открыть…", 108), save = Theme.Button("Сохранить", 108),
            saveAs = Theme.Button("Сохранить как…", 154), copy = Theme.Button("Копировать", 112),
            colorPick = Theme.Button("Выбрать цвет…", 145), palLoad = Theme.Button("Загрузить…", 145), palSave = Theme.Button("Сохранить…", 145);
        readonly Label logo = new Label
            {
                Text = "STI VIEWER", Dock = DockStyle.Left, Width = 205, Font = Theme.Font(22, FontStyle.Bold),
                ForeColor = Theme.Accent, TextAlign = ContentAlignment.MiddleLeft
            },
            fileTitle = Theme.Label("Редактор графики Jagged Alliance 2", 760),
            fileDetails = Theme.Label("Откройте файл, чтобы начать работу", 760),
            frameCount = Theme.Label("/ 0", 62), colorInfo = Theme.Label("Индекс 0", 290), paletteInfo = Theme.Label("", 300),
            status = Theme.Label("Готово", 1000), imageInfo = Theme.Label("", 210);
        readonly Button aboutButton = Theme.Button("О программе", 130);
        readonly Panel swatch = new Panel();
        /// <summary>
        /// These are the containers that ApplyTheme repaints. Controls in chrome get the panel
        /// color, and controls in surfaces get the page background color.
        /// </summary>
        readonly List<Control> chrome = new List<Control>(), surfaces = new List<Control>();
        MenuStrip menu;
        RadioButton darkChoice, lightChoice;
        ToolStripMenuItem darkItem, lightItem;
        readonly Timer timer = new Timer();
        readonly ToolTip tips = new ToolTip();
        /// <summary>
        /// RefreshDocument enables the controls in needsFile and the menu items in fileMenus only
        /// while a document is open. It enables the controls in needsPalette only when that
        /// document is also indexed.
        /// </summary>
        readonly List<Control> needsFile = new List<Control>(), needsPalette = new List<Control>();
        readonly List<ToolStripItem> fileMenus = new List<ToolStripItem>();
        ToolStripMenuItem undoMenu, pasteMenu, insertLeftMenu, insertRightMenu;
        /// <summary>
        /// The wheel filter is registered application-wide at the end of the constructor and
        /// removed again in Dispose, so it can see wheel messages aimed at any child control.
        /// </summary>
        readonly FrameWheel wheel = new FrameWheel();
        /// <summary>
        /// The drawing-tool buttons are kept in this list so RefreshToolIcons can regenerate their
        /// icons after a theme change.
        /// </summary>
        readonly List<RadioButton> toolButtons = new List<RadioButton>();
        /// <summary>
        /// This flag is true while code sets control values itself, in RefreshDocument, ApplyTheme
        /// and PickColor. Handlers that check it skip the reaction that a user change would
        /// trigger, such as selecting a frame or recording an offset edit.
        /// </summary>
        bool refreshing;

        /// <summary>
        /// Builds the whole control tree, wires every event to the session-based actions below,
        /// then runs a first RefreshDocument and ApplyTheme with no document. A non-empty
        /// initialPath is opened only once the window has been shown.
        /// </summary>
        public MainForm(string initialPath)
        {
            Text = "STI Viewer — Jagged Alliance 2";
            Name = "MainForm";
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(1340, 860);
            MinimumSize = new Size(1100, 750);
            BackColor = Theme.Background; ForeColor = Theme.Text;
            Font = Theme.Font(9.5f); AutoScaleMode = AutoScaleMode.Dpi; KeyPreview = true;
            // The icon is taken from the executable, and an ArgumentException from the extraction
            // is ignored, so the form just keeps its default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch (ArgumentException) { }

            // The six rows are the menu (26), the header (64), the file button row (43), the edit
            // row (43), the work area (the remaining 100 percent) and the status line (27).
            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 6,
                Margin = Padding.Empty, Padding = Padding.Empty, BackColor = Theme.Background
            };
            surfaces.Add(layout);
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 26));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 64));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 43));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 43));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 27));
            Controls.Add(layout);

            layout.Controls.Add(BuildMenu(), 0, 0);

            var top = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty, Padding = new Padding(14, 3, 10, 3), BackColor = Theme.Panel };
            chrome.Add(top);
            var themeHost = new FlowLayoutPanel
            {
                Dock = DockStyle.Right, Width = 236, FlowDirection = FlowDirection.LeftToRight, WrapContents = false,
                BackColor = Theme.Panel, Padding = new Padding(0, 12, 4, 0), Margin = Padding.Empty
            };
            chrome.Add(themeHost);
            darkChoice = ThemeChoice("Тёмная", false);
            lightChoice = ThemeChoice("Светлая", true);
            var themeLabel = Theme.Label("Тема", 46); themeLabel.Margin = new Padding(3, 8, 0, 0);
            themeHost.Controls.AddRange(new Control[] { themeLabel, darkChoice, lightChoice });

            var titleArea = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Panel };
            chrome.Add(titleArea);
            fileTitle.Dock = DockStyle.Top; fileTitle.Height = 31; fileTitle.ForeColor = Theme.Text;
            fileTitle.Font = Theme.Font(12, FontStyle.Bold); fileTitle.AutoEllipsis = true;
            fileDetails.Dock = DockStyle.Top; fileDetails.Height = 23; fileDetails.AutoEllipsis = true;
            // Docked siblings are laid out starting from the last-added control. Adding
            // fileDetails before fileTitle puts the title above the details, and adding the Fill
            // title area before the right and left docked panels lets it take only the space they
            // leave.
            titleArea.Controls.Add(fileDetails); titleArea.Controls.Add(fileTitle);
            top.Controls.Add(titleArea); top.Controls.Add(themeHost);
            top.Controls.Add(logo);
            layout.Controls.Add(top, 0, 1);

            var file = Row();
            chrome.Add(file);
            file.Padding = new Padding(8, 2, 0, 0);
            file.Controls.AddRange(new Control[] { open, save, saveAs, copy, PasteButton, UndoButton, InsertLeft, InsertRight, aboutButton });
            layout.Controls.Add(file, 0, 2);

            var edit = Row();
            chrome.Add(edit);
            edit.Padding = new Padding(8, 2, 0, 0);
            // The arrow buttons pass Frame ± 1 to SelectFrame, which clamps the index, so pressing
            // them at either end does nothing.
            var previous = Theme.Button("◀", 32);
            var next = Theme.Button("▶", 32);
            Directions.DropDownStyle = ComboBoxStyle.DropDownList;
            Directions.BackColor = Theme.Raised; Directions.ForeColor = Theme.Text;
            Directions.Width = 232; Directions.Margin = new Padding(3, 6, 3, 3);
            Directions.FlatStyle = FlatStyle.Flat;
            CurrentDirection.Text = "Направление"; CurrentDirection.Checked = true;
            CurrentDirection.AutoSize = true; CurrentDirection.Margin = new Padding(6, 9, 0, 0);
            AllFrames.Text = "Все кадры"; AllFrames.AutoSize = true; AllFrames.Margin = new Padding(6, 9, 0, 0);
            edit.Controls.AddRange(new Control[]
            {
                Theme.Label("Кадр", 40), previous, FrameNumber, frameCount, next,
                Theme.Label("X", 16), OffsetX, Theme.Label("Y", 16), OffsetY, Directions, Play, Theme.Label("FPS", 31), Fps,
                CurrentDirection, AllFrames
            });
            layout.Controls.Add(edit, 0, 3);

            var work = new Panel { Dock = DockStyle.Fill, Margin = new Padding(10, 5, 10, 0), BackColor = Theme.Background };
            surfaces.Add(work);
            var side = BuildSidebar();
            side.Dock = DockStyle.Right; side.Width = 324;
            var viewerArea = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 0, 10, 0), BackColor = Theme.Background };
            surfaces.Add(viewerArea);
            // The view bar can be wider than the window. It sits inside the fixed-height viewHost
            // and is moved left by the horizontal scroll bar, instead of wrapping or scrolling
            // itself.
            viewHost = new Panel { Dock = DockStyle.Top, Height = 42, BackColor = Theme.Panel };
            chrome.Add(viewHost);
            viewbar = Row(); chrome.Add(viewbar);
            viewbar.AutoScroll = false; viewbar.Dock = DockStyle.None; viewbar.AutoSize = false;
            viewbar.WrapContents = false; viewbar.Height = 42;
            viewHost.Controls.Add(viewbar);
            // The scroll bar is added to viewerArea rather than to viewHost. It starts hidden, and
            // LayoutView shows it only when the bar's controls overflow.
            viewScroll = new HScrollBar { Dock = DockStyle.Bottom, Height = SystemInformation.HorizontalScrollBarHeight, Visible = false };
            viewHost.Resize += (sender, ignored) => LayoutView();
            viewbar.Layout += (sender, ignored) => LayoutView();
            // Scrolling only shifts the bar's Left by the scroll value, so a value of 120 shows
            // the bar's content from x = 120 onward.
            viewScroll.Scroll += (sender, e) => viewbar.Left = -viewScroll.Value;
            // HideZero looks like a toggle button. Its checked state controls whether index 0 is
            // drawn transparent, and its handler swaps the caption to match.
            HideZero.Appearance = Appearance.Button; HideZero.Checked = true; HideZero.Text = "Цвет № 0 скрыт";
            HideZero.Width = 188; HideZero.Height = 30; HideZero.Margin = new Padding(3);
            HideZero.FlatStyle = FlatStyle.Flat; HideZero.FlatAppearance.BorderColor = Theme.Border;
            HideZero.FlatAppearance.CheckedBackColor = Theme.Checked; HideZero.BackColor = Theme.Raised;
            HideZero.ForeColor = Theme.Text;
            HideZero.TextAlign = ContentAlignment.MiddleCenter;
            OffsetsPreview.Text = "Смещения"; OffsetsPreview.Checked = true; OffsetsPreview.AutoSize = true;
            OffsetsPreview.Margin = new Padding(12, 8, 8, 3);
            var guide = new FlowLayoutPanel
            {
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false,
                FlowDirection = FlowDirection.LeftToRight, Margin = new Padding(6, 3, 2, 0),
                Padding = Padding.Empty, BackColor = Theme.Panel
            };
            chrome.Add(guide);
            // Tile and Axes share the guide panel as one radio group, so picking one sets
            // Canvas.GuideTile to true or false.
            var tile = GuideChoice(guide, "Тайл", true);
            var axis = GuideChoice(guide, "Оси", false);
            viewbar.Controls.Add(HideZero); viewbar.Controls.Add(OffsetsPreview);
            viewbar.Controls.Add(guide); viewbar.Controls.Add(Theme.Label("Масштаб", 68));
            // Each zoom option keeps its factor in Tag, and 1× starts checked. Widths are 58 for
            // the fractional labels and 40 for whole ones, which fit their texts.
            foreach (float zoom in new[] { .25f, .5f, 1f, 2f, 4f, 8f })
            {
                var option = new RadioButton
                {
                    Text = ZoomLabel(zoom), Appearance = Appearance.Button, Width = zoom < 1 ? 58 : 40, Height = 30,
                    FlatStyle = FlatStyle.Flat, Checked = zoom == 1, TextAlign = ContentAlignment.MiddleCenter,
                    Margin = new Padding(2, 3, 2, 3), Tag = zoom
                };
                option.FlatAppearance.BorderColor = Theme.Border; option.FlatAppearance.CheckedBackColor = Theme.Checked;
                option.BackColor = Theme.Raised; option.ForeColor = Theme.Text;
                option.CheckedChanged += (sender, ignored) =>
                {
                    // CheckedChanged fires for both the button being unchecked and the one being
                    // checked. Only the newly checked one applies its zoom and refreshes the
                    // status line.
                    if (option.Checked) { Canvas.Zoom = (float)option.Tag; UpdateStatus(null); }
                };
                viewbar.Controls.Add(option);
            }
            imageInfo.AutoSize = true; imageInfo.Margin = new Padding(14, 11, 8, 0); viewbar.Controls.Add(imageInfo);
            var canvasHost = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty, BackColor = Theme.Background };
            surfaces.Add(canvasHost);
            canvasHost.Controls.Add(Canvas);
            canvasHost.Controls.Add(BuildTools());
            // The Fill canvas host is added first, and the strip, scroll bar and view bar are
            // added after it. That way the edge-docked controls claim their space and the canvas
            // gets the rest.
            viewerArea.Controls.Add(canvasHost); viewerArea.Controls.Add(viewScroll); viewerArea.Controls.Add(Strip); viewerArea.Controls.Add(viewHost);
            work.Controls.Add(viewerArea); work.Controls.Add(side);
            layout.Controls.Add(work, 0, 4);

            status.Dock = DockStyle.Fill; status.Margin = new Padding(12, 0, 6, 0); status.AutoEllipsis = true;
            layout.Controls.Add(status, 0, 5);

            // These controls make sense only with an open file. The tool and size buttons join
            // this list as they are created in BuildTools.
            needsFile.AddRange(new Control[]
            {
                save, saveAs, copy, PasteButton, FrameNumber, previous, next, HideZero, OffsetsPreview,
                tile, axis, Fps
            });
            needsPalette.AddRange(new Control[] { Palette, ApplyColor, SwapButton, palLoad, palSave });

            aboutButton.Click += (sender, e) => ShowAbout();
            open.Click += (sender, e) => OpenDialog();
            save.Click += (sender, e) => SaveFile(false);
            saveAs.Click += (sender, e) => SaveFile(true);
            copy.Click += (sender, e) => CopyImage();
            PasteButton.Click += (sender, e) => PasteImage();
            UndoButton.Click += (sender, e) => Undo();
            InsertLeft.Click += (sender, e) => InsertFrame(false);
            InsertRight.Click += (sender, e) => InsertFrame(true);
            // Previous and next go straight through SelectFrame, unlike the wheel, which also
            // stops playback.
            previous.Click += (sender, e) => SelectFrame(Session.Frame - 1);
            next.Click += (sender, e) => SelectFrame(Session.Frame + 1);
            // RefreshDocument sets FrameNumber.Value itself, and the refreshing check keeps that
            // from calling SelectFrame again.
            FrameNumber.ValueChanged += (sender, e) => { if (!refreshing) SelectFrame((int)FrameNumber.Value); };
            OffsetX.ValueChanged += OffsetChanged;
            OffsetY.ValueChanged += OffsetChanged;
            Directions.SelectedIndexChanged += (sender, e) =>
            {
                // The "no animation keys" placeholder is a plain string, not a DirectionItem, so
                // this check ignores it. Choosing a real direction jumps to that group's first
                // frame.
                if (!refreshing && Directions.SelectedItem is DirectionItem)
                    SelectFrame(((DirectionItem)Directions.SelectedItem).Group.Start);
            };
            Play.Click += (sender, e) => { if (timer.Enabled) Stop(); else Start(); };
            // The interval is 1000 / fps in milliseconds. For example, 10 fps gives 100 ms and 60
            // fps gives 16 ms, and the Math.Max keeps it at least 1.
            Fps.ValueChanged += (sender, e) => timer.Interval = Math.Max(1, 1000 / (int)Fps.Value);
            // Switching the playback scope stops the animation, so the next Start begins under the
            // new rule.
            CurrentDirection.CheckedChanged += (sender, e) => Stop();
            AllFrames.CheckedChanged += (sender, e) =>
            {
                if (refreshing)
                    return;
                Stop();
                // The per-direction choice is offered only when whole-file playback is off and the
                // document has animation groups. This mirrors the same rule in RefreshDocument.
                CurrentDirection.Enabled = !AllFrames.Checked && Session.Document != null &&
                    Session.Document.Groups().Count > 0;
            };
            HideZero.CheckedChanged += (sender, e) =>
            {
                HideZero.Text = HideZero.Checked ? "Цвет № 0 скрыт" : "Показать цвет № 0";
                // Toggling transparency changes how the frame pixels look without changing the
                // file. So it refreshes with pixelsChanged set, and the canvas and strip redraw
                // with the new setting.
                RefreshDocument(true);
            };
            OffsetsPreview.CheckedChanged += (sender, e) => Canvas.UseOffsets = OffsetsPreview.Checked;
            Strip.SelectedChanged = SelectFrame;
            Palette.SelectionChanged += (sender, e) => RefreshColor();
            Palette.EditRequested += (sender, e) => PickColor();
            colorPick.Click += (sender, e) => PickColor();
            ApplyColor.Click += (sender, e) => SetColor(Color.FromArgb((int)Red.Value, (int)Green.Value, (int)Blue.Value));
            SwapButton.Click += (sender, e) => SwapColor();
            palLoad.Click += (sender, e) => LoadPalette();
            palSave.Click += (sender, e) => SavePalette();
            timer.Interval = 100; timer.Tick += (sender, e) => AdvanceAnimation();
            // The canvas reports hover positions to HoverPixel, stops playback when an edit
            // begins, and hands finished edits to ApplyPixels as one undoable change.
            Canvas.PixelHovered = HoverPixel;
            Canvas.EditStarted = () => Stop();
            Canvas.CommitEdit = ApplyPixels;
            Red.ValueChanged += PaintColorChanged; Green.ValueChanged += PaintColorChanged; Blue.ValueChanged += PaintColorChanged;
            AllowDrop = true;
            // The drag is accepted as a copy only when DroppedPath finds a file path. A path
            // without the .sti extension is still accepted here and rejected in OpenDropped.
            DragEnter += (sender, e) => e.Effect = DroppedPath(e) == null ? DragDropEffects.None : DragDropEffects.Copy;
            DragDrop += (sender, e) =>
            {
                string path = DroppedPath(e);
                // Opening is posted with BeginInvoke, so the drop handler returns before any save
                // prompt, message box or file load runs.
                if (path != null) BeginInvoke(new Action(() => OpenDropped(path)));
            };
            FormClosing += (sender, e) =>
            {
                Stop();
                // Closing is cancelled when the user picks Cancel in the save prompt or when the
                // requested save fails.
                if (!ConfirmDiscard())
                    e.Cancel = true;
            };
            tips.SetToolTip(InsertLeft, "Вставить картинку из буфера новым кадром слева от текущего (Ctrl+Shift+Left)");
            tips.SetToolTip(InsertRight, "Вставить картинку из буфера новым кадром справа от текущего (Ctrl+Shift+Right)");
            tips.SetToolTip(PasteButton, "Заменить текущий кадр картинкой из буфера. Цвета подбираются к палитре STI.");
            tips.SetToolTip(HideZero, "Кнопка нажата — прозрачны индекс 0 и прогоны ETRLE. Отжата — индекс 0 снова виден. Файл не меняется.");
            tips.SetToolTip(SwapButton, "Поменять RGB выбранного индекса и индекса 0. Индексы пикселей не переставляются.");
            tips.SetToolTip(CurrentDirection, "Проигрывать только кадры текущего направления. Если в направлении один кадр, идут все направления подряд.");
            tips.SetToolTip(AllFrames, "Проигрывать всю анимацию подряд, от первого кадра до последнего, а не только текущее направление.");
            tips.SetToolTip(Play, "Проиграть кадры анимации или многокадрового STI");
            tips.SetToolTip(OffsetsPreview, "Картинка стоит по своему центру, кадры анимации не прыгают. Метку точки движка выбирают кнопки «Тайл» и «Оси».");
            tips.SetToolTip(tile, "Центральный тайл 40×20, как в движке. У анимации центр ромба в точке вывода. У тайлов Tilesets точка вывода — левый верх рамки 40×20, центр ромба на (20, 10).");
            tips.SetToolTip(axis, "Оси координат от точки движка: вправо и вниз. Так виден левый верхний угол картинки.");
            tips.SetToolTip(Palette, "Выберите индекс; двойной щелчок открывает выбор цвета. Стрелки перемещают выбор.");

            // The first refresh runs with no document, which disables the file-dependent controls.
            // ApplyTheme comes after it because it relies on menu, darkItem and lightItem, which
            // BuildMenu created earlier in this constructor.
            RefreshDocument(true);
            ApplyTheme();
            wheel.Owner = this;
            Application.AddMessageFilter(wheel);
            // The startup file opens on Shown, after the window is visible, and inside Safe, so a
            // bad file shows a warning instead of stopping startup.
            if (initialPath != null && initialPath.Length > 0)
                Shown += (sender, e) => Safe(() => OpenPath(initialPath));
        }

        readonly Panel viewHost;
        readonly FlowLayoutPanel viewbar;
        readonly HScrollBar viewScroll;
        /// <summary>
        /// Setting the view bar's size raises its Layout event, which calls LayoutView again. This
        /// flag makes that nested call return at once.
        /// </summary>
        bool layingOutView;

        /// <summary>
        /// Sizes the view bar to the wider of its content and the visible host. It shows the scroll
        /// bar only when the content overflows by more than one pixel, and keeps the scroll value
        /// and the bar's position in step.
        /// </summary>
        void LayoutView()
        {
            if (layingOutView)
                return;
            layingOutView = true;
            // Content width is the bar's horizontal padding plus each child's width and horizontal
            // margin. Auto-sized children use their preferred width when that is larger than their
            // current width.
            int needed = viewbar.Padding.Horizontal;
            int available = viewHost.ClientSize.Width;
            foreach (Control control in viewbar.Controls)
            {
                int width = control.Width;
                if (control.AutoSize)
                    width = Math.Max(width, control.PreferredSize.Width);
                needed += control.Margin.Horizontal + width;
            }
            // The bar is never narrower than the host, so without overflow it still fills the
            // strip. Using Math.Max with 1 keeps the width positive before the host has been
            // sized.
            int barWidth = Math.Max(needed, Math.Max(available, 1));
            if (viewbar.Width != barWidth)
                viewbar.Width = barWidth;
            if (viewbar.Height != viewHost.ClientSize.Height)
                viewbar.Height = viewHost.ClientSize.Height;
            // A host of zero width, for example before the first layout, counts as no overflow, so
            // the scroll bar stays hidden.
            int overflow = available <= 0 ? 0 : needed - available;
            bool scroll = overflow > 1;
            if (viewScroll.Visible != scroll)
                viewScroll.Visible = scroll;
            if (scroll)
            {
                // Worked example: available 800 and needed 1000 give page 800 and maximum 999. The
                // highest reachable value is then 999 - 800 + 1 = 200, which is exactly the
                // overflow, so the bar can shift its last 200 pixels into view.
                int page = Math.Max(1, available);
                int maximum = Math.Max(page, needed - 1);
                // A value beyond the new maximum is reset to 0 before Maximum is lowered, which
                // keeps Value inside the scroll bar's range at every step.
                if (viewScroll.Value > maximum)
                    viewScroll.Value = 0;
                if (viewScroll.Maximum < maximum)
                    viewScroll.Maximum = maximum;
                viewScroll.LargeChange = page;
                viewScroll.SmallChange = 40;
                viewScroll.Maximum = maximum;
                int limit = Math.Max(0, viewScroll.Maximum - viewScroll.LargeChange + 1);
                if (viewScroll.Value > limit)
                    viewScroll.Value = limit;
            }
            else if (viewScroll.Value != 0)
                viewScroll.Value = 0;
            // Without a scroll bar the view bar sits at x = 0. With one, it is shifted left by the
            // current scroll value.
            int left = scroll ? -viewScroll.Value : 0;
            if (viewbar.Left != left)
                viewbar.Left = left;
            layingOutView = false;
        }

        /// <summary>
        /// Creates a single-line, left-to-right button row that scrolls instead of wrapping when
        /// the window is narrower than its buttons.
        /// </summary>
        static FlowLayoutPanel Row()
        {
            return new FlowLayoutPanel
            {
                Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false,
                Margin = Padding.Empty, BackColor = Theme.Panel, AutoScroll = true
            };
        }

        /// <summary>
        /// Creates a fixed-size, non-scrolling row for the sidebar and registers it in chrome so
        /// the theme can recolor it.
        /// </summary>
        FlowLayoutPanel SideRow(int width, int height)
        {
            var row = new FlowLayoutPanel
            {
                Dock = DockStyle.None, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, AutoScroll = false,
                Width = width, Height = height, Margin = Padding.Empty, BackColor = Theme.Panel
            };
            chrome.Add(row);
            return row;
        }

        /// <summary>
        /// Builds the left tool column: six drawing-tool buttons followed by a "Толщ." caption and
        /// five line-thickness buttons. They sit in a vertically scrolling column inside a 52-pixel
        /// strip.
        /// </summary>
        Panel BuildTools()
        {
            var strip = new Panel { Width = 52, Dock = DockStyle.Left, BackColor = Theme.Panel };
            chrome.Add(strip);
            var column = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false,
                AutoScroll = true, BackColor = Theme.Panel, Padding = new Padding(5, 6, 0, 4)
            };
            chrome.Add(column);
            // The horizontal scroll bar is switched off on every layout, so a narrow strip only
            // ever scrolls vertically.
            column.Layout += (sender, e) => { column.HorizontalScroll.Enabled = false; column.HorizontalScroll.Visible = false; };
            var tools = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown, WrapContents = false,
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = Padding.Empty, Padding = Padding.Empty, BackColor = Theme.Panel
            };
            var sizes = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown, WrapContents = false,
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = new Padding(0, 8, 0, 0), Padding = Padding.Empty, BackColor = Theme.Panel
            };
            chrome.Add(tools);
            chrome.Add(sizes);
            ToolButton(tools, DrawTool.Pencil, "Карандаш — рисовать выбранным индексом палитры. В 16-bit берётся цвет R, G, B.");
            ToolButton(tools, DrawTool.Line, "Линия — прямая выбранной толщины и цвета.");
            ToolButton(tools, DrawTool.Eraser, "Ластик — прозрачный прогон ETRLE. Если в файле его нет, стирает до индекса 0 или чёрного.");
            ToolButton(tools, DrawTool.Rect, "Прямоугольное выделение. Перетащите внутри, чтобы сдвинуть. Delete — стереть, Esc — снять.");
            ToolButton(tools, DrawTool.Oval, "Овальное выделение. Перетащите внутри, чтобы сдвинуть. Delete — стереть, Esc — снять.");
            ToolButton(tools, DrawTool.Fill, "Заливка — закрасить смежные пиксели того же цвета. Если есть выделение, краска остаётся внутри него.");
            var label = new Label
            {
                Text = "Толщ.", AutoSize = false, Width = 40, Height = 16, TextAlign = ContentAlignment.MiddleCenter,
                Font = Theme.Font(8), ForeColor = Theme.Muted, BackColor = Theme.Panel, Margin = new Padding(0, 6, 0, 2)
            };
            sizes.Controls.Add(label);
            for (int i = 1; i <= 5; i++)
                SizeButton(sizes, i);
            column.Controls.Add(tools);
            column.Controls.Add(sizes);
            strip.Controls.Add(column);
            return strip;
        }
        /// <summary>
        /// Creates one drawing-tool radio button. Pencil starts checked, and the button is disabled
        /// until a file is open.
        /// </summary>
        void ToolButton(FlowLayoutPanel parent, DrawTool kind, string tip)
        {
            var box = new RadioButton
            {
                Appearance = Appearance.Button, Width = 40, Height = 40, FlatStyle = FlatStyle.Flat,
                Margin = new Padding(0, 0, 0, 4), Tag = kind, ImageAlign = ContentAlignment.MiddleCenter,
                Cursor = Cursors.Hand, TabStop = false, Checked = kind == DrawTool.Pencil
            };
            box.FlatAppearance.BorderColor = Theme.Border; box.FlatAppearance.CheckedBackColor = Theme.Accent;
            box.BackColor = Theme.Raised; box.ForeColor = Theme.Text;
            // The handler also runs for the button being unchecked, so both buttons redraw their
            // icons in their new checked state. Only the checked one sets Canvas.Tool.
            box.CheckedChanged += (sender, e) =>
            {
                if (box.Checked)
                    Canvas.Tool = kind;
                ShowBrush(box);
            };
            tips.SetToolTip(box, tip);
            parent.Controls.Add(box);
            toolButtons.Add(box);
            needsFile.Add(box);
        }

        /// <summary>
        /// Creates one thickness radio button. Size 1 starts checked, and checking a button copies
        /// its size into Canvas.Thickness.
        /// </summary>
        void SizeButton(FlowLayoutPanel parent, int size)
        {
            var box = new RadioButton
            {
                Appearance = Appearance.Button, Text = size.ToString(), Width = 40, Height = 28, FlatStyle = FlatStyle.Flat,
                Margin = new Padding(0, 0, 0, 3), Tag = size, TextAlign = ContentAlignment.MiddleCenter,
                Cursor = Cursors.Hand, TabStop = false, Checked = size == 1
            };
            box.FlatAppearance.BorderColor = Theme.Border; box.FlatAppearance.CheckedBackColor = Theme.Checked;
            box.BackColor = Theme.Raised; box.ForeColor = Theme.Text;
            box.CheckedChanged += (sender, e) => { if (box.Checked) Canvas.Thickness = size; };
            // The tooltip picks the Russian plural form by count: "пиксель" for 1, "пикселя" for 2
            // to 4, and "пикселей" for 5.
            tips.SetToolTip(box, "Толщина " + size + (size == 1 ? " пиксель" : (size < 5 ? " пикселя" : " пикселей")));
            parent.Controls.Add(box);
            needsFile.Add(box);
        }

        /// <summary>
        /// Gives a tool button an icon that matches its checked state. It uses BrushIcons when that
        /// has a shape key and returns an image, and otherwise falls back to Theme.ToolIcon. It
        /// then reapplies the current theme colors.
        /// </summary>
        void ShowBrush(RadioButton box)
        {
            string shape = box.Tag is DrawTool ? BrushIcons.Key((DrawTool)box.Tag) : null;
            Bitmap image = shape == null ? null : BrushIcons.Make(shape, box.Checked, 2);
            if (image == null && box.Tag is DrawTool)
                image = Theme.ToolIcon((DrawTool)box.Tag);
            // The previous icon is disposed only after the new one is assigned, so the button
            // never shows a disposed bitmap.
            var old = box.Image;
            box.Image = image;
            if (old != null)
                old.Dispose();
            box.BackColor = Theme.Raised;
            box.FlatAppearance.BorderColor = Theme.Border;
            box.FlatAppearance.CheckedBackColor = Theme.Accent;
        }

        /// <summary>
        /// Called from ApplyTheme, so icons and the canvas cursor are regenerated with the new
        /// theme colors.
        /// </summary>
        void RefreshToolIcons()
        {
            foreach (var box in toolButtons)
                ShowBrush(box);
            Canvas.RefreshCursor();
        }

        /// <summary>
        /// Creates one of the two guide radio buttons, with Tile checked initially. When checked,
        /// the button sets Canvas.GuideTile to its own tile flag.
        /// </summary>
        RadioButton GuideChoice(FlowLayoutPanel parent, string text, bool tile)
        {
            var choice = new RadioButton
            {
                Text = text, Appearance = Appearance.Button, Width = 58, Height = 30,
                FlatStyle = FlatStyle.Flat, Checked = tile, TextAlign = ContentAlignment.MiddleCenter,
                Margin = new Padding(2, 0, 2, 0), BackColor = Theme.Raised, ForeColor = Theme.Text
            };
            choice.FlatAppearance.BorderColor = Theme.Border; choice.FlatAppearance.CheckedBackColor = Theme.Checked;
            choice.CheckedChanged += (sender, e) => { if (choice.Checked) Canvas.GuideTile = tile; };
            parent.Controls.Add(choice);
            return choice;
        }

        /// <summary>
        /// Creates a theme radio button that starts checked when it matches the current
        /// Theme.Light. The refreshing check stops ApplyTheme's own re-checking from calling
        /// UseTheme again.
        /// </summary>
        RadioButton ThemeChoice(string text, bool light)
        {
            var choice = new RadioButton
            {
                Text = text, Appearance = Appearance.Button, Width = 84, Height = 30,
                FlatStyle = FlatStyle.Flat, Checked = Theme.Light == light, TextAlign = ContentAlignment.MiddleCenter,
                Margin = new Padding(2, 4, 2, 2), BackColor = Theme.Raised, ForeColor = Theme.Text
            };
            choice.FlatAppearance.BorderColor = Theme.Border;
            choice.FlatAppearance.CheckedBackColor = Theme.Checked;
            choice.CheckedChanged += (sender, e) => { if (!refreshing && choice.Checked) UseTheme(light); };
            return choice;
        }

        /// <summary>
        /// Switches Theme only when the requested mode differs, but always reapplies the colors. A
        /// repeated click therefore still repaints without switching the theme.
        /// </summary>
        internal void UseTheme(bool light)
        {
            if (Theme.Light != light)
                Theme.Use(light);
            ApplyTheme();
        }

        /// <summary>
        /// Repaints the form in the current theme. It colors the listed surfaces and chrome, styles
        /// the whole control tree recursively, regenerates the tool icons, syncs both theme
        /// selectors and invalidates the custom-drawn controls.
        /// </summary>
        void ApplyTheme()
        {
            BackColor = Theme.Background;
            ForeColor = Theme.Text;
            foreach (Control control in surfaces)
                control.BackColor = Theme.Background;
            foreach (Control control in chrome)
                control.BackColor = Theme.Panel;
            Canvas.BackColor = Theme.Canvas;
            Strip.BackColor = Theme.Panel;
            Palette.BackColor = Theme.Panel;
            menu.BackColor = Theme.Panel;
            menu.ForeColor = Theme.Text;
            StyleTree(this);
            RefreshToolIcons();
            // The radio buttons and menu items are updated with refreshing set, so their
            // CheckedChanged handlers don't call UseTheme in a loop.
            refreshing = true;
            try
            {
                darkChoice.Checked = darkItem.Checked = !Theme.Light;
                lightChoice.Checked = lightItem.Checked = Theme.Light;
            }
            finally { refreshing = false; }
            Canvas.Invalidate();
            Strip.Invalidate();
            Palette.Invalidate();
            menu.Invalidate(true);
            // RefreshColor runs last so the swatch and color caption reflect the new theme when no
            // document is open.
            RefreshColor();
        }

        /// <summary>
        /// Walks every descendant depth-first, styling each control by its kind before descending
        /// into its children. Labels get the accent color for the logo, the main text color for the
        /// title, the color caption and any bold label, and the muted color for all others.
        /// </summary>
        void StyleTree(Control parent)
        {
            foreach (Control control in parent.Controls)
            {
                if (control is Button)
                    Theme.Style((Button)control);
                else if (control is NumericUpDown)
                {
                    control.BackColor = Theme.Field; control.ForeColor = Theme.Text;
                }
                else if (control is ComboBox)
                {
                    control.BackColor = Theme.Field; control.ForeColor = Theme.Text;
                }
                else if (control is Label)
                {
                    var label = (Label)control;
                    if (label == logo) label.ForeColor = Theme.Accent;
                    else if (label == fileTitle || label == colorInfo || label.Font.Bold) label.ForeColor = Theme.Text;
                    else label.ForeColor = Theme.Muted;
                }
                else if (control is CheckBox || control is RadioButton)
                {
                    control.ForeColor = Theme.Text;
                    // Only checkboxes and radio buttons drawn as buttons get the raised background
                    // and the checked color. Plain check marks keep just the text color.
                    var appearance = control is CheckBox ? ((CheckBox)control).Appearance : ((RadioButton)control).Appearance;
                    if (appearance == Appearance.Button)
                    {
                        var box = (ButtonBase)control;
                        box.BackColor = Theme.Raised;
                        box.FlatAppearance.BorderColor = Theme.Border;
                        box.FlatAppearance.CheckedBackColor = Theme.Checked;
                    }
                }
                StyleTree(control);
            }
        }

        /// <summary>
        /// Builds the right sidebar: the 256-color palette grid, the selected-color caption, the
        /// swatch with R, G and B fields, the pick and apply buttons, swap with index 0, palette
        /// file load and save, and a help caption.
        /// </summary>
        Panel BuildSidebar()
        {
            var panel = new Panel { BackColor = Theme.Panel, Padding = Padding.Empty, AutoScroll = true };
            chrome.Add(panel);
            // As in the tool column, horizontal scrolling is suppressed on each layout, so the
            // sidebar scrolls only vertically.
            panel.Layout += (sender, e) => { panel.HorizontalScroll.Enabled = false; panel.HorizontalScroll.Visible = false; };
            var content = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown, WrapContents = false,
                AutoSize = true, Width = 302, Location = new Point(10, 9), BackColor = Theme.Panel
            };
            chrome.Add(content);
            var heading = Theme.Label("ПАЛИТРА  /  256 ЦВЕТОВ", 300);
            heading.ForeColor = Theme.Text;
            heading.Font = Theme.Font(10, FontStyle.Bold);
            heading.Height = 27;
            content.Controls.Add(heading);
            Palette.Margin = new Padding(5, 6, 5, 8);
            content.Controls.Add(Palette);

            colorInfo.Height = 26;
            colorInfo.ForeColor = Theme.Text;
            colorInfo.Margin = new Padding(5, 0, 5, 1);
            content.Controls.Add(colorInfo);
            var colorLine = SideRow(300, 40);
            swatch.Size = new Size(32, 28);
            swatch.Margin = new Padding(4, 6, 6, 3);
            swatch.BorderStyle = BorderStyle.FixedSingle;
            Red.Width = Green.Width = Blue.Width = 52;
            colorLine.Controls.AddRange(new Control[]
            {
                swatch, Theme.Label("R", 13), Red, Theme.Label("G", 13), Green, Theme.Label("B", 13), Blue
            });
            content.Controls.Add(colorLine);
            colorPick.Width = ApplyColor.Width = 140;
            var colorButtons = SideRow(300, 40);
            colorButtons.Controls.AddRange(new Control[] { colorPick, ApplyColor });
            content.Controls.Add(colorButtons);
            SwapButton.Width = 288;
            content.Controls.Add(SwapButton);
            var fileHeading = Theme.Label("ФАЙЛ ПАЛИТРЫ", 288);
            fileHeading.Margin = new Padding(3, 12, 3, 0);
            content.Controls.Add(fileHeading);
            palLoad.Width = palSave.Width = 140;
            var paletteFile = SideRow(300, 40);
            paletteFile.Controls.AddRange(new Control[] { palLoad, palSave });
            content.Controls.Add(paletteFile);
            paletteInfo.Height = 72;
            paletteInfo.Width = 296;
            paletteInfo.Margin = new Padding(5, 10, 0, 0);
            content.Controls.Add(paletteInfo);
            panel.Controls.Add(content);
            return panel;
        }

        MenuStrip BuildMenu()
        {
            // The menu strip uses a ThemeRenderer, and MainMenuStrip is set at the end so the form
            // routes its shortcuts.
            menu = new MenuStrip { Dock = DockStyle.Fill, BackColor = Theme.Panel, ForeColor = Theme.Text, Renderer = new ThemeRenderer(), Padding = new Padding(7, 1, 0, 0) };
            var file = new ToolStripMenuItem("Файл");
            var edit = new ToolStripMenuItem("Правка");
            var view = new ToolStripMenuItem("Вид");
            var help = new ToolStripMenuItem("Справка");
            file.DropDownItems.Add(Item("Открыть…", Keys.Control | Keys.O, OpenDialog, false));
            file.DropDownItems.Add(Item("Сохранить", Keys.Control | Keys.S, () => SaveFile(false), true));
            file.DropDownItems.Add(Item("Сохранить как…", Keys.Control | Keys.Shift | Keys.S, () => SaveFile(true), true));
            file.DropDownItems.Add(new ToolStripSeparator());
            // Alt+F4 is listed as the menu shortcut and calls Close, which goes through the same
            // FormClosing save prompt as closing the window.
            file.DropDownItems.Add(Item("Выход", Keys.Alt | Keys.F4, Close, false));
            undoMenu = Item("Отменить", Keys.Control | Keys.Z, Undo, false);
            edit.DropDownItems.Add(undoMenu);
            edit.DropDownItems.Add(new ToolStripSeparator());
            edit.DropDownItems.Add(Item("Копировать картинку", Keys.Control | Keys.C, CopyImage, true));
            pasteMenu = Item("Вставить вместо текущего кадра", Keys.Control | Keys.V, PasteImage, true);
            edit.DropDownItems.Add(pasteMenu);
            insertLeftMenu = Item("Вставить кадр слева", Keys.Control | Keys.Shift | Keys.Left, () => InsertFrame(false), false);
            insertRightMenu = Item("Вставить кадр справа", Keys.Control | Keys.Shift | Keys.Right, () => InsertFrame(true), false);
            edit.DropDownItems.Add(insertLeftMenu);
            edit.DropDownItems.Add(insertRightMenu);
            darkItem = new ToolStripMenuItem("Тёмная тема");
            lightItem = new ToolStripMenuItem("Светлая тема");
            darkItem.Click += (sender, e) => UseTheme(false);
            lightItem.Click += (sender, e) => UseTheme(true);
            view.DropDownItems.Add(darkItem);
            view.DropDownItems.Add(lightItem);
            help.DropDownItems.Add(Item("О программе", Keys.F1, ShowAbout, false));
            menu.Items.AddRange(new ToolStripItem[] { file, edit, view, help });
            MainMenuStrip = menu;
            return menu;
        }

        /// <summary>
        /// Stops playback before showing the modal About dialog, passing it the form's icon.
        /// </summary>
        internal void ShowAbout()
        {
            Stop();
            using (var dialog = new AboutForm(Icon))
                dialog.ShowDialog(this);
        }

        /// <summary>
        /// Creates a menu item with a shortcut that runs the given action. Items flagged
        /// fileRequired are enabled only while a document is open.
        /// </summary>
        ToolStripMenuItem Item(string text, Keys key, Action action, bool fileRequired)
        {
            var item = new ToolStripMenuItem(text);
            item.ShortcutKeys = key;
            item.Click += (sender, e) => action();
            if (fileRequired)
                fileMenus.Add(item);
            return item;
        }

        /// <summary>
        /// Runs an action and turns any exception into a warning box with its message. It stops
        /// playback first so the timer doesn't keep ticking behind the dialog.
        /// </summary>
        void Safe(Action action)
        {
            try { action(); }
            catch (Exception error)
            {
                Stop();
                MessageBox.Show(this, error.Message, "STI Viewer", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Asks about unsaved changes before showing the file dialog, so a cancelled prompt leaves
        /// the current file open.
        /// </summary>
        void OpenDialog()
        {
            Stop(); if (!ConfirmDiscard()) return;
            using (var dialog = new OpenFileDialog { Filter = "Графика JA2 (*.sti)|*.sti|Все файлы|*.*", Title = "Открыть STI", InitialDirectory = DefaultFolder() })
                if (dialog.ShowDialog(this) == DialogResult.OK) Safe(() => OpenPath(dialog.FileName));
        }

        /// <summary>
        /// Starts dialogs in the open file's folder. With no file open, it uses a Data folder next
        /// to the executable's parent, for example C:\Game\Bin gives C:\Game\Data.
        /// </summary>
        string DefaultFolder()
        {
            if (Session.PathName != null) return Path.GetDirectoryName(Session.PathName);
            return Path.GetFullPath(Path.Combine(Application.StartupPath, "..", "Data"));
        }

        /// <summary>
        /// Returns only the first path of a file drop. It returns null when the data is missing or
        /// empty, or when reading it throws, so DragEnter can refuse the drop.
        /// </summary>
        static string DroppedPath(DragEventArgs e)
        {
            try
            {
                if (e.Data == null || !e.Data.GetDataPresent(DataFormats.FileDrop))
                    return null;
                var paths = e.Data.GetData(DataFormats.FileDrop) as string[];
                if (paths == null || paths.Length == 0 || string.IsNullOrEmpty(paths[0]))
                    return null;
                return paths[0];
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// The unsaved-changes prompt comes before the extension check. The file name is compared
        /// to ".sti" without regard to case.
        /// </summary>
        void OpenDropped(string path)
        {
            if (!ConfirmDiscard())
                return;
            if (!path.EndsWith(".sti", StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(this, "В окно можно перетащить только графику JA2 (*.sti).", "STI Viewer", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            Safe(() => OpenPath(path));
        }

        /// <summary>
        /// Stops playback, loads the file into the session, scrolls the canvas back to the top-left
        /// and redraws everything with new pixels.
        /// </summary>
        internal void OpenPath(string path) { Stop(); Session.Open(path); Canvas.AutoScrollPosition = Point.Empty; RefreshDocument(true); }

        /// <summary>
        /// Returns true when nothing is modified or the user answers No, and false on Cancel. On
        /// Yes it returns whether the save succeeded, so a failed save also keeps the current
        /// document.
        /// </summary>
        bool ConfirmDiscard()
        {
            if (!Session.Modified) return true;
            var answer = MessageBox.Show(this, "Сохранить изменения в " + Path.GetFileName(Session.PathName) + "?", "Несохранённые изменения", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            if (answer == DialogResult.Cancel) return false;
            return answer != DialogResult.Yes || SaveFile(false);
        }

        /// <summary>
        /// Saves to the current path, or asks for a path when choose is set or the session has
        /// none. It returns false when there is no document, the dialog is cancelled, or saving
        /// throws.
        /// </summary>
        bool SaveFile(bool choose)
        {
            if (Session.Document == null) return false;
            Stop();
            string path = Session.PathName;
            if (choose || string.IsNullOrEmpty(path))
            {
                using (var dialog = new SaveFileDialog { Filter = "Графика JA2 (*.sti)|*.sti", DefaultExt = "sti", AddExtension = true, FileName = Path.GetFileName(path), InitialDirectory = DefaultFolder(), OverwritePrompt = true })
                {
                    if (dialog.ShowDialog(this) != DialogResult.OK) return false;
                    path = dialog.FileName;
                }
            }
            // Safe swallows the exception after showing it, so success is set only when Save and
            // the follow-up refresh both complete.
            bool success = false;
            Safe(() => { Session.Save(path); RefreshDocument(false); UpdateStatus("Сохранено: " + path); success = true; });
            return success;
        }

        /// <summary>
        /// Clamps the requested frame into range and refreshes without new pixels. With 5 frames,
        /// -1 becomes 0 and 7 becomes 4.
        /// </summary>
        internal void SelectFrame(int index)
        {
            if (Session.Document == null) return;
            Session.Frame = Math.Max(0, Math.Min(index, Session.Document.Frames.Count - 1));
            RefreshDocument(false);
        }

        /// <summary>
        /// Entry point for FrameWheel: it ignores empty input, stops playback, then steps through
        /// SelectFrame's clamping.
        /// </summary>
        internal void WheelFrames(int steps)
        {
            if (Session.Document == null || steps == 0)
                return;
            Stop();
            SelectFrame(Session.Frame + steps);
        }

        /// <summary>
        /// An application-wide filter that turns mouse-wheel turns over the frame number field, or
        /// over the canvas of a multi-frame file, into frame steps. Other wheel messages pass
        /// through unchanged.
        /// </summary>
        sealed class FrameWheel : IMessageFilter
        {
            const int WM_MOUSEWHEEL = 0x020A;
            public MainForm Owner;
            int pending;

            public bool PreFilterMessage(ref Message message)
            {
                // It acts only while this form is the active form and a document is open, so other
                // windows and dialogs keep their normal wheel behavior.
                if (message.Msg != WM_MOUSEWHEEL || Owner == null || Owner.IsDisposed ||
                    Owner.Session.Document == null || Form.ActiveForm != Owner)
                    return false;
                Control target = ControlAt(Owner, Control.MousePosition);
                if (target == null)
                    return false;
                bool frameNumber = BelongsTo(target, Owner.FrameNumber);
                bool canvas = BelongsTo(target, Owner.Canvas);
                // Over the canvas the wheel steps frames only when there are at least two.
                // Otherwise the message goes on to the canvas as usual.
                if (!frameNumber && (!canvas || Owner.Session.Document.Frames.Count <= 1))
                    return false;
                // The wheel delta is the high word of WParam, and the short cast restores its
                // sign, so 0xFF88 becomes -120. Partial deltas from fine-grained wheels accumulate
                // in pending.
                pending += (short)(((int)message.WParam.ToInt64() >> 16) & 0xffff);
                int steps = 0;
                // Each full 120 units is one frame step. For example, three messages of 60 give
                // one step with 60 left over. A turn away from the user moves to later frames.
                while (pending >= 120) { pending -= 120; steps++; }
                while (pending <= -120) { pending += 120; steps--; }
                if (steps != 0)
                    Owner.WheelFrames(steps);
                // Returning true consumes the message, so the number field doesn't also change its
                // value and the canvas doesn't scroll.
                return true;
            }

            /// <summary>
            /// True when parent is the child itself or one of its ancestors, so hits on inner parts
            /// of a control still count.
            /// </summary>
            static bool BelongsTo(Control child, Control parent)
            {
                for (Control current = child; current != null; current = current.Parent)
                    if (current == parent)
                        return true;
                return false;
            }

            /// <summary>
            /// Finds the deepest visible control under a screen point by recursing through the
            /// children of each control whose screen client rectangle contains the point. It
            /// returns the container itself when no child matches.
            /// </summary>
            static Control ControlAt(Control root, Point screen)
            {
                if (!root.Visible || !root.RectangleToScreen(root.ClientRectangle).Contains(screen))
                    return null;
                for (int i = root.Controls.Count - 1; i >= 0; i--)
                {
                    Control hit = ControlAt(root.Controls[i], screen);
                    if (hit != null)
                        return hit;
                }
                return root;
            }
        }

        /// <summary>
        /// A combo box entry for one animation group. Its display text is the 1-based direction
        /// number, the group's start frame and its frame count, for example "Напр. 2   KEY 8
        /// [8]".
        /// </summary>
        sealed class DirectionItem
        {
            public AnimationGroup Group;
            public int Number;
            public override string ToString() { return "Напр. " + Number + "   KEY " + Group.Start + "   [" + Group.Count + "]"; }
        }

        /// <summary>
        /// Writes the X and Y fields into the current frame as one undoable change. It does this
        /// only for ETRLE documents and only when a value actually differs, so refresh-driven
        /// updates and no-op edits add no undo entry.
        /// </summary>
        void OffsetChanged(object sender, EventArgs e)
        {
            if (refreshing || Session.Document == null || !Session.Document.Etrle) return;
            Stop();
            short x = (short)OffsetX.Value, y = (short)OffsetY.Value;
            var frame = Session.Document.Frames[Session.Frame];
            if (x == frame.X && y == frame.Y) return;
            Session.Change("Смещения кадра", delegate(StiDocument document) { document.Frames[Session.Frame].X = x; document.Frames[Session.Frame].Y = y; });
            RefreshDocument(false);
        }

        /// <summary>
        /// Copies the current frame to the clipboard, passing the HideZero setting along so the
        /// copy uses the same transparency as the view.
        /// </summary>
        internal void CopyImage()
        { if (Session.Document != null) Safe(() => { ImageClipboard.Copy(Session.Document, Session.Frame, HideZero.Checked); UpdateStatus("Картинка скопирована; индексы STI и прозрачность сохранены в буфере."); }); }

        /// <summary>
        /// Replaces the current frame with the clipboard image as one undoable change. The new
        /// frame keeps the old frame's X and Y offsets.
        /// </summary>
        internal void PasteImage()
        {
            if (Session.Document == null) return;
            Stop();
            Safe(() =>
            {
                var old = Session.Document.Frames[Session.Frame];
                var frame = ImageClipboard.Read(Session.Document, old.X, old.Y);
                // The new frame gets its own clone of the old frame's Aux bytes rather than the
                // same array, or null when the old frame had none.
                frame.Aux = old.Aux == null ? null : (byte[])old.Aux.Clone();
                Session.Change("Вставка картинки", document => document.Frames[Session.Frame] = frame);
                RefreshDocument(true);
            });
        }

        /// <summary>
        /// Inserts the clipboard image as a new frame before or after the current one and selects
        /// it, using the current frame's offsets. It does nothing when the document reports it
        /// cannot insert.
        /// </summary>
        internal void InsertFrame(bool after)
        {
            if (Session.Document == null || !Session.Document.CanInsert) return;
            Stop();
            Safe(() =>
            {
                var current = Session.Document.Frames[Session.Frame];
                var frame = ImageClipboard.Read(Session.Document, current.X, current.Y);
                // The source index is captured before the change. The lambda then selects the
                // inserted frame: index sourceIndex when inserting left, sourceIndex + 1 when
                // inserting right.
                int sourceIndex = Session.Frame;
                Session.Change("Вставка кадра " + (after ? "справа" : "слева"),
                    document => { document.Insert(sourceIndex, after, frame); Session.Frame = sourceIndex + (after ? 1 : 0); });
                RefreshDocument(true);
                var groups = Session.Document.Groups();
                // After the insert, the group lengths are compared with the first group. For
                // example, groups of 8, 8 and 9 frames produce the warning about unequal
                // directions.
                if (groups.Count > 1 && groups.Exists(delegate(AnimationGroup g) { return g.Count != groups[0].Count; }))
                    UpdateStatus("Длины направлений различаются. Для тактической анимации JA2 выровняйте число кадров во всех направлениях.");
            });
        }

        /// <summary>
        /// Steps the session back one change and redraws with new pixels. It does nothing when
        /// there is no undo history.
        /// </summary>
        internal void Undo()
        {
            if (!Session.CanUndo) return;
            Stop(); Session.Undo(); RefreshDocument(true);
        }

        /// <summary>
        /// Sets the selected palette index to a color as one undoable change. It is skipped for
        /// non-indexed files and when the ARGB value is unchanged, so repeated Apply clicks add no
        /// undo entries.
        /// </summary>
        internal void SetColor(Color color)
        {
            if (Session.Document == null || !Session.Document.Indexed || Session.Document.Palette[Palette.Selected].ToArgb() == color.ToArgb()) return;
            Stop();
            int index = Palette.Selected;
            Session.Change("Цвет индекса " + index, document => document.Palette[index] = color);
            RefreshDocument(true);
        }

        /// <summary>
        /// For indexed files it edits the selected palette entry through SetColor. For 16-bit files
        /// it only sets the paint color fields, which changes no pixels and adds no undo entry.
        /// </summary>
        void PickColor()
        {
            if (Session.Document == null) return; Stop();
            if (!Session.Document.Indexed)
            {
                using (var dialog = new ColorDialog { FullOpen = true, Color = Canvas.PaintColor })
                    if (dialog.ShowDialog(this) == DialogResult.OK)
                    {
                        // The three fields are set with refreshing on, so PaintColorChanged
                        // doesn't call RefreshColor for each field. RefreshColor then runs once
                        // with all three values.
                        refreshing = true;
                        Red.Value = dialog.Color.R; Green.Value = dialog.Color.G; Blue.Value = dialog.Color.B;
                        refreshing = false;
                        RefreshColor();
                    }
                return;
            }
            using (var dialog = new ColorDialog { FullOpen = true, Color = Session.Document.Palette[Palette.Selected] })
                if (dialog.ShowDialog(this) == DialogResult.OK) SetColor(dialog.Color);
        }

        /// <summary>
        /// Swaps the RGB values of the selected index and index 0 as one undoable change. Pixel
        /// indices stay as they are, so pixels using either index change color. Index 0 itself is
        /// ignored.
        /// </summary>
        internal void SwapColor()
        {
            if (Session.Document == null || !Session.Document.Indexed || Palette.Selected == 0) return;
            Stop();
            int index = Palette.Selected;
            Session.Change("Обмен цветов 0 и " + index, delegate(StiDocument document) { Color swap = document.Palette[0]; document.Palette[0] = document.Palette[index]; document.Palette[index] = swap; });
            RefreshDocument(true);
        }

        /// <summary>
        /// Replaces the whole palette of an indexed file with colors read from a palette file, as
        /// one undoable change.
        /// </summary>
        void LoadPalette()
        {
            if (Session.Document == null || !Session.Document.Indexed) return;
            Stop();
            using (var dialog = new OpenFileDialog { Filter = PaletteIO.Filter, Title = "Загрузить палитру" })
                if (dialog.ShowDialog(this) == DialogResult.OK)
                    Safe(() =>
                    {
                        // The file is read before Session.Change, so a load that throws leaves the
                        // document and undo history as they were.
                        var colors = PaletteIO.Load(dialog.FileName);
                        Session.Change("Загрузка палитры", document => document.Palette = colors);
                        RefreshDocument(true);
                    });
        }

        /// <summary>
        /// Writes the current palette to a file. The dialog's default name is the STI file name
        /// without its extension, and the default extension is .stp.
        /// </summary>
        void SavePalette()
        {
            if (Session.Document == null || !Session.Document.Indexed) return;
            Stop();
            using (var dialog = new SaveFileDialog { Filter = PaletteIO.SaveFilter, DefaultExt = "stp", AddExtension = true, FileName = Path.GetFileNameWithoutExtension(Session.PathName), Title = "Сохранить палитру" })
                if (dialog.ShowDialog(this) == DialogResult.OK)
                    Safe(() => { PaletteIO.Save(dialog.FileName, Session.Document.Palette); UpdateStatus("Палитра сохранена: " + dialog.FileName); });
        }

        /// <summary>
        /// Playback needs at least two frames. The Play button's text switches to "Пауза" while the
        /// timer runs.
        /// </summary>
        internal void Start()
        {
            if (Session.Document == null || Session.Document.Frames.Count < 2) return;
            timer.Start(); Play.Text = "Пауза";
        }

        internal void Stop() { timer.Stop(); Play.Text = "Играть"; }
        internal bool Playing { get { return timer.Enabled; } }

        /// <summary>
        /// Advances to the next frame, wrapping within the current direction's group when
        /// per-direction playback applies and the group has more than one frame, and within the
        /// whole file otherwise. Example: with a group starting at 8 with 8 frames, frame 15 gives
        /// 8 + ((15 - 8 + 1) % 8) = 8.
        /// </summary>
        internal void AdvanceAnimation()
        {
            if (Session.Document == null) return;
            int first = 0, count = Session.Document.Frames.Count;
            AnimationGroup group = !AllFrames.Checked && CurrentDirection.Checked ? Session.Document.GroupAt(Session.Frame) : null;
            if (group != null && group.Count > 1) { first = group.Start; count = group.Count; }
            SelectFrame(first + ((Session.Frame - first + 1) % count));
        }

        /// <summary>
        /// Pushes the session state into every control: enabled states, the frame range and
        /// offsets, the direction list, titles, the palette, the strip and the canvas. The
        /// pixelsChanged flag is passed on to the strip.
        /// </summary>
        internal void RefreshDocument(bool pixelsChanged)
        {
            // Everything is set with refreshing on, so the value-changed handlers wired in the
            // constructor ignore these writes. The finally block clears the flag, including after
            // the early return when no document is open.
            refreshing = true;
            try
            {
                var document = Session.Document;
                bool enabled = document != null;
                foreach (Control control in needsFile) control.Enabled = enabled;
                // The && short-circuits, so document.Indexed is read only when a document exists.
                foreach (Control control in needsPalette) control.Enabled = enabled && document.Indexed;
                Red.Enabled = Green.Enabled = Blue.Enabled = colorPick.Enabled = enabled;
                foreach (ToolStripItem item in fileMenus) item.Enabled = enabled;
                UndoButton.Enabled = undoMenu.Enabled = Session.CanUndo;
                undoMenu.Text = "Отменить" + (Session.CanUndo ? ": " + Session.UndoName : "");
                InsertLeft.Enabled = InsertRight.Enabled = insertLeftMenu.Enabled = insertRightMenu.Enabled = enabled && document.CanInsert;
                OffsetX.Enabled = OffsetY.Enabled = enabled && document.Etrle;
                Play.Enabled = enabled && document.Frames.Count > 1;
                AllFrames.Enabled = enabled && document.Frames.Count > 1;
                CurrentDirection.Enabled = enabled && !AllFrames.Checked && document.Groups().Count > 0;
                // With no document, every editing field is disabled, the palette, image caption,
                // strip and canvas are cleared, and the method returns before any frame is read.
                if (!enabled)
                {
                    Directions.Enabled = false;
                    Red.Enabled = Green.Enabled = Blue.Enabled = colorPick.Enabled = false;
                    Palette.Colors = null; paletteInfo.Text = "Палитра станет доступна после\nоткрытия 8-битного STI.";
                    imageInfo.Text = "";
                    Strip.Visible = false; Strip.SetDocument(null, 0, true, true);
                    Canvas.SetImage(null, 0, true);
                    return;
                }
                var frame = document.Frames[Session.Frame];
                int last = document.Frames.Count - 1;
                // The value is pulled down to the new last index before Maximum shrinks, so it
                // stays within range after a file with fewer frames is loaded or after an undo
                // removes frames.
                if (FrameNumber.Value > last)
                    FrameNumber.Value = last;
                FrameNumber.Maximum = last;
                FrameNumber.Value = Session.Frame;
                frameCount.Text = "/ " + last;
                OffsetX.Value = frame.X; OffsetY.Value = frame.Y;
                var groups = document.Groups();
                // The list is rebuilt on every refresh. The direction containing the current frame
                // is selected, and since refreshing is set, that selection doesn't jump back to
                // the group start.
                Directions.Items.Clear();
                for (int i = 0; i < groups.Count; i++)
                {
                    var group = groups[i];
                    Directions.Items.Add(new DirectionItem { Group = group, Number = i + 1 });
                    if (Session.Frame >= group.Start && Session.Frame < group.Start + group.Count)
                        Directions.SelectedIndex = i;
                }
                Directions.Enabled = groups.Count > 0;
                // Without animation groups the combo box shows a single disabled placeholder
                // instead of an empty list.
                if (groups.Count == 0) { Directions.Items.Add("Нет ключей анимации"); Directions.SelectedIndex = 0; }
                // The mode caption shows 16-bit RGB first, then, for 8-bit files, animation when
                // groups exist, multi-frame when there are several frames, and single otherwise.
                string modeKind;
                if (!document.Indexed)
                    modeKind = "16-bit · RGB";
                else if (groups.Count > 0)
                    modeKind = "8-bit · анимация";
                else if (document.Frames.Count > 1)
                    modeKind = "8-bit · многокадровый";
                else
                    modeKind = "8-bit · одиночный";
                // A trailing or leading asterisk in the header and the window title marks unsaved
                // changes.
                fileTitle.Text = Path.GetFileName(Session.PathName) + (Session.Modified ? "  *" : "");
                fileDetails.Text = modeKind + "   /   " + document.Frames.Count + " кадр." + "   /   " + (groups.Count > 0 ? groups.Count + " направлений   /   " : "") + Path.GetDirectoryName(Session.PathName);
                Text = (Session.Modified ? "* " : "") + Path.GetFileName(Session.PathName) + " — STI Viewer";
                imageInfo.Text = frame.Width + " × " + frame.Height + " px";
                Palette.Colors = document.Palette;
                RefreshColor();
                paletteInfo.Text = document.Indexed ? "STP  ·  COL  ·  ACT  ·  TXT\nВыбранный индекс — цвет инструментов.\nВставка: цвета текущей палитры.\nЦвет № 0 и альфа < 128 — прозрачность." : "RGB 16-bit — без палитры.\nПоля R, G, B — цвет карандаша и текста.\nБольшое изображение: прокрутка\nи масштаб 0,25× / 0,5× / 1× / 2× / 4× / 8×.";
                // The strip is shown only for files with more than one frame, but it still
                // receives the document so it stays in sync.
                Strip.Visible = document.Frames.Count > 1;
                Strip.SetDocument(document, Session.Frame, HideZero.Checked, pixelsChanged);
                Canvas.SetImage(document, Session.Frame, HideZero.Checked);
                UpdateStatus(null);
            }
            finally { refreshing = false; }
        }

        /// <summary>
        /// Updates the color caption, swatch and canvas paint color. With no document it shows a
        /// neutral caption. For a 16-bit file it builds the color from the R, G and B fields. For
        /// an indexed file it uses the selected palette entry.
        /// </summary>
        void RefreshColor()
        {
            var document = Session.Document;
            if (document == null) { colorInfo.Text = "Цвет рисования"; swatch.BackColor = Theme.Raised; return; }
            if (!document.Indexed)
            {
                var truecolor = Color.FromArgb((int)Red.Value, (int)Green.Value, (int)Blue.Value);
                Canvas.PaintColor = truecolor;
                swatch.BackColor = truecolor;
                // The caption shows the color as hex, so R 255, G 128, B 0 reads "#FF8000".
                colorInfo.Text = "Цвет рисования   /   #" + truecolor.R.ToString("X2") + truecolor.G.ToString("X2") + truecolor.B.ToString("X2");
                return;
            }
            Color color = document.Palette[Palette.Selected];
            colorInfo.Text = "Индекс " + Palette.Selected + "   /   #" + color.R.ToString("X2") + color.G.ToString("X2") + color.B.ToString("X2");
            // Writing the fields raises PaintColorChanged, which returns at once because the
            // document is indexed, so there is no recursion.
            Red.Value = color.R; Green.Value = color.G; Blue.Value = color.B;
            swatch.BackColor = color;
            // Swap with index 0 is disabled while index 0 itself is selected, matching the guard
            // in SwapColor.
            SwapButton.Enabled = Palette.Selected != 0;
            Canvas.PaintIndex = Palette.Selected; Canvas.PaintColor = color;
        }

        /// <summary>
        /// Only in 16-bit mode do the R, G and B fields drive the paint color directly. For indexed
        /// files the fields change only through Apply RGB.
        /// </summary>
        void PaintColorChanged(object sender, EventArgs e)
        {
            if (!refreshing && Session.Document != null && !Session.Document.Indexed)
                RefreshColor();
        }

        /// <summary>
        /// Commits a finished canvas edit to the current frame as one undoable change named by the
        /// canvas. Playback is stopped first so the frame index can't move between the edit and the
        /// commit.
        /// </summary>
        internal void ApplyPixels(string name, byte[] pixels, byte[] transparent)
        {
            if (Session.Document == null) return;
            Stop();
            Session.Change(name, delegate(StiDocument document)
            {
                var frame = document.Frames[Session.Frame];
                // Both buffers are copied into the frame's existing arrays, sized by the frame's
                // own arrays, so the frame keeps its arrays and only their contents change.
                Buffer.BlockCopy(pixels, 0, frame.Pixels, 0, frame.Pixels.Length);
                Buffer.BlockCopy(transparent, 0, frame.Transparent, 0, frame.Transparent.Length);
                // The frame is flagged as changed and its Encoded data is cleared, so it no longer
                // carries an encoding of its old pixels.
                frame.Changed = true; frame.Encoded = null;
            });
            RefreshDocument(true);
        }

        /// <summary>
        /// Whole zoom factors print as integers, such as "2×". The two fractional zooms print with
        /// a comma decimal: 0.25 gives "0,25×" and 0.5 gives "0,5×".
        /// </summary>
        static string ZoomLabel(float zoom) { return zoom >= 1 ? ((int)zoom).ToString() + "×" : (zoom < .3f ? "0,25" : "0,5") + "×"; }

        /// <summary>
        /// A non-null message replaces the status text as is. With null, the method rebuilds the
        /// summary line: modified state, frame index out of the last index, size, offsets,
        /// direction group (marked KEY on its first frame), zoom, and the undo hint or the open
        /// shortcut.
        /// </summary>
        void UpdateStatus(string message)
        {
            if (message != null)
            {
                status.Text = message;
                return;
            }
            if (Session.Document == null)
                return;
            var frame = Session.Document.Frames[Session.Frame];
            var group = Session.Document.GroupAt(Session.Frame);
            string animation = group == null ? "" : "   |   Напр. с кадра " + group.Start + " × " + group.Count + (Session.Frame == group.Start ? "  KEY" : "");
            status.Text = (Session.Modified ? "Изменено" : "Без изменений") + "   |   Кадр " + Session.Frame + " / " + (Session.Document.Frames.Count - 1) + "   |   " + frame.Width + " × " + frame.Height + "   |   X " + frame.X + ", Y " + frame.Y + animation + "   |   " + ZoomLabel(Canvas.Zoom) + "   |   " + (Session.CanUndo ? "Ctrl+Z: " + Session.UndoName : "Ctrl+O — открыть файл");
        }

        /// <summary>
        /// Shows the value under the pointer. A negative x means the pointer has left the image,
        /// and the summary line comes back.
        /// </summary>
        void HoverPixel(int x, int y)
        {
            if (Session.Document == null) return;
            if (x < 0)
            {
                UpdateStatus(null);
                return;
            }
            var document = Session.Document;
            var current = document.Frames[Session.Frame];
            // The pixel's offset in the frame buffer is y × Width + x. For a 40-pixel-wide frame,
            // (3, 2) is 83: byte 83 for 8-bit data, and bytes 166 to 167 for 16-bit data, which
            // uses two bytes per pixel.
            int offset = y * current.Width + x;
            string value = document.Indexed ? "Индекс " + current.Pixels[offset] + (current.Transparent[offset] != 0 ? " · прозрачный прогон" : "") : "RGB16 0x" + StiDocument.U16(current.Pixels, offset * 2).ToString("X4");
            status.Text = "Пиксель " + x + ", " + y + "   |   " + value + "   |   Масштаб " + ZoomLabel(Canvas.Zoom);
        }

        /// <summary>
        /// Handles keys before focused controls see them. Escape first cancels any canvas
        /// interaction. Delete or Backspace erases the canvas selection unless a number field or
        /// text box has focus.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.Escape && Canvas.CancelInteraction())
                return true;
            // With a text field focused, Delete and Backspace keep editing its text instead of
            // erasing pixels.
            if ((keyData == Keys.Delete || keyData == Keys.Back) && Canvas.HasSelection &&
                !(ActiveControl is NumericUpDown) && !(ActiveControl is TextBoxBase))
            {
                Canvas.DeleteSelection();
                return true;
            }
            // The edit shortcuts edit the text while a number field or text box has focus.
            if ((ActiveControl is NumericUpDown || ActiveControl is TextBoxBase) && (keyData == (Keys.Control | Keys.Z) ||
                keyData == (Keys.Control | Keys.C) || keyData == (Keys.Control | Keys.V) ||
                keyData == (Keys.Control | Keys.Shift | Keys.Left) || keyData == (Keys.Control | Keys.Shift | Keys.Right)))
                return false;
            // All other keys, including menu shortcuts such as Ctrl+S and Ctrl+Z, go through the
            // normal form and menu processing.
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// The wheel filter is registered with the application, so it is removed here to stop it
        /// reaching a disposed form. The timer and tooltip are disposed as well.
        /// </summary>
        protected override void Dispose(bool disposing)
        { if (disposing) { Application.RemoveMessageFilter(wheel); timer.Dispose(); tips.Dispose(); } base.Dispose(disposing); }
    }
}
