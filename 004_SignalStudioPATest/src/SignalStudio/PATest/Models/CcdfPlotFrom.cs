using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using SignalStudio.PATest.Engine;

namespace SignalStudio.PATest.Models
{
    /// <summary>
    /// Draws the CCDF curves of waveforms: the probability (%) that the instantaneous power is higher than
    /// the average power by more than x dB, x from 0 to 20 dB, as CCDFCal calculates them. Optional curves:
    /// the CCDF of Gaussian noise, and a reference trace kept when RefPlotFlag is turned on.
    /// </summary>
    public class CcdfPlotFrom : UserControl
    {
        #region Fields

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.PictureBox m_PlotPictureBox;

        // Spacing information for plot.
        private const int margin_x = 10;		// Left and right margins of the drawing area.
        private const int margin_y = 10;		// Top and bottom margins of the drawing area.
        private const int label_width = 60;		// Width of the vertical axis labels.
        private const int legend_gap = 10;		// Space between the legends of the title line.

        // The ranges of values in the plot: x in dB above the average power, y as 10*log10(percent).
        private const double m_MaxDb = 20;
        /// <summary>
        /// 20 = 10*log10(100). The grid labels six decades below this, 10 units each, so the curves
        /// match the labels only when m_MinValue is 60 below.
        /// </summary>
        private const double m_MaxValue = 20;	// 100 %
        private const double m_MinValue = CCDFCal.minCCDF_Scale;	// 0.0001 %

        /// <summary>
        /// Colors cycle every four drawn curves.
        /// </summary>
        private static readonly Brush[] m_CurveBrushes = { Brushes.Yellow, Brushes.Cyan, Brushes.Magenta, Brushes.Orange };

        private CCDFCal[] m_CCDFPlotter;
        private bool m_GaussPlotFlag;
        private bool m_RefPlotFlag;
        private double[][] m_RefCurves;
        /// <summary>
        /// The value -1 hides the delta EVM text until a value is set.
        /// </summary>
        private double m_DeltaEvm = -1;

        #endregion

        #region Constructors

        public CcdfPlotFrom()
        {
            InitializeComponent();
        }

        #endregion

        #region Properties

        /// <summary>
        /// The CCDF calculations to draw, one curve each; null items are skipped.
        /// </summary>
        public CCDFCal[] CCDFPlotter
        {
            get { return m_CCDFPlotter; }
            set { m_CCDFPlotter = value; }
        }

        /// <summary>
        /// Draws the CCDF of Gaussian noise (100 % * exp(-P/Pavg)) as a reference line.
        /// </summary>
        public bool GaussPlotFlag
        {
            get { return m_GaussPlotFlag; }
            set
            {
                m_GaussPlotFlag = value;
                redraw();
            }
        }

        /// <summary>
        /// Turning it on keeps the curves drawn now as the reference trace and draws it with the next ones;
        /// turning it off removes the reference trace.
        /// </summary>
        public bool RefPlotFlag
        {
            get { return m_RefPlotFlag; }
            set
            {
                // The capture happens only on the switch from off to on, so setting true again
                // keeps the earlier reference. ToArray runs the iterator now, so later changes to
                // CCDFPlotter do not alter which curves the reference holds.
                if (value && !m_RefPlotFlag)
                {
                    m_RefCurves = CurrentCurves().ToArray();
                }
                else if (!value)
                {
                    m_RefCurves = null;
                }
                m_RefPlotFlag = value;
                redraw();
            }
        }

        /// <summary>
        /// Delta EVM between the PA output and its reference (ratio, 0.01 = 1 %); a negative value is not shown.
        /// </summary>
        public double DeltaEvm
        {
            get { return m_DeltaEvm; }
            // Unlike the flags, setting this does not repaint; call redraw afterwards.
            set { m_DeltaEvm = value; }
        }

        #endregion

        #region Public Methods

        public void redraw()
        {
            // Refresh repaints at once through m_PlotPictureBox_Paint.
            m_PlotPictureBox.Refresh();
        }

        #endregion

