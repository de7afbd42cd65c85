using System.ComponentModel;
using System.Windows.Controls;

namespace SignalStudio.PATest.Details
{
    /// <summary>
    /// Helpers of the data grids of the details views (filter, shaping and look-up tables).
    /// </summary>
    public static class DataGridExtensions
    {
        /// <summary>
        /// Cancels the edit and the new row that the data grid may have open, so that its view can be let go.
        /// </summary>
        public static void CancelAddAndEdit(this DataGrid dataGrid)
        {
            // The cell edit is cancelled before the row edit, so the row is not left holding a
            // pending cell.
            dataGrid.CancelEdit(DataGridEditingUnit.Cell);
            dataGrid.CancelEdit(DataGridEditingUnit.Row);

            // The grid's items can still hold a new or edited item after the grid-level cancel, so
            // it is cancelled on the collection view too.
            var view = dataGrid.Items as IEditableCollectionView;
            if (view != null)
            {
                if (view.IsAddingNew)
                {
                    view.CancelNew();
                }

                if (view.IsEditingItem)
                {
                    view.CancelEdit();
                }
            }
        }
    }
}
