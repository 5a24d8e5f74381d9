/*
 * Carries a received notification's title, text, tag and URL. An instance is built either by
 * Json.NET deserialization or from four separate strings. The private constructor leaves these two
 * factory methods as the only ways to create one.
 */
using Newtonsoft.Json;

namespace Calsafen.B2B.Services.Notifications
{
    public class NotificationReceived
    {
        private NotificationReceived()
        {
        }

        /// <summary>
        /// Json.NET falls back to the private parameterless constructor here.
        /// </summary>
        public static NotificationReceived FromJson(string json) =>
                    JsonConvert.DeserializeObject<NotificationReceived>(json);

        public static NotificationReceived FromData(string title, string text, string tag, string url)
        {
            return new NotificationReceived()
            {
                Tag = tag,
                Text = text,
                Title = title,
                Url = url
            };
        }

        public string Title { get; set; }
        public string Text { get; set; }
        public string Tag { get; set; }
        public string Url { get; set; }
    }
}
