using Newtonsoft.Json;
using System;

namespace Calsafen.B2B.Model
{
    /// <summary>
    /// Turns the CSS display value in visibility into a bool. It is used only through the attribute
    /// and cannot write JSON.
    /// </summary>
    public class CustomMenuItemVisibilityConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return false;
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // Visible unless the CSS display value is "none"
            if (reader.TokenType == JsonToken.String)
            {
                // For example, "block" or an empty string gives true, and only "none" gives false.
                return reader.Value?.ToString() != "none";
            }

            // A null or non-string token reads as hidden.
            return false;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotImplementedException();
        }
    }
}
