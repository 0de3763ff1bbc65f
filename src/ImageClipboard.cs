using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;

namespace StiViewer
{
    // Copy/paste of a single STI frame. The format stores only the current frame as a normal STI
    // stream, so pasting needs no translation tables, while the PNG and CF_DIB variants let the target
    // program's own compatibility conversion handle other color depths and palettes. The negotiated
    // custom format is used between two copies of this editor when formats match.
    public static class ImageClipboard
    {
        /// <summary>
        /// Clipboard format name for the native single-frame stream. Copies of this editor look for
        /// this exact string, so changing it stops pasting between old and new builds.
        /// </summary>
        public const string FrameFormat = "JA2.STIViewer.Frame.v1";

        /// <summary>
        /// Puts one frame on the clipboard in three forms: the native STI stream, PNG, and a plain
        /// bitmap. index must be a valid frame of source.
        /// </summary>
        public static void Copy(StiDocument source, int index, bool hideZero)
        {
            // Works on a clone so the open document keeps its other frames and extra data. The
            // copy is cut down to the selected frame, with aux and trailing bytes emptied, so the
            // stream holds only that frame.
            var one = source.Clone();
            StiFrame selected = one.Frames[index];
            one.Frames.Clear();
            one.Frames.Add(selected);
            one.HasAux = false;
            one.AppExtra = new byte[0];
            one.Tail = new byte[0];
            one.Dirty = true;
            one.Original = null;

            // The bitmap and the streams are not disposed: once on the clipboard they belong to
            // it, and Mono reads them only when the data is asked for.
            Bitmap image = source.Render(index, hideZero);
            MemoryStream png = new MemoryStream();
            MemoryStream native = new MemoryStream(one.Serialize());
            // Rewinds the PNG stream so readers start at its first byte.
            image.Save(png, ImageFormat.Png);
            png.Position = 0;
            DataObject data = new DataObject();
            data.SetData(FrameFormat, false, native);
            data.SetData("PNG", false, png);
            // autoConvert true lets the system offer this bitmap in other image formats as
            // well.
            data.SetData(DataFormats.Bitmap, true, image);
            // copy true keeps the data after this program exits. It retries 5 times, 60 ms
            // apart, while another process holds the clipboard.
            Clipboard.SetDataObject(data, true, 5, 60);
        }

        /// <summary>
        /// Returns a new frame placed at x, y for the target document. It tries the native stream
        /// first, then PNG (which keeps alpha), then any image the clipboard can supply. It throws
        /// when none is usable.
        /// </summary>
        public static StiFrame Read(StiDocument target, short x, short y)
        {
            IDataObject data = Clipboard.GetDataObject();
            if (data == null)
                throw new InvalidOperationException("В буфере нет изображения.");

            if (data.GetDataPresent(FrameFormat, false))
            {
                MemoryStream native = data.GetData(FrameFormat, false) as MemoryStream;
                if (native != null)
                {
                    StiDocument d = StiDocument.Parse(native.ToArray());
                    // Raw pixels can be reused only when both documents read them the same way.
                    // Indexed documents need the same depth and all 256 palette entries. 16-bit
                    // documents need the same header bytes 24..43, which hold the channel masks,
                    // and the same flags and transparent key at offset 12.
                    bool exact = d.Indexed == target.Indexed && d.Depth == target.Depth;
                    if (exact && d.Indexed)
                        for (int i = 0; i < 256; i++)
                            if (d.Palette[i].ToArgb() != target.Palette[i].ToArgb()) { exact = false; break; }
                    if (exact && !d.Indexed)
                        for (int i = 24; i < 44; i++)
                            if (d.Header[i] != target.Header[i]) { exact = false; break; }
                    if (exact && !d.Indexed && (d.Flags != target.Flags ||
                        StiDocument.U32(d.Header, 12) != StiDocument.U32(target.Header, 12)))
                        exact = false;
                    if (exact)
                    {
                        // The frame is cloned so the parsed document is left as it was. Aux data
                        // is dropped because it belonged to the source document.
                        StiFrame f = d.Frames[0].Clone();
                        f.X = x;
                        f.Y = y;
                        f.Aux = null;
                        f.Changed = true;
                        return f;
                    }
                    // Translate through a rendered bitmap instead of raw indexes/components.
                    using (Bitmap image = d.Render(0, true)) return target.Import(image, x, y);
                }
            }

            // If the native data is missing or is not a MemoryStream, reading falls through to
            // here.
            if (data.GetDataPresent("PNG", false))
            {
                MemoryStream png = data.GetData("PNG", false) as MemoryStream;
                if (png != null)
                {
                    png.Position = 0;
                    using (Image image = Image.FromStream(png))
                    using (Bitmap bitmap = new Bitmap(image)) return target.Import(bitmap, x, y);
                }
            }

            if (Clipboard.ContainsImage())
            using (Image image = Clipboard.GetImage())
            using (Bitmap bitmap = new Bitmap(image)) return target.Import(bitmap, x, y);

            throw new InvalidOperationException("В буфере нет картинки. Скопируйте изображение, а не файл в Проводнике.");
        }
    }
}
