/*
 * View model for the Log panel. It owns an observable list of LogMessage entries and registers a
 * nested LogBase sink with the application's Log service, so written lines are appended to the
 * list on the UI thread. Error and warning lines bring the panel forward in its
 * BottomContentViewModel parent. Users can clear the list or delete selected entries with the
 * Delete key, after which the selection moves to a neighbouring entry.
 */
using System;
using System.Diagnostics;
using Caliburn.Micro;
using System.ComponentModel.Composition;
using System.Windows.Input;
using System.Windows;
using SignalStudio.Framework;
using SignalStudio.Framework.Services;
using SignalStudio.PATest.Models;
using System.Collections.ObjectModel;

namespace SignalStudio.PATest.Bottom
{
  [Export(typeof(IInformation))]
  public class RichLogViewModel : Screen, IInformation
  {
    private ObservableCollection<LogMessage> messageCollection;
    private PATestApplication app;

    // --------------------------------------------------------------------------------------
    // IInformation

    public int Sequence
    {
      get;
      set;
    }

    // --------------------------------------------------------------------------------------

    public ObservableCollection<LogMessage> Items
    {
      get
      {
        return this.messageCollection;
      }

      set
      {
        this.messageCollection = value;
      }
    }

    /// <summary>
    /// MEF supplies the application. The sink is registered here, so messages are collected from
    /// construction onward, even before the panel is first shown.
    /// </summary>
    [ImportingConstructor]
    public RichLogViewModel(PATestApplication app)
    {
      this.DisplayName = "Log";
      this.Sequence = 20;
      this.Items = new ObservableCollection<LogMessage>();
      this.app = app;

      var log = new PATestLog(this);

      app.Get<Log>().Do(x =>
      {
        x.Register(log);
      });
    }

    protected override void OnActivate()
    {
      base.OnActivate();
    }

    /// <summary>
    /// Calls to this method are removed outside DEBUG builds; it routes Console output into the log
    /// through a LogTextWriter.
    /// </summary>
    [Conditional("DEBUG")]
    private static void RedirectConsole(PATestLog log)
    {
      bool redirectConsole = true;

      if (redirectConsole)
      {
        LogTextWriter consoleLog = new LogTextWriter(log);

        Console.SetOut(consoleLog);
      }
    }

    public void Clear()
    {
      this.Items.Clear();
    }

    public void KeyDelete(KeyEventArgs eventArgs)
    {
      if (eventArgs.Key == Key.Delete)
      {
        Delete();
      }
    }

    /// <summary>
    /// Walking backwards keeps the indices of unvisited items valid while removing. The variable
    /// index ends at the lowest removed position, and the item just above it is then selected:
    /// removing items 2 and 4 out of six selects item 1. If position 0 was removed, the new first
    /// item is selected instead.
    /// </summary>
    public void Delete()
    {
      var index = -1;

      for (int i = this.Items.Count - 1; i >= 0; --i)
      {
        var isItemSelected = this.Items[i].IsSelected;

        if (isItemSelected)
        {
          this.Items.RemoveAt(i);

          index = i;
        }
      }

      if (index >= 1)
      {
        this.Items[index - 1].IsSelected = true;
      }
      else if (index == 0 && this.Items.Count > 0)
      {
        this.Items[0].IsSelected = true;
      }
    }

    /// <summary>
    /// Log sink that formats messages and appends them to the owning view model's Items.
    /// </summary>
    private class PATestLog : LogBase
    {
      RichLogViewModel logViewModel;

      public PATestLog(RichLogViewModel logViewModel)
      {
        this.logViewModel = logViewModel;
      }

      /// <summary>
      /// Plain writes are recorded with TraceLevel.Off.
      /// </summary>
      public override void Write(string text)
      {
        this.WriteLine(TraceLevel.Off, text);
      }

      public override void WriteLine(TraceLevel level, string text)
      {
        // The append is posted to the UI thread, so WriteLine may be called from any thread while
        // the ObservableCollection changes only on the dispatcher.
        Caliburn.Micro.Execute.OnUIThreadAsync(() =>
        {
          // With a stopwatch set, the text gets an elapsed-seconds prefix: 1500 ms gives "1.5 s:"
          // followed by a tab.
          var newText = this.Stopwatch != null ?
            string.Format("{0} s:\t{1}", this.Stopwatch.ElapsedMilliseconds / 1000.0, text) : text; // with time

          var message = new LogMessage(level, newText);

          // Each Index is one past the last entry's, which keeps write order sortable for copying.
          // The first entry keeps LogMessage's default Index.
          if (logViewModel.Items.Count > 0)
          {
            message.Index = logViewModel.Items[logViewModel.Items.Count - 1].Index + 1;
          }

          logViewModel.Items.Add(message);

          if (level == TraceLevel.Error || level == TraceLevel.Warning)
          {
            var parent = logViewModel.Parent as BottomContentViewModel;

            if (parent != null && logViewModel.IsActive == false)
            {
              parent.ActivateItem(logViewModel);
            }
          }
        });
      }

      /// <summary>
      /// Brings the log panel forward in its parent when the log itself is activated.
      /// </summary>
      public override void OnActivate()
      {
        var screen = this.logViewModel;

        var parent = screen.Parent as BottomContentViewModel;

        if (!screen.IsActive)
        {
          parent.ActivateItem(screen);
        }
      }
    }
  }
}
