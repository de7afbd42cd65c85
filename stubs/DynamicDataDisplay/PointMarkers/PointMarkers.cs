// Stand-in for DynamicDataDisplay's point markers: they hold how a point is marked.
using System.Windows.Media;

namespace Microsoft.Research.DynamicDataDisplay.PointMarkers
{
    /// <summary>
    /// How a graph marks each point.
    /// </summary>
    public abstract class PointMarker
    {
    }

    /// <summary>
    /// Marks a point with a circle.
    /// </summary>
    public class CirclePointMarker : PointMarker
    {
        public double Size { get; set; }

        public Brush Fill { get; set; }

        public Pen Pen { get; set; }
    }
}
