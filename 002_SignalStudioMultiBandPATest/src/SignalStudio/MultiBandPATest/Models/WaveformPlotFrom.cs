using System;
using System.Drawing;
using System.Windows.Forms;

namespace SignalStudio.MultiBandPATest.Models
{
	/// <summary>
	/// Simple plotting form to view POWER, I/Q, or spectrum plots of TDFDWave signal data.
	/// </summary>
	public class WaveformPlotFrom : UserControl
	{
		#region Private declarations

		/// <summary>
		/// Designer container; Dispose releases it, and the image list is created against it.
		/// </summary>
		private System.ComponentModel.IContainer components;		
		/// <summary>
		/// Waveform index shown as "WFM" plus this number on the waveform toolbar button; the shown
		/// code only ever sets it to 0.
		/// </summary>
		private int currentWFM = 0;

		
        #region for plotting
        
        /// <summary>
        /// Pixel gaps kept between the picture box edges and the plot area; every layout
        /// calculation subtracts them twice, once per side.
        /// </summary>
        const int margin_x = 10;
        const int margin_y = 10;

        /// <summary>
        /// Floor of the power plot in dB; calculateXY clamps power samples below it, so the -60 dB
        /// gridline is the lowest a trace can reach.
        /// </summary>
        const double m_MinValue = -60.0;
        const double m_MaxValue = 0.0;

        /// <summary>
        /// Waveform being plotted; it may be null, and every read of it in the plot methods sits in
        /// a try/catch or a null check.
        /// </summary>
        private TDFDWave m_TDFDWave;

        private enum DrawTypeEnum { POWER, I_Q, I_Q_Overwrapped, SPECTRUM };        
        /// <summary>
        /// Starts as SPECTRUM, so the first paint shows the spectrum; redrawWFM in the constructor
        /// replaces the designer caption "Power" with "Spectrum" to match.
        /// </summary>
        DrawTypeEnum m_plotType = DrawTypeEnum.SPECTRUM;

        private System.Windows.Forms.PictureBox m_PlotPictureBox;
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

        /// <summary>
        /// Display strings only; they are concatenated into the spectrum labels and are never
        /// parsed, so null shows as an empty suffix.
        /// </summary>
        private string m_freqSpan =null;
        private string m_centralFrequency = null;
        private string m_offsetFrequency = null;

        private System.Windows.Forms.Splitter splitter1;
        private System.Windows.Forms.ContextMenu m_waveformList_ContextMenu;
        private System.Windows.Forms.ToolBarButton m_waveform_ToolbarButton;
        private System.Windows.Forms.ToolBarButton m_PlotType_ToobarButton ;

        /// <summary>
        /// Samples per second used by DrawTime; at 0 or below, no duration label is drawn.
        /// </summary>
        private double m_sampleClock = 0.0;

        /// <summary>
        /// Copy of the wave's FD_Power taken at the start of each spectrum paint and passed to
        /// calculateXY.
        /// </summary>
        private double[] m_spectrumPlot;
        #endregion

		#endregion


		/// <summary>
		/// InitializeComponent has to run first because the follow-up step uses the context menu,
		/// toolbar buttons and picture box that it creates.
		/// </summary>
		public WaveformPlotFrom()
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();
						
