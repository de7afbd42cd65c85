// Stand-in for DynamicDataDisplay's EnumerableDataSource<T>: holds a sequence of items and maps them to point coordinates.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Microsoft.Research.DynamicDataDisplay.DataSources
{
    /// <summary>
    /// A data source over a sequence of items, with x and y mappings.
    /// </summary>
    public class EnumerableDataSource<T> : IPointDataSource, IPointMappings
    {
        private readonly Mappings<T> mappings = new Mappings<T>();
        private IEnumerable<T> data;

        public EnumerableDataSource(IEnumerable<T> data)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }

            this.data = data;
        }

        public event EventHandler DataChanged;

        /// <summary>
        /// Gets or sets the items.
        /// </summary>
        public IEnumerable<T> Data
        {
            get { return this.data; }
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException("value");
                }

                if (!ReferenceEquals(this.data, value))
                {
                    this.data = value;
                    this.RaiseDataChanged();
                }
            }
        }

        public void SetXMapping(Func<T, double> mapping)
        {
            this.mappings.X = mapping;
            this.RaiseDataChanged();
        }

        public void SetYMapping(Func<T, double> mapping)
        {
            this.mappings.Y = mapping;
            this.RaiseDataChanged();
        }

        /// <summary>
        /// Tells the graphs that the items changed.
        /// </summary>
        public void RaiseDataChanged()
        {
            var handler = this.DataChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        public IEnumerable<Point> GetPoints()
        {
            return this.data.Select(item => this.mappings.Apply(new Point(), item));
        }

        IEnumerable<Func<Point, Point>> IPointMappings.GetMappings()
        {
            return this.data.Select(item => (Func<Point, Point>)(point => this.mappings.Apply(point, item)));
        }
    }
}
