/*
 * Turns log calls into LogItem records and pushes them through a Reactive Subject. A subscription
 * made in the constructor runs each item through GetConsoleDebugPrefix. Exceptions are also passed
 * to an ITrackService resolved through DependencyService. Every overload funnels into
 * CreateLogItem and Publish. Plain messages default to the InternalInformation type and Info
 * level, and errors to InternalCatch and Error.
 */
using Calsafen.B2B.Services.Track;
using System;
using System.Reactive.Subjects;
using System.Runtime.CompilerServices;
using Xamarin.Forms;

namespace Calsafen.B2B.Services.CustomLog
{
    public class LogService : ILogService
    {
        #region Members

        private readonly ITrackService trackErrorService;
        IObservable<LogItem> loggerObserver;
        Subject<LogItem> log;
        /// <summary>
        /// Counts the Info, Warning and Error items that reach the subscription, starting at 0.
        /// </summary>
        private long lineNumber = 0;

        #endregion

        public LogService()
        {
            this.log = new Subject<LogItem>();
            this.loggerObserver = this.log;
            this.trackErrorService = DependencyService.Get<ITrackService>();
            // The subscription is made once, here, after the subject exists. A Subject does not
            // replay, so only items published after this point reach it.
            this.SubscribeToLog();
        }

        #region ILogService implementation

        public void Log(LogItem logItem)
        {
            this.Publish(logItem);
        }

        public void Log(string message, [CallerMemberName] string callerMemberName = null)
        {
            this.Log(message, LogType.InternalInformation, callerMemberName);
        }

        public void Log(string message, LogType type, [CallerMemberName] string callerMemberName = null)
        {
            this.Log(message, type, LogLevel.Info, callerMemberName);
        }

        public void Log(string message, LogType type, LogLevel level, [CallerMemberName] string callerMemberName = null)
        {
            var logItem = this.CreateLogItem(message, type, level, callerMemberName);
            this.Publish(logItem);
        }

        public void LogError(Exception ex, [CallerMemberName] string callerMemberName = null)
        {
            this.LogError(ex, LogType.InternalCatch, callerMemberName);
        }

        /// <summary>
        /// Without a caller-name attribute, this overload records an empty member name.
        /// </summary>
        public void LogError(Exception ex)
        {
            this.LogError(ex, LogType.InternalCatch, string.Empty);
        }

        public void LogError(Exception ex, LogType type, [CallerMemberName] string callerMemberName = null)
        {
            // The exception's Message becomes the log text. The full exception goes only to the
            // track service, after the item is published.
            var logItem = this.CreateLogItem(ex.Message, type, LogLevel.Error, callerMemberName);
            this.Publish(logItem);
            this.trackErrorService.TrackError(ex, callerMemberName);
        }

        #endregion

        #region Private methods

        private LogItem CreateLogItem(string message, LogType type, LogLevel level, string callerMemberName)
        {
            return new LogItem
            {
                Date = DateTimeOffset.Now,
                Level = level,
                Type = type,
                Message = message,
                CallerMemberName = callerMemberName
            };
        }

        private void Publish(LogItem logItem)
        {
            this.log.OnNext(logItem);
        }

        /// <summary>
        /// Each known level takes the current count and advances it: the first Info item gives
        /// "#### 0 | INFO:", and a following Warning gives "#### 1 | WARNING:". Any other level
        /// returns an empty string without advancing.
        /// </summary>
        private string GetConsoleDebugPrefix(LogLevel level)
        {
            var prefix = string.Empty;
            switch (level)
            {
                case LogLevel.Info:
                    prefix = string.Format("#### {0} | INFO:", this.lineNumber++);
                    break;
                case LogLevel.Warning:
                    prefix = string.Format("#### {0} | WARNING:", this.lineNumber++);
                    break;
                case LogLevel.Error:
                    prefix = string.Format("#### {0} | ERROR:", this.lineNumber++);
                    break;
                default:
                    prefix = string.Empty;
                    break;
            }
            return prefix;
        }

        private void SubscribeToLog()
        {
            this.loggerObserver.Subscribe(logItem =>
            {
                this.GetConsoleDebugPrefix(logItem.Level);
            });
        }

        #endregion
    }
}
