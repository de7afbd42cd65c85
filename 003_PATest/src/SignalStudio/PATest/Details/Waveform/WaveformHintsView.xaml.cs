/*
 * Declares the code-behind of the waveform hints user control, which only loads its XAML. It also
 * declares a Caliburn.Micro screen that exposes a WaveformModel for that view to bind to. The
 * model is given once in the constructor and cannot be replaced from outside the class.
 */
#region Using Directives

using System.Windows.Controls;

#endregion

namespace SignalStudio.PATest.Details.Waveform
{
    /// <summary>
    /// Interaction logic for WaveformHintsView.xaml
    /// </summary>
    /// 
    public partial class WaveformHintsView : UserControl
    {
        
        #region Constructors (1) 

        public WaveformHintsView()
        {
            InitializeComponent();
        }

        #endregion Constructors 
    }

    #region Public Classes (1) 

    /// <summary>
    /// Waveform hints view model.
    /// </summary>
    /// 
    public class WaveformHintsViewModel : Caliburn.Micro.Screen
    {
        public Models.WaveformModel WaveformModel { get; private set; }
        #region Constructors (1) 

        /// <summary>
        /// The model passed in is stored as given; a null argument is not rejected here.
        /// </summary>
        public WaveformHintsViewModel(Models.WaveformModel model)
        {
            WaveformModel = model;
        }

        #endregion Constructors 
    }

    #endregion Public Classes 
}