            // Builds the waveform list and triggers the first redraw, which sets the toolbar
            // captions from the default plot type.
            m_InitializeUserComponentAfterSystemComponet();
		}
		
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// Managed components are released only on an explicit Dispose, not from the finalizer
			// path.
			if( disposing ) {
				if (components != null) {
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
						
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
        #region private method
        double toLog10(double val)
        {
            if (val < 1.0e-06) return m_MinValue;
            return 20.0 * Math.Log10(val);
        }
        #endregion

        #region public properties
        public string FreqSpan
        {
            get { return m_freqSpan; }
            set { m_freqSpan = value; }
        }
        public string CentralFrequency
        {
            get { return m_centralFrequency; }
            set { m_centralFrequency = value; }
        }
        public string OffsetFrequency
        {
            get { return m_offsetFrequency; }
            set { m_offsetFrequency =value; }
        }
        /// <summary>
        /// Time dependent Frequency domain waveform
        /// </summary>
        public TDFDWave TDFDWave
        {
            // Setting this does not repaint; call redraw afterwards to show the new data.
            get { return m_TDFDWave; }
            set { m_TDFDWave = value; }
        }

        /// <summary>
        /// Sample Clock runner
        /// </summary>
        public double SampleClock
        {
            // Setting this does not repaint either; it only affects the time label on the next
            // paint of a time-domain plot.
            get { return m_sampleClock; }
            set { m_sampleClock = value; }
        }
        #endregion

        #region private methods
        private void m_InitializeUserComponentAfterSystemComponet()
        {
            // The waveform list is filled before any paint can happen, so the toolbar shows "WFM0"
            // from the start.
            this.m_CreateWaveformList();
        }

        private void m_ToolBar_ButtonClick(object sender, ToolBarButtonClickEventArgs e)
        {
        }

        /// <summary>
        /// Maps the clicked plot-type menu item to a DrawTypeEnum value and repaints. The "I + Q"
        /// item selects the overlaid layout and "I | Q" the stacked one; any other sender falls
        /// back to POWER.
        /// </summary>
        private void m_PlotTypeButton_Clicked(object sender, EventArgs e)
        {
            // The direct cast throws if the sender is not a MenuItem; the designer wires only menu
            // items to this handler.
            MenuItem mItem = (MenuItem)sender;

            if (mItem == m_PlotPower_MenuItem)
            {
                m_plotType =  DrawTypeEnum.POWER;
            }
            else if (mItem == m_PlotSpectrum_MenuItem)
            {
                m_plotType = DrawTypeEnum.SPECTRUM;
            }
            else if (mItem == m_PlotIandQ_MenuItem)
            {
                m_plotType = DrawTypeEnum.I_Q_Overwrapped;
            }
            else if (mItem == m_PlotIorQ_MenuItem)
            {
                m_plotType = DrawTypeEnum.I_Q;
            }
            else
            {
                m_plotType = DrawTypeEnum.POWER;
            }

            // Changing m_plotType alone does nothing visible; redrawWFM updates the caption and
            // forces the repaint.
            redrawWFM();
        }

        /// <summary>
        /// Resets the selection to waveform 0 and rebuilds the drop-down with a single "WFM0"
        /// entry.
        /// </summary>
        private void m_CreateWaveformList()
        {
            currentWFM = 0;


            // Clearing first keeps repeated calls from appending duplicate entries.
            m_waveformList_ContextMenu.MenuItems.Clear();
            m_waveformList_ContextMenu.MenuItems.Add(new MenuItem("WFM" + currentWFM.ToString(), new EventHandler(m_menuClicked)));


            redrawWFM();
        }

        private void m_menuClicked(object sender, EventArgs e)
        {
        }
        private void m_tryToSelectNextWFM()
        {

        }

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
        /// Public entry point for the owner after changing TDFDWave, SampleClock or the label
        /// strings.
        /// </summary>
        public void redraw()
        {
            redrawWFM();
        }

        /// <summary>
        /// Shared repaint path: it syncs both toolbar captions with the current state and then
        /// repaints synchronously.
        /// </summary>
        private void redrawWFM()
        {
            m_waveform_ToolbarButton.Text = "WFM" + currentWFM.ToString();

            m_waveform_ToolbarButton.Enabled = true;

            // The captions here use the short forms "I|Q" and "I+Q", which differ from the menu
            // texts "I | Q" and "I + Q".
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
            // Refresh invalidates the picture box and paints it at once, which runs
            // m_PlotPictureBox_Paint with the plot type just set.
            this.m_PlotPictureBox.Refresh();
        }

        /// <summary>
        /// All drawing happens in this Paint event, so a resize or uncover repaints the current
        /// plot type from the stored fields without calling redrawWFM.
        /// </summary>
        private void m_PlotPictureBox_Paint(object sender, PaintEventArgs e)
        {
            PictureBox pictureBox = (PictureBox)sender;
            Graphics g = e.Graphics;

            switch ( m_plotType )
            {
            case DrawTypeEnum.I_Q:
                m_PlotIandQ( pictureBox, g );
                break;
            case DrawTypeEnum.I_Q_Overwrapped:
                m_PlotIorQ( pictureBox, g );
                break;
            case DrawTypeEnum.SPECTRUM:
                m_PlotSpectrum(pictureBox, g);
                break;
            case DrawTypeEnum.POWER:
            default:
                m_PlotPower( pictureBox, g );
                break;
            }
        }

        /// <summary>
        /// Draws time-domain power in dB from 0 down to -60 on one graph, with a gray grid, white
        /// axis labels, a green title and the green trace.
        /// </summary>
        private void m_PlotPower(PictureBox picBox, Graphics g)
        {
            Rectangle  picRect = new Rectangle( 0,0,picBox.Width, picBox.Height );
            // Keeps all drawing inside the picture box bounds.
            g.SetClip(picRect);

            g.Clear(Color.Black);
            //	grab the height of the font
            SizeF  sf = g.MeasureString("0.0001%", Font);
            // Height of one text line, measured from a sample string; it reserves a label row
            // above and below the plot area.
            int  iFontHeight = (int)sf.Height;

            //	find our left origin, 50 pixels over from the left border
            int  iLeft = margin_x + 50;

            // With the designer size of 552 px, the width is 552 - 20 - 50 = 482 px, and the extra
            // 50 px on the left holds the dB labels.
            int  iWidth = picBox.Width - margin_x*2 - 50;				//	takeaway an extra 50 for when the graph is really compact.
            // Example: with a height of 287 px and a 13 px font, the height is 287 - 20 - 26 = 241
            // px, and the bottom grid line sits at 10 + 13 + 241 - 1 = 263.
            int  iHeight = picBox.Height - margin_y*2 - iFontHeight - iFontHeight;


            //	find our bottom limit for our tick marks and for placing 0
            int  iTickBottom = margin_y + iFontHeight + iHeight - 1;
            //	find our left placement of 0 on our x axis.
            int  iX0 = iLeft;

            //	put in 11 nice ticks for our x axis.
            double  iHeightStep;
            // Ten equal intervals give 11 vertical lines from the left edge to the right edge of
            // the plot; for 482 px that is one line every 48.2 px, truncated per line.
            iHeightStep = (double)(iWidth) / 10;
            int  y;
            int  i;
            for (i=0;i<11;i++)
            {
                y = iX0 + (int)(i*iHeightStep);
                g.DrawLine(Pens.Gray, y, iTickBottom, y, margin_y + iFontHeight);
            }
            //	put in the 0, we might as well hard code it.
            g.DrawString("0", Font, Brushes.White, (float)iX0, (float)iTickBottom+4,
                StringFormat.GenericDefault);


            //	put in the end point.
            string strMax = "max";
            try
            {
                // Throws NullReferenceException when no wave is set; the empty catch then keeps
                // the "max" placeholder.
                strMax = m_TDFDWave.TD_X_Max;
            }
            catch { }
            // Right-aligns the end label so that it ends at the right edge of the plot.
            g.DrawString( strMax, Font, System.Drawing.Brushes.White, 
                iX0+iWidth-(int)g.MeasureString(strMax, Font).Width, 
                (float)iTickBottom+4, StringFormat.GenericDefault);

            // Draws the total duration in yellow at the top right when a sample clock is set.
            DrawTime(g, strMax, iX0, iWidth);

            //	find the height step for our y axis, if we plot 0 to 6 6 is 1/6th
            //	of the way up
            double  iYValueHeightStep;
            // Six intervals, one per 10 dB label from -60 to 0; with 241 px each interval is about
            // 40.2 px.
            iYValueHeightStep = (double)(iHeight) / 6;
            string[]  strYValues = {"-60 dB", "-50 dB", "-40 dB", "-30 dB", "-20 dB", "-10 dB", "0 dB"};
            int  markerWidth=0;
            for (i=0;i<7;i++)
            {
                // Index 0 is the bottom line (-60 dB) and each step moves up, matching the order
                // of strYValues.
                y = iTickBottom - (int)(i*(iYValueHeightStep ));
                g.DrawLine(Pens.Gray, iX0, y, iX0+iWidth-1, y);
                markerWidth = (int)g.MeasureString(strYValues[i], Font).Width;
                g.DrawString(strYValues[i], Font,  Brushes.White, (float)iX0 - markerWidth,
                    (float)(y-iFontHeight/2),StringFormat.GenericDefault);
            }

            int  x;
            x = iX0;
            g.DrawString("Power", Font, Brushes.Green, (float)x, 
                (float)10, StringFormat.GenericDefault);

            // we need to ensure the object is empty.
            // when the tdfd sets, the waveform data is cleared
            // so then we crash since there is no data to plot.
            try
            {
                // The catch also covers a null m_TDFDWave, so the grid and labels still show
                // without a trace.
                if (m_TDFDWave.TD_Power == null) { return; }
            }
            catch { return; }
            
            // maxValue 0.0 and minValue m_MinValue clamp each power sample into the -60 to 0 dB
            // band drawn by the grid.
            Point[]  pts = this.calculateXY(m_TDFDWave.TD_Power, iX0, iTickBottom, 
                iWidth, iHeight, 0.0, m_MinValue);
            if (pts != null)
                g.DrawLines(Pens.Green, pts);
        }

        /// <summary>
        /// Converts the last x index in x_max to a duration: the sample count (index + 1) divided
        /// by the sample clock. Example: "999" with a clock of 1,000,000 gives 1000 / 1e6 = 0.001,
        /// formatted by the time control.
        /// </summary>
        private void DrawTime(Graphics g, string x_max, int baseX, int r_w)
        {
            if (this.m_sampleClock > 0.0)
            {
                // Stays -1 when x_max is not an invariant-culture integer, so the label is then
                // computed from -1 samples.
                int  x_unit = -1;
                try
                {
                    x_unit = int.Parse(x_max, System.Globalization.CultureInfo.InvariantCulture) + 1;
                }
                catch { }

                ShortTimeNumericControl ctrl = new ShortTimeNumericControl();
                ctrl.Precision = 2;
                ctrl.Value = 0;
                // A decimal division; a clock too large or too small for decimal would make the
                // cast throw, and nothing here catches it.
                ctrl.Value = (decimal)(x_unit) / (decimal)(this.m_sampleClock);
                string strTIme = ctrl.Text;

                SizeF sf_time = g.MeasureString(strTIme, Font);
                // Right-aligned to the plot's right edge, plus 2 px, on the same row as the plot
                // title.
                g.DrawString(strTIme, Font, System.Drawing.Brushes.Yellow, (float)(baseX + r_w - (int)sf_time.Width) + 2,
                    (float)10, StringFormat.GenericDefault);
            }
        }


        /// <summary>
        /// Draws frequency-domain power from 0 down to -120 dB with a span label at the bottom
        /// right and a center label at the top middle.
        /// </summary>
        private void m_PlotSpectrum(PictureBox picBox, Graphics g)
        {
            Rectangle picRect = new Rectangle(0, 0, picBox.Width, picBox.Height);
            g.SetClip(picRect);

            g.Clear(Color.Black);

            try
            {
                // Taken once per paint; a missing wave or a failing getter leaves the cached array
                // null.
                m_spectrumPlot = m_TDFDWave != null ? m_TDFDWave.FD_Power : null;
            }
            catch
            {
                m_spectrumPlot = null;
            }

            //	grab the height of the font
            SizeF sf = g.MeasureString("0.0001%", Font);
            int iFontHeight = (int)sf.Height;

            //	find our left origin, 50 pixels over from the left border
            int iLeft = margin_x + 50;

            int iWidth = picBox.Width - margin_x*2 - 50;				//	takeaway an extra 50 for when the graph is really compact.
            int iHeight = picBox.Height - margin_y*2 - iFontHeight - iFontHeight;


            //	find our bottom limit for our tick marks and for placing 0
            int iTickBottom = margin_y + iFontHeight + iHeight - 1;
            //	find our left placement of 0 on our x axis.
            int iX0 = iLeft;

            //	put in 11 nice ticks for our x axis.
            double iWidthStep;
            iWidthStep = (double)(iWidth) / 10;
            int x;
            int i;
            for (i=0;i<11;i++)
            {
                x = iX0 + (int)(i*iWidthStep);
                g.DrawLine(Pens.Gray, x, iTickBottom, x, margin_y + iFontHeight);
            }
            //	put in the ending point of bandwidth
     
            string strSPan = "Span - Hz";
            try
            {
                // Concatenating a null span gives just "Span ", so the placeholder text is
                // replaced even without a value.
                strSPan = "Span " + m_freqSpan;
            }
            catch { ;}
            g.DrawString(strSPan, Font, System.Drawing.Brushes.White, 
                (float)iX0 + iWidth - (int)g.MeasureString(strSPan, Font).Width, 
                (float)iTickBottom+4, StringFormat.GenericDefault);


            //	find the height step for our y axis, if we plot 0 to 6 6 is 1/6th
            //	of the way up
            double iYValueHeightStep;
            // Six intervals of 20 dB each, from -120 at the bottom to 0 at the top.
            iYValueHeightStep = (double)(iHeight) / 6;
            string[] strYValues = {"-120dB","-100dB", "-80 dB", "-60 dB", "-40 dB", "-20 dB", "0 dB"};
            int markerWidth=0;
            for (i=0;i<7;i++)
            {
                int  y;
                y = iTickBottom - (int)(i*(iYValueHeightStep ));
                g.DrawLine(Pens.Gray, iX0, y, iX0+iWidth-1, y);
                markerWidth = (int)g.MeasureString(strYValues[i], Font).Width;
                g.DrawString(strYValues[i], Font,  Brushes.White, (float)iX0 - markerWidth,
                    (float)(y-iFontHeight/2),StringFormat.GenericDefault);
            }

            x = iX0;
            string strCenter = "Center - Hz";
            try
            {
                // The center label shows the OffsetFrequency value; CentralFrequency is not read
                // here.
                strCenter = "Center " + m_offsetFrequency;
            }
            catch { ;}
            g.DrawString("Spectrum", Font, Brushes.Green, (float)x, (float)10, StringFormat.GenericDefault);
            // Centers the label on the fifth vertical line, the middle of the 11; the step is
            // truncated before it is multiplied by 5.
            g.DrawString(strCenter, Font, Brushes.Green, (float)x + ((int)iWidthStep) * 5 - g.MeasureString(strCenter, Font).Width/2, (float)10, StringFormat.GenericDefault);

            // if the spectrum was empty, it would crash. 
            try
            {
                // Reads FD_Power again instead of the cached array, so a missing wave or spectrum
                // ends the paint after the grid.
                if (m_TDFDWave == null || m_TDFDWave.FD_Power == null) { return; }
            }
            catch  { return; }

            // Samples above 0 dB or below -120 dB are clamped to the top or bottom grid line.
            Point[]  pts = this.calculateXY(this.m_spectrumPlot, iX0, iTickBottom, 
                iWidth, iHeight, 0.0, -120);
            if (pts != null)
                g.DrawLines(Pens.Green, pts);
        }

        /// <summary>
        /// Draws I (blue) and Q (salmon) on two separate graphs, one above the other, each spanning
        /// -1 to +1 and sharing the x axis.
        /// </summary>
        private void m_PlotIandQ(PictureBox picBox, Graphics g)
        {
            Rectangle picRect = new Rectangle(0, 0, picBox.Width, picBox.Height);
            g.SetClip(picRect);

            g.Clear(Color.Black);
            //	grab the height of the font
            SizeF sf = g.MeasureString("0.0001%", Font);
            int iFontHeight = (int)sf.Height;

            //	find our left origin, 50 pixels over from the left border
            int iLeft = margin_x + 50;

            // The same 482 px width as the other plots at the designer size.
            int iWidth = picBox.Width - margin_x*2 - 50;				//	takeaway an extra 50 for when the graph is really compact.
            //	since we're plotting two graphs, take away one more iFontHeight to make room between them.
            int iHeight = picBox.Height - margin_y*2 - iFontHeight - iFontHeight - iFontHeight;

            int iHalfGraphHeight = iHeight / 2;

            //	find our bottom limit for placing 0
            int iTickBottom = margin_y + iFontHeight + iHeight - 1 + iFontHeight;
            //	bottom of the I graph and bottom of the Q graph
            int iIBottom = iTickBottom - iHalfGraphHeight - iFontHeight;
            // The Q graph ends on the same bottom line as the x-axis labels.
            int iQBottom = iTickBottom;
            //	find our left placement of 0 on our x axis.
            int iX0 = iLeft;

            //	put in 11 nice ticks for our x axis.
            double iWidthStep;
            // Both graphs get the same 11 vertical lines, each spanning only its own half-height.
            iWidthStep = (double)(iWidth) / 10;
            int x;
            int i;
            for (i=0;i<11;i++)
            {
                x = iX0 + (int)(i*iWidthStep);
                //	lines of the first graph
                g.DrawLine(Pens.Gray, x, iIBottom, x, iIBottom - iHalfGraphHeight);
                //	lines of the second graph
                g.DrawLine(Pens.Gray, x, iQBottom, x, iQBottom - iHalfGraphHeight);
            }
            //	put in the 0, we might as well hard code it.
            g.DrawString("0", Font, Brushes.White, (float)iX0, (float)iTickBottom+4,
                StringFormat.GenericDefault);

            //	put in the end point.
            string strMax = "max";
            try
            {
                strMax = m_TDFDWave.TD_X_Max;
            }
            catch
            {
            }
            g.DrawString(strMax, Font, System.Drawing.Brushes.White, 
                (float)iX0 + iWidth - (int)g.MeasureString(strMax, Font).Width, 
                (float)iTickBottom+4, StringFormat.GenericDefault);

            DrawTime(g, strMax, iX0, iWidth);

            //	find the height step for our y axis, if we plot -1 to 1 the bottom is -1, the middle is 0 and the top is 1
            double  iYValueHeightStep;
            // Two steps per graph place -1 at the bottom, 0 in the middle and +1 at the top; 114
            // px gives 57 px per step.
            iYValueHeightStep = (double)(iHalfGraphHeight) / 2;
            string[] strYValues = {"-1","0", "1"};
            int markerWidth=0;
            for (i=0;i<3;i++)
            {
                int  yI;
                int  yQ;
                // Both graphs use the same step, so their -1, 0 and +1 lines line up.
                yI = iIBottom - (int)(i*(iYValueHeightStep) );
                yQ = iQBottom - (int)(i*(iYValueHeightStep) );
                //	first graph marker lines
                g.DrawLine(Pens.Gray, iX0, yI, iX0+iWidth-1, yI);
                //	second graph marker lines
                g.DrawLine(Pens.Gray, iX0, yQ, iX0+iWidth-1, yQ);
                //	label the left side of both graphs
                markerWidth = (int)g.MeasureString(strYValues[i], Font).Width;
                g.DrawString(strYValues[i], Font,  Brushes.White, (float)iX0 - markerWidth,
                    (float)(yI-iFontHeight/2),StringFormat.GenericDefault);
                g.DrawString(strYValues[i], Font,  Brushes.White, (float)iX0 - markerWidth,
                    (float)(yQ-iFontHeight/2),StringFormat.GenericDefault);
            }

            // Puts the "I" and "Q" tags left of the dB label column, vertically centred on each
            // graph.
            x = iX0-(int)g.MeasureString("QQQQ", Font).Width;
            g.DrawString("I", Font, Brushes.Blue, (float)x, (float)(iIBottom - iHalfGraphHeight/2 - iFontHeight/2), StringFormat.GenericDefault);
            g.DrawString("Q", Font, Brushes.Salmon, (float)x, (float)(iQBottom - iHalfGraphHeight/2 - iFontHeight/2), StringFormat.GenericDefault);

            // we need to ensure the object is empty.
            // when the tdfd sets, the waveform data is cleared
            // so then we crash since there is no data to plot.
            try
            {
                // Both channels must be present; if either is null, or the wave itself is missing,
                // no trace is drawn on either graph.
                if (m_TDFDWave.TD_I_Signal == null || m_TDFDWave.TD_Q_Signal == null) { return; }
            }
            catch { return; }
            
            Point[]  pts = this.calculateXY(m_TDFDWave.TD_I_Signal, iX0, iIBottom, iWidth, iHalfGraphHeight
                , 1.0, -1.0);
            if (pts != null)
                g.DrawLines(Pens.Blue, pts);
            pts = this.calculateXY(m_TDFDWave.TD_Q_Signal, iX0, 
                iQBottom, iWidth, iHalfGraphHeight, 1.0, -1.0);
            if (pts != null)
                g.DrawLines(Pens.Salmon, pts);
        }

        /// <summary>
        /// Draws I (blue) and Q (salmon) over each other on one graph from -1 to +1, with an "I+Q"
        /// title drawn in three colours.
        /// </summary>
        private void m_PlotIorQ(PictureBox picBox, Graphics g)
        {
            Rectangle picRect = new Rectangle(0, 0, picBox.Width, picBox.Height);
            g.SetClip(picRect);

            g.Clear(Color.Black);
            //	grab the height of the font
            SizeF sf = g.MeasureString("0.0001%", Font);
            int iFontHeight = (int)sf.Height;

            //	find our left origin, 50 pixels over from the left border
            int iLeft = margin_x + 50;

            int iWidth = picBox.Width - margin_x*2 - 50;				//	takeaway an extra 50 for when the graph is really compact.
            // Same single-graph layout as the power plot: the plot area minus one label row above
            // and one below.
            int iHeight = picBox.Height - margin_y*2 - iFontHeight - iFontHeight;


            //	find our bottom limit for our tick marks and for placing 0
            int iTickBottom = margin_y + iFontHeight + iHeight - 1;
            //	find our left placement of 0 on our x axis.
            int iX0 = iLeft;

            //	put in 11 nice ticks for our x axis.
            double iWidthStep;
            iWidthStep = (double)(iWidth) / 10;
            int x;
            int i;
            for (i=0;i<11;i++)
            {
                x = iX0 + (int)(i*iWidthStep);
                g.DrawLine(Pens.Gray, x, iTickBottom, x, margin_y + iFontHeight);
            }
            //	put in the 0, we might as well hard code it.
            g.DrawString("0", Font, Brushes.White, (float)iX0, (float)iTickBottom+4,
                StringFormat.GenericDefault);


            //	put in the end point.
            string strMax = "max";
            try
            {
                strMax = m_TDFDWave.TD_X_Max;
            }
            catch
            {
            }

            g.DrawString(strMax, Font, System.Drawing.Brushes.White, (float)iX0 + iWidth - (int)g.MeasureString(strMax, Font).Width,
                (float)iTickBottom + 4, StringFormat.GenericDefault);

            DrawTime(g, strMax, iX0, iWidth);

            //	find the height step for our y axis, if we plot -1 to 1, 1 is at the top, -1 is at the bottom.
            double iYValueHeightStep;
            // Four intervals of 0.5, from -1 at the bottom through 0 in the middle to +1 at the
            // top.
            iYValueHeightStep = (double)(iHeight) / 4;
            string[] strYValues = {"-1","-0.5", "0", "+0.5", "+1"};
            int markerWidth=0;
            for (i=0;i<5;i++)
            {
                int y;
                y = iTickBottom - (int)(i*(iYValueHeightStep ));
                g.DrawLine(Pens.Gray, iX0, y, iX0+iWidth-1, y);
                markerWidth = (int)g.MeasureString(strYValues[i], Font).Width;
                g.DrawString(strYValues[i], Font,  Brushes.White, (float)iX0 - markerWidth,
                    (float)(y-iFontHeight/2),StringFormat.GenericDefault);
            }

            x = iX0;
            // Each part of the title is placed after the measured width of the text before it, so
            // "I", "+" and "Q" sit side by side in their trace colours.
            g.DrawString("I", Font, Brushes.Blue, (float)x, (float)10, StringFormat.GenericDefault);
            g.DrawString("+", Font, Brushes.Green, (float)(x+(int)g.MeasureString("I", Font).Width), (float)10, StringFormat.GenericDefault);
            g.DrawString("Q", Font, Brushes.Salmon, (float)(x+(int)g.MeasureString("I+", Font).Width), (float)10, StringFormat.GenericDefault);

            // we need to ensure the object is empty.
            // when the tdfd sets, the waveform data is cleared
            // so then we crash since there is no data to plot.
            try
            {
                // As in the stacked plot, both channels are needed before either trace is drawn.
                if (m_TDFDWave.TD_I_Signal == null || m_TDFDWave.TD_Q_Signal == null) { return; }
            }
            catch { return; }
            
            // Q is drawn after I, so where the traces overlap the salmon Q line is on top.
            Point[]  pts = this.calculateXY(m_TDFDWave.TD_I_Signal, iX0, iTickBottom, iWidth, iHeight
                , 1.0, -1.0);
            if (pts != null)
                g.DrawLines(Pens.Blue, pts);

            pts = this.calculateXY(m_TDFDWave.TD_Q_Signal, iX0, iTickBottom, iWidth, iHeight
                , 1.0, -1.0);
            if (pts != null)
                g.DrawLines(Pens.Salmon, pts);
        }

        /// <summary>
        /// Maps samples to pixels: sample i goes to x = baseX + i * width / (length - 1), and its
        /// value, clamped into [minValue, maxValue], rises from baseY by (value - minValue) *
        /// height / (maxValue - minValue). Returns null for an empty array; callers check data for
        /// null before calling.
        /// </summary>
        private Point[] calculateXY( double[] data, int baseX, int baseY, double width, double height, double maxValue, double minValue)
        {
            //	length is our number of points, so it's also our multiplier for our width
            int  length = data.Length;
            // An empty array gives no points, and the callers then skip DrawLines.
            if (length <= 0)
                return null;
            //	since we're going to <width> pixels, we need to know our step
            double  xStep = (double)(width) / (length-1);
            //	since we're going to <height> pixel from <minValue> to <maxValue>, we need to find our multiplier
            double  yStep = (double)(height) / (maxValue - minValue);
            int  i;
            //	our return array
            Point[]  returnPoint = new Point[length];
            double  dataValue;
            // Example: 5 samples, width 400, height 120, range -60 to 0 gives xStep 100 and yStep
            // 2; a value of -30 lands at x = baseX + 100 * i and y = baseY - 60, and a value of +5
            // is clamped to 0, giving baseY - 120.
            for (i=0;i<length;i++)
            {
                dataValue = data[i];
                if (dataValue > maxValue)
                    dataValue = maxValue;
                else if (dataValue < minValue)
                    dataValue = minValue;
                //	Our x = i * xStep + baseX
                //	our y = baseY - (dataValue - minValue) * yStep
                returnPoint[i] = new Point(baseX + (int)(i * xStep), baseY - (int)((dataValue - minValue)*yStep));
            }
            // Pixel positions are truncated toward zero, so consecutive samples can share a column
            // when there are more samples than pixels.
            return returnPoint;
        }

		#endregion

        #region màn hình resize thay đổi kích thước.
        /// <summary>
        /// Repaints the plot after a splitter move so that it matches the new size.
        /// </summary>
        private void splitter1_SplitterMoved(object sender, SplitterEventArgs e)
        {
            this.m_PlotPictureBox.Refresh();
        }
        #endregion
    }
}
