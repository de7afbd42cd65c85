/*
 * Code-behind for a control that fills its rich text box with RTF content, loaded either from a
 * file path or from a stream.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.IO;

namespace SignalStudio.PATest.Bottom
{
  /// <summary>
  /// Interaction logic for HintsContentView.xaml
  /// </summary>
  public partial class HintsContentView : UserControl
  {
    public HintsContentView()
    {
      InitializeComponent();
    }

    public void SetHints(string rtfFile)
    {
      // A missing file leaves the current content untouched and raises nothing.
      if (File.Exists(rtfFile))
      {
        // The range spans the whole document, so loading replaces all existing content rather than
        // inserting into it.
        TextRange textRange = new TextRange(rtb.Document.ContentStart, rtb.Document.ContentEnd);
        using (FileStream fileStream = new FileStream(rtfFile, FileMode.Open, FileAccess.Read))
        {
          textRange.Load(fileStream, System.Windows.DataFormats.Rtf);
        }
      }
    }

    public void SetHints(Stream stream)
    {
      TextRange textRange = new TextRange(rtb.Document.ContentStart, rtb.Document.ContentEnd);
      // The stream is disposed here, so callers hand over ownership and must not reuse it
      // afterwards.
      using (stream)
      {
        textRange.Load(stream, System.Windows.DataFormats.Rtf);
      }
    }
  }
}
