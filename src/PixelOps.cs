/*
 * Edits one frame's pixel buffer in place, together with a parallel transparent array of one byte
 * per pixel. Indexed documents use one byte per pixel and others use two bytes per pixel. Stroke
 * (through Brush), Fill and Clear write only through Plot, which clips to the frame and either
 * erases or stores a color in the document's format. Move erases through Plot and copies raw bytes
 * directly. Inside limits work to a rectangle or its inscribed ellipse. Callers pass width and
 * height matching the arrays.
 */
using System;
using System.Drawing;
using System.Collections.Generic;

namespace StiViewer
{
    internal static class PixelOps
    {
        public static bool Differs(byte[] a, byte[] b)
        {
            // A null array or a length mismatch counts as different, even when both arrays are
            // null.
            if (a == null || b == null || a.Length != b.Length) return true;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return true;
            return false;
        }

        public static bool Inside(Rectangle area, bool oval, int x, int y)
        {
            // An empty area contains nothing; Right and Bottom are exclusive.
            if (area.Width < 1 || area.Height < 1 || x < area.Left || y < area.Top ||
                x >= area.Right || y >= area.Bottom) return false;
            if (!oval) return true;
            // Pixel centers are scaled to -0.5..0.5. In a 4x4 area at the origin, corner (0,0)
            // gives 0.140625 + 0.140625 = 0.28125, so it lies outside, while (1,0) gives 0.015625
            // + 0.140625, so it lies inside.
            double nx = (x + 0.5 - area.X) / area.Width - 0.5;
            double ny = (y + 0.5 - area.Y) / area.Height - 0.5;
            return nx * nx + ny * ny <= 0.25; // inscribed ellipse, not a bounding box
        }

        public static void Stroke(StiDocument doc, byte[] pixels, byte[] transparent, int width, int height,
            int x0, int y0, int x1, int y1, int size, bool erase, int index, Color color)
        {
            // Bresenham stepping stamps a brush at every cell, including both ends. (0,0) to (3,1)
            // visits (0,0), (1,0), (2,1), (3,1); equal endpoints give a single dab.
            int dx = Math.Abs(x1 - x0), dy = Math.Abs(y1 - y0);
            int sx = x0 < x1 ? 1 : -1, sy = y0 < y1 ? 1 : -1;
            int e = dx - dy;
            while (true)
            {
                Brush(doc, pixels, transparent, width, height, x0, y0, size, erase, index, color);
                if (x0 == x1 && y0 == y1) break;
                int e2 = e * 2;
                if (e2 > -dy) { e -= dy; x0 += sx; }
                if (e2 < dx) { e += dx; y0 += sy; }
            }
        }

        public static void Fill(StiDocument doc, byte[] pixels, byte[] transparent, int width, int height,
            int x, int y, int index, Color color)
        {
            Fill(doc, pixels, transparent, width, height, x, y, index, color, false, Rectangle.Empty, false);
        }

