/*
 * Reads the menu item's type string into CustomMenuItemType, ignoring case. It is applied only
 * through the attribute, since CanConvert returns false, and it cannot write JSON.
 */
using Newtonsoft.Json;
using System;

namespace Calsafen.B2B.Model
{
    public class CustomMenuItemTypeConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return false;
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // Handles Type integer property with string word 
            // userInfo, button
            if (reader.TokenType == JsonToken.String)
            {
                // A string that names no member leaves result at the enum's default value, which
                // is then returned.
                Enum.TryParse<CustomMenuItemType>(reader.Value?.ToString(), true, out CustomMenuItemType result);
                return result;
            }

            // Non-string tokens, such as null or a number, fall back to UserInfo.
            return CustomMenuItemType.UserInfo;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotImplementedException();
        }
    }
}
