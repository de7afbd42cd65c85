/*
 * Code-behind that widens the last GridView column of a ListView to fill the width the other
 * columns leave, both on load and on every resize.
 */
using System;
using System.Windows;
using System.Windows.Controls;


namespace SignalStudio.PATest.Details.DigitalPredistortion
{
    /// <summary>
    /// Interaction logic for IQLookUpTableView.xaml
    /// </summary>
    public partial class IQLookUpTableView : UserControl
    {
        public IQLookUpTableView()
        {
            InitializeComponent();
        }

        private void ListView_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateColumnsWidth(sender as ListView);
        }

        private void ListView_Loaded(object sender, RoutedEventArgs e)
        {
            UpdateColumnsWidth(sender as ListView);
        }

        /// <summary>
        /// Example: a 500-wide list with other columns of 100 and 150 leaves 250, so the last
        /// column gets 225 (90%); a negative remainder gives 0. The ListView's View must be a
        /// GridView with at least one column.
        /// </summary>
        private void UpdateColumnsWidth(ListView listView)
        {
            int lastColumnindex = (listView.View as GridView).Columns.Count - 1;

            if(listView.ActualWidth == double.NaN)
            {
                listView.Measure(new Size(Double.PositiveInfinity, Double.PositiveInfinity));
            }

            double width = listView.ActualWidth;
            for (int i = 0; i < (listView.View as GridView).Columns.Count; i++)
            {
                if (i != lastColumnindex)
                {
                    width -= (listView.View as GridView).Columns[i].ActualWidth;
                }
            }
            (listView.View as GridView).Columns[lastColumnindex].Width = width >= 0 ? width * 0.9 : 0;
        }
    }
}
