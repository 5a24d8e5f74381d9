/*
 * Logging contract with log types and three levels. CallerMemberName fills in the caller's name
 * unless a caller passes one explicitly.
 */
using System;
using System.Runtime.CompilerServices;

namespace Calsafen.B2B.Services.CustomLog
{
	public enum LogType
	{
		InternalCatch,
		InternalInformation,
		UserInteraction,
		Notification,
		Navigation,
		UnhandledException
	}

	public enum LogLevel
	{
		Info,
		Warning,
		Error
	}

	public interface ILogService
	{
		void Log(LogItem logItem);

		void Log(string message, [CallerMemberName] string callerMemberName = null);

		void Log(string message, LogType type, [CallerMemberName] string callerMemberName = null);

		void Log(string message, LogType type, LogLevel level, [CallerMemberName] string callerMemberName = null);

		/// <summary>
		/// A call with only an exception matches this overload and the next one; C# picks this one
		/// because it needs no default argument.
		/// </summary>
		void LogError(Exception ex);

		void LogError(Exception ex, [CallerMemberName] string callerMemberName = null);

		void LogError(Exception ex, LogType type, [CallerMemberName] string callerMemberName = null);
	}
}
