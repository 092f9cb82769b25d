/*
 * Draws a line with a triangular head at its end point as a WPF Shape. Six double dependency
 * properties hold the two end points and the head's size. Each change to one of them re-measures
 * and re-renders the shape. WPF reads DefiningGeometry to get the outline, and each read rebuilds
 * a frozen StreamGeometry from the current property values.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;

namespace OBREREN.Toolkit.UI.WPF.Shapes
{
    /// <summary>
    /// A line from (X1, Y1) to (X2, Y2) with a head at (X2, Y2): HeadWidth long along the line,
    /// HeadHeight wide on each side of it.
    /// </summary>
    public class Arrow : Shape
    {
        #region Members

        public static readonly DependencyProperty X1Property;
        public static readonly DependencyProperty Y1Property;
        public static readonly DependencyProperty X2Property;
        public static readonly DependencyProperty Y2Property;
        public static readonly DependencyProperty HeadWidthProperty;
        public static readonly DependencyProperty HeadHeightProperty;

        #endregion

        static Arrow()
        {
            // Both flags make a property change invalidate layout and rendering, so the geometry
            // is rebuilt with the new value.
            FrameworkPropertyMetadataOptions options = FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsRender;

            // All six properties default to 0, so a new Arrow draws nothing but a point until
            // values are set.
            X1Property = DependencyProperty.Register("X1", typeof(double), typeof(Arrow), new FrameworkPropertyMetadata(0.0, options));
            Y1Property = DependencyProperty.Register("Y1", typeof(double), typeof(Arrow), new FrameworkPropertyMetadata(0.0, options));
            X2Property = DependencyProperty.Register("X2", typeof(double), typeof(Arrow), new FrameworkPropertyMetadata(0.0, options));
            Y2Property = DependencyProperty.Register("Y2", typeof(double), typeof(Arrow), new FrameworkPropertyMetadata(0.0, options));
            HeadWidthProperty = DependencyProperty.Register("HeadWidth", typeof(double), typeof(Arrow), new FrameworkPropertyMetadata(0.0, options));
            HeadHeightProperty = DependencyProperty.Register("HeadHeight", typeof(double), typeof(Arrow), new FrameworkPropertyMetadata(0.0, options));
        }

        #region Dependency Properties

        public double X1
        {
            get { return (double) GetValue(X1Property); }
            set { SetValue(X1Property, value); }
        }

        public double Y1
        {
            get { return (double) GetValue(Y1Property); }
            set { SetValue(Y1Property, value); }
        }

        public double X2
        {
            get { return (double) GetValue(X2Property); }
            set { SetValue(X2Property, value); }
        }

        public double Y2
        {
            get { return (double) GetValue(Y2Property); }
            set { SetValue(Y2Property, value); }
        }

        public double HeadWidth
        {
            get { return (double) GetValue(HeadWidthProperty); }
            set { SetValue(HeadWidthProperty, value); }
        }

        public double HeadHeight
        {
            get { return (double) GetValue(HeadHeightProperty); }
            set { SetValue(HeadHeightProperty, value); }
        }

        #endregion

        protected override Geometry DefiningGeometry
        {
            get
            {
                Point start     = new Point(X1, Y1);
                Point end       = new Point(X2, Y2);
                // back points from the tip towards the start, which is the direction the head's
                // base lies in.
                Vector back     = start - end;

                // Normalizing a zero vector would give NaN, so a zero-length arrow keeps back at
                // (0,0) and draws only a point.
                if (back.Length > 0) back.Normalize();
                // side is back turned a quarter turn, perpendicular to the line; for example, back
                // (1,0) gives side (0,1).
                Vector side     = new Vector(-back.Y, back.X);

                StreamGeometry geometry = new StreamGeometry();
                using (StreamGeometryContext context = geometry.Open())
                {
                    // The shaft is an open, unfilled figure, so Fill does not apply to it.
                    context.BeginFigure(start, false, false);
                    context.LineTo(end, true, false);

                    // The head is a second figure, filled and closed back to the tip. With start
                    // (0,0), end (10,0), HeadWidth 4 and HeadHeight 2, back is (-1,0) and side is
                    // (0,-1), so the corners are (6,-2) and (6,2).
                    context.BeginFigure(end, true, true);
                    context.LineTo(end + back * HeadWidth + side * HeadHeight, true, false);
                    context.LineTo(end + back * HeadWidth - side * HeadHeight, true, false);
                }
                // Freezing makes the geometry read-only, so WPF can share it without tracking
                // changes.
                geometry.Freeze();

                return geometry;
            }
        }
    }
}