        public static void Fill(StiDocument doc, byte[] pixels, byte[] transparent, int width, int height,
            int x, int y, int index, Color color, bool clip, Rectangle limit, bool oval)
        {
            // A start outside the frame or outside the clip shape changes nothing.
            if (x < 0 || y < 0 || x >= width || y >= height) return;
            if (clip && !Inside(limit, oval, x, y)) return;
            int start = y * width + x;
            // Returns early when the start pixel is already opaque with the fill value, because
            // such a fill would change nothing.
            if (Already(doc, pixels, transparent, start, index, color)) return;
            // The target value is taken before any plotting, because plotting overwrites the
            // pixels Matches later compares.
            int target = doc.Indexed ? pixels[start] : StiDocument.U16(pixels, start * 2);
            byte targetTransparent = transparent[start];
            // Pixels are marked when queued, so each one enters the queue at most once even after
            // its value changes.
            bool[] seen = new bool[width * height];
            Queue<int> queue = new Queue<int>();
            queue.Enqueue(start); seen[start] = true;
            while (queue.Count > 0)
            {
                int i = queue.Dequeue();
                Plot(doc, pixels, transparent, width, height, i % width, i / width, false, index, color);
                int px = i % width, py = i / width;
                // Only the four direct neighbours are followed, so a fill does not leak through
                // diagonal gaps.
                if (px > 0) Enqueue(queue, seen, doc, pixels, transparent, width, i - 1, target, targetTransparent, clip, limit, oval);
                if (px + 1 < width) Enqueue(queue, seen, doc, pixels, transparent, width, i + 1, target, targetTransparent, clip, limit, oval);
                if (py > 0) Enqueue(queue, seen, doc, pixels, transparent, width, i - width, target, targetTransparent, clip, limit, oval);
                if (py + 1 < height) Enqueue(queue, seen, doc, pixels, transparent, width, i + width, target, targetTransparent, clip, limit, oval);
            }
        }

        public static void Move(StiDocument doc, byte[] sourcePixels, byte[] sourceTransparent, byte[] pixels,
            byte[] transparent, int width, int height, Rectangle area, bool oval, int dx, int dy)
        {
            // The output starts as a copy of the source and the selection is then erased. Moved
            // pixels are read from the source arrays, so overlapping old and new positions do not
            // corrupt each other.
            Buffer.BlockCopy(sourcePixels, 0, pixels, 0, sourcePixels.Length);
            Buffer.BlockCopy(sourceTransparent, 0, transparent, 0, sourceTransparent.Length);
            for (int y = area.Top; y < area.Bottom; y++)
                for (int x = area.Left; x < area.Right; x++)
                    if (Inside(area, oval, x, y))
                        Plot(doc, pixels, transparent, width, height, x, y, true, 0, Color.Black);
            for (int y = area.Top; y < area.Bottom; y++)
                for (int x = area.Left; x < area.Right; x++)
                {
                    if (!Inside(area, oval, x, y)) continue;
                    int toX = x + dx, toY = y + dy;
                    // Pixels moved past the frame edge are dropped. For example, with dx = 2 in a
                    // 4-wide frame, x = 2 lands at 4 and is discarded.
                    if (toX < 0 || toY < 0 || toX >= width || toY >= height) continue;
                    int from = y * width + x, to = toY * width + toX;
                    // Raw bytes and the transparent flag are copied, so a moved pixel keeps its
                    // exact stored value and transparency.
                    if (doc.Indexed) pixels[to] = sourcePixels[from];
                    else { pixels[to * 2] = sourcePixels[from * 2]; pixels[to * 2 + 1] = sourcePixels[from * 2 + 1]; }
                    transparent[to] = sourceTransparent[from];
                }
        }

        public static void Clear(StiDocument doc, byte[] pixels, byte[] transparent, int width, int height,
            Rectangle area, bool oval)
        {
            for (int y = area.Top; y < area.Bottom; y++)
                for (int x = area.Left; x < area.Right; x++)
                    if (Inside(area, oval, x, y))
                        Plot(doc, pixels, transparent, width, height, x, y, true, 0, Color.Black);
        }

        private static void Brush(StiDocument doc, byte[] pixels, byte[] transparent, int width, int height,
            int x, int y, int size, bool erase, int index, Color color)
        {
            // Size is clamped to 1..5. A size of 3 covers offsets -1..1, while 4 covers -2..1, so
            // even sizes reach one pixel further up and left.
            size = Math.Max(1, Math.Min(5, size));
            int left = size / 2;
            for (int yy = -left; yy < size - left; yy++)
                for (int xx = -left; xx < size - left; xx++)
                    Plot(doc, pixels, transparent, width, height, x + xx, y + yy, erase, index, color);
        }

