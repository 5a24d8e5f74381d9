/*
 * Reports handled exceptions to App Center crash tracking and tags each one with the calling
 * member and device details. Both public overloads funnel into SendError. When methodCaller is not
 * given, the compiler fills it with the caller's member name.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

using Microsoft.AppCenter.Crashes;

using Xamarin.Forms;

namespace Calsafen.B2B.Services.Track
{
    public class TrackService : ITrackService
    {
        public TrackService()
        {
        }

        public void TrackError(Exception ex, [CallerMemberName] string methodCaller = null)
        {
            SendError(ex, null, methodCaller);
        }

        public void TrackError(Exception ex, Dictionary<string, string> properties, [CallerMemberName] string methodCaller = null)
        {
            SendError(ex, properties, methodCaller);
        }

        private void SendError(Exception ex, Dictionary<string, string> properties, string methodCaller)
        {
            if (properties == null)
            {
                properties = new Dictionary<string, string>();
            }

            // Add throws if a dictionary passed in by the caller already holds any of these four
            // keys. That dictionary is also changed in place.
            properties.Add("Method caller", methodCaller ?? "Without information.");
            properties.Add("Device FlowDirection", Device.FlowDirection.ToString());
            properties.Add("Device Idiom", Device.Idiom.ToString());
            properties.Add("Runtime Platform", Device.RuntimePlatform);

            Crashes.TrackError(ex, properties);
        }
    }
}
