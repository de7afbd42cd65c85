// Stand-in for DynamicDataDisplay's CompositeDataSource: joins sources item by item, each setting the coordinates
// it maps (for example x from one source and y from another).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Microsoft.Research.DynamicDataDisplay.DataSources
{
    /// <summary>
    /// A data source made of several sources, read in step.
    /// </summary>
    public class CompositeDataSource : IPointDataSource
    {
        private readonly IPointDataSource[] dataSources;

        public CompositeDataSource(params IPointDataSource[] dataSources)
        {
            if (dataSources == null)
            {
                throw new ArgumentNullException("dataSources");
            }

            this.dataSources = dataSources;
            foreach (var source in dataSources)
            {
                source.DataChanged += (sender, e) =>
                {
                    var handler = this.DataChanged;
                    if (handler != null)
                    {
                        handler(this, EventArgs.Empty);
                    }
                };
            }
        }

        public event EventHandler DataChanged;

        public IEnumerable<Point> GetPoints()
        {
            var enumerators = this.dataSources.Select(Mappings).Select(x => x.GetEnumerator()).ToArray();
            try
            {
                while (enumerators.Length > 0 && enumerators.All(x => x.MoveNext()))
                {
                    var point = new Point();
                    foreach (var enumerator in enumerators)
                    {
                        point = enumerator.Current(point);
                    }

                    yield return point;
                }
            }
            finally
            {
                foreach (var enumerator in enumerators)
                {
                    enumerator.Dispose();
                }
            }
        }

        // A source without mappings gives whole points.
        private static IEnumerable<Func<Point, Point>> Mappings(IPointDataSource source)
        {
            var mapped = source as IPointMappings;
            return mapped != null ? mapped.GetMappings() : source.GetPoints().Select(p => (Func<Point, Point>)(_ => p));
        }
    }
}
