/*
 * Code-behind for the log list. It keeps the newest entry scrolled into view and clears the
 * selection on mouse down. It also implements the select-all and copy commands, which put the
 * selected messages on the clipboard.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SignalStudio.PATest.Bottom
{
	public partial class RichLogView : System.Windows.Controls.UserControl
	{
		public RichLogView()
		{
			this.InitializeComponent();

			// Insert code required on object creation below this point.
      ((System.Collections.Specialized.INotifyCollectionChanged)this.LogListView.Items).CollectionChanged += (sender, e) =>
      {
        // Only additions scroll, and only the first new item is brought into view; removals and
        // clears keep the current position.
        if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add)
        {
          this.LogListView.ScrollIntoView(e.NewItems[0]);
        }
      };

      this.LogListView.MouseDown += new System.Windows.Input.MouseButtonEventHandler(LogListView_MouseDown);
		}

    private void LogListView_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
      LogListView.UnselectAll();
    }

    private void MenuItem_Click_SelectAll(object sender, System.Windows.RoutedEventArgs e)
    {
      LogListView.SelectAll();
    }

    /// <summary>
    /// Copy is enabled only while at least one entry is selected.
    /// </summary>
    public void CanCopy(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
    {
      e.CanExecute = !(LogListView.SelectedItems.Count == 0);
    }

    private void Copy(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
    {
      var text = string.Empty;

      var onlyOneSeletedItem = this.LogListView.SelectedItems.Count == 1;

      // A single selection copies just its Message text. Several entries are cast to LogMessage
      // and sorted by Index, so the copied text follows log order rather than click order, then
      // joined with Environment.NewLine.
      if (onlyOneSeletedItem)
      {
        var messageItem = this.LogListView.SelectedItem as SignalStudio.Framework.Services.LogMessage;

        if (messageItem != null)
        {
          text = messageItem.Message;
        }
      }
      else
      {
        text = System.Linq.Enumerable.OrderBy<SignalStudio.Framework.Services.LogMessage, int>(System.Linq.Enumerable.Cast<SignalStudio.Framework.Services.LogMessage>(LogListView.SelectedItems), x => x.Index).Join(System.Environment.NewLine);
      }

      // Clipboard.SetText can throw while another process holds the clipboard. The call runs five
      // times and swallows each failure; every attempt runs even after one succeeds.
      for (int i = 0; i < 5; ++i)
      {
        try
        {
          System.Windows.Clipboard.SetText(text);
        }
        catch
        {

        }
      }
    }
	}
}
