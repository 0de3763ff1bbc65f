/*
 * Provides three drawing helpers for a viewer of palettes and frames. PaletteGrid shows a 16 by 16
 * grid of 256 colours, moves a selection with the mouse or arrow keys, and raises events.
 * FrameStrip draws thumbnails only for the visible frames of a StiDocument and caches them,
 * reports clicks through a callback, and takes its state only from SetDocument. ToolCursors draws
 * a 32 by 32 icon for each tool and packs it into an in-memory cursor file.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;

namespace StiViewer
{
    public sealed class PaletteGrid : Control
    {
        private Color[] colors; private int selected;
        public event EventHandler SelectionChanged; public event EventHandler EditRequested;
        /// <summary>
        /// The setter clamps to 0..255 and raises SelectionChanged even when the value is
        /// unchanged. Up from index 5 gives -11, which is clamped to 0. Right from 15 gives 16, the
        /// first cell of the next row, because the index is linear.
        /// </summary>
        public int Selected { get { return selected; } set { selected = Math.Max(0, Math.Min(255, value)); Invalidate(); if (SelectionChanged != null) SelectionChanged(this, EventArgs.Empty); } }
        public Color[] Colors { get { return colors; } set { colors = value; Invalidate(); } }
        public PaletteGrid()
        {
            Size = new Size(288, 288); DoubleBuffered = true; Cursor = Cursors.Hand; TabStop = true;
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Cells are square and sized from the smaller side. At the default 288 pixels each
            // cell is 18 pixels, and the grid sits in the top-left corner.
            int s = Math.Min(Width, Height) / 16;
            for (int i = 0; i < 256; i++)
            {
                Rectangle r = new Rectangle((i % 16) * s, (i / 16) * s, s, s);
                // When colors is null every cell shows Theme.Raised. Otherwise the array needs at
                // least 256 entries, because i indexes it directly. The one-pixel inset leaves a
                // gap between cells.
                using (Brush b = new SolidBrush(colors == null ? Theme.Raised : colors[i])) e.Graphics.FillRectangle(b, r.X + 1, r.Y + 1, r.Width - 1, r.Height - 1);
                if (i == selected)
                {
                    // A white outline with a black one inside it keeps the marker visible on both
                    // light and dark colours.
                    using (Pen pen = new Pen(Color.White, 2)) e.Graphics.DrawRectangle(pen, r.X + 1, r.Y + 1, r.Width - 2, r.Height - 2);
                    using (Pen pen = new Pen(Color.Black)) e.Graphics.DrawRectangle(pen, r.X + 3, r.Y + 3, r.Width - 6, r.Height - 6);
                }
            }
        }
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e); Focus(); int s = Math.Min(Width, Height) / 16;
            // Clicks outside the 16*s square, or with no colours set, are ignored. With s=18, a
            // click at (40,20) gives row 1, column 2, which is index 18.
            if (colors != null && e.X >= 0 && e.Y >= 0 && e.X < s * 16 && e.Y < s * 16) Selected = e.Y / s * 16 + e.X / s;
        }
        protected override void OnDoubleClick(EventArgs e) { base.OnDoubleClick(e); if (colors != null && EditRequested != null) EditRequested(this, e); }
        protected override bool IsInputKey(Keys keyData)
        {
            // Arrow keys are treated as dialog navigation by default. Returning true delivers them
            // to OnKeyDown instead.
            return (keyData & Keys.KeyCode) == Keys.Left || (keyData & Keys.KeyCode) == Keys.Right || (keyData & Keys.KeyCode) == Keys.Up || (keyData & Keys.KeyCode) == Keys.Down || base.IsInputKey(keyData);
        }
        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Left) Selected -= 1; else if (e.KeyCode == Keys.Right) Selected += 1;
            else if (e.KeyCode == Keys.Up) Selected -= 16; else if (e.KeyCode == Keys.Down) Selected += 16;
            else if (e.KeyCode == Keys.Return && EditRequested != null) EditRequested(this, EventArgs.Empty);
            base.OnKeyDown(e);
        }
    }

    public sealed class FrameStrip : ScrollableControl
    {
        /// <summary>
        /// Scroll extent, visible range and hit testing all assume this fixed width per frame.
        /// </summary>
        private const int CellWidth = 128;
        private StiDocument document; private int selected; private bool hideZero; private readonly Dictionary<int, Bitmap> cache = new Dictionary<int, Bitmap>();
        /// <summary>
        /// Reports only the clicked index. The highlight moves only when the owner calls
        /// SetDocument with the new frame.
        /// </summary>
        public Action<int> SelectedChanged;
        public FrameStrip()
        {
            Height = 116; Dock = DockStyle.Bottom; AutoScroll = true; DoubleBuffered = true; BackColor = Theme.Panel;
        }
        public void SetDocument(StiDocument doc, int frame, bool hide, bool changed)
        {
            // Cached thumbnails depend on the document and on hideZero, so a change to either, or
            // an explicit changed flag, discards them.
            if (document != doc || hideZero != hide || changed) ClearCache();
            document = doc; selected = frame; hideZero = hide;
            AutoScrollMinSize = doc == null ? Size.Empty : new Size(doc.Frames.Count * CellWidth, 90);
            if (doc != null)
            {
                // AutoScrollPosition.X is the negated offset. For frame 10, left is 1280; with
                // offset 0 and a client width of 600, the cell's right edge at 1408 is past 600,
                // so the strip scrolls to 808.
                int left = selected * CellWidth, view = -AutoScrollPosition.X;
                if (left < view) AutoScrollPosition = new Point(left,0); else if (left + CellWidth > view + ClientSize.Width) AutoScrollPosition = new Point(Math.Max(0,left+CellWidth-ClientSize.Width),0);
            }
            Invalidate();
        }
        private void ClearCache() { foreach (Bitmap b in cache.Values) b.Dispose(); cache.Clear(); }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e); if (document == null) return;
            // The +1 covers a partly visible cell. With an offset of 300 and a width of 600, first
            // is 2 and last is 7, capped at the final frame.
            int first = Math.Max(0, -AutoScrollPosition.X / CellWidth), last = Math.Min(document.Frames.Count - 1, first + ClientSize.Width / CellWidth + 1);
            // The cache is bounded crudely: past 40 entries every bitmap is disposed and rendering
            // starts over.
            if (cache.Count > 40) ClearCache();
            List<AnimationGroup> groups = document.Groups();
            for (int i = first; i <= last; i++)
            {
                Rectangle cell = new Rectangle(i * CellWidth + AutoScrollPosition.X + 5, 5, 118, 84);
                using (Brush b = new SolidBrush(i == selected ? Theme.SelectedFrame : Theme.Background)) e.Graphics.FillRectangle(b, cell);
                using (Pen pen = new Pen(i == selected ? Theme.Accent : Theme.Border)) e.Graphics.DrawRectangle(pen, cell);
                // Each frame is rendered only once until the cache is cleared.
                Bitmap bmp; if (!cache.TryGetValue(i, out bmp)) { bmp = document.Render(i, hideZero); cache.Add(i, bmp); }
                // A frame is marked KEY when some AnimationGroup starts at it and spans more than
                // one frame.
                Rectangle imageRect = new Rectangle(cell.X + 3, cell.Y + 3, cell.Width - 6, 56); bool keyed = groups.Exists(delegate(AnimationGroup g) { return g.Start == i && g.Count > 1; });
                // Saving and restoring keeps the clip and interpolation settings from affecting
                // the border and label drawn later.
                GraphicsState state = e.Graphics.Save();
                e.Graphics.SetClip(imageRect); e.Graphics.InterpolationMode = InterpolationMode.NearestNeighbor; e.Graphics.PixelOffsetMode = PixelOffsetMode.Half;
                // Uses one scale for both axes so the frame keeps its aspect ratio. A 320x200
                // frame in a 112x56 area takes min(0.35, 0.28), giving 90x56, centred with an
                // 11-pixel left margin.
                float scale = Math.Min((float)imageRect.Width / bmp.Width, (float)imageRect.Height / bmp.Height);
                int iw = Math.Max(1,(int)Math.Round(bmp.Width * scale)), ih = Math.Max(1,(int)Math.Round(bmp.Height * scale));
                e.Graphics.DrawImage(bmp, new Rectangle(imageRect.X + (imageRect.Width - iw)/2, imageRect.Y + (imageRect.Height - ih)/2, iw, ih)); e.Graphics.Restore(state);
                TextRenderer.DrawText(e.Graphics, i + (keyed ? "  KEY" : ""), Font, new Rectangle(cell.X+4, cell.Y+62, cell.Width-8, 20), keyed ? Theme.Accent : Theme.Text, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPadding);
            }
        }
        /// <summary>
        /// Subtracting the negative scroll position turns the client x into a content x before
        /// dividing by the cell width.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); if (document == null) return; int index = (e.X - AutoScrollPosition.X) / CellWidth; if (index >= 0 && index < document.Frames.Count && SelectedChanged != null) SelectedChanged(index); }
        /// <summary>
        /// Math.Sign makes each wheel notch scroll two cells, whatever the delta size.
        /// </summary>
        protected override void OnMouseWheel(MouseEventArgs e) { AutoScrollPosition = new Point(Math.Max(0, -AutoScrollPosition.X - Math.Sign(e.Delta) * CellWidth * 2),0); Invalidate(); }
        /// <summary>
        /// The strip owns the cached bitmaps, so it frees them with itself.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing) ClearCache(); base.Dispose(disposing); }
    }

    internal static class ToolCursors
    {
        /// <summary>
        /// One Cursor per tool is built on first use and shared from then on.
        /// </summary>
        private static readonly Dictionary<DrawTool, Cursor> cache = new Dictionary<DrawTool, Cursor>();
        /// <summary>
        /// Not cached; every call builds a new Cursor.
        /// </summary>
        public static Cursor FromImage(Bitmap bmp, int hx, int hy) { return CursorFrom(bmp, hx, hy); }
        public static Cursor For(DrawTool tool)
        {
            Cursor c; if (cache.TryGetValue(tool, out c)) return c;
            c = Build(tool); cache[tool] = c; return c;
        }
        private static Cursor Build(DrawTool tool)
        {
            int hx = 16, hy = 16;
            using (Bitmap bmp = new Bitmap(32, 32, PixelFormat.Format32bppArgb))
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.SmoothingMode = SmoothingMode.None; g.Clear(Color.Transparent);
                // Each branch sets the hotspot to the tip of its drawing. Any tool not listed gets
                // the bucket.
                if (tool == DrawTool.Pencil) { hx = 2; hy = 29; Line(g, 9, 5, 2, 29); }
                else if (tool == DrawTool.Line) { hx = 3; hy = 27; Line(g, 3, 27, 27, 3); }
                else if (tool == DrawTool.Eraser) { hx = 7; hy = 23; Block(g, 7, 9, 16, 14); }
                else if (tool == DrawTool.Rect) { hx = 5; hy = 5; Frame(g, 5, 5, 20, 16, false); }
                else if (tool == DrawTool.Oval) { hx = 5; hy = 7; Frame(g, 5, 7, 20, 16, true); }
                else { hx = 22; hy = 27; Bucket(g); }
                // CursorFrom reads every pixel into its byte array, so the bitmap may be disposed
                // when this using block ends.
                return CursorFrom(bmp, hx, hy);
            }
        }
        private static void Line(Graphics g, int x0, int y0, int x1, int y1)
        {
            // A wide white stroke under a thin black one keeps the icon visible on any background.
            using (Pen glow = new Pen(Color.White, 5) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            using (Pen black = new Pen(Color.Black, 2) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            { g.DrawLine(glow, x0,y0,x1,y1); g.DrawLine(black, x0,y0,x1,y1); }
        }
        private static void Block(Graphics g, int x, int y, int w, int h)
        {
            // The white inner fill on the black block leaves a hollow box with a white halo.
            g.FillRectangle(Brushes.White, x-2, y-2, w+4, h+4); g.FillRectangle(Brushes.Black, x, y, w, h); g.FillRectangle(Brushes.White, x+3,y+3,w-6,h-6);
        }
        private static void Frame(Graphics g, int x, int y, int w, int h, bool oval)
        {
            using (Pen glow = new Pen(Color.White, 3)) using (Pen black = new Pen(Color.Black)) { if (oval) { g.DrawEllipse(glow,x-1,y-1,w+2,h+2); g.DrawEllipse(black,x,y,w,h); } else { g.DrawRectangle(glow,x-1,y-1,w+2,h+2); g.DrawRectangle(black,x,y,w,h); } }
        }
        private static void Bucket(Graphics g)
        {
            // White polygon first, then a smaller black one over it, giving the bucket a white
            // outline; the ellipses add a drip near the hotspot.
            g.FillPolygon(Brushes.White, new[]{new Point(6,16),new Point(14,6),new Point(24,16),new Point(22,26),new Point(8,26)});
            g.FillPolygon(Brushes.Black, new[]{new Point(8,16),new Point(14,9),new Point(21,16),new Point(19,24),new Point(10,24)});
            g.FillEllipse(Brushes.White, 20,22,8,8); g.FillEllipse(Brushes.Black, 22,24,4,4);
        }
        private static Cursor CursorFrom(Bitmap bmp, int hx, int hy)
        {
            // The image width is the bitmap's rounded up to a multiple of 8, since Mono's X11
            // cursor loader fails on other widths; the added columns are transparent. A 10-pixel
            // bitmap is written 16 wide. Mask rows are 1 bit per pixel, padded to a 4-byte
            // boundary; a 32-pixel width gives 4 bytes per row.
            int w = (bmp.Width + 7) / 8 * 8, h = bmp.Height, header = 40, xorStride = w * 4, maskStride = ((w + 31) / 32) * 4;
            // For 32x32: 4096 bytes of colour, 128 of mask, 4264 for the image, and 4286 for the
            // whole file.
            int xorSize = xorStride * h, maskSize = maskStride * h, imageSize = header + xorSize + maskSize;
            // Offsets 0 to 5 are the file header (type 2, one image), and 6 onward is the
            // directory entry. In a cursor, the entry's two 16-bit fields at 10 and 12 hold the
            // hotspot, little-endian.
            byte[] data = new byte[22 + imageSize]; data[2] = 2; data[4] = 1; data[6] = (byte)w; data[7] = (byte)h; data[10] = (byte)hx; data[11] = (byte)(hx>>8); data[12] = (byte)hy; data[13] = (byte)(hy>>8);
            // The image starts at 22, right after the 6-byte header and the 16-byte entry.
            BitConverter.GetBytes(imageSize).CopyTo(data,14); BitConverter.GetBytes(22).CopyTo(data,18);
            // The height is doubled because the image holds the colour rows followed by the mask
            // rows.
            BitConverter.GetBytes(header).CopyTo(data,22); BitConverter.GetBytes(w).CopyTo(data,26); BitConverter.GetBytes(h*2).CopyTo(data,30);
            // One plane at 32 bits per pixel. Colour data starts at 62, which is 22 plus the
            // 40-byte header, and the mask follows it.
            data[34]=1; data[36]=32; int p = 62, maskOffset = 62 + xorSize;
            // Rows are written bottom-up, the order the bitmap format expects.
            for (int y=h-1;y>=0;y--) for (int x=0;x<w;x++)
            {
                // Alpha of 128 or more counts as opaque. Colour is reduced to black or white using
                // only the red channel's threshold of 160.
                Color c = x < bmp.Width ? bmp.GetPixel(x,y) : Color.Transparent; bool on = c.A >= 128; byte v = (byte)(c.R > 160 ? 255 : 0);
                data[p++] = on ? v : (byte)0; data[p++] = on ? v : (byte)0; data[p++] = on ? v : (byte)0; data[p++] = on ? (byte)255 : (byte)0;
                // A set mask bit marks a transparent pixel, with the most significant bit
                // leftmost. x=10 sets 0x20 in byte 1 of its row. (h-1-y) keeps mask rows in the
                // same bottom-up order as the colour rows.
                if (!on) data[maskOffset + (h-1-y)*maskStride + x/8] |= (byte)(0x80 >> (x%8));
            }
            // The Cursor is built from the finished file held entirely in memory.
            using (MemoryStream ms = new MemoryStream(data)) return new Cursor(ms);
        }
    }
}
