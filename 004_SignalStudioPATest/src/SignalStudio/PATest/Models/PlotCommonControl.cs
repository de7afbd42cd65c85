/*
 * Hosts a CCDF plot form and two CCDF calculators, at slots 0 and 1. SetPlot computes a
 * distribution into one slot from a waveform and its marker bytes. DrawPlot hands both slots to
 * the plot form and redraws. ClearPlot swaps in a fresh plot form and empties the slots.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace SignalStudio.PATest.Models
{
    public partial class PlotCommonControl : UserControl
    {

        public PlotCommonControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The plot is repainted after a splitter move so it fills its new size.
        /// </summary>
        private void splitter1_SplitterMoved(object sender, SplitterEventArgs e)
        {
            ccdfPlotFrom1.Refresh();
        }

        public void ClearCCDF()
        {
            ccdfins = new SignalStudio.PATest.Engine.CCDFCal[2];
        }

        public void SetPlot(Complex[] waveform, byte[] mkrs, int index)
        {
            // Waveforms that are null, shorter than 10 samples, or almost silent (peak magnitude
            // below 1e-7) are ignored; so are slot indexes above 1.
            if (waveform == null || waveform.Length < 10)
                return;
            if (index > 1)
                return;
            double maxAbs = waveform.MaxAbs();
            if (maxAbs < 1e-7)
                return;

            // Each slot's calculator is created on first use and reused afterwards; ClearCCDF and
            // ClearPlot drop both.
            if (ccdfins[index] == null)
            {
                ccdfins[index] = new SignalStudio.PATest.Engine.CCDFCal();
            }
            ccdfins[index].calculateCCDF(waveform, mkrs, 20);
        }

        public void DrawPlot(double evm)
        {
            if (ccdfins == null)
                return;
            ccdfPlotFrom1.CCDFPlotter = ccdfins;
            ccdfPlotFrom1.DeltaEvm = evm;
            ccdfPlotFrom1.redraw();
        }

        public void ClearPlot()
        {
            // The old plot form is removed and replaced by a new one that copies its plotter
            // reference, docking, position, name, size and tab order, so the layout stays the
            // same.
            this.panelBackGround.Controls.Remove(this.ccdfPlotFrom1);
            CcdfPlotFrom ccdfPlot1 = new CcdfPlotFrom();
            ccdfPlot1.CCDFPlotter = this.ccdfPlotFrom1.CCDFPlotter;
            ccdfPlot1.Dock = this.ccdfPlotFrom1.Dock;
            ccdfPlot1.Location = this.ccdfPlotFrom1.Location;
            ccdfPlot1.Name = this.ccdfPlotFrom1.Name;
            ccdfPlot1.Size = this.ccdfPlotFrom1.Size;
            ccdfPlot1.TabIndex = this.ccdfPlotFrom1.TabIndex;

            this.ccdfPlotFrom1 = ccdfPlot1;

            this.panelBackGround.Controls.Add(this.ccdfPlotFrom1);

            // Both slots are emptied after the swap, so the next SetPlot creates new calculators.
            ccdfins = new SignalStudio.PATest.Engine.CCDFCal[2];
            this.Refresh();
        }

        ///<summary>
        /// Draw CCDF plot - COMP Path
        /// </summary>
        public CcdfPlotFrom CcdfPlotFrom1
        {
            get { return ccdfPlotFrom1; }
            set { ccdfPlotFrom1 = value; }
        }
        TDFDWave waveins = new TDFDWave();
        /// <summary>
        /// Two slots, matching the index limit checked in SetPlot.
        /// </summary>
        private SignalStudio.PATest.Engine.CCDFCal[] ccdfins = new SignalStudio.PATest.Engine.CCDFCal[2];

        public override void Refresh()
        {
            base.Refresh();
        }

    }
}
