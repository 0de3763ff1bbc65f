/*
 * Declares six tool values, numbered zero through five in listed order.
 */
namespace StiViewer
{
    public enum DrawTool { Pencil, Line, Eraser, Rect, Oval, Fill }
}