        private static void Plot(StiDocument doc, byte[] pixels, byte[] transparent, int width, int height,
            int x, int y, bool erase, int index, Color color)
        {
            // Skipping pixels outside the frame lets Brush and Stroke run past the edges.
            if (x < 0 || y < 0 || x >= width || y >= height) return;
            int i = y * width + x;
            if (doc.Indexed)
            {
                if (erase)
                {
                    // ETRLE has a real per-pixel transparent state; non-ETRLE needs index 0.
                    if (doc.Etrle) transparent[i] = 1;
                    else { pixels[i] = 0; transparent[i] = 0; }
                }
                else { pixels[i] = (byte)index; transparent[i] = 0; }
                return;
            }
            uint packed;
            if (erase)
            {
                // If the source has a transparent RGB key, use it; otherwise write zero.
                packed = (doc.Flags & 1) != 0 ? StiDocument.U32(doc.Header, 12) : 0;
                // Only the low 16 bits are stored because each pixel is two bytes; the pixel is
                // flagged transparent whatever the key value.
                StiDocument.Put16(pixels, i * 2, (int)(packed & 0xffff));
                transparent[i] = 1;
                return;
            }
            // Masks for R, G and B are read from header offsets 24, 28 and 32; alpha uses offset
            // 36 only when flag bit 2 is set. PackColor repeats this packing for Already, so the
            // two must stay identical or Fill's early return stops matching what Plot writes.
            packed = StiDocument.Pack(color.R, StiDocument.U32(doc.Header, 24)) |
                StiDocument.Pack(color.G, StiDocument.U32(doc.Header, 28)) |
                StiDocument.Pack(color.B, StiDocument.U32(doc.Header, 32));
            if ((doc.Flags & 2) != 0) packed |= StiDocument.Pack(color.A, StiDocument.U32(doc.Header, 36));
            StiDocument.Put16(pixels, i * 2, (int)(packed & 0xffff));
            transparent[i] = 0;
        }

        private static bool Already(StiDocument doc, byte[] pixels, byte[] transparent, int i,
            int index, Color color)
        {
            // An indexed pixel counts as filled only when it is opaque with the same index.
            if (doc.Indexed) return transparent[i] == 0 && pixels[i] == (byte)index;
            return transparent[i] == 0 && StiDocument.U16(pixels, i * 2) == PackColor(doc, color);
        }

        private static ushort PackColor(StiDocument doc, Color color)
        {
            uint packed = StiDocument.Pack(color.R, StiDocument.U32(doc.Header, 24)) |
                StiDocument.Pack(color.G, StiDocument.U32(doc.Header, 28)) |
                StiDocument.Pack(color.B, StiDocument.U32(doc.Header, 32));
            if ((doc.Flags & 2) != 0) packed |= StiDocument.Pack(color.A, StiDocument.U32(doc.Header, 36));
            return (ushort)packed;
        }

        private static bool Matches(StiDocument doc, byte[] pixels, byte[] transparent, int i,
            int target, byte targetTransparent)
        {
            // When a fill starts on a transparent pixel, every transparent pixel joins the region,
            // whatever index it stores.
            if (doc.Indexed) return transparent[i] == targetTransparent &&
                (targetTransparent != 0 || pixels[i] == (byte)target);
            // For 16-bit data only the packed value is compared; the transparent array is ignored.
            return StiDocument.U16(pixels, i * 2) == (ushort)target;
        }

        private static void Enqueue(Queue<int> queue, bool[] seen, StiDocument doc, byte[] pixels,
            byte[] transparent, int width, int i, int target, byte targetTransparent, bool clip,
            Rectangle limit, bool oval)
        {
            // The seen flag is checked first, and the clip test then keeps the fill inside the
            // limit shape.
            if (seen[i] || clip && !Inside(limit, oval, i % width, i / width) ||
                !Matches(doc, pixels, transparent, i, target, targetTransparent)) return;
            seen[i] = true;
            queue.Enqueue(i);
        }
    }
}
