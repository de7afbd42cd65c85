/*
 * Caliburn.Micro screen that holds a configuration model handed in at construction and exposes it
 * as a public property.
 */
using Caliburn.Micro;
using SignalStudio.PATest.Models;

namespace SignalStudio.PATest.UpperInfoContent
{
    public class UpperInfoContentViewModel : Screen
    {
        #region Properties

        /// <summary>
        /// Only the constructor assigns this, so the reference stays fixed afterward.
        /// </summary>
        public ConfigurationModel ConfigurationModel { get; private set; }

        #endregion

        public UpperInfoContentViewModel(ConfigurationModel model)
        {
            ConfigurationModel = model;
        }
    }
}
