// Stand-in for DynamicDataDisplay's ObservableDataSource<T>: holds an observable collection of items and maps them to point coordinates.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;

namespace Microsoft.Research.DynamicDataDisplay.DataSources
{
    /// <summary>
    /// A data source over a collection that may change, with x and y mappings.
    /// </summary>
    public class ObservableDataSource<T> : IPointDataSource, IPointMappings
    {
        private readonly Mappings<T> mappings = new Mappings<T>();
        private readonly ObservableCollection<T> collection = new ObservableCollection<T>();
        private bool updatesSuspended;

        public ObservableDataSource()
        {
            this.collection.CollectionChanged += (sender, e) =>
            {
                if (!this.updatesSuspended)
                {
                    this.RaiseDataChanged();
                }
            };
        }

        public event EventHandler DataChanged;

        /// <summary>
        /// Gets the items.
        /// </summary>
        public ObservableCollection<T> Collection
        {
            get { return this.collection; }
        }

        /// <summary>
        /// Adds the items, telling the graphs once.
        /// </summary>
        public void AppendMany(IEnumerable<T> items)
        {
            this.updatesSuspended = true;
            try
            {
                foreach (var item in items)
                {
                    this.collection.Add(item);
                }
            }
            finally
            {
                this.updatesSuspended = false;
            }

            this.RaiseDataChanged();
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

        public IEnumerable<Point> GetPoints()
        {
            return this.collection.ToArray().Select(item => this.mappings.Apply(new Point(), item));
        }

        IEnumerable<Func<Point, Point>> IPointMappings.GetMappings()
        {
            return this.collection.ToArray().Select(item => (Func<Point, Point>)(point => this.mappings.Apply(point, item)));
        }

        private void RaiseDataChanged()
        {
            var handler = this.DataChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
    }
}
