namespace OBREREN.Toolkit.Xaml.Math
{
    public static class Distance
    {
        /// <summary>
        /// Length of the segment from (x1, y1) to (x2, y2).
        /// </summary>
        public static double GetDistance(double x1, double y1, double x2, double y2)
        {
            return System.Math.Sqrt((x2 - x1) * (x2 - x1) + (y2 - y1) * (y2 - y1));
        }
    }
}
