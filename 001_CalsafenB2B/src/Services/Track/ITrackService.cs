/*
 * Holds key constants for iOS, Android and UWP, plus an error-tracking contract. Its overloads
 * take an exception, optional string properties, and the caller's member name, which
 * CallerMemberName fills in.
 */
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;

namespace Calsafen.B2B.Services.Track
{
	public static class AppCenterKeys
	{
        public const string SecretIOS = "<APP_CENTER_SECRET_IOS>";
        public const string SecretDROID = "<APP_CENTER_SECRET_ANDROID>"; 
		public const string SecretUWP = "<APP_CENTER_SECRET_UWP>"; 
	}

	public interface ITrackService
	{
		void TrackError(Exception ex, [CallerMemberName] string methodCaller = null);

		void TrackError(Exception ex, Dictionary<string, string> properties, [CallerMemberName] string methodCaller = null);
	}
}
