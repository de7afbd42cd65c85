/*
 * Settings model for the digital predistortion block. Each value lives in a Setting object created
 * with its default and display text, and each property reads or writes that object's Value. The
 * model holds an enabled flag, a sample rate, an algorithm type, a collection of per-band
 * DpdExtractionModel entries and a hidden math-script model. Couple sets the visibility of the
 * per-band order settings from the chosen algorithm. The two Export methods check the file name
 * and delete any existing file at that path.
 */
using System;
using System.Windows;
using System.IO;

namespace SignalStudio.MultiBandPATest.Models
{
    public class DigitalPredistortionModel : ModelBase
    {
        /// <summary>
        /// Category labels passed to Text(); catGeneral groups the sample rate and the algorithm
        /// setting.
        /// </summary>
        const string catGeneral = "1. General";
        const string catBand1 = "2. Band 1 Model";
        const string catBand2 = "3. Band 2 Model";
        const double DefaultSampleRate = 20e6;
        #region Settings
        /// <summary>
        /// Enabled defaults to true and is hidden with Visible(false);
        /// DualbandDpdMathScriptModelSetting below is hidden the same way.
        /// </summary>
        public BoolSetting EnabledSetting = new BoolSetting("Enabled").Init(true).Visible(false);
        /// <summary>
        /// The sample rate starts at DefaultSampleRate (20e6), is labelled "Sample Rate" under
        /// catGeneral and is displayed through a frequency converter.
        /// </summary>
        public DoubleSetting SampleRateSetting = new DoubleSetting("SampleRate").Init(DefaultSampleRate, 1e6, 200e6, 0).Text("Sample Rate", catGeneral, string.Empty).Converter(new Frequency<Digit.D0>()).DisplayIndex(30);
        /// <summary>
        /// The algorithm type defaults to Internal, and this value drives the visibility rule in
        /// Couple.
        /// </summary>
        public EnumSetting<Models.DualbandDpdAlgorithmType> DualbandDpdAlgorithmTypeSetting = new EnumSetting<Models.DualbandDpdAlgorithmType>("DualbandDpdAlgorithmType").Init(Models.DualbandDpdAlgorithmType.Internal).Text("Algorithm", catGeneral, string.Empty).DisplayIndex(40);
        /// <summary>
        /// Built from a lambda that points at the DpdExtractionModels property, and starts as an
        /// empty collection, so Couple has nothing to update until entries are added.
        /// </summary>
        public Setting<ModelCollection<DpdExtractionModel>> DpdExtractionModelsSetting = ModelBase.CreateModelSetting((DigitalPredistortionModel app) => app.DpdExtractionModels).Init(new ModelCollection<DpdExtractionModel>());
        public Setting<DualbandDpdMathScriptModel> DualbandDpdMathScriptModelSetting = new Setting<DualbandDpdMathScriptModel>("DualbandDpdMathScriptModel").Init(new DualbandDpdMathScriptModel()).Visible(false);
        #endregion Settings

        #region Properties
        /// <summary>
        /// Gets or sets the Enabled
        /// </summary>
        public Boolean Enabled
        {
            get { return this.EnabledSetting.Value; }
            set { this.EnabledSetting.Value = value; }
        }

        /// <summary>
        /// Gets or sets the SampleRate
        /// </summary>
        public Double SampleRate
        {
            get { return this.SampleRateSetting.Value; }
            set { this.SampleRateSetting.Value = value; }
        }

        /// <summary>
        /// Gets or sets the DualbandDpdAlgorithmType
        /// </summary>
        public Models.DualbandDpdAlgorithmType DualbandDpdAlgorithmType
        {
            get { return this.DualbandDpdAlgorithmTypeSetting.Value; }
            set { this.DualbandDpdAlgorithmTypeSetting.Value = value; }
        }

        /// <summary>
        /// Gets or sets the DpdExtractionModels
        /// </summary>
        public ModelCollection<DpdExtractionModel> DpdExtractionModels
        {
            get { return this.DpdExtractionModelsSetting.Value; }
            set { this.DpdExtractionModelsSetting.Value = value; }
        }

        /// <summary>
        /// Gets or sets the DualbandDpdMathScriptModel
        /// </summary>
        public DualbandDpdMathScriptModel DualbandDpdMathScriptModel
        {
            get { return this.DualbandDpdMathScriptModelSetting.Value; }
            set { this.DualbandDpdMathScriptModelSetting.Value = value; }
        }

        /// <summary>
        /// A null or empty name returns at once; otherwise any existing file at that path is
        /// deleted.
        /// </summary>
        public void ExportPreDistortedWaveoform(String Filename)
        {
            if (string.IsNullOrEmpty(Filename))
            {
                return;
            }

            if (File.Exists(Filename))
            {
                File.Delete(Filename);
            }
        }

        /// <summary>
        /// Applies the same file-name check and deletion as ExportPreDistortedWaveoform.
        /// </summary>
        public void ExportDpdModelCoefficients(String Filename)
        {
            if (string.IsNullOrEmpty(Filename))
            {
                return;
            }

            if (File.Exists(Filename))
            {
                File.Delete(Filename);
            }


        }

        /// <summary>
        /// Recomputes visibility for every extraction model, whichever setting currentSetting is.
        /// Memory Order and Nonlinear Order are shown only when the algorithm is Internal. Each
        /// call sets both flags, so switching back to Internal makes them visible again.
        /// </summary>
        public override void Couple(Setting currentSetting)
        {
            foreach (DpdExtractionModel model in this.DpdExtractionModels)
            {
                model.NonlinearOrderSetting.Visible = this.DualbandDpdAlgorithmType == Models.DualbandDpdAlgorithmType.Internal;
                model.MemoryOrderSetting.Visible = this.DualbandDpdAlgorithmType == Models.DualbandDpdAlgorithmType.Internal;
            }
        }



        #endregion

    }
}
