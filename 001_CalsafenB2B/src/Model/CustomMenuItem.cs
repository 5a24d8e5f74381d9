/*
 * Holds one sidebar menu entry parsed from the JSON built by GetLoadMenuScript. Type and Visible
 * arrive as strings, which their converters turn into an enum and a bool.
 */
using Newtonsoft.Json;
using System;

namespace Calsafen.B2B.Model
{
    public class CustomMenuItem
    {
        [JsonProperty("type")]
        [JsonConverter(typeof(CustomMenuItemTypeConverter))]
        public CustomMenuItemType Type { get; set; }

        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("text")]
        public string Text { get; set; }

        [JsonProperty("imgUrl")]
        public string ImgUrl { get; set; }

        [JsonProperty("url")]
        public string Url { get; set; }

        [JsonProperty("visibility")]
        [JsonConverter(typeof(CustomMenuItemVisibilityConverter))]
        public bool Visible { get; set; }
    }
}
