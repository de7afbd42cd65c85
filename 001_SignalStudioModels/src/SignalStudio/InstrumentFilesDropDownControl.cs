/*
 * User control that hosts a list view of instrument file names and sizes itself to its items once
 * loaded and whenever UpdateSize is called.
 */
using System.Linq;
using System.Drawing;
using System.Windows.Forms;

namespace SignalStudio
{
    public partial class InstrumentFilesDropDownControl : UserControl
    {
        public ListView ListView { get { return this.listView1; } }
        public InstrumentFilesDropDownControl()
        {
            InitializeComponent();
            this.Load += (sender, e) =>
            {
                this.UpdateSize();
            };
        }

        /// <summary>
        /// Width only grows: it becomes the widest measured item plus 2 pixels if that is wider
        /// than the current width. Height is each item's height plus 2, plus 20, capped at 500;
        /// three 13-pixel items give 45 + 20 = 65.
        /// </summary>
        public void UpdateSize()
        {
            var texts = from ListViewItem x in ListView.Items select x.Text;

            int width = this.Width;
            int height = 0;
            foreach (var text in texts)
            {
                using (var graphics = this.CreateGraphics())
                {
                    var size = graphics.MeasureString(text, ListView.Font);
                    if (size.Width + 2 > width)
                    {
                        width = (int)size.Width + 2;
                    }
                    height += (int)size.Height + 2;
                }
            }
            if (this.Width != width)
            {
                this.Width = width;
            }

            // Need to add things for margins, 20 might be overkill
            height += 20;

            // Limit to 500
            if (height > 500) { height = 500; }

            if (this.Height != height)
            {
                this.Height = height;
            }

        }

    }
}
