/*
 * Per-band DPD extraction settings: a memory order and a nonlinear order, each kept in an
 * Int32Setting and exposed through a property that forwards to its Value.
 */
using System;

using System.Reflection;

namespace SignalStudio.MultiBandPATest.Models
{
    [Obfuscation(Exclude = true)]
    public class DpdExtractionModel : ModelBase
    {
        const string cat = "";
        /// <summary>
        /// Memory Order starts at 4 and Nonlinear Order at 5. DigitalPredistortionModel.Couple
        /// switches the visibility of both.
        /// </summary>
        public Int32Setting MemoryOrderSetting = new Int32Setting("MemoryOrder").Init(4, 0, 20).Text("Memory Order", cat, string.Empty).DisplayIndex(10);
        public Int32Setting NonlinearOrderSetting = new Int32Setting("NonlinearOrder").Init(5, 1, 20).Text("Nonlinear Order", cat, string.Empty).DisplayIndex(20);
        #region Properties
        /// <summary>
        /// Gets or sets the MemoryOrder
        /// </summary>
        public int MemoryOrder
        {
            get { return this.MemoryOrderSetting.Value; }
            set { this.MemoryOrderSetting.Value = value; }
        }

        /// <summary>
        /// Gets or sets the NonlinearOrder
        /// </summary>
        public int NonlinearOrder
        {
            get { return this.NonlinearOrderSetting.Value; }
            set { this.NonlinearOrderSetting.Value = value; }
        }
        #endregion
    }
}
