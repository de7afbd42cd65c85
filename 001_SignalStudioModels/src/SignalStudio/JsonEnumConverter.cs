using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;

namespace SignalStudio
{
    /// <summary>
    /// This is a special converter to maintain backward compatibility for old designs.
    /// </summary>
    class JsonEnumConverter : StringEnumConverter
    {
        /// <summary>
        /// Reads the json.
        /// </summary>
        /// <param name="reader">The reader.</param>
        /// <param name="objectType">Type of the object.</param>
        /// <param name="existingValue">The existing value.</param>
        /// <param name="serializer">The serializer.</param>
        /// <returns></returns>
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // Non-string tokens, such as numeric enum values, go straight to the base converter.
            var text = reader.Value as string;
            if (text != null)
            {
                // Merge Control
                if (text.StartsWith("Alc", StringComparison.OrdinalIgnoreCase))
                {
                    return MarkerMappingEnum.RFAlcControl;
                }
                else if (text.Equals("RFBlanking", StringComparison.OrdinalIgnoreCase))
                {
                    return MarkerMappingEnum.RFPulse;
                }
            }
            return base.ReadJson(reader, objectType, existingValue, serializer);
        }
    }
}
