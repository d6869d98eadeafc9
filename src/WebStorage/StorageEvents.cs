using System;

namespace Obnevio.WebAccess.WebStorage
{
    #region Shared Event Models
    /// <summary>
    /// Payload raised through StorageEvents.OnPerformanceEvent for one storage operation.
    /// </summary>
    public class PerformanceEvent
    {
        public DateTime timestamp;
        // Number of milliseconds it took. Always integral.
        public int elapsedTime;
        /// <summary>
        /// The thread id that performed the operation.
        /// </summary>
        public int threadId;
        public String message = "";
        /// <summary>
        /// A unique, descriptive, short name of the method that was invoked. E.g.
        /// "GetDictionary".
        /// </summary>
        public String operationType = "";
        /// <summary>
        /// A more relevant but not unique name of the method. E.g. "authentication_dictionary".
        /// </summary>
        public String operationName = "";
        /// <summary>
        /// The session identifier of the operation.
        /// </summary>
        public string sessionID = "";

        public PerformanceEvent()
        {
        }
    }
    #endregion


    /// <summary>
    /// A static class to privately consolidate and distribute big events that
    /// users of this library could/should care about. Includes logging events and
    /// performance monitoring.
    /// </summary>
    public static class StorageEvents
    {
        public static LogLevel LogThreshold;

        /// <summary>
        /// A exception that was unexpected occurred. This should never happen. This does not
        /// necessarily mean that the process needs to shut down, but it is very bad.
        /// 
        /// Note that attaching to this event will keep the underlying exception object from
        /// garbage collection, which means that only cheap classes should listen to this event.
        /// 
        /// These will be sent in addition to regular exceptions.
        /// </summary>
        public static event Action<Exception> OnExceptionOccurred;
        /// <summary>
        /// A exception that was unexpected occurred. This should never happen. It is probably best
        /// to shut down the currently running process.
        /// 
        /// Note that attaching to this event will keep the underlying exception object from
        /// garbage collection, which means that only cheap classes should listen to this event.
        /// 
        /// These will be sent in addition to regular exceptions.
        /// </summary>
        public static event Action<Exception> OnCriticalExceptionOccurred;
        /// <summary>
        /// Message logging. Only occurs if the level matches the log level for WebStorage
        /// as set by the users.
        /// </summary>
        public static event Action<LogLevel, string> OnMessage;
        /// <summary>
        /// An event triggered on all performance related events.
        /// </summary>
        public static event Action<PerformanceEvent> OnPerformanceEvent;

        /// <summary>
        /// Callers can check this before building costly log arguments. It returns false when
        /// nothing is subscribed, whatever the threshold is.
        /// </summary>
        public static bool IsMessageLoggingEnabled(LogLevel level)
        {
            if (OnMessage == null) return false;
            // Lower levels count as more severe: a message passes when its level is at or below
            // LogThreshold.
            return level <= LogThreshold;
        }

        public static bool IsPerformanceMonitoringEnabled()
        {
            return OnPerformanceEvent != null;
        }

        internal static void MessageOccurred(LogLevel level, string format, params object[] parms)
        {
            // Copying the delegate first keeps a concurrent unsubscribe from turning it null
            // between the check and the call.
            var handler = OnMessage;
            if (!(handler is null))
            {
                if (level <= LogThreshold)
                {
                    // Formatting happens only after both checks, so suppressed messages cost no
                    // string.Format. A format with braces that don't match parms throws here.
                    var formattedMessage = string.Format(format, parms);
                    handler(level, formattedMessage);
                }
            }
        }

        internal static void ExceptionOccurred(Exception e)
        {
            SendToHandler(OnExceptionOccurred, e);
        }

        internal static void CriticalExceptionOccurred(Exception e)
        {
            SendToHandler(OnCriticalExceptionOccurred, e);
        }

        internal static void PerformanceEventOccurred(PerformanceEvent e)
        {
            // Copying the delegate first keeps a concurrent unsubscribe from turning it null
            // between the check and the call.
            var handler = OnPerformanceEvent;
            if (handler != null)
                handler(e);
        }

        /// <summary>
        /// Receives a snapshot of the event delegate as an argument, so the null check and the call
        /// see the same value.
        /// </summary>
        private static void SendToHandler<T>(Action<T> handler, T t)
        {
            if ( handler != null)
                handler(t);
        }
    }
}
