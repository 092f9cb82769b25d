/*
 * Tests the distance and vertex-angle helpers against worked values, to nine decimal places.
 */
using System.Windows;
using OBREREN.Toolkit.Xaml.Math;
using Xunit;

namespace Tests
{
    public class MeasureTest
    {
        [Fact]
        public void DistanceIsTheLengthOfTheSegment()
        {
            // The sides are 3 and 4, so the segment's length is 5.
            Assert.Equal(5.0, Distance.GetDistance(1, 2, 4, 6), 9);
        }

        [Fact]
        public void AngleIsMeasuredAtTheVertexInDegrees()
        {
            Point vertex = new Point(2, 2);

            Assert.Equal(90.0, Angle.GetAngle(new Point(5, 2), vertex, new Point(2, -1)), 9);
            // Points on opposite sides of the vertex on one line give a straight angle of 180.
            Assert.Equal(180.0, Angle.GetAngle(new Point(5, 2), vertex, new Point(0, 2)), 9);
        }
    }
}
