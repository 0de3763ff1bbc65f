/*
 * Supplies the drawing tools' artwork and cursors, and a renderer that paints tool strips and
 * menus in theme colours. Toolbar glyphs are PNG files found in a Brushes folder next to the
 * executable or one level up. Each one is loaded once per file name and cached, and a missing or
 * unreadable file is cached as null. Make enlarges a glyph by copying each pixel into a square
 * block. Brush-size cursors are drawn in code as an outlined square and cached by size and zoom.
 * The renderer and its nested colour table take every colour from Theme.
 */
namespace StiViewer { using System; using System.Collections.Generic; using System.Drawing; using System.Drawing.Imaging; using System.IO; using System.Windows.Forms;
internal static class BrushIcons {
    /// <summary>
    /// Maps a tool to the base name used in its glyph file name; every value not tested here, Fill
    /// among them, falls back to "filling".
    /// </summary>
    public static string Key(DrawTool tool) {
        if (tool==DrawTool.Pencil) {return "pen";}
        if (tool==DrawTool.Line) {return "line";}
        if (tool==DrawTool.Eraser) {return "eraser";}
        if (tool==DrawTool.Rect) {return "allocation_sq";}
        if (tool==DrawTool.Oval) {return "allocation_ol";}
        return "filling";
    }
    /// <summary>
    /// True when the theme's light flag equals the active state: with a light theme an active
    /// button gets the white glyph and an inactive one the black glyph, and a dark theme reverses
    /// this.
    /// </summary>
    public static bool WhiteGlyph(bool active) {return Theme.Light==active;}
    /// <summary>
    /// Shared for the whole process: one entry per file name, holding null when loading failed so
    /// the disk is not searched again.
    /// </summary>
    static readonly Dictionary<string, Bitmap> sources=new Dictionary<string, Bitmap>();
    /// <summary>
    /// Keyed by size*32+z; z never exceeds 16, so every size/zoom pair gets its own key.
    /// </summary>
    static readonly Dictionary<int, Cursor> sizeCursors=new Dictionary<int, Cursor>();
    /// <summary>
    /// Size is clamped to 1..5 and zoom is rounded to a whole factor in 1..16, so size 3 at zoom
    /// 2.5 becomes z=3 and key 99.
    /// </summary>
    public static Cursor ForSize(int size, float zoom) {
        if (size<1) {size=1;} if (size>5) {size=5;}
        int z=(int)Math.Round(zoom, MidpointRounding.AwayFromZero);
        if (z<1) {z=1;} if (z>16) {z=16;}
        int key=size*32+z;
        Cursor cached;
        if (sizeCursors.TryGetValue(key, out cached)) {return cached;}
        // The footprint is size*z screen pixels wide with a 4-pixel border around it; size 3 at
        // z=3 gives edge 9 and a 17x17 bitmap.
        int edge=size*z;
        int pad=4;
        int total=edge+pad*2;
        using (Bitmap bmp=new Bitmap(total, total, PixelFormat.Format32bppArgb)) {
            for (int y=0; y<total; y++) {
                for (int x=0; x<total; x++) {
                    // Outline around the brush footprint: white next to it, black farther out
                    if (x>=pad && x<pad+edge && y>=pad && y<pad+edge) {continue;}
                    // d and e measure how far a pixel lies outside the footprint on each axis, and
                    // the larger one is used: at distance 1..2 the pixel is white, at 3..4 black.
                    // Inside pixels are skipped and stay transparent.
                    int d=Math.Max(pad-x, x-(pad+edge-1));
                    int e=Math.Max(pad-y, y-(pad+edge-1));
                    bmp.SetPixel(x, y, Math.Max(d, e)<=2 ? Color.White : Color.Black);
                }
            }
            // The hotspot is the centre of the footprint pixel at index size/2. For example, size
            // 3 at z=4 gives 4+1*4+2=10 on both axes, because the cursor is square.
            int footprint=size/2;
            int hot=pad+footprint*z+z/2;
            cached=ToolCursors.FromImage(bmp, hot, hot);
        }
        sizeCursors[key]=cached;
        return cached;
    }
    /// <summary>
    /// Returns the cached bitmap or null; cached bitmaps are shared, and Make only reads them.
    /// </summary>
    static Bitmap Source(string file) {
        Bitmap cached;
        if (sources.TryGetValue(file, out cached)) {return cached;}
        string path=Find(file);
        // A missing path or any exception while decoding gives null, and that null is cached like
        // a hit.
        try {cached=path==null ? null : new Bitmap(path);} catch (Exception) {cached=null;}
        sources[file]=cached;
        return cached;
    }
    static string Find(string file) {
        // Searched in this order, so a Brushes folder beside the executable wins over one in the
        // parent folder.
        string[] roots={Path.Combine(Application.StartupPath, "Brushes"), Path.GetFullPath(Path.Combine(Application.StartupPath, "..", "Brushes"))};
        foreach (string root in roots) {
            string path=Path.Combine(root, file);
            if (File.Exists(path)) {return path;}
        }
        return null;
    }
    /// <summary>
    /// Builds a name such as "P_pen_w.png" for key "pen" when WhiteGlyph is true. It returns null
    /// if the art is missing or scale is below 1; otherwise it returns a new bitmap that belongs to
    /// the caller, e.g. 32x32 for 16x16 art at scale 2.
    /// </summary>
    public static Bitmap Make(string key, bool active, int scale) {
        Bitmap art=Source("P_" + key + (WhiteGlyph(active) ? "_w" : "_b") + ".png");
        if (art==null || scale<1) {return null;}
        Bitmap bmp=new Bitmap(art.Width*scale, art.Height*scale, PixelFormat.Format32bppArgb);
        for (int y=0; y<art.Height; y++) {
            for (int x=0; x<art.Width; x++) {
                Color pixel=art.GetPixel(x, y);
                for (int dy=0; dy<scale; dy++) {
                    for (int dx=0; dx<scale; dx++) {bmp.SetPixel(x*scale+dx, y*scale+dy, pixel);}
                }
            }
        }
        return bmp;
    }
}
internal sealed class ThemeRenderer : ToolStripProfessionalRenderer {
    public ThemeRenderer() : base(new ThemeColors()) {}
    protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e) {
        using (Brush brush=new SolidBrush(Theme.Panel)) {e.Graphics.FillRectangle(brush, e.AffectedBounds);}
    }
    protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e) {
        // Only drop-down menus get a one-pixel frame; top-level strips draw no border.
        if (!(e.ToolStrip is ToolStripDropDown)) {return;}
        using (Pen pen=new Pen(Theme.Border)) {e.Graphics.DrawRectangle(pen, 0, 0, e.ToolStrip.Width-1, e.ToolStrip.Height-1);}
    }
    protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e) {
        int mid=e.Item.Height/2;
        // The separator is a horizontal line at the item's vertical middle, inset 8 pixels from
        // each end.
        using (Pen pen=new Pen(Theme.Border)) {e.Graphics.DrawLine(pen, 8, mid, e.Item.Width-8, mid);}
    }
    protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e) {
        // Disabled items are drawn in the muted colour, enabled ones in the normal text colour.
        e.TextColor=e.Item.Enabled ? Theme.Text : Theme.Muted;
        base.OnRenderItemText(e);
    }
    protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e) {
        Rectangle area=e.ImageRectangle;
        // Draws a three-point tick in the accent colour inside the image rectangle instead of the
        // base check box.
        using (Pen pen=new Pen(Theme.Accent, 2f)) {
            e.Graphics.DrawLines(pen, new[] {new Point(area.Left+3, area.Top+area.Height/2), new Point(area.Left+7, area.Bottom-4), new Point(area.Right-3, area.Top+4)});
        }
    }
    /// <summary>
    /// Highlighted and pressed items use Raised, borders and the dark separator use Border, and
    /// every background uses Panel. Because each gradient's begin, middle and end share one colour,
    /// all fills come out flat.
    /// </summary>
    private sealed class ThemeColors : ProfessionalColorTable {
        public override Color MenuItemSelected {get {return Theme.Raised;}}
        public override Color MenuItemBorder {get {return Theme.Border;}}
        public override Color ToolStripDropDownBackground {get {return Theme.Panel;}}
        public override Color ImageMarginGradientBegin {get {return Theme.Panel;}}
        public override Color ImageMarginGradientMiddle {get {return Theme.Panel;}}
        public override Color ImageMarginGradientEnd {get {return Theme.Panel;}}
        public override Color MenuItemPressedGradientBegin {get {return Theme.Raised;}}
        public override Color MenuItemPressedGradientEnd {get {return Theme.Raised;}}
        public override Color MenuBorder {get {return Theme.Border;}}
        public override Color ToolStripGradientBegin {get {return Theme.Panel;}}
        public override Color ToolStripGradientMiddle {get {return Theme.Panel;}}
        public override Color ToolStripGradientEnd {get {return Theme.Panel;}}
        public override Color SeparatorDark {get {return Theme.Border;}}
        public override Color SeparatorLight {get {return Theme.Panel;}}
    }
}
}
