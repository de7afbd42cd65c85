/*
 * Wraps a math script model for display: the constructor keeps the model and builds a property
 * grid from the model's sorted settings, so the view can edit those settings through the grid.
 */
namespace SignalStudio.PATest.Details.DigitalPredistortion
{
    #region Using Directives

    using Caliburn.Micro;
    using SignalStudio.Controls;
    using SignalStudio.PATest.Models;

    #endregion

    public class MathScriptViewModel : Screen
    {
        #region Constructors and Destructors

        public MathScriptViewModel(MathScriptModel model)
        {
            this.Model = model;
            this.PropertyGridViewModel = new PropertyGridViewModel(model.SortedSettings());
        }
        #endregion

        #region Public Properties

        public MathScriptModel Model { get; set; }

        public PropertyGridViewModel PropertyGridViewModel { get; set; }
        #endregion
    }
}