        #region Component Designer generated code

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.m_PlotPictureBox = new System.Windows.Forms.PictureBox();
            ((System.ComponentModel.ISupportInitialize)(this.m_PlotPictureBox)).BeginInit();
            this.SuspendLayout();
            // 
            // m_PlotPictureBox
            // 
            this.m_PlotPictureBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.m_PlotPictureBox.Location = new System.Drawing.Point(0, 0);
            this.m_PlotPictureBox.Name = "m_PlotPictureBox";
            this.m_PlotPictureBox.Size = new System.Drawing.Size(387, 235);
            this.m_PlotPictureBox.TabIndex = 0;
            this.m_PlotPictureBox.TabStop = false;
            this.m_PlotPictureBox.Paint += new System.Windows.Forms.PaintEventHandler(this.m_PlotPictureBox_Paint);
            // 
            // CcdfPlotFrom
            // 
            this.Controls.Add(this.m_PlotPictureBox);
            this.Name = "CcdfPlotFrom";
            this.Size = new System.Drawing.Size(387, 235);
            ((System.ComponentModel.ISupportInitialize)(this.m_PlotPictureBox)).EndInit();
            this.ResumeLayout(false);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// The curves of the waveforms now set, each the marker-gated CCDF (10*log10(percent)).
        /// </summary>
        private IEnumerable<double[]> CurrentCurves()
        {
            if (m_CCDFPlotter == null)
                yield break;
            foreach (CCDFCal ccdf in m_CCDFPlotter)
            {
                // Only CurveData[1] is drawn. Items without it are skipped, the same test the
                // paint loop uses.
                if (ccdf != null && ccdf.CurveData != null && ccdf.CurveData.Length > 1 && ccdf.CurveData[1] != null)
                    yield return ccdf.CurveData[1];
            }
        }

        private void m_PlotPictureBox_Paint(object sender, System.Windows.Forms.PaintEventArgs e)
        {
            m_PlotCCDF((PictureBox)sender, e.Graphics);
        }

        private void m_PlotCCDF(System.Windows.Forms.PictureBox picBox, System.Drawing.Graphics g)
        {
            Rectangle rect = new Rectangle(0, 0, picBox.Width, picBox.Height);
            g.SetClip(rect);
            g.Clear(Color.Black);

            // Determine the size of the drawing area.   
            double txtHeight = g.MeasureString("0.0001%", this.Font).Height; // the letter height is the same as the yLine height.
            // One text line is kept above the plot for the title and one below for the dB labels.
            // With the default 387 x 235 size and 13 px text: width = 387 - 20 - 60 = 307 and
            // height = 235 - 20 - 26 = 189.
            int yLine = (int)txtHeight;
            int baseX = margin_x + label_width;
            int width = picBox.Width - 2 * margin_x - label_width;
            int height = picBox.Height - 2 * margin_y - yLine - yLine;
            int baseY = margin_y + yLine + height - 1; // On horizon line
            // An area this small draws only the black background.
            if (width < 10 || height < 10)
                return;

            // Draw vertical grid lines: 2 dB per division.
            double xLine = width / 10.0;
            // Ten divisions over 0..20 dB, so each one is 2 dB.
            for (int i = 0; i <= 10; i++)
            {
                int x1 = baseX + (int)(i * xLine);
                g.DrawLine(Pens.Gray, x1, baseY, x1, margin_y + yLine);
            }
            g.DrawString("0 dB", Font, Brushes.White, baseX, baseY + 4);
            string xMax = m_MaxDb.ToString("0", CultureInfo.InvariantCulture) + " dB";
            g.DrawString(xMax, Font, Brushes.White, baseX + width - (int)g.MeasureString(xMax, this.Font).Width, baseY + 4);

            // Draw horizontal grid lines: one decade per division.
            double yLine2 = height / 6.0;
            String[] labels = { "0.0001%", "0.001%", "0.01%", "0.1%", "1%", "10%", "100%" };
            // Six divisions of one decade each, from 0.0001 % at the bottom to 100 % at the top.
            for (int i = 0; i <= 6; i++)
            {
                int y1 = baseY - (int)(i * yLine2);
                g.DrawLine(Pens.Gray, baseX, y1, baseX + width - 1, y1);
                int width2 = (int)g.MeasureString(labels[i], Font).Width;
                // Labels are right-aligned against the plot and centered on their grid line.
                g.DrawString(labels[i], Font, Brushes.White, baseX - width2, y1 - yLine / 2);
            }

            // Draw the title line: the legend of each curve with its peak to average ratio, and delta EVM.
            float xText = baseX;
            // Legends go left to right; each one moves xText on by its width plus legend_gap.
            g.DrawString("CCDF", Font, Brushes.Green, xText, margin_y);
            xText += g.MeasureString("CCDF", Font).Width + legend_gap;

            if (m_GaussPlotFlag)
            {
                g.DrawString("Gaussian", Font, Brushes.Gray, xText, margin_y);
                xText += g.MeasureString("Gaussian", Font).Width + legend_gap;
                // Drawn before the waveform curves, so those paint over it.
                g.DrawLines(Pens.Gray, calculateXY(GaussianCurve(), baseX, baseY, width, height));
            }

            if (m_RefPlotFlag && m_RefCurves != null)
            {
                g.DrawString("Ref", Font, Brushes.White, xText, margin_y);
                xText += g.MeasureString("Ref", Font).Width + legend_gap;
                using (Pen refPen = new Pen(Color.White) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash })
                {
                    foreach (double[] curve in m_RefCurves)
                    {
                        Point[] refPoints = calculateXY(curve, baseX, baseY, width, height);
                        if (refPoints != null)
                            g.DrawLines(refPen, refPoints);
                    }
                }
            }

