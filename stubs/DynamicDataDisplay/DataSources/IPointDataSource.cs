// Stand-in for DynamicDataDisplay's IPointDataSource: a source of chart points that says when its data change.
// The real interface hands out point enumerators; this one hands out the points.
using System;
using System.Collections.Generic;
using System.Windows;

namespace Microsoft.Research.DynamicDataDisplay.DataSources
{
    /// <summary>
    /// A source of points for a graph.
    /// </summary>
    public interface IPointDataSource
    {
        /// <summary>
        /// Gets the points of the source.
        /// </summary>
        IEnumerable<Point> GetPoints();

        /// <summary>
        /// Occurs when the data of the source change.
        /// </summary>
        event EventHandler DataChanged;
    }

    /// <summary>
    /// A source whose items set some coordinates of a point (its mappings): a composite source joins such sources.
    /// </summary>
    internal interface IPointMappings
    {
        /// <summary>
        /// For each item, the function that sets the item's mapped coordinates on a point.
        /// </summary>
        IEnumerable<Func<Point, Point>> GetMappings();
    }

    /// <summary>
    /// The x and y mappings of a source's items.
    /// </summary>
    internal sealed class Mappings<T>
    {
        public Func<T, double> X { get; set; }

        public Func<T, double> Y { get; set; }

        public Point Apply(Point point, T item)
        {
            if (this.X != null)
            {
                point.X = this.X(item);
            }

            if (this.Y != null)
            {
                point.Y = this.Y(item);
            }

            return point;
        }
    }
}
