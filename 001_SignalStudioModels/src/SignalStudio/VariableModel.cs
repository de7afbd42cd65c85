/*
 * Model for a named variable whose Key, Name and Description properties read and write
 * StringSetting objects; none of the settings is resettable, and Key and Description are built
 * read-only.
 */
using System.ComponentModel;

namespace SignalStudio
{
    public class VariableModel : ModelBase
    {
        public string Key
        {
            get { return KeySetting.Value; }
            set { KeySetting.Value = value; }
        }

        public StringSetting KeySetting = new StringSetting("Key").Resettable(false).ReadOnly(true);

        public string Name
        {
            get { return NameSetting.Value; }
            set { NameSetting.Value = value; }
        }

        public StringSetting NameSetting = new StringSetting("Name").Resettable(false);

        public string Description
        {
            get { return DescriptionSetting.Value; }
            set { DescriptionSetting.Value = value; }
        }

        /// <summary>
        /// Private, unlike the other two settings, so it is reached only through the Description
        /// property.
        /// </summary>
        private StringSetting DescriptionSetting = new StringSetting("Description").Resettable(false).ReadOnly(true);

        public VariableModel()
        {

        }

    }
}
