/*
 * Lists the kinds of shape a drawing board can be set to draw.
 */
namespace OBREREN.Toolkit.UI.WPF.Controls
{
    public enum DrawingMode
    {
        Angle,
        Line,
        MultiLine,
        Rectangle,
        Ellipse,
        Text,
        Arrow,
        Rubber
    }
}
