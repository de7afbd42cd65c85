// Stand-in for the Signal Studio shell's block adorner: the frame that marks the selected block of a block diagram.
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace SignalStudio.Controls
{
    /// <summary>
    /// Frames the adorned block.
    /// </summary>
    public class BlockAdorner : Adorner
    {
        public BlockAdorner(UIElement adornedElement)
            : base(adornedElement)
        {
            this.IsHitTestVisible = false;
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            drawingContext.DrawRectangle(null, new Pen(Brushes.Orange, 2), new Rect(this.AdornedElement.RenderSize));
        }
    }
}
