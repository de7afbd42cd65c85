namespace SignalStudio
{
    /// <summary>
    /// A model holding one text, such as an instrument address in the address history.
    /// </summary>
    public class TextModel : ModelBase
    {
        public StringSetting TextSetting = new StringSetting("Text").Init(string.Empty);

        /// <summary>
        /// Reads and writes go straight to TextSetting; this property stores nothing of its own.
        /// </summary>
        public string Text
        {
            get { return this.TextSetting.Value; }
            set { this.TextSetting.Value = value; }
        }
    }
}
