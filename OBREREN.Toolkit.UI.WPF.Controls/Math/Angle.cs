using System.Windows;

namespace OBREREN.Toolkit.Xaml.Math
{
    public static class Angle
    {
        /// <summary>
        /// Angle at the vertex between the segments towards a and b, in degrees (0 to 180).
        /// </summary>
        public static double GetAngle(Point a, Point vertex, Point b)
        {
            return System.Math.Abs(Vector.AngleBetween(a - vertex, b - vertex));
        }
    }
}
