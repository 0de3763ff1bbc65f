/*
 * An editable, scrollable and zoomable view of one frame of an StiDocument. SetImage renders the
 * frame into a cached bitmap. A mouse gesture copies the frame's pixel and transparency arrays
 * into base and work buffers, changes the work copies through PixelOps, and shows them through a
 * preview bitmap that is rebuilt only when marked dirty. On release the work buffers are compared
 * with the base, and if they differ they go to CommitEdit with an undo name; EditStarted is raised
 * before that. UpdateExtent works out a focus box and a world box in offset coordinates. These set
 * the scroll size and feed Origin, which ImageRect, Locate and the guide drawing use to map
 * between frame pixels and the screen.
 */
namespace StiViewer { using System; using System.Drawing; using System.Drawing.Drawing2D; using System.Windows.Forms;
public sealed class SpriteCanvas : ScrollableControl {
    /// <summary>
    /// Draw is a pencil, line or eraser stroke, Select drags out a selection rectangle, and Move
    /// drags the selected pixels.
    /// </summary>
    private enum Gesture {Draw, Select, Move}
    private Bitmap image, previewImage;
    private StiDocument document;
    private int frame;
    private float zoom=1, thickness=1;
    private bool useOffsets=true, guideTile=true, hideZero=true, preview, previewDirty, stroking, hasSelection, selOval;
    /// <summary>
    /// world is the whole area to show, including guides; focus is the part that gets centred. sel
    /// is in frame pixels, and selOrigin holds sel as it was when a move began.
    /// </summary>
    private Rectangle world, focus, sel, selOrigin;
    /// <summary>
    /// baseP/baseT are untouched copies of the frame taken when a gesture starts; workP/workT are
    /// the edited copies shown in the preview and handed to CommitEdit.
    /// </summary>
    private byte[] baseP, baseT, workP, workT;
    /// <summary>
    /// anchor is the press point, last is the previous point of a freehand stroke, and grab
    /// together with moveDx/moveDy tracks a move.
    /// </summary>
    private int anchorX, anchorY, lastX, lastY, grabX, grabY, moveDx, moveDy;
    private string drawName="Карандаш";
    private Gesture gesture;
    private DrawTool tool;
    public int PaintIndex=1;
    public Color PaintColor=Color.White;
    /// <summary>
    /// Receives the frame pixel under the pointer, or (-1,-1) when the pointer is outside the
    /// frame.
    /// </summary>
    public Action<int, int> PixelHovered;
    public Action EditStarted;
    public Action<string, byte[], byte[]> CommitEdit;
    /// <summary>
    /// The cursor is refreshed only while no stroke is in progress, so it never changes in the
    /// middle of a drag.
    /// </summary>
    public int Thickness {get {return (int)thickness;} set {thickness=value; if (!stroking) {Cursor=ToolCursor(PointerOverImage());}}}
    public DrawTool Tool {get {return tool;} set {tool=value; if (!stroking) {Cursor=ToolCursor(PointerOverImage());}}}
    public bool HasSelection {get {return hasSelection;}}
    public float Zoom {
        get {return zoom;}
        // Zoom has a floor of 0.05, and each change recomputes the scroll extent.
        set {zoom=value<0.05f ? 0.05f : value; UpdateExtent(); if (!stroking) {Cursor=ToolCursor(PointerOverImage());} Invalidate();}
    }
    public bool UseOffsets {get {return useOffsets;} set {useOffsets=value; UpdateExtent(); Invalidate();}}
    public bool GuideTile {get {return guideTile;} set {guideTile=value; UpdateExtent(); Invalidate();}}
    public SpriteCanvas() {
        DoubleBuffered=true;
        AutoScroll=true;
        BackColor=Theme.Canvas;
        Dock=DockStyle.Fill;
        Cursor=Cursors.Cross;
        SetStyle(ControlStyles.ResizeRedraw, true);
    }
    public void SetImage(StiDocument doc, int selected, bool hide) {
        // The same document and frame keep the selection
        bool keep=hasSelection && document==doc && frame==selected;
        // Any unfinished gesture is dropped without a commit, and the previous rendered bitmap is
        // disposed before a new one is rendered.
        CancelStroke();
        hideZero=hide;
        document=doc;
        frame=selected;
        if (!keep) {hasSelection=false;}
        if (image!=null) {image.Dispose();}
        image=doc==null ? null : doc.Render(selected, hide);
        UpdateExtent();
        Invalidate();
    }
    /// <summary>
    /// Returns whether a gesture or a selection was cancelled. An unfinished move first puts sel
    /// back where it was, and its work buffers are thrown away without a commit.
    /// </summary>
    public bool CancelInteraction() {
        bool acted=stroking || hasSelection;
        if (stroking && gesture==Gesture.Move) {sel=selOrigin;}
        CancelStroke();
        hasSelection=false;
        Cursor=ToolCursor(PointerOverImage());
        Invalidate();
        return acted;
    }
    /// <summary>
    /// Clears the selected area in copies of the frame. If that changes nothing, no event is
    /// raised.
    /// </summary>
    public void DeleteSelection() {
        if (!hasSelection || document==null) {return;}
        StiFrame target=document.Frames[frame];
        byte[] pixels=(byte[])target.Pixels.Clone();
        byte[] transparent=(byte[])target.Transparent.Clone();
        PixelOps.Clear(document, pixels, transparent, target.Width, target.Height, sel, selOval);
        if (!PixelOps.Differs(pixels, target.Pixels) && !PixelOps.Differs(transparent, target.Transparent)) {return;}
        if (EditStarted!=null) {EditStarted();}
        if (CommitEdit!=null) {CommitEdit("Очистка выделения", pixels, transparent);}
    }
    /// <summary>
    /// Without offsets, or for a document whose Etrle flag is false, focus and world are just the
    /// frame at (0,0). Otherwise focus covers the offset bounds of every frame when the document
    /// has groups, or of the current frame alone when it has none.
    /// </summary>
    private void UpdateExtent() {
        if (document==null) {
            world=focus=Rectangle.Empty;
            AutoScrollMinSize=Size.Empty;
            return;
        }
        StiFrame current=document.Frames[frame];
        focus=new Rectangle(0, 0, current.Width, current.Height);
        world=focus;
        if (useOffsets && document.Etrle) {
            bool grouped=document.Groups().Count>0;
            int first=grouped ? 0 : frame;
            int count=grouped ? document.Frames.Count : 1;
            int minX=int.MaxValue, minY=int.MaxValue, maxX=int.MinValue, maxY=int.MinValue;
            for (int f=first; f<first+count; f++) {
                StiFrame item=document.Frames[f];
                minX=Math.Min(minX, item.X); minY=Math.Min(minY, item.Y);
                maxX=Math.Max(maxX, item.X+item.Width); maxY=Math.Max(maxY, item.Y+item.Height);
            }
            focus=Rectangle.FromLTRB(minX, minY, maxX, maxY);
            world=focus;
            if (guideTile) {
                // The guide diamond reaches 20 pixels left and right and 10 up and down from its
                // centre, with +1 so the far edge pixel is included. An ungrouped centre of
                // (20,10) therefore spans 0..41 by 0..21.
                int cx=grouped ? 0 : 20, cy=grouped ? 0 : 10;
                world=Rectangle.FromLTRB(Math.Min(minX, cx-20), Math.Min(minY, cy-10), Math.Max(maxX, cx+21), Math.Max(maxY, cy+11));
            } else {
                Rectangle axis=AxisBox();
                world=Rectangle.FromLTRB(Math.Min(minX, axis.Left), Math.Min(minY, axis.Top), Math.Max(maxX, axis.Right), Math.Max(maxY, axis.Bottom));
            }
        }
        // The scroll size is the scaled focus plus the scaled overhang of world beyond focus plus
        // 96, which is the 48-pixel margin on each side. For example, a 40x30 focus with no
        // overhang at zoom 2 gives 176x156.
        int overLeft=Math.Max(0, focus.X-world.X), overTop=Math.Max(0, focus.Y-world.Y);
        int overRight=Math.Max(0, world.Right-focus.Right), overBottom=Math.Max(0, world.Bottom-focus.Bottom);
        Size size=new Size(ScaledSize(focus.Width)+Scaled(overLeft+overRight)+96, ScaledSize(focus.Height)+Scaled(overTop+overBottom)+96);
        if (AutoScrollMinSize!=size) {AutoScrollMinSize=size;}
    }
    /// <summary>
    /// Draws 8-pixel checker squares starting at dest's top-left corner; the clip cuts off the last
    /// partial row and column.
    /// </summary>
    private static void DrawChecker(Graphics g, Rectangle dest) {
        if (dest.Width<=0 || dest.Height<=0) {return;}
        using (Brush a=new SolidBrush(Theme.CheckerA)) {
            using (Brush b=new SolidBrush(Theme.CheckerB)) {
                g.SetClip(dest);
                for (int y=dest.Y; y<dest.Bottom; y+=8) {
                    for (int x=dest.X; x<dest.Right; x+=8) {
                        g.FillRectangle(((x-dest.X)/8+(y-dest.Y)/8) % 2==0 ? a : b, x, y, 8, 8);
                    }
                }
                g.ResetClip();
            }
        }
    }
    /// <summary>
    /// Rounds halves away from zero; ScaledSize never returns less than 1, so a tiny zoom cannot
    /// collapse the image to nothing.
    /// </summary>
    private int Scaled(int value) {return (int)Math.Round(value*(double)zoom, MidpointRounding.AwayFromZero);}
    private int ScaledSize(int value) {return Math.Max(1, Scaled(value));}
    private Point Origin() {
        // Centres the focus box with at least 48px of margin left of and above the world box. The
        // returned point is where offset (0,0) lands, which is why the scaled focus.X and focus.Y
        // are subtracted.
        int left=Math.Max(48+Scaled(focus.X-world.X), (ClientSize.Width-ScaledSize(focus.Width))/2);
        int top=Math.Max(48+Scaled(focus.Y-world.Y), (ClientSize.Height-ScaledSize(focus.Height))/2);
        // AutoScrollPosition is zero or negative, so adding it moves the origin as the view
        // scrolls.
        return new Point(left+AutoScrollPosition.X-Scaled(focus.X), top+AutoScrollPosition.Y-Scaled(focus.Y));
    }
    internal Rectangle PlacedRect() {return document==null ? Rectangle.Empty : ImageRect();}
    private Rectangle ImageRect() {
        Point origin=Origin();
        StiFrame f=document.Frames[frame];
        // The frame's X/Y offset is added only when offsets are on and the document's Etrle flag
        // is set; otherwise the frame sits at the origin.
        return new Rectangle(origin.X+(useOffsets && document.Etrle ? Scaled(f.X) : 0), origin.Y+(useOffsets && document.Etrle ? Scaled(f.Y) : 0), ScaledSize(f.Width), ScaledSize(f.Height));
    }
    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        Graphics g=e.Graphics;
        // With no image loaded, only centred placeholder text is painted.
        if (image==null) {
            using (Font title=Theme.Font(24, FontStyle.Bold))
            using (Font hint=Theme.Font(11, FontStyle.Regular)) {
                Rectangle box=new Rectangle(20, Height/2-80, Width-40, 50);
                TextRenderer.DrawText(g, "STI VIEWER", title, box, Theme.Text, TextFormatFlags.HorizontalCenter);
                box.Y+=62; TextRenderer.DrawText(g, "Откройте STI или перетащите файл в окно", hint, box, Theme.Muted, TextFormatFlags.HorizontalCenter);
                box.Y+=32; TextRenderer.DrawText(g, "8-bit  /  16-bit  /  кадры  /  анимация", hint, box, Theme.Muted, TextFormatFlags.HorizontalCenter);
            }
            return;
        }
        Rectangle dest=ImageRect();
        DrawChecker(g, dest);
        using (Pen border=new Pen(Theme.Border)) {g.DrawRectangle(border, dest.X-1, dest.Y-1, dest.Width+1, dest.Height+1);}
        Bitmap shown=ShownImage();
        // Nearest-neighbour sampling with half-pixel offset keeps each enlarged pixel a sharp
        // block lined up with dest.
        g.InterpolationMode=InterpolationMode.NearestNeighbor;
        g.PixelOffsetMode=PixelOffsetMode.Half;
        g.DrawImage(shown, dest, 0, 0, shown.Width, shown.Height, GraphicsUnit.Pixel);
        if (useOffsets && document.Etrle) {
            Point origin=Origin();
            if (guideTile) {
                // Uses the same diamond centre rule as UpdateExtent, so the guide matches the
                // scroll extent.
                int cx=document.Groups().Count>0 ? 0 : 20, cy=document.Groups().Count>0 ? 0 : 10;
                DrawTileCross(g, origin, cx, cy);
            } else {
                DrawAxis(g, origin);
            }
        }
        if (hasSelection && sel.Width>0 && sel.Height>0) {
            // Converts the selection from frame pixels to screen pixels relative to dest. The
            // black dashes are shifted by one under the white ones so the outline shows on any
            // colour.
            Rectangle selected=new Rectangle(dest.X+(int)Math.Round(sel.X*(double)zoom), dest.Y+(int)Math.Round(sel.Y*(double)zoom), Math.Max(1, (int)Math.Round(sel.Width*(double)zoom)), Math.Max(1, (int)Math.Round(sel.Height*(double)zoom)));
            using (Pen ants=new Pen(Color.White) {DashStyle=DashStyle.Dash}) {
                using (Pen shade=new Pen(Color.Black) {DashStyle=DashStyle.Dash, DashOffset=1}) {
                    if (selOval) {
                        g.DrawEllipse(shade, selected);
                        g.DrawEllipse(ants, selected);
                    } else {
                        g.DrawRectangle(shade, selected);
                        g.DrawRectangle(ants, selected);
                    }
                }
            }
        }
    }
    /// <summary>
    /// Returns the rendered frame unless a preview is active; the preview is rebuilt from the work
    /// buffers only after they change.
    /// </summary>
    private Bitmap ShownImage() {
        if (!preview || document==null) {return image;}
        if (previewDirty || previewImage==null) {
            if (previewImage!=null) {previewImage.Dispose();}
            StiFrame current=document.Frames[frame];
            previewImage=document.RenderBuffers(current.Width, current.Height, workP, workT, hideZero);
            previewDirty=false;
        }
        return previewImage;
    }
    protected override void OnMouseDown(MouseEventArgs e) {
        base.OnMouseDown(e);
        int x, y;
        // Ignores any button other than left, and any press when there is no document or the
        // pointer is outside the frame.
        if (e.Button!=MouseButtons.Left || document==null || !Locate(e.Location, out x, out y, false)) {return;}
        Focus();
        // Raised for every accepted press, even when the gesture later ends without a commit.
        if (EditStarted!=null) {EditStarted();}
        if (tool==DrawTool.Fill) {
            // The selection state is copied into locals before the delegate captures it. Fill is
            // applied and committed on the press itself, with no drag.
            bool clip=hasSelection;
            Rectangle limit=sel;
            bool oval=selOval;
            EditArea("Заливка", delegate {PixelOps.Fill(document, workP, workT, WidthOf(), HeightOf(), x, y, PaintIndex, PaintColor, clip, limit, oval);});
            return;
        }
        stroking=true;
        Capture=true;
        anchorX=x; anchorY=y; lastX=x; lastY=y;
        // A press inside the current selection starts a move from a fresh pair of buffers; a press
        // anywhere else starts a new 1x1 selection with no buffers.
        if (tool==DrawTool.Rect || tool==DrawTool.Oval) {
            if (hasSelection && PixelOps.Inside(sel, selOval, x, y)) {
                gesture=Gesture.Move; grabX=x; grabY=y; moveDx=0; moveDy=0; selOrigin=sel;
                BeginBuffers();
            } else {
                gesture=Gesture.Select;
                selOval=tool==DrawTool.Oval;
                sel=new Rectangle(x, y, 1, 1);
                hasSelection=true;
            }
            Invalidate();
            return;
        }
        gesture=Gesture.Draw;
        drawName=tool==DrawTool.Eraser ? "Ластик" : (tool==DrawTool.Line ? "Линия" : "Карандаш");
        BeginBuffers();
        // Paints a dab at the press point so a click without dragging still leaves a mark.
        PixelOps.Stroke(document, workP, workT, WidthOf(), HeightOf(), x, y, x, y, Thickness, tool==DrawTool.Eraser, PaintIndex, PaintColor);
        previewDirty=true;
        Invalidate();
    }
    protected override void OnMouseMove(MouseEventArgs e) {
        base.OnMouseMove(e);
        if (document==null) {return;}
        int x, y;
        bool inside=Locate(e.Location, out x, out y, false);
        if (PixelHovered!=null) {PixelHovered(inside ? x : -1, inside ? y : -1);}
        if (!stroking) {
            // The move cursor appears only with a selection tool over the current selection.
            Cursor=inside && (tool==DrawTool.Rect || tool==DrawTool.Oval) && hasSelection && PixelOps.Inside(sel, selOval, x, y) ? Cursors.SizeAll : ToolCursor(inside);
            return;
        }
        // While dragging, Locate clamps to the frame, so a drag outside continues along the
        // nearest edge.
        if (!Locate(e.Location, out x, out y, true)) {return;}
        if (gesture==Gesture.Select) {
            sel=Normalize(anchorX, anchorY, x, y);
            Invalidate();
            return;
        }
        if (gesture==Gesture.Move) {
            // The offset is clamped so the moved rectangle stays inside the frame. Each step
            // restores work from base and moves from selOrigin, so steps never add up, and a step
            // that leaves the offset unchanged is skipped.
            int dx=ClampMove(x-grabX, true), dy=ClampMove(y-grabY, false);
            if (dx==moveDx && dy==moveDy) {return;}
            moveDx=dx; moveDy=dy;
            sel=new Rectangle(selOrigin.X+dx, selOrigin.Y+dy, selOrigin.Width, selOrigin.Height);
            Buffer.BlockCopy(baseP, 0, workP, 0, baseP.Length);
            Buffer.BlockCopy(baseT, 0, workT, 0, baseT.Length);
            PixelOps.Move(document, baseP, baseT, workP, workT, WidthOf(), HeightOf(), selOrigin, selOval, dx, dy);
            previewDirty=true;
            Invalidate();
            return;
        }
        // A line is redrawn from the anchor onto freshly restored buffers at every move. Pencil
        // and eraser instead add a segment from the previous point onto what is already there.
        if (tool==DrawTool.Line) {
            Buffer.BlockCopy(baseP, 0, workP, 0, baseP.Length);
            Buffer.BlockCopy(baseT, 0, workT, 0, baseT.Length);
            PixelOps.Stroke(document, workP, workT, WidthOf(), HeightOf(), anchorX, anchorY, x, y, Thickness, false, PaintIndex, PaintColor);
        } else {
            PixelOps.Stroke(document, workP, workT, WidthOf(), HeightOf(), lastX, lastY, x, y, Thickness, tool==DrawTool.Eraser, PaintIndex, PaintColor);
        }
        lastX=x; lastY=y;
        previewDirty=true;
        Invalidate();
    }
    protected override void OnMouseUp(MouseEventArgs e) {
        base.OnMouseUp(e);
        // A Select gesture ends here with nothing committed and the selection kept; a move that
        // ended where it started is discarded.
        if (!stroking || e.Button!=MouseButtons.Left) {return;}
        stroking=false;
        Capture=false;
        if (gesture==Gesture.Draw) {
            FinishDraw(drawName);
        } else if (gesture==Gesture.Move) {
            if (moveDx!=0 || moveDy!=0) {FinishDraw("Сдвиг выделения");} else {CancelStroke(); Invalidate();}
        }
    }
    /// <summary>
    /// Runs a one-shot edit between buffer setup and commit.
    /// </summary>
    private void EditArea(string name, Action edit) {
        BeginBuffers();
        edit();
        FinishDraw(name);
    }
    /// <summary>
    /// Both copies come from the frame as it is now, and turning on the preview makes painting show
    /// the work buffers.
    /// </summary>
    private void BeginBuffers() {
        StiFrame current=document.Frames[frame];
        baseP=(byte[])current.Pixels.Clone();
        baseT=(byte[])current.Transparent.Clone();
        workP=(byte[])baseP.Clone();
        workT=(byte[])baseT.Clone();
        preview=true;
        previewDirty=true;
    }
    private void FinishDraw(string name) {
        // The work arrays are kept before CancelStroke. The arrays passed to CommitEdit are the
        // work buffers themselves; the next gesture allocates new ones.
        byte[] resultP=workP, resultT=workT;
        bool changed=PixelOps.Differs(baseP, resultP) || PixelOps.Differs(baseT, resultT);
        CancelStroke();
        // Only a commit skips the Invalidate here; an unchanged result just repaints the rendered
        // frame.
        if (changed && CommitEdit!=null) {
            CommitEdit(name, resultP, resultT);
        } else {
            Invalidate();
        }
    }
    /// <summary>
    /// Stops the preview and frees its bitmap. The buffers and the selection stay as they were.
    /// </summary>
    private void CancelStroke() {
        stroking=false;
        preview=false;
        if (previewImage!=null) {previewImage.Dispose(); previewImage=null;}
    }
    private int WidthOf() {return document.Frames[frame].Width;}
    private int HeightOf() {return document.Frames[frame].Height;}
    /// <summary>
    /// For example, with selOrigin.X 5, width 10 and a frame 20 wide, a delta of -8 becomes -5 and
    /// a delta of 9 becomes 5.
    /// </summary>
    private int ClampMove(int delta, bool horizontal) {
        int at=horizontal ? selOrigin.X : selOrigin.Y;
        int size=horizontal ? selOrigin.Width : selOrigin.Height;
        int limit=horizontal ? WidthOf() : HeightOf();
        if (at+delta<0) {return -at;}
        if (at+size+delta>limit) {return limit-(at+size);}
        return delta;
    }
    /// <summary>
    /// The result includes both corners: (5,7) and (2,3) give X 2, Y 3, width 4, height 5.
    /// </summary>
    private static Rectangle Normalize(int x0, int y0, int x1, int y1) {
        int left=Math.Min(x0, x1), top=Math.Min(y0, y1);
        return new Rectangle(left, top, Math.Abs(x1-x0)+1, Math.Abs(y1-y0)+1);
    }
    /// <summary>
    /// Floor division makes points left of or above the frame negative. With clamp false those
    /// points return false; with clamp true they are pulled to the nearest edge pixel.
    /// </summary>
    private bool Locate(Point mouse, out int x, out int y, bool clamp) {
        x=y=-1;
        if (document==null) {return false;}
        Rectangle dest=ImageRect();
        StiFrame f=document.Frames[frame];
        int ix=(int)Math.Floor((mouse.X-dest.X)/(double)zoom);
        int iy=(int)Math.Floor((mouse.Y-dest.Y)/(double)zoom);
        if (!clamp && (ix<0 || iy<0 || ix>=f.Width || iy>=f.Height)) {return false;}
        if (ix<0) {ix=0;} if (iy<0) {iy=0;}
        if (ix>=f.Width) {ix=f.Width-1;} if (iy>=f.Height) {iy=f.Height-1;}
        x=ix; y=iy;
        return true;
    }
    private Rectangle AxisBox() {
        StiFrame f=document.Frames[frame];
        // Spans from the offset origin to at least 20 or the frame's offset, plus 8, inclusive;
        // offset (30,5) gives right 39 and bottom 29.
        return Rectangle.FromLTRB(0, 0, Math.Max(20, (int)f.X)+8+1, Math.Max(20, (int)f.Y)+8+1);
    }
    private void DrawAxis(Graphics g, Point origin) {
        Rectangle box=AxisBox();
        // Draws the X and Y axes from offset (0,0) to the far edges of the axis box, a dark wide
        // pass under a light thin pass.
        Point p0=TileAt(origin, 0, 0), px=TileAt(origin, box.Right-1, 0), py=TileAt(origin, 0, box.Bottom-1);
        using (Pen dark=new Pen(Color.FromArgb(170, 0, 0, 0), 3)) {
            using (Pen light=new Pen(Color.FromArgb(220, 70, 210, 255), 1.5f)) {
                g.DrawLine(dark, p0, px); g.DrawLine(dark, p0, py);
                g.DrawLine(light, p0, px); g.DrawLine(light, p0, py);
            }
        }
    }
    private void DrawTileCross(Graphics g, Point origin, int cx, int cy) {
        Point top=TileAt(origin, cx, cy-10);
        Point right=TileAt(origin, cx+20, cy);
        Point bottom=TileAt(origin, cx, cy+10);
        Point left=TileAt(origin, cx-20, cy);
        Point[] points=new[] {top, right, bottom, left};
        using (Pen dark=new Pen(Color.FromArgb(170, 0, 0, 0), 3)) {
            using (Pen diamond=new Pen(Color.FromArgb(230, 255, 214, 64), 1.6f))
            using (Pen cross=new Pen(Color.FromArgb(235, 255, 255, 255), 1.4f)) {
                // The dark wide outline goes down first and the coloured diamond and white cross
                // go on top, so the guide shows over both light and dark pixels.
                g.DrawPolygon(dark, points);
                g.DrawLine(dark, top, bottom); g.DrawLine(dark, left, right);
                g.DrawPolygon(diamond, points);
                g.DrawLine(cross, top, bottom); g.DrawLine(cross, left, right);
            }
        }
    }
    private Point TileAt(Point origin, int dx, int dy) {return new Point(origin.X+Scaled(dx), origin.Y+Scaled(dy));}
    public void RefreshCursor() {
        if (!stroking) {Cursor=ToolCursor(PointerOverImage());}
    }
    private bool PointerOverImage() {
        // Returns false before the control has a window handle or when there is no document.
        if (document==null || !IsHandleCreated) {return false;}
        int x, y;
        return Locate(PointToClient(Cursor.Position), out x, out y, false);
    }
    private Cursor ToolCursor(bool overImage) {
        // Brush-size cursors are used only for pencil, line and eraser while the pointer is over
        // the frame; everything else uses the tool's fixed cursor.
        if (overImage && (tool==DrawTool.Pencil || tool==DrawTool.Line || tool==DrawTool.Eraser)) {
            return BrushIcons.ForSize((int)thickness, zoom);
        }
        return ToolCursors.For(tool);
    }
    protected override void Dispose(bool disposing) {
        // Frees both the rendered frame and any preview bitmap.
        if (disposing) {
            if (image!=null) {image.Dispose();}
            if (previewImage!=null) {previewImage.Dispose();}
        }
        base.Dispose(disposing);
    }
}
}
