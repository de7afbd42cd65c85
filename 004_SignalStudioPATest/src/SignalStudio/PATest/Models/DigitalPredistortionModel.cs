/*
 * Holds the digital predistortion settings and keeps their visibility in step with the DPD mode
 * and PA model type through Couple. It also manages a list of I/Q LUTs, with a selected index that
 * every add, open or extract moves to the new entry. Extract and ExportDpdModel read what an
 * earlier DPD run left in the Storage under the keys below, and they throw
 * InvalidOperationException when it is not there. The LUT is turned into CSV rows under a fixed
 * header, and coefficients become "key,value" lines followed by "real,imaginary" lines.
 * ExportPreDistortedWaveoform runs the CFR and then the predistorter on a fresh BasicEngine before
 * it exports the result.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using SignalStudio.PATest.Engine;

namespace SignalStudio.PATest.Models
{
    /// <summary>
    /// The model of the PA Test digital predistortion: the DPD mode and PA model type, the extraction settings,
    /// the I/Q look-up tables (LUTs), the coefficient tables and the user-defined and MATLAB script sub-models.
    /// </summary>
    public class DigitalPredistortionModel : ModelBase
    {
        /// <summary>
        /// The Text calls put each setting under one of these three categories, and the
        /// DisplayIndex values follow the same grouping: 10 to 80 for General, 110 to 170 for Model
        /// and 210 to 250 for the look-up table.
        /// </summary>
        const string catGeneral = "1. General";
        const string catModel = "2. Model";
        const string catLut = "3. Look-up Table";

        /// <summary>The first line of a LUT file, above the rows written by <see cref="IQLookUpTableModel.ToCsv"/>.</summary>
        const string LutFileHeader = "AMAMIN,AMAMOUT,AMPMIN,AMPMOUT";

        // The keys under which the DPD engines (LutDpdAlgorithm, MemoryDpdAlgorithm, DPD) keep the extracted model in the Storage.
        const string keyAmLut = "DPD AM LUT";
        const string keyPmLut = "DPD PM LUT";
        const string keyCoefficients = "DPD MemoryPolynomial";
        /// <summary>
        /// GetExtractedCoefficientText reads this key to choose between Volterra and memory
        /// polynomial, and writes it again as the name of the first line of the coefficient text.
        /// </summary>
        const string keyModelType = "DPD_ModelType";
        /// <summary>
        /// These five keys are read from the Storage and written as "key,value" lines, in the order
        /// in which GetExtractedCoefficientText lists them.
        /// </summary>
        const string keyScale = "DPD_Scale";
        const string keyMemoryOrder = "DPD_MemoryOrder";
        const string keyNonlinearOrder = "DPD_NonlinearOrder";
        const string keyCrossTermOrder = "DPD_CrossTermOrder";
        const string keyOddOrderOnly = "DPD_OddOrderOnly";

        #region Settings

        public BoolSetting EnabledSetting = new BoolSetting("Enabled").Init(false).Visible(false);
        public bool Enabled
        {
            get { return EnabledSetting.Value; }
            set { EnabledSetting.Value = value; }
        }

        /// <summary>
        /// Defaults to ExtractAndApply. In that mode Couple shows the extraction settings, and in
        /// any other mode it shows the coefficient file settings instead.
        /// </summary>
        public EnumSetting<DpdModeEnum> DpdModeSetting = new EnumSetting<DpdModeEnum>("DpdMode").Init(DpdModeEnum.ExtractAndApply).Text("DPD Mode", catGeneral).DisplayIndex(10);
        public DpdModeEnum DpdMode
        {
            get { return DpdModeSetting.Value; }
            set { DpdModeSetting.Value = value; }
        }

        /// <summary>
        /// Chooses the branch that Couple, Extract, ExportDpdModel and ExportPreDistortedWaveoform
        /// take: Lut, MemoryPolynomial or Volterra, and any other value makes the extract and
        /// export methods throw.
        /// </summary>
        public EnumSetting<DpdPAModelEnum> PAModelTypeSetting = new EnumSetting<DpdPAModelEnum>("PAModelType").Init(DpdPAModelEnum.MemoryPolynomial).Text("PA Model Type", catGeneral).DisplayIndex(20);
        public DpdPAModelEnum PAModelType
        {
            get { return PAModelTypeSetting.Value; }
            set { PAModelTypeSetting.Value = value; }
        }

        /// <summary>
        /// Starts at 1 and is shown only in ExtractAndApply mode, like PowerBackOff and Threshold.
        /// </summary>
        public Int32Setting NumberOfIterationSetting = new Int32Setting("NumberOfIteration").Init(1, 1, 100, 0).Text("Number of Iterations", catGeneral).DisplayIndex(30);
        public int NumberOfIteration
        {
            get { return NumberOfIterationSetting.Value; }
            set { NumberOfIterationSetting.Value = value; }
        }

        public BoolSetting ReferenceSetting = new BoolSetting("Reference").Init(false).Text("Reference Measurement", catGeneral, "Measures the PA without DPD as the reference.").DisplayIndex(40);
        public bool Reference
        {
            get { return ReferenceSetting.Value; }
            set { ReferenceSetting.Value = value; }
        }

        public BoolSetting FrequencyOffsetCompensationEnabledSetting = new BoolSetting("FrequencyOffsetCompensationEnabled").Init(false).Text("Frequency Offset Compensation", catGeneral).DisplayIndex(50);
        public bool FrequencyOffsetCompensationEnabled
        {
            get { return FrequencyOffsetCompensationEnabledSetting.Value; }
            set { FrequencyOffsetCompensationEnabledSetting.Value = value; }
        }

        public BoolSetting PowerBackOffSetting = new BoolSetting("PowerBackOff").Init(false).Text("Power Back Off", catGeneral).DisplayIndex(60);
        public bool PowerBackOff
        {
            get { return PowerBackOffSetting.Value; }
            set { PowerBackOffSetting.Value = value; }
        }

        public DoubleSetting ThresholdSetting = new DoubleSetting("Threshold").Init(0.0, 0.0, 1.0, 0.0).Text("Threshold", catGeneral).DisplayIndex(70);
        public double Threshold
        {
            get { return ThresholdSetting.Value; }
            set { ThresholdSetting.Value = value; }
        }

        /// <summary>
        /// This setting is hidden, and its value is limited to 20 characters.
        /// </summary>
        public StringSetting WaveformNameSetting = new StringSetting("WaveformName").Init("DPDWaveform").MaxLength(20).Text("Waveform Name", catGeneral).DisplayIndex(80).Visible(false);
        public string WaveformName
        {
            get { return WaveformNameSetting.Value; }
            set { WaveformNameSetting.Value = value; }
        }

        /// <summary>
        /// Shown only when extracting with the memory polynomial or Volterra PA model, as are the
        /// memory order, the nonlinear order and Odd Orders Only.
        /// </summary>
        public EnumSetting<ModelIdentificationAlgorithmEnum> ModelIdentificationAlgorithmSetting = new EnumSetting<ModelIdentificationAlgorithmEnum>("ModelIdentificationAlgorithm").Init(ModelIdentificationAlgorithmEnum.QR).Text("Model Identification", catModel).DisplayIndex(110);
        public ModelIdentificationAlgorithmEnum ModelIdentificationAlgorithm
        {
            get { return ModelIdentificationAlgorithmSetting.Value; }
            set { ModelIdentificationAlgorithmSetting.Value = value; }
        }

        public Int32Setting MemoryOrderSetting = new Int32Setting("MemoryOrder").Init(1, 0, 1000, 0).Text("Memory Order", catModel).DisplayIndex(120);
        public int MemoryOrder
        {
            get { return MemoryOrderSetting.Value; }
            set { MemoryOrderSetting.Value = value; }
        }

        public Int32Setting NonlinearOrderSetting = new Int32Setting("NonlinearOrder").Init(5, 1, 1000, 0).Text("Nonlinear Order", catModel).DisplayIndex(130);
        public int NonlinearOrder
        {
            get { return NonlinearOrderSetting.Value; }
            set { NonlinearOrderSetting.Value = value; }
        }

        /// <summary>
        /// Starts at 0 and is shown only when extracting with the Volterra model, because the
        /// memory polynomial path does not use cross terms.
        /// </summary>
        public Int32Setting CrossTermOrderSetting = new Int32Setting("CrossTermOrder").Init(0, 0, 100, 0).Text("Cross Term Order", catModel).DisplayIndex(140);
        public int CrossTermOrder
        {
            get { return CrossTermOrderSetting.Value; }
            set { CrossTermOrderSetting.Value = value; }
        }

        public BoolSetting OddOrdersOnlySetting = new BoolSetting("OddOrdersOnly").Init(false).Text("Odd Orders Only", catModel).DisplayIndex(150);
        public bool OddOrdersOnly
        {
            get { return OddOrdersOnlySetting.Value; }
            set { OddOrdersOnlySetting.Value = value; }
        }

        /// <summary>
        /// Shown only outside ExtractAndApply mode with the memory polynomial model. The file is in
        /// the format that GetExtractedCoefficientText produces and ExportDpdModel writes.
        /// </summary>
        public StringSetting MemoryPolynomialProfileSetting = new StringSetting("MemoryPolynomialProfile").Init(string.Empty).Text("Coefficient File", catModel, "The memory polynomial coefficient file that Export DPD Model writes.").Editor(new OpenFileEditor { Filter = "CSV (*.csv)|*.csv" }).DisplayIndex(160);
        public string MemoryPolynomialProfile
        {
            get { return MemoryPolynomialProfileSetting.Value; }
            set { MemoryPolynomialProfileSetting.Value = value; }
        }

        /// <summary>
        /// This is the Volterra counterpart of MemoryPolynomialProfile, shown only outside
        /// ExtractAndApply mode with the Volterra model.
        /// </summary>
        public StringSetting VolterraSeriesProfileSetting = new StringSetting("VolterraSeriesProfile").Init(string.Empty).Text("Coefficient File", catModel, "The Volterra series coefficient file that Export DPD Model writes.").Editor(new OpenFileEditor { Filter = "CSV (*.csv)|*.csv" }).DisplayIndex(170);
        public string VolterraSeriesProfile
        {
            get { return VolterraSeriesProfileSetting.Value; }
            set { VolterraSeriesProfileSetting.Value = value; }
        }

        public EnumSetting<LutTypeEnum> LutTypeSetting = new EnumSetting<LutTypeEnum>("LutType").Init(LutTypeEnum.Normalized).Text("LUT Type", catLut).DisplayIndex(210);
        public LutTypeEnum LutType
        {
            get { return LutTypeSetting.Value; }
            set { LutTypeSetting.Value = value; }
        }

        public EnumSetting<LutApplyModeEnum> LutApplyModeSetting = new EnumSetting<LutApplyModeEnum>("LutApplyMode").Init(LutApplyModeEnum.AmamThenAmpm).Text("LUT Apply Mode", catLut).DisplayIndex(220);
        public LutApplyModeEnum LutApplyMode
        {
            get { return LutApplyModeSetting.Value; }
            set { LutApplyModeSetting.Value = value; }
        }

        /// <summary>
        /// Starts at 256 and is shown only when extracting with the LUT model, together with the
        /// two polynomial orders.
        /// </summary>
        public Int32Setting LutSizeSetting = new Int32Setting("LutSize").Init(256, 2, 4096, 0).Text("LUT Size", catLut).DisplayIndex(230);
        public int LutSize
        {
            get { return LutSizeSetting.Value; }
            set { LutSizeSetting.Value = value; }
        }

        public Int32Setting AmAmPolynomialOrderSetting = new Int32Setting("AmAmPolynomialOrder").Init(5, 3, 12, 0).Text("AM/AM Polynomial Order", catLut).DisplayIndex(240);
        public int AmAmPolynomialOrder
        {
            get { return AmAmPolynomialOrderSetting.Value; }
            set { AmAmPolynomialOrderSetting.Value = value; }
        }

        public Int32Setting AmPmPolynomialOrderSetting = new Int32Setting("AmPmPolynomialOrder").Init(5, 1, 12, 0).Text("AM/PM Polynomial Order", catLut).DisplayIndex(250);
        public int AmPmPolynomialOrder
        {
            get { return AmPmPolynomialOrderSetting.Value; }
            set { AmPmPolynomialOrderSetting.Value = value; }
        }

        /// <summary>
        /// The hidden list of LUTs. AddLut, OpenLut and Extract each append to it through
        /// InsertLut, and RemoveLut removes from it.
        /// </summary>
        public Setting<ModelCollection<IQLookUpTableModel>> IQLookUpTableModelsSetting =
            ModelBase.CreateModelSetting((DigitalPredistortionModel model) => model.IQLookUpTableModels)
            .Init(new ModelCollection<IQLookUpTableModel>()).Visible(false);
        public ModelCollection<IQLookUpTableModel> IQLookUpTableModels
        {
            get { return IQLookUpTableModelsSetting.Value; }
            set { IQLookUpTableModelsSetting.Value = value; }
        }

        /// <summary>
        /// The index is not kept inside the list: after the last LUT is removed it stays at 0 on an
        /// empty list, so GetSelectedLutModel checks the range and returns null.
        /// </summary>
        public Int32Setting SelectedLutIndexSetting = new Int32Setting("SelectedLutIndex").Init(0).Visible(false);
        public int SelectedLutIndex
        {
            get { return SelectedLutIndexSetting.Value; }
            set { SelectedLutIndexSetting.Value = value; }
        }

        /// <summary>
        /// The sub-models in these four settings are hidden, and Couple forwards each call to them.
        /// </summary>
        public Setting<MemoryPolynomialTableModel> MemoryPolynomialTableModelSetting =
            new Setting<MemoryPolynomialTableModel>("MemoryPolynomialTableModel").Init(new MemoryPolynomialTableModel()).Visible(false);
        public MemoryPolynomialTableModel MemoryPolynomialTableModel
        {
            get { return MemoryPolynomialTableModelSetting.Value; }
            set { MemoryPolynomialTableModelSetting.Value = value; }
        }

        public Setting<VolterraSeriesTableModel> VolterraSeriesTableModelSetting =
            new Setting<VolterraSeriesTableModel>("VolterraSeriesTableModel").Init(new VolterraSeriesTableModel()).Visible(false);
        public VolterraSeriesTableModel VolterraSeriesTableModel
        {
            get { return VolterraSeriesTableModelSetting.Value; }
            set { VolterraSeriesTableModelSetting.Value = value; }
        }

        public Setting<UserDefinedModel> UserDefinedModelSetting =
            new Setting<UserDefinedModel>("UserDefinedModel").Init(new UserDefinedModel()).Visible(false);
        public UserDefinedModel UserDefinedModel
        {
            get { return UserDefinedModelSetting.Value; }
            set { UserDefinedModelSetting.Value = value; }
        }

        public Setting<MathScriptModel> MathScriptModelSetting =
            new Setting<MathScriptModel>("MathScriptModel").Init(new MathScriptModel()).Visible(false);
        public MathScriptModel MathScriptModel
        {
            get { return MathScriptModelSetting.Value; }
            set { MathScriptModelSetting.Value = value; }
        }

        #endregion

        #region Coupling

        /// <summary>
        /// The base and the sub-models are coupled first, and then the visibility is set from
        /// DpdMode and PAModelType. For example, with a mode other than ExtractAndApply and the
        /// Volterra model, only VolterraSeriesProfile is shown from the Model group, and every LUT
        /// setting is hidden.
        /// </summary>
        public override void Couple(Setting currentSetting)
        {
            base.Couple(currentSetting);

            IQLookUpTableModels.Couple(currentSetting);
            MemoryPolynomialTableModel.Couple(currentSetting);
            VolterraSeriesTableModel.Couple(currentSetting);
            UserDefinedModel.Couple(currentSetting);
            MathScriptModel.Couple(currentSetting);

            bool extract = DpdMode == DpdModeEnum.ExtractAndApply;
            bool lut = PAModelType == DpdPAModelEnum.Lut;
            // Volterra counts as memory here, so both model types share the identification, order
            // and odd-order settings.
            bool memory = PAModelType == DpdPAModelEnum.MemoryPolynomial || PAModelType == DpdPAModelEnum.Volterra;

            NumberOfIterationSetting.Visible = extract;
            PowerBackOffSetting.Visible = extract;
            ThresholdSetting.Visible = extract;

            ModelIdentificationAlgorithmSetting.Visible = extract && memory;
            MemoryOrderSetting.Visible = extract && memory;
            NonlinearOrderSetting.Visible = extract && memory;
            CrossTermOrderSetting.Visible = extract && PAModelType == DpdPAModelEnum.Volterra;
            OddOrdersOnlySetting.Visible = extract && memory;
            MemoryPolynomialProfileSetting.Visible = !extract && PAModelType == DpdPAModelEnum.MemoryPolynomial;
            VolterraSeriesProfileSetting.Visible = !extract && PAModelType == DpdPAModelEnum.Volterra;

            // The LUT type and apply mode are needed both when extracting and when only applying.
            // The size and polynomial orders only matter for extraction.
            LutTypeSetting.Visible = lut;
            LutApplyModeSetting.Visible = lut;
            LutSizeSetting.Visible = extract && lut;
            AmAmPolynomialOrderSetting.Visible = extract && lut;
            AmPmPolynomialOrderSetting.Visible = extract && lut;
        }

        #endregion

        #region LUT management

        /// <summary>
        /// Gets the selected LUT.
        /// </summary>
        /// <returns>The LUT at <see cref="SelectedLutIndex"/>, or null when no LUT is there.</returns>
        public IQLookUpTableModel GetSelectedLutModel()
        {
            // An index below zero or at or past Count, for example index 0 on an empty list, gives
            // null and not an exception.
            int index = SelectedLutIndex;
            if (index < 0 || index >= IQLookUpTableModels.Count)
            {
                return null;
            }

            return IQLookUpTableModels[index];
        }

        /// <summary>
        /// Adds a LUT with the default table and a new name, and selects it.
        /// </summary>
        /// <returns>The index of the new LUT.</returns>
        public int AddLut()
        {
            // Every method here that changes the LUTs or the coefficient tables does so inside a
            // BeginEdit scope that is named after the method.
            using (BeginEdit(MethodBase.GetCurrentMethod()))
            {
                IQLookUpTableModel lut = new IQLookUpTableModel();
                // Reset fills the default table. BuildLutName gives "Untitled", or "Untitled1",
                // "Untitled2" and so on when a LUT already has that name.
                lut.Reset();
                lut.Name = BuildLutName("Untitled");
                return InsertLut(lut);
            }
        }

        /// <summary>
        /// Removes the selected LUT.
        /// </summary>
        /// <returns>true when a LUT was removed; false when no LUT is selected.</returns>
        public bool RemoveLut()
        {
            using (BeginEdit(MethodBase.GetCurrentMethod()))
            {
                int index = SelectedLutIndex;
                if (index < 0 || index >= IQLookUpTableModels.Count)
                {
                    return false;
                }

                IQLookUpTableModels.RemoveAt(index);
                // The selection is clamped into the shortened list. With three LUTs, removing
                // index 2 leaves Count 2 and selects min(2, 1) = 1. Removing the only LUT gives
                // max(0, -1) = 0 on an empty list.
                SelectedLutIndex = Math.Max(0, Math.Min(index, IQLookUpTableModels.Count - 1));
                return true;
            }
        }

        /// <summary>
        /// Adds the LUT that a CSV file holds, named after the file, and selects it.
        /// </summary>
        /// <param name="fileName">The LUT file: a first line, then "AM in, AM out, AM in, PM out" rows.</param>
        public void OpenLut(string fileName)
        {
            // The file is read before the edit scope opens, so a read failure throws while the
            // list and the selection are still unchanged.
            string text = Tools.ReadAllText(fileName);

            using (BeginEdit(MethodBase.GetCurrentMethod(), fileName))
            {
                IQLookUpTableModel lut = new IQLookUpTableModel();
                // The LUT gets the file text as it was read, first line included, and it is named
                // after the file without its extension.
                lut.Text = text;
                lut.Name = Path.GetFileNameWithoutExtension(fileName);
                InsertLut(lut);
            }
        }

        /// <summary>
        /// Saves the selected LUT to a CSV file that <see cref="OpenLut"/> reads.
        /// </summary>
        /// <param name="fileName">The LUT file.</param>
        public void SaveLut(string fileName)
        {
            // With nothing selected the method returns quietly and no file is written.
            IQLookUpTableModel lut = GetSelectedLutModel();
            if (lut == null)
            {
                return;
            }

            // The header line and then the rows make up the same layout that OpenLut reads back.
            Tools.WriteAllText(fileName, LutFileHeader + Environment.NewLine + lut.ToCsv());
        }

        /// <summary>
        /// Applies the selected LUT: in real-time mode the signal generators take it at once;
        /// otherwise the application runs, predistorting and playing the waveform with it.
        /// </summary>
        public void ApplyLut()
        {
            PATestApplication app = this.Ancestor<PATestApplication>();
            if (app.ConfigurationModel.Mode == Mode.Realtime)
            {
                // The envelope tracking setting chooses the generator, and its Apply runs inside
                // LockedInvoke with the LUT selected at that moment.
                RealtimeWaveformGenerator generator = app.EnvelopeTrackingModel.Enabled
                    ? new RealtimeETWaveformGenerator(app)
                    : new RealtimeWaveformGenerator(app);
                app.LockedInvoke(() => generator.Apply(GetSelectedLutModel()));
            }
            else
            {
                // Outside real-time mode the LUT is not pushed directly: the whole application run
                // predistorts and plays the waveform.
                app.Run();
            }
        }

        #endregion

        #region Extraction and export

        /// <summary>
        /// Takes the DPD model that the last DPD run extracted into this model: a LUT is added and selected,
        /// memory polynomial or Volterra series coefficients go to their coefficient table.
        /// </summary>
        public void Extract()
        {
            using (BeginEdit(MethodBase.GetCurrentMethod()))
            {
                if (PAModelType == DpdPAModelEnum.Lut)
                {
                    // GetExtractedLut throws when the Storage has no AM/AM or AM/PM table, and
                    // then nothing is added.
                    IQLookUpTableModel lut = GetExtractedLut();
                    // Repeated extractions are named "Extracted", "Extracted1", "Extracted2" and
                    // so on, with names compared regardless of case.
                    lut.Name = BuildLutName("Extracted");
                    InsertLut(lut);
                }
                else if (PAModelType == DpdPAModelEnum.MemoryPolynomial || PAModelType == DpdPAModelEnum.Volterra)
                {
                    bool volterra;
                    // The table is chosen by the model type stored with the coefficients, not by
                    // PAModelType. If PAModelType is Volterra but the Storage says
                    // MemoryPolynomial, the text goes to the memory polynomial table.
                    string text = GetExtractedCoefficientText(out volterra);
                    if (volterra)
                    {
                        VolterraSeriesTableModel.Text = text;
                    }
                    else
                    {
                        MemoryPolynomialTableModel.Text = text;
                    }
                }
                else
                {
                    // PA model types other than Lut, MemoryPolynomial and Volterra have nothing in
                    // the Storage to take.
                    throw new InvalidOperationException(string.Format("The {0} PA model type has no DPD model to extract.", PAModelTypeSetting));
                }
            }
        }

        /// <summary>
        /// Writes the DPD model that the last DPD run extracted to a CSV file: the LUT as <see cref="SaveLut"/> writes it,
        /// or the coefficients in the coefficient file format that <see cref="MemoryPolynomialProfile"/> and
        /// <see cref="VolterraSeriesProfile"/> name.
        /// </summary>
        /// <param name="fileName">The CSV file.</param>
        public void ExportDpdModel(string fileName)
        {
            // Only a file is written here: no edit scope is opened, and the model and its tables
            // stay as they are.
            string text;
            if (PAModelType == DpdPAModelEnum.Lut)
            {
                text = LutFileHeader + Environment.NewLine + GetExtractedLut().ToCsv();
            }
            else if (PAModelType == DpdPAModelEnum.MemoryPolynomial || PAModelType == DpdPAModelEnum.Volterra)
            {
                bool volterra;
                // The flag is not needed here, because the first line of the text already names
                // the model type.
                text = GetExtractedCoefficientText(out volterra);
            }
            else
            {
                throw new InvalidOperationException(string.Format("The {0} PA model type has no DPD model to export.", PAModelTypeSetting));
            }

            Tools.WriteAllText(fileName, text);
        }

        /// <summary>
        /// Exports the waveform predistorted with the selected LUT or the memory polynomial coefficient table
        /// to a waveform file, as the application exports the CFR output.
        /// </summary>
        /// <param name="fileName">The waveform file.</param>
        public void ExportPreDistortedWaveoform(string fileName)
        {
            PATestApplication app = this.Ancestor<PATestApplication>();
            using (Transaction transaction = BeginEdit(MethodBase.GetCurrentMethod(), fileName))
            {
                // The LUT path is checked before an engine is built, so that a missing selection
                // gives a clear error.
                if (PAModelType == DpdPAModelEnum.Lut && GetSelectedLutModel() == null)
                {
                    throw new InvalidOperationException("No LUT is selected.");
                }

                // A fresh engine is built from the application. Predistorter.Empty means that the
                // current PA model type gives it no predistorter.
                BasicEngine engine = new BasicEngine(app);
                if (engine.Predistorter == Predistorter.Empty)
                {
                    throw new InvalidOperationException(string.Format("The {0} PA model type has no predistorter for the waveform.", PAModelTypeSetting));
                }

                // The CFR output has to exist before it is handed to the predistorter as input, a
                // few lines below.
                engine.GenerateCfrOutput();

                MemoryPredistorter memoryPredistorter = engine.Predistorter as MemoryPredistorter;
                if (memoryPredistorter != null)
                {
                    // A memory predistorter takes its coefficients from the memory polynomial
                    // table, each item's Real and Imaginary made into one Complex, in place of
                    // whatever the engine gave it.
                    memoryPredistorter.Coefficients = MemoryPolynomialTableModel.Items
                        .Select(x => new Complex(x.Real, x.Imaginary)).ToArray();
                }

                engine.Predistorter.Input = engine.Cfr.Output;
                engine.Predistorter.Run();

                SmallWaveform64 waveform = engine.Predistorter.Output;

                // The feature text is rebuilt from the waveform's original feature and the current
                // playback model's extension options before the export.
                waveform.Feature = PATestFeatureMethods.CreateFeatureText2(app, waveform.OriginalFeature, app.PlaybackManager.CurrentModel.GetExtOptions());

                waveform.IsSecure = true;

                // The export service is taken from this model's context and attached just before
                // Export writes the file.
                waveform.UpdateExportService(this.Get<ExportServiceBase>());
                waveform.Export(fileName);
            }
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Adds a LUT to the end of the LUTs and selects it.
        /// </summary>
        int InsertLut(IQLookUpTableModel lut)
        {
            // The LUT is appended and then selected. With two LUTs already present, the new one
            // gets index 2 and the method returns 2.
            IQLookUpTableModels.Add(lut);
            SelectedLutIndex = IQLookUpTableModels.Count - 1;
            return SelectedLutIndex;
        }

        /// <summary>
        /// Builds a LUT name that no LUT has: the stem, else the stem followed by the first free number.
        /// </summary>
        string BuildLutName(string stem)
        {
            // The lambda reads the current value of name, so each loop test checks the latest
            // candidate. With "Untitled" and "untitled1" present, the result is "Untitled2".
            string name = stem;
            for (int i = 1; IQLookUpTableModels.Any(x => name.Equals(x.Name, StringComparison.OrdinalIgnoreCase)); i++)
            {
                name = stem + i;
            }

            return name;
        }

        /// <summary>
        /// Builds a LUT from the AM/AM and AM/PM tables that the last LUT extraction left in the Storage.
        /// </summary>
        IQLookUpTableModel GetExtractedLut()
        {
            Storage storage = this.Get<Storage>();
            // A missing Storage, a missing key or a value of another type all give null, and both
            // tables are needed.
            ModelCollection<AmamMapping> amam = storage == null ? null : storage[keyAmLut] as ModelCollection<AmamMapping>;
            ModelCollection<AmpmMapping> ampm = storage == null ? null : storage[keyPmLut] as ModelCollection<AmpmMapping>;
            if (amam == null || ampm == null)
            {
                throw new InvalidOperationException("No LUT has been extracted. Run the DPD in Extract and Apply mode with the LUT PA model first.");
            }

            IQLookUpTableModel lut = new IQLookUpTableModel();
            // Each mapping is copied into a new AmamMapping or AmpmMapping, so the LUT holds its
            // own instances and not the Storage's.
            foreach (AmamMapping mapping in amam)
            {
                lut.AmAm.Add(new AmamMapping(mapping.AMIn, mapping.AMOut));
            }

            foreach (AmpmMapping mapping in ampm)
            {
                lut.AmPm.Add(new AmpmMapping(mapping.AMIn, mapping.PMOut));
            }

            return lut;
        }

        /// <summary>
        /// Writes the coefficients that the last memory polynomial or Volterra series extraction left in the Storage
        /// in the coefficient file format that MemoryPolynomialTableModel and VolterraSeriesTableModel parse:
        /// one "DPD_..., value" line for each parameter, then one "real, imaginary" line for each coefficient.
        /// </summary>
        /// <param name="volterra">Tells whether the coefficients are of a Volterra series (else of a memory polynomial).</param>
        string GetExtractedCoefficientText(out bool volterra)
        {
            Storage storage = this.Get<Storage>();
            // Only the coefficients are checked. The parameter keys below are read without a
            // check.
            Complex[] coefficients = storage == null ? null : storage[keyCoefficients] as Complex[];
            if (coefficients == null)
            {
                throw new InvalidOperationException("No DPD model has been extracted. Run the DPD in Extract and Apply mode with the memory polynomial or Volterra series PA model first.");
            }

            object modelType = storage[keyModelType];
            // A model type that is missing or is not a DpdPAModelEnum counts as a memory
            // polynomial.
            volterra = modelType is DpdPAModelEnum && (DpdPAModelEnum)modelType == DpdPAModelEnum.Volterra;

            // the model type by the name that the coefficient tables look for
            StringBuilder text = new StringBuilder();
            // nameof gives the enum member's name, so the first line reads
            // "DPD_ModelType,Volterra" or "DPD_ModelType,MemoryPolynomial".
            text.AppendLine(keyModelType + "," + (volterra ? nameof(DpdPAModelEnum.Volterra) : nameof(DpdPAModelEnum.MemoryPolynomial)));
            foreach (string key in new[] { keyScale, keyMemoryOrder, keyNonlinearOrder, keyCrossTermOrder, keyOddOrderOnly })
            {
                // The invariant culture keeps '.' as the decimal point, which matters because ','
                // separates the key from the value.
                text.AppendLine(string.Format(CultureInfo.InvariantCulture, "{0},{1}", key, storage[key]));
            }

            foreach (Complex coefficient in coefficients)
            {
                // The "R" format writes each double so that parsing it gives the same value again.
                // For example, 0.5 - 0.25i becomes "0.5,-0.25".
                text.AppendLine(string.Format(CultureInfo.InvariantCulture, "{0:R},{1:R}", coefficient.Real, coefficient.Imaginary));
            }

            return text.ToString();
        }

        #endregion
    }
}
