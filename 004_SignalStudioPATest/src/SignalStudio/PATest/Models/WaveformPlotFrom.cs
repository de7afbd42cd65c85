using System;
using System.Resources;
using System.ComponentModel;
using System.Globalization;
using System.Drawing;
using System.Windows.Forms;

namespace SignalStudio.PATest.Models
{
    /// <summary>
    /// A user control made of a flat toolbar over a panel that holds the picture box. All drawing
    /// happens in the picture box Paint event, so nothing is cached as a bitmap.
    /// </summary>
    public class WaveformPlotFrom : UserControl
    {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Index shown on the waveform button as "WFM" plus this number. In the code shown it is
        /// only ever set to 0.
        /// </summary>
        int currentWFM = 0;
        /// <summary>
        /// Source of every trace and of the x-axis end label. While it is null, each view draws
        /// only its grid and labels.
        /// </summary>
        TDFDWave m_TDFDWave;
        private System.Windows.Forms.PictureBox m_PlotPictureBox;

        // Spacing information for plot.
        private const int margin_x = 10;		// Left and right margins of the drawing area.
        private const int margin_y = 10;		// Top and bottom margins of the drawing area.

        // The ranges of values in the plot ( as engineering numbers ).
        private const double m_MinValue = -60;
        /// <summary>
        /// Upper end of the power axis. Together with m_MinValue it gives the 60 dB range that the
        /// power view passes to calculateXY.
        /// </summary>
        private const double m_MaxValue = 0;
        private System.Windows.Forms.Panel m_BottomPanel;
        private System.Windows.Forms.ToolBar m_ToolBar;
        private System.Windows.Forms.ToolBarButton m_HoriZoomButton;
        private System.Windows.Forms.ToolBarButton m_VertZoomButton;
        private System.Windows.Forms.ContextMenu m_HoriZoomContextMenu;
        private System.Windows.Forms.ContextMenu m_VertZoomContextMenu;
        private System.Windows.Forms.ContextMenu m_PlotTypeContextMenu;
        private System.Windows.Forms.MenuItem m_Hori1X_menuItem;
        private System.Windows.Forms.MenuItem m_Hori2x_MenuItem;
        private System.Windows.Forms.MenuItem m_Hori4x_MenuItem;
        private System.Windows.Forms.MenuItem m_Hori8x_MenuItem;
        private System.Windows.Forms.MenuItem m_Hori16x_MenuItem;
        private System.Windows.Forms.MenuItem m_Hori32x_MenuItem;
        private System.Windows.Forms.MenuItem m_Vert1x_MenuItem;
        private System.Windows.Forms.MenuItem m_Vert2x_MenuItem;
        private System.Windows.Forms.MenuItem m_Vert4x_MenuItem;
        private System.Windows.Forms.MenuItem m_Vert8x_MenuItem;
        private System.Windows.Forms.MenuItem m_Vert16x_MenuItem;
        private System.Windows.Forms.MenuItem m_Hori64x_MenuItem;
        private System.Windows.Forms.MenuItem m_PlotPower_MenuItem;
        private System.Windows.Forms.MenuItem m_PlotIandQ_MenuItem;
        private System.Windows.Forms.MenuItem m_PlotIorQ_MenuItem;
        private System.Windows.Forms.MenuItem m_PlotSpectrum_MenuItem;
        private System.Windows.Forms.ImageList m_waveformPlot_ImageList;
        private System.Windows.Forms.Splitter splitter1;
        private System.Windows.Forms.ContextMenu m_waveformList_ContextMenu;
        private System.Windows.Forms.ToolBarButton m_waveform_ToolbarButton;
        private System.Windows.Forms.ToolBarButton m_PlotType_ToobarButton;
        /// <summary>
        /// Label texts used as given by the spectrum view. Nothing here parses them or checks their
        /// format.
        /// </summary>
        string m_freqSpan = null;
        string m_centralFrequency = null;
        string m_offsetFrequency = null;
        /// <summary>
        /// Samples per second for the time readout. At zero or below, DrawTime draws nothing.
        /// </summary>
        double m_sampleClock = 0;

        /// <summary>
        /// Refilled from m_TDFDWave.FD_Power on every spectrum paint, so it only holds whatever was
        /// last drawn.
        /// </summary>
        double[] m_spectrumPlot;

        private enum DrawTypeEnum
        {
            POWER = 0,
            I_Q,
            I_Q_Overwrapped,
            SPECTRUM
        };