            // index counts drawn curves only, so legend numbers and colors skip null items.
            int index = 0;
            if (m_CCDFPlotter != null)
            {
                foreach (CCDFCal ccdf in m_CCDFPlotter)
                {
                    if (ccdf == null || ccdf.CurveData == null || ccdf.CurveData.Length < 2 || ccdf.CurveData[1] == null)
                        continue;
                    Brush brush = m_CurveBrushes[index % m_CurveBrushes.Length];
                    // The PAR shown is PeakRatio[1], the same index as the drawn CurveData[1].
                    string legend = string.Format(CultureInfo.InvariantCulture, "#{0} PAR {1:0.00} dB", index + 1, ccdf.PeakRatio[1]);
                    g.DrawString(legend, Font, brush, xText, margin_y);
                    xText += g.MeasureString(legend, Font).Width + legend_gap;

                    Point[] points = calculateXY(ccdf.CurveData[1], baseX, baseY, width, height);
                    if (points != null)
                    {
                        using (Pen pen = new Pen(brush))
                            g.DrawLines(pen, points);
                    }
                    index++;
                }
            }

            if (m_DeltaEvm >= 0)
            {
                // A value of 0.0123 shows as "ΔEVM 1.230 %", right-aligned on the title line.
                string evm = string.Format(CultureInfo.InvariantCulture, "\u0394EVM {0:0.000} %", m_DeltaEvm * 100);
                g.DrawString(evm, Font, Brushes.Green, baseX + width - (int)g.MeasureString(evm, this.Font).Width, margin_y);
            }
        }

        /// <summary>
        /// CCDF of complex Gaussian noise, in the resolution of CCDFCal (20 points per dB).
        /// </summary>
        private static double[] GaussianCurve()
        {
            // For this noise, P/Pavg is exponential, so the chance of exceeding x dB is
            // exp(-10^(x/10)). The curve has 401 points. At 0 dB it is 100*exp(-1) = 36.8 %, or
            // 15.66 on the log scale; at 10 dB it is 0.00454 %. Values below 0.0001 % are set to
            // m_MinValue.
            const int resolution = 20;
            int count = (int)(resolution * m_MaxDb) + 1;
            double[] curve = new double[count];
            for (int i = 0; i < count; i++)
            {
                double percent = 100.0 * Math.Exp(-Math.Pow(10, (double)i / resolution / 10));
                curve[i] = percent < 0.0001 ? m_MinValue : 10 * Math.Log10(percent);
            }
            return curve;
        }

        /// <summary>
        /// Curve points i = 0 .. n-1 spread over 0 .. 20 dB; values (10*log10(percent)) over 100 % .. 0.0001 %.
        /// </summary>
        private System.Drawing.Point[] calculateXY(double[] data, int baseX, int baseY, double width, double height)
        {
            // Determine how much data there is.
            int count = data.Length;
            // A single point cannot form a line; callers skip the null.
            if (count <= 1)
                return null;
            Point[] points = new Point[count];

            // Determine horizontal and vertical ratios.
            double xRatio = width / (count - 1);
            // Point i lands at i * width/(count-1), so 401 points over 307 px step 0.77 px. Values
            // are clamped to the plot range, so out-of-range points sit on the top or bottom edge.
            double yRatio = height / (m_MaxValue - m_MinValue);

            // Draw the data.
            for (int i = 0; i < count; i++)
            {
                double val = data[i];
                if (val > m_MaxValue)
                    val = m_MaxValue;
                if (val < m_MinValue)
                    val = m_MinValue;
                points[i].X = baseX + (int)(i * xRatio);
                // Y grows downward, so the offset is subtracted from the bottom line baseY;
                // m_MaxValue lands height pixels above it.
                points[i].Y = baseY - (int)((val - m_MinValue) * yRatio);
            }
            return points;
        }

        #endregion
    }
}
