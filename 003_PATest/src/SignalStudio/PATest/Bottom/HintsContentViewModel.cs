/*
 * Screen that loads RTF hints into its attached HintsContentView. It prefers a resource stream
 * fetched through the IoC-resolved IResourceManager when ResourceUri is set, and otherwise passes
 * the file path in RtfDocument. Both properties must be set before the view attaches, since
 * content is loaded only in OnViewAttached.
 */
using Caliburn.Micro;
using System.ComponentModel.Composition;
using SignalStudio.Framework;
using SignalStudio.Models;
using System.Windows;

namespace SignalStudio.PATest.Bottom
{
  public class HintsContentViewModel : Screen
  {
    public HintsContentViewModel()
    {
    }

    protected override void OnActivate()
    {
      base.OnActivate();
    }

    protected override void OnViewAttached(object view, object context)
    {
      base.OnViewAttached(view, context);

      var view2 = view as HintsContentView;

      // The file path branch is taken when ResourceUri is null or when the attached view is not a
      // HintsContentView.
      if (this.ResourceUri != null && view2 != null)
      {
        var resourceManager = IoC.Get<IResourceManager>();

        var stream = resourceManager.GetStream(this.ResourceUri);

        // A null stream leaves the view empty, with no fallback to RtfDocument.
        if (stream != null)
        {
          view2.SetHints(stream);
        }
      }
      else
      {
        (this.GetView() as HintsContentView).SetHints(this.RtfDocument);
      }
    }

    protected override void OnDeactivate(bool close)
    {
      base.OnDeactivate(close);
    }

    public string RtfDocument
    {
      get;
      set;
    }

    public string ResourceUri
    {
      get;
      set;
    }
  }
}