        /// <summary>
        /// Starts on the spectrum view, although the designer sets the button caption to "Power".
        /// The redraw run from the constructor corrects the caption.
        /// </summary>
        DrawTypeEnum m_plotType = DrawTypeEnum.SPECTRUM;
        public WaveformPlotFrom()
        {
            InitializeComponent();
            // Must run after InitializeComponent, because it fills a context menu and writes
            // toolbar text on controls that InitializeComponent creates.
            m_InitializeUserComponentAfterSystemComponet();
        }
        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Only the designer-owned container is disposed here. The image list is registered
            // with that container.
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code
        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(WaveformPlotFrom));
            this.m_PlotPictureBox = new System.Windows.Forms.PictureBox();
            this.m_ToolBar = new System.Windows.Forms.ToolBar();
            this.m_waveform_ToolbarButton = new System.Windows.Forms.ToolBarButton();
            this.m_waveformList_ContextMenu = new System.Windows.Forms.ContextMenu();
            this.m_PlotType_ToobarButton = new System.Windows.Forms.ToolBarButton();
            this.m_PlotTypeContextMenu = new System.Windows.Forms.ContextMenu();
            this.m_PlotPower_MenuItem = new System.Windows.Forms.MenuItem();
            this.m_PlotIandQ_MenuItem = new System.Windows.Forms.MenuItem();
            this.m_PlotIorQ_MenuItem = new System.Windows.Forms.MenuItem();
            this.m_PlotSpectrum_MenuItem = new System.Windows.Forms.MenuItem();
            this.m_HoriZoomButton = new System.Windows.Forms.ToolBarButton();
            this.m_HoriZoomContextMenu = new System.Windows.Forms.ContextMenu();
            this.m_Hori1X_menuItem = new System.Windows.Forms.MenuItem();
            this.m_Hori2x_MenuItem = new System.Windows.Forms.MenuItem();
            this.m_Hori4x_MenuItem = new System.Windows.Forms.MenuItem();
            this.m_Hori8x_MenuItem = new System.Windows.Forms.MenuItem();
            this.m_Hori16x_MenuItem = new System.Windows.Forms.MenuItem();
            this.m_Hori32x_MenuItem = new System.Windows.Forms.MenuItem();
            this.m_Hori64x_MenuItem = new System.Windows.Forms.MenuItem();
            this.m_VertZoomButton = new System.Windows.Forms.ToolBarButton();
            this.m_VertZoomContextMenu = new System.Windows.Forms.ContextMenu();
            this.m_Vert1x_MenuItem = new System.Windows.Forms.MenuItem();
            this.m_Vert2x_MenuItem = new System.Windows.Forms.MenuItem();
            this.m_Vert4x_MenuItem = new System.Windows.Forms.MenuItem();
            this.m_Vert8x_MenuItem = new System.Windows.Forms.MenuItem();
            this.m_Vert16x_MenuItem = new System.Windows.Forms.MenuItem();
            this.m_waveformPlot_ImageList = new System.Windows.Forms.ImageList(this.components);
            this.m_BottomPanel = new System.Windows.Forms.Panel();
            this.splitter1 = new System.Windows.Forms.Splitter();
            ((System.ComponentModel.ISupportInitialize)(this.m_PlotPictureBox)).BeginInit();
            this.m_BottomPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // m_PlotPictureBox
            // 
            this.m_PlotPictureBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.m_PlotPictureBox.Location = new System.Drawing.Point(0, 0);
            this.m_PlotPictureBox.Name = "m_PlotPictureBox";
            this.m_PlotPictureBox.Size = new System.Drawing.Size(552, 287);
            this.m_PlotPictureBox.TabIndex = 3;
            this.m_PlotPictureBox.TabStop = false;
            this.m_PlotPictureBox.Paint += new System.Windows.Forms.PaintEventHandler(this.m_PlotPictureBox_Paint);
            // 
            // m_ToolBar
            // 
            this.m_ToolBar.Appearance = System.Windows.Forms.ToolBarAppearance.Flat;
            this.m_ToolBar.Buttons.AddRange(new System.Windows.Forms.ToolBarButton[] {
            this.m_waveform_ToolbarButton,
            this.m_PlotType_ToobarButton,
            this.m_HoriZoomButton,
            this.m_VertZoomButton});
            this.m_ToolBar.Divider = false;
            this.m_ToolBar.DropDownArrows = true;
            this.m_ToolBar.ImageList = this.m_waveformPlot_ImageList;
            this.m_ToolBar.Location = new System.Drawing.Point(0, 0);
            this.m_ToolBar.Name = "m_ToolBar";
            this.m_ToolBar.ShowToolTips = true;
            this.m_ToolBar.Size = new System.Drawing.Size(552, 33);
            this.m_ToolBar.TabIndex = 0;
            this.m_ToolBar.TextAlign = System.Windows.Forms.ToolBarTextAlign.Right;
            this.m_ToolBar.ButtonClick += new System.Windows.Forms.ToolBarButtonClickEventHandler(this.m_ToolBar_ButtonClick);
            // 
            // m_waveform_ToolbarButton
            // 
            this.m_waveform_ToolbarButton.DropDownMenu = this.m_waveformList_ContextMenu;
            this.m_waveform_ToolbarButton.ImageIndex = 0;
            this.m_waveform_ToolbarButton.Name = "m_waveform_ToolbarButton";
            this.m_waveform_ToolbarButton.Style = System.Windows.Forms.ToolBarButtonStyle.DropDownButton;
            this.m_waveform_ToolbarButton.Text = "None";
            this.m_waveform_ToolbarButton.ToolTipText = "Selects the waveform for plotting";
            this.m_waveform_ToolbarButton.Visible = false;
            // 
            // m_PlotType_ToobarButton
            // 
            this.m_PlotType_ToobarButton.DropDownMenu = this.m_PlotTypeContextMenu;
            this.m_PlotType_ToobarButton.ImageIndex = 3;
            this.m_PlotType_ToobarButton.Name = "m_PlotType_ToobarButton";
            this.m_PlotType_ToobarButton.Style = System.Windows.Forms.ToolBarButtonStyle.DropDownButton;
            this.m_PlotType_ToobarButton.Text = "Power";
            // 
            // m_PlotTypeContextMenu
            // 
            this.m_PlotTypeContextMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.m_PlotPower_MenuItem,
            this.m_PlotIandQ_MenuItem,
            this.m_PlotIorQ_MenuItem,
            this.m_PlotSpectrum_MenuItem});
            // 
            // m_PlotPower_MenuItem
            // 
            this.m_PlotPower_MenuItem.Index = 0;
            this.m_PlotPower_MenuItem.Text = "Power";
            this.m_PlotPower_MenuItem.Click += new System.EventHandler(this.m_PlotTypeButton_Clicked);
            // 
            // m_PlotIandQ_MenuItem
            // 
            this.m_PlotIandQ_MenuItem.Index = 1;
            this.m_PlotIandQ_MenuItem.Text = "I + Q";
            this.m_PlotIandQ_MenuItem.Click += new System.EventHandler(this.m_PlotTypeButton_Clicked);
            // 
            // m_PlotIorQ_MenuItem
            // 
            this.m_PlotIorQ_MenuItem.Index = 2;
            this.m_PlotIorQ_MenuItem.Text = "I | Q";
            this.m_PlotIorQ_MenuItem.Click += new System.EventHandler(this.m_PlotTypeButton_Clicked);
            // 
            // m_PlotSpectrum_MenuItem
            // 
            this.m_PlotSpectrum_MenuItem.Index = 3;
            this.m_PlotSpectrum_MenuItem.Text = "Spectrum";
            this.m_PlotSpectrum_MenuItem.Click += new System.EventHandler(this.m_PlotTypeButton_Clicked);
            // 
            // m_HoriZoomButton
            // 
            this.m_HoriZoomButton.DropDownMenu = this.m_HoriZoomContextMenu;
            this.m_HoriZoomButton.Enabled = false;
            this.m_HoriZoomButton.ImageIndex = 2;
            this.m_HoriZoomButton.Name = "m_HoriZoomButton";
            this.m_HoriZoomButton.Style = System.Windows.Forms.ToolBarButtonStyle.DropDownButton;
            this.m_HoriZoomButton.Text = "Hori  Zoom";
            this.m_HoriZoomButton.Visible = false;
            // 
            // m_HoriZoomContextMenu
            // 
            this.m_HoriZoomContextMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.m_Hori1X_menuItem,
            this.m_Hori2x_MenuItem,
            this.m_Hori4x_MenuItem,
            this.m_Hori8x_MenuItem,
            this.m_Hori16x_MenuItem,
            this.m_Hori32x_MenuItem,
            this.m_Hori64x_MenuItem});
            // 
            // m_Hori1X_menuItem
            // 
            this.m_Hori1X_menuItem.Index = 0;
            this.m_Hori1X_menuItem.Text = "1x";
            // 
            // m_Hori2x_MenuItem
            // 
            this.m_Hori2x_MenuItem.Index = 1;
            this.m_Hori2x_MenuItem.Text = "2x";
            // 
            // m_Hori4x_MenuItem
            // 
            this.m_Hori4x_MenuItem.Index = 2;
            this.m_Hori4x_MenuItem.Text = "4x";
            // 
            // m_Hori8x_MenuItem
            // 
            this.m_Hori8x_MenuItem.Index = 3;
            this.m_Hori8x_MenuItem.Text = "8x";
            // 
            // m_Hori16x_MenuItem
            // 
            this.m_Hori16x_MenuItem.Index = 4;
            this.m_Hori16x_MenuItem.Text = "16x";
            // 
            // m_Hori32x_MenuItem
            // 
            this.m_Hori32x_MenuItem.Index = 5;
            this.m_Hori32x_MenuItem.Text = "32x";
            // 
            // m_Hori64x_MenuItem
            // 
            this.m_Hori64x_MenuItem.Index = 6;
            this.m_Hori64x_MenuItem.Text = "64x";
            // 
            // m_VertZoomButton
            // 
            this.m_VertZoomButton.DropDownMenu = this.m_VertZoomContextMenu;
            this.m_VertZoomButton.Enabled = false;
            this.m_VertZoomButton.ImageIndex = 2;
            this.m_VertZoomButton.Name = "m_VertZoomButton";
            this.m_VertZoomButton.Style = System.Windows.Forms.ToolBarButtonStyle.DropDownButton;
            this.m_VertZoomButton.Text = "Vert  Zoom";
            this.m_VertZoomButton.Visible = false;
            // 
            // m_VertZoomContextMenu
            // 
            this.m_VertZoomContextMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.m_Vert1x_MenuItem,
            this.m_Vert2x_MenuItem,
            this.m_Vert4x_MenuItem,
            this.m_Vert8x_MenuItem,
            this.m_Vert16x_MenuItem});
            // 
            // m_Vert1x_MenuItem
            // 
            this.m_Vert1x_MenuItem.Index = 0;
            this.m_Vert1x_MenuItem.Text = "1x";
            // 
            // m_Vert2x_MenuItem
            // 
            this.m_Vert2x_MenuItem.Index = 1;
            this.m_Vert2x_MenuItem.Text = "2x";
            // 
            // m_Vert4x_MenuItem
            // 
            this.m_Vert4x_MenuItem.Index = 2;
            this.m_Vert4x_MenuItem.Text = "4x";
            // 
            // m_Vert8x_MenuItem
            // 
            this.m_Vert8x_MenuItem.Index = 3;
            this.m_Vert8x_MenuItem.Text = "8x";
            // 
            // m_Vert16x_MenuItem
            // 
            this.m_Vert16x_MenuItem.Index = 4;
            this.m_Vert16x_MenuItem.Text = "16x";
            // 
            // m_waveformPlot_ImageList
            // 
            this.m_waveformPlot_ImageList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("m_waveformPlot_ImageList.ImageStream")));
            this.m_waveformPlot_ImageList.TransparentColor = System.Drawing.Color.White;
            this.m_waveformPlot_ImageList.Images.SetKeyName(0, "CurrentButton.bmp");
            this.m_waveformPlot_ImageList.Images.SetKeyName(1, "ReferenceButton.bmp");
            this.m_waveformPlot_ImageList.Images.SetKeyName(2, "CurrentWaveButton.bmp");
            this.m_waveformPlot_ImageList.Images.SetKeyName(3, "PlotTypeButton.bmp");
            // 
            // m_BottomPanel
            // 
            this.m_BottomPanel.Controls.Add(this.m_PlotPictureBox);
            this.m_BottomPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.m_BottomPanel.Location = new System.Drawing.Point(0, 33);
            this.m_BottomPanel.Name = "m_BottomPanel";
            this.m_BottomPanel.Size = new System.Drawing.Size(552, 287);
            this.m_BottomPanel.TabIndex = 6;
            // 
            // splitter1
            // 
            this.splitter1.Dock = System.Windows.Forms.DockStyle.Top;
            this.splitter1.Enabled = false;
            this.splitter1.Location = new System.Drawing.Point(0, 33);
            this.splitter1.Name = "splitter1";
            this.splitter1.Size = new System.Drawing.Size(552, 4);
            this.splitter1.TabIndex = 7;
            this.splitter1.TabStop = false;
            // 
            // WaveformPlotFrom
            // 
            this.Controls.Add(this.splitter1);
            this.Controls.Add(this.m_BottomPanel);
            this.Controls.Add(this.m_ToolBar);
            this.Name = "WaveformPlotFrom";
            this.Size = new System.Drawing.Size(552, 320);
            ((System.ComponentModel.ISupportInitialize)(this.m_PlotPictureBox)).EndInit();
            this.m_BottomPanel.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
        /// <summary>
        /// Turns a linear amplitude into dB with 20·log10. Example: 0.1 gives -20 and 1 gives 0.
        /// Anything below 1e-6, including zero and negative values, returns the -60 floor rather
        /// than calling Log10 on it.
        /// </summary>
        private double toLog10(double val)
        {
            if (val < 0.000001)
            {
                return m_MinValue;
            }
            else
            {
                return 20 * Math.Log10(val);
            }
        }

        /// <summary>
        /// These setters only store the value and do not repaint. Call redraw() after changing
        /// them.
        /// </summary>
        public string FreqSpan
        {
            set { m_freqSpan = value; }
            get { return m_freqSpan; }
        }

        public string CentralFrequency
        {
            set { m_centralFrequency = value; }
            get { return m_centralFrequency; }
        }

        public string OffsetFrequency
        {
            set { m_offsetFrequency = value; }
            get { return m_offsetFrequency; }
        }

        /// <summary>
        /// Assigning a new wave does not refresh the plot, so callers must call redraw()
        /// afterwards.
        /// </summary>
        public TDFDWave TDFDWave
        {
            get { return m_TDFDWave; }
            set { m_TDFDWave = value; }
        }

        public double SampleClock
        {
            get { return m_sampleClock; }
            set { m_sampleClock = value; }
        }

        /// <summary>
        /// Runs once from the constructor, after the designer controls exist.
        /// </summary>
        private void m_InitializeUserComponentAfterSystemComponet()
        {
            m_CreateWaveformList();
        }

        private void m_ToolBar_ButtonClick(object sender, System.Windows.Forms.ToolBarButtonClickEventArgs e)
        {
        }

        /// <summary>
        /// Shared Click handler for all four plot type menu items. "I + Q" selects the overlaid
        /// view and "I | Q" selects the split view. Any other sender falls back to power.
        /// </summary>
        private void m_PlotTypeButton_Clicked(object sender, System.EventArgs e)
        {
            System.Windows.Forms.MenuItem menuItem = (System.Windows.Forms.MenuItem)sender;
            if (menuItem == m_PlotPower_MenuItem)
                m_plotType = DrawTypeEnum.POWER;
            else if (menuItem == m_PlotSpectrum_MenuItem)
                m_plotType = DrawTypeEnum.SPECTRUM;
            else if (menuItem == m_PlotIandQ_MenuItem)
                m_plotType = DrawTypeEnum.I_Q_Overwrapped;
            else if (menuItem == m_PlotIorQ_MenuItem)
                m_plotType = DrawTypeEnum.I_Q;
            else
                m_plotType = DrawTypeEnum.POWER;
            redrawWFM();
        }

        /// <summary>
        /// Resets the selection to index 0 and rebuilds the waveform menu with a single "WFM0"
        /// entry. Clearing the menu first stops entries from piling up if this runs again.
        /// </summary>
        private void m_CreateWaveformList()
        {
            currentWFM = 0;
            m_waveformList_ContextMenu.MenuItems.Clear();

            m_waveformList_ContextMenu.MenuItems.Add(new MenuItem("WFM" + 0.ToString(), new EventHandler(this.m_menuClicked)));
            redrawWFM();
        }

        private void m_menuClicked(object sender, System.EventArgs e)
        {
        }

        private void m_tryToSelectNextWFM()
        {

        }

        /// <summary>
        /// Steps through the views in a fixed cycle: split I/Q, then overlaid I/Q, then spectrum,
        /// then power, then back to split. An unknown value restarts the cycle at split I/Q.
        /// </summary>
        private void m_tryToSelectNextPlot()
        {
            switch (m_plotType)
            {
                case DrawTypeEnum.I_Q:
                    m_plotType = DrawTypeEnum.I_Q_Overwrapped;
                    break;
                case DrawTypeEnum.I_Q_Overwrapped:
                    m_plotType = DrawTypeEnum.SPECTRUM;
                    break;
                case DrawTypeEnum.SPECTRUM:
                    m_plotType = DrawTypeEnum.POWER;
                    break;
                case DrawTypeEnum.POWER:
                default:
                    m_plotType = DrawTypeEnum.I_Q;
                    break;
            }
            redrawWFM();
        }

        /// <summary>
        /// Public entry point for callers that have changed the wave or its properties.
        /// </summary>
        public void redraw()
        {
            redrawWFM();
        }

        private void redrawWFM()
        {
            // The toolbar captions are updated before the repaint, so the text always matches the
            // view that is about to be drawn.
            m_waveform_ToolbarButton.Text = "WFM" + currentWFM.ToString();
            m_waveform_ToolbarButton.Enabled = true;
            switch (m_plotType)
            {
                case DrawTypeEnum.I_Q:
                    m_PlotType_ToobarButton.Text = "I|Q";
                    break;
                case DrawTypeEnum.I_Q_Overwrapped:
                    m_PlotType_ToobarButton.Text = "I+Q";
                    break;
                case DrawTypeEnum.SPECTRUM:
                    m_PlotType_ToobarButton.Text = "Spectrum";
                    break;
                case DrawTypeEnum.POWER:
                default:
                    m_PlotType_ToobarButton.Text = "Power";
                    break;
            }
            // Refresh invalidates the picture box and repaints it at once, which raises
            // m_PlotPictureBox_Paint.
            m_PlotPictureBox.Refresh();
        }

        /// <summary>
        /// The Paint event for the picture box. It works out the layout again from the box's
        /// current size on every paint, so resizing needs no extra handling.
        /// </summary>
        private void m_PlotPictureBox_Paint(object sender, System.Windows.Forms.PaintEventArgs e)
        {
            PictureBox picBox = (PictureBox)sender;

            switch (m_plotType)
            {
                case DrawTypeEnum.I_Q:
                    m_PlotIandQ(picBox, e.Graphics);
                    break;
                case DrawTypeEnum.I_Q_Overwrapped:
                    m_PlotIorQ(picBox, e.Graphics);
                    break;
                case DrawTypeEnum.SPECTRUM:
                    m_PlotSpectrum(picBox, e.Graphics);
                    break;
                case DrawTypeEnum.POWER:
                default:
                    m_PlotPower(picBox, e.Graphics);
                    break;
            }
        }

        /// <summary>
        /// Draws the time-domain power trace on a fixed -60 to 0 dB scale with 10 dB steps. Values
        /// outside that range are clamped to the border lines.
        /// </summary>
        private void m_PlotPower(System.Windows.Forms.PictureBox picBox, System.Drawing.Graphics g)
        {
            // Clipping to the whole box and clearing to black removes the previous frame, because
            // nothing is drawn on top of it incrementally.
            Rectangle rect = new Rectangle(0, 0, picBox.Width, picBox.Height);
            g.SetClip(rect);
            g.Clear(Color.Black);


            // Determine the size of the drawing area.   
            double txtHeight = g.MeasureString("0.0001%", this.Font).Height; // the letter height is the same as the yLine height.
            // One text line tall. That height is kept free above the grid for titles and below it
            // for the x labels.
            int yLine = (int)txtHeight;
            // Leaves 10 pixels of margin plus 50 pixels for the right-aligned dB labels on the
            // left.
            int baseX = 10 + 50;
            int width = picBox.Width - 20 - 50;
            int height = picBox.Height - 20 - yLine - yLine;
            // Bottom grid line. Example: a 552×287 box with 13-pixel text gives width 482, height
            // 241 and baseY 263, so the grid runs from y 23 to y 263.
            int baseY = 10 + yLine + height - 1; // On horizon line

            // Draw horizontal grid lines.  
            int xPos = baseX;
            // Ten equal columns. Each line's x value is truncated on its own, so gaps can differ
            // by one pixel.
            double xLine = width / 10.0;
            for (int i = 0; i <= 10; i++)
            {
                int x1 = xPos + (int)(i * xLine);
                g.DrawLine(Pens.Gray, x1, baseY, x1, 10 + yLine);
            }

            // Draw starting point.
            g.DrawString("0", Font, Brushes.White, xPos, baseY + 4);

            // Draw ending point.
            string x_max = "max";
            if (m_TDFDWave != null)
                x_max = m_TDFDWave.TD_X_Max;
            // The end label is right-aligned to the last grid column by taking its measured width
            // away from the right edge.
            g.DrawString(x_max, Font, Brushes.White, xPos + width - (int)g.MeasureString(x_max, this.Font).Width, baseY + 4);

            // Draw Time information
            DrawTime(g, x_max, xPos, width);


            // Draw vertical grid lines.   
            double yLine2 = height / 6.0;
            // Seven labels for six 10 dB rows, from the bottom row at index 0 up to the top. They
            // must stay in line with the 0 and m_MinValue limits passed to calculateXY.
            String[] labels = { "-60 dB", "-50 dB", "-40 dB", "-30 dB", "-20 dB", "-10 dB", "0 dB" };
            int width2 = 0;
            for (int i = 0; i <= 6; i++)
            {
                int y1 = baseY - (int)(i * yLine2);
                g.DrawLine(Pens.Gray, baseX, y1, baseX + width - 1, y1);

                // Draw the axis labels
                width2 = (int)g.MeasureString(labels[i], Font).Width;
                g.DrawString(labels[i], Font, Brushes.White, xPos - width2, y1 - yLine / 2);
            }

            // Draw the label for power
            int xPos2 = xPos;
            g.DrawString("Power", Font, Brushes.Green, xPos2, 10);

            double[] power = null;

            // The grid and labels are already drawn, so a missing wave or power array still leaves
            // an empty grid on screen.
            if (m_TDFDWave != null && m_TDFDWave.TD_Power != null)
                power = m_TDFDWave.TD_Power;
            else
                return;

            // Draw plot data 
            Point[] points;
            // maxValue 0 and minValue -60 put 0 dB on the top line and -60 dB on baseY. The power
            // data is used as dB values and is not converted with toLog10.
            points = calculateXY(power, xPos, baseY, width, height, 0, m_MinValue);
            if (points != null)
                g.DrawLines(Pens.Green, points);
            else
                return;
        }

        /// <summary>
        /// Writes a duration in yellow, right-aligned in the title row. It is x_max parsed as an
        /// integer, plus one, divided by the sample clock. Example: x_max "999" at 1,000,000
        /// samples per second gives 1000 / 1e6 = 0.001 s.
        /// </summary>
        private void DrawTime(System.Drawing.Graphics g, string x_max, int baseX, int r_w)
        {
            if (this.m_sampleClock > 0.0)
            {
                
                // If x_max is not a plain integer, for example the placeholder "max", parsing
                // fails and this stays -1. The value shown is then negative.
                int remain_samples = -1;
                try
                {
                    remain_samples = int.Parse(x_max, CultureInfo.InvariantCulture) + 1;
                }
                catch (System.Exception)
                { }

                ShortTimeNumericControl stnc = new ShortTimeNumericControl();
                // The time text comes from the control's Text after Value is set, using
                // microsecond precision.
                stnc.Precision = (int)TimeNumericControl.StandardTimeEditPrecisions.MICROSECONDS;

                stnc.Value = 0;
                // Dividing as decimal avoids the integer truncation an int division would cause.
                // The clock is known to be above zero here, so the divisor cannot be zero.
                stnc.Value = (decimal)remain_samples / (decimal)this.m_sampleClock;

                string remainTime = stnc.Text;

                SizeF txtSize = g.MeasureString(remainTime, this.Font);
                g.DrawString(remainTime, Font, Brushes.Yellow, baseX + r_w - (int)txtSize.Width + 2, 10);
            }
 
        }


        /// <summary>
        /// Draws the frequency-domain power on a -120 to 0 dB scale with 20 dB steps. The title row
        /// shows "Spectrum" on the left and the centre label over the middle grid column.
        /// </summary>
        private void m_PlotSpectrum(System.Windows.Forms.PictureBox picBox, System.Drawing.Graphics g)
        {
            Rectangle rect = new Rectangle(0, 0, picBox.Width, picBox.Height);
            g.SetClip(rect);
            g.Clear(Color.Black);
            try
            {
                // Read afresh on every paint. If reading FD_Power throws, it is treated as having
                // no data.
                m_spectrumPlot = (m_TDFDWave != null) ? m_TDFDWave.FD_Power : null;
            }
            catch (System.Exception)
            {
                m_spectrumPlot = null;
            }

            // Determine the size of the drawing area.   
            double txtHeight = g.MeasureString("0.0001%", this.Font).Height; // the letter height is the same as the yLine height.
            int yLine = (int)txtHeight;
            int baseX = 10 + 50;
            int width = picBox.Width - 20 - 50;
            int height = picBox.Height - 20 - yLine - yLine;
            int baseY = 10 + yLine + height - 1; // On horizon line

            // Draw horizontal grid lines.  
            int xPos = baseX;
            double xLine = width / 10.0;
            for (int i = 0; i <= 10; i++)
            {
                int x1 = xPos + (int)(i * xLine);
                g.DrawLine(Pens.Gray, x1, baseY, x1, 10 + yLine);
            }

            // The span label sits right-aligned under the grid, where the time views put their
            // sample count.
            string span = "Span - Hz";
            try
            {
                span = "Span " + m_freqSpan;
            }
            catch (System.Exception)
            { }
            
            g.DrawString(span, Font, Brushes.White, xPos + width - (int)g.MeasureString(span, this.Font).Width, baseY + 4);

            // Draw vertical grid lines.   
            double yLine2 = height / 6.0;
            // Six rows of 20 dB each. These must match the 0 and -120.0 limits passed to
            // calculateXY below.
            String[] labels = { "-120dB", "-100dB", "-80 dB", "-60 dB", "-40 dB", "-20 dB", "0 dB" };
            int width2 = 0;
            for (int i = 0; i <= 6; i++)
            {
                int y1 = baseY - (int)(i * yLine2);
                g.DrawLine(Pens.Gray, baseX, y1, baseX + width - 1, y1);

                // Draw the axis labels
                width2 = (int)g.MeasureString(labels[i], Font).Width;
                g.DrawString(labels[i], Font, Brushes.White, xPos - width2, y1 - yLine / 2);
            }

            // Draw the label for the spectrum
            int xPos2 = xPos;
            // The centre label shows OffsetFrequency, not CentralFrequency.
            string center = "Center - Hz";
            try
            {
            center = "Center " + this.m_offsetFrequency;
            }
            catch (System.Exception)
            { }

            g.DrawString("Spectrum", Font, Brushes.Green, xPos2, 10);
            // Centred on the sixth vertical line. xLine is cast to int before multiplying, so 48.2
            // gives 48 × 5 = 240, not 241.
            g.DrawString(center, Font, Brushes.Green, xPos2 + (int)xLine * 5 - g.MeasureString(center, this.Font).Width / 2, 10);

            

            try
            {
                // This check is repeated inside a try so that an exception from the wave's getters
                // ends the paint instead of leaving the event.
                if (m_TDFDWave == null || m_TDFDWave.FD_Power == null)
                {
                    return;
                }
            }
            catch (System.Exception)
            {
                return;
            }

            // Draw plot data 
            
            double m_ave_spectrumPlot = 0.0;
            for (int i = 0; i < 100 && i < m_spectrumPlot.Length; i++)
             {
                 m_ave_spectrumPlot += m_spectrumPlot[i];
             }
             m_ave_spectrumPlot = m_ave_spectrumPlot / 100.0;
            

            // Values above 0 dB or below -120 dB are clamped to the top and bottom grid lines.
            Point[] points = calculateXY(m_spectrumPlot, xPos, baseY, width, height, 0, -120.0);
            if (points != null)
                g.DrawLines(Pens.Green, points);
            else
                return;
        }

        private void m_PlotIandQ(System.Windows.Forms.PictureBox picBox, System.Drawing.Graphics g)
        {
            Rectangle rect = new Rectangle(0, 0, picBox.Width, picBox.Height);
            g.SetClip(rect);
            g.Clear(Color.Black);

            // Determine the size of the drawing area.   
            double txtHeight = g.MeasureString("0.0001%", this.Font).Height; // the letter height is the same as the yLine height.
            int yLine = (int)txtHeight;
            int baseX = 10 + 50;
            int width = picBox.Width - 20 - 50;
            // Three text rows are reserved here: titles, the gap between the bands, and the x
            // labels.
            int height = picBox.Height - 20 - yLine - yLine - yLine;
            int baseY = 10 + yLine + height - 1 + yLine; // On horizon line
            // Each band gets half the remaining height. Example: a 287-pixel box with 13-pixel
            // text gives height 228, baseY 263 and a band height of 114.
            int height2_I = height / 2;
            int baseY_I_target = baseY - height2_I - yLine;
            int baseY_Q = baseY;
            int baseY_Q_target = baseY_Q;


            // Draw horizontal grid lines.  
            int xPos = baseX;
            double xLine = width / 10.0;
            for (int i = 0; i <= 10; i++)
            {
                int x1 = xPos + (int)(i * xLine);
                // Vertical lines are drawn once per band so the gap between them stays empty.
                g.DrawLine(Pens.Gray, x1, baseY_I_target, x1, baseY_I_target - height2_I);
                g.DrawLine(Pens.Gray, x1, baseY_Q_target, x1, baseY_Q_target - height2_I);
            }

            // Draw starting point.
            g.DrawString("0", Font, Brushes.White, xPos, baseY + 4);

            // Draw ending point.
            string x_max = "max";
            if (m_TDFDWave != null)
                x_max = m_TDFDWave.TD_X_Max;
            g.DrawString(x_max, Font, Brushes.White, xPos + width - (int)g.MeasureString(x_max, this.Font).Width, baseY + 4);

            // Draw Time information
            DrawTime(g, x_max, xPos, width);


            // Draw vertical grid lines.   
            double yLine2 = height2_I / 2.0;
            // Three labels per band, for the bottom, the middle and the top. yLine2 is half a
            // band.
            String[] labels = { "-1", "0", "1" };
            int width2 = 0;
            for (int i = 0; i <= 2; i++)
            {
                int y1 = baseY_I_target - (int)(i * yLine2);
                int y2 = baseY_Q_target - (int)(i * yLine2);
                g.DrawLine(Pens.Gray, baseX, y1, baseX + width - 1, y1);
                g.DrawLine(Pens.Gray, baseX, y2, baseX + width - 1, y2);

                // Draw the axis labels
                width2 = (int)g.MeasureString(labels[i], Font).Width;
                g.DrawString(labels[i], Font, Brushes.White, xPos - width2, y1 - yLine / 2);
                g.DrawString(labels[i], Font, Brushes.White, xPos - width2, y2 - yLine / 2);
            }

            // Draw the label for I, Q
            int xPos2 = xPos - (int)g.MeasureString("QQQQ", this.Font).Width;
            // Band names are placed four character widths left of the grid and centred in each
            // band.
            g.DrawString("I", Font, Brushes.Blue, xPos2, baseY_I_target - height2_I / 2 - yLine / 2);
            g.DrawString("Q", Font, Brushes.Salmon, xPos2, baseY_Q_target - height2_I / 2 - yLine / 2);

            // Both signals must be present, or neither trace is drawn.
            if (m_TDFDWave == null || m_TDFDWave.TD_I_Signal == null || m_TDFDWave.TD_Q_Signal == null)
            {
                return;
            }

            // Draw plot data 
            Point[] points;
            // Passing maxValue 1 and minValue -1 maps -1 to the band's bottom line and +1 to its
            // top. Values outside that range are clamped.
            points = calculateXY(m_TDFDWave.TD_I_Signal, xPos, baseY_I_target, width, height2_I, 1, -1);
            if (points != null)
                g.DrawLines(Pens.Blue, points);

            points = calculateXY(m_TDFDWave.TD_Q_Signal, xPos, baseY_Q_target, width, height2_I, 1, -1);
            if (points != null)
                g.DrawLines(Pens.Salmon, points);
        }

        private void m_PlotIorQ(System.Windows.Forms.PictureBox picBox, System.Drawing.Graphics g)
        {
            Rectangle rect = new Rectangle(0, 0, picBox.Width, picBox.Height);
            g.SetClip(rect);
            g.Clear(Color.Black);


            // Determine the size of the drawing area.   
            double txtHeight = g.MeasureString("0.0001%", this.Font).Height; // the letter height is the same as the yLine height.
            int yLine = (int)txtHeight;
            int baseX = 10 + 50;
            int width = picBox.Width - 20 - 50;
            // Only two text rows are reserved here, because there is a single band.
            int height = picBox.Height - 20 - yLine - yLine;
            int baseY = 10 + yLine + height - 1; // On horizon line

            // Draw horizontal grid lines.  
            int xPos = baseX;
            double xLine = width / 10.0;
            for (int i = 0; i <= 10; i++)
            {
                int x1 = xPos + (int)(i * xLine);
                g.DrawLine(Pens.Gray, x1, baseY, x1, 10 + yLine);
            }

            // Draw starting point.
            g.DrawString("0", Font, Brushes.White, xPos, baseY + 4);

            // Draw ending point.
            string x_max = "max";
            if (m_TDFDWave != null)
                x_max = m_TDFDWave.TD_X_Max;
            g.DrawString(x_max, Font, Brushes.White, xPos + width - (int)g.MeasureString(x_max, this.Font).Width, baseY + 4);

            // Draw Time information
            DrawTime(g, x_max, xPos, width);

            // Draw vertical grid lines.   
            double yLine2 = height / 4.0;
            // Five labels for four quarter-height rows, from -1 at the bottom to +1 at the top.
            String[] labels = { "-1", "-0.5", "0", "+0.5", "+1" };
            int width2 = 0;
            for (int i = 0; i <= 4; i++)
            {
                int y1 = baseY - (int)(i * yLine2);
                g.DrawLine(Pens.Gray, baseX, y1, baseX + width - 1, y1);

                // Draw the axis labels
                width2 = (int)g.MeasureString(labels[i], Font).Width;
                g.DrawString(labels[i], Font, Brushes.White, xPos - width2, y1 - yLine / 2);
            }

            // Draw the legends for I and Q
            int xPos2 = xPos;
            g.DrawString("I", Font, Brushes.Blue, xPos2, 10);
            // The legend is spaced by measuring the text before each part, so "I", "+" and "Q" sit
            // next to each other.
            g.DrawString("+", Font, Brushes.Green, xPos2 + (int)g.MeasureString("I", this.Font).Width, 10);
            g.DrawString("Q", Font, Brushes.Salmon, xPos2 + (int)g.MeasureString("I+", this.Font).Width, 10);

            if (m_TDFDWave == null || m_TDFDWave.TD_I_Signal == null || m_TDFDWave.TD_Q_Signal == null)
            {
                return;
            }

            // Draw plot data 
            Point[] points;
            points = calculateXY(m_TDFDWave.TD_I_Signal, xPos, baseY, width, height, 1, -1);
            if (points != null)
                g.DrawLines(Pens.Blue, points);

            points = calculateXY(m_TDFDWave.TD_Q_Signal, xPos, baseY, width, height, 1, -1);
            if (points != null)
                g.DrawLines(Pens.Salmon, points);
        }

        /// <summary>
        /// Maps samples to pixels. The first sample lands on baseX and the last on baseX + width.
        /// minValue lands on baseY and maxValue lands height pixels above it, and anything outside
        /// the range is clamped. Returns null only for an empty array.
        /// </summary>
        private System.Drawing.Point[] calculateXY(double[] data, int baseX, int baseY,
           double width, double height, double maxValue, double minValue)
        {
            // Determine how much data there is.
            int count = data.Length;
            if (count <= 0)
                return null;

            Point[] points = new Point[count];

            // Determine horizontal and vertical ratios.
            double xRatio = width / (count - 1);
            // Example: 1001 samples across 482 pixels give an x step of 0.482. With height 241
            // over a 60 dB range, the y step is about 4.017 pixels per dB.
            double yRatio = height / (maxValue - minValue);

            // Draw the data.
            for (int i = 0; i < count; i++)
            {
                double val = data[i];
                // Clamping keeps each point inside the grid, so spikes or floors beyond the range
                // draw along the border.
                if (val > maxValue)
                    val = maxValue;
                else if (val < minValue)
                    val = minValue;

                int x2 = baseX + (int)(i * xRatio);
                // The screen's y axis points down, so the offset is taken away from the bottom
                // line. Example: -30 dB on the power scale gives (30) × 4.017 ≈ 120 pixels above
                // baseY.
                int y2 = baseY - (int)((val - minValue) * yRatio);
                points[i] = new System.Drawing.Point(x2, y2);
            }
            return points;
        }

        /// <summary>
        /// Forces a repaint so the layout is computed again from the picture box's new size.
        /// </summary>
        private void splitter1_SplitterMoved(object sender, System.Windows.Forms.SplitterEventArgs e)
        {
            m_PlotPictureBox.Refresh();
        }



    }
}
