namespace SignalStudio.PATest.Models
{
    partial class PlotCommonControl
    {
        private System.ComponentModel.Container components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        private void InitializeComponent()
        {
            this.panelBackGround = new System.Windows.Forms.Panel();
            this.ccdfPlotFrom1 = new CcdfPlotFrom();
            this.panelBackGround.SuspendLayout();
            this.SuspendLayout();
            // 
            // panelBackGround
            // 
            this.panelBackGround.AutoSize = true;
            this.panelBackGround.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.panelBackGround.Controls.Add(this.ccdfPlotFrom1);
            this.panelBackGround.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panelBackGround.Location = new System.Drawing.Point(0, 0);
            this.panelBackGround.Name = "panelBackGround";
            this.panelBackGround.Size = new System.Drawing.Size(387, 235);
            this.panelBackGround.TabIndex = 0;
            // 
            // ccdfPlotFrom1
            // 
            this.ccdfPlotFrom1.AutoSize = true;
            this.ccdfPlotFrom1.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.ccdfPlotFrom1.CCDFPlotter = null;
            this.ccdfPlotFrom1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.ccdfPlotFrom1.GaussPlotFlag = true;
            this.ccdfPlotFrom1.Location = new System.Drawing.Point(0, 0);
            this.ccdfPlotFrom1.Name = "ccdfPlotFrom1";
            this.ccdfPlotFrom1.RefPlotFlag = false;
            this.ccdfPlotFrom1.Size = new System.Drawing.Size(387, 235);
            this.ccdfPlotFrom1.TabIndex = 0;
            // 
            // PlotCommonControl
            // 
            this.Controls.Add(this.panelBackGround);
            this.Name = "PlotCommonControl";
            this.Size = new System.Drawing.Size(387, 235);
            this.panelBackGround.ResumeLayout(false);
            this.panelBackGround.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.Panel panelBackGround;
        private CcdfPlotFrom ccdfPlotFrom1;
    }
}
