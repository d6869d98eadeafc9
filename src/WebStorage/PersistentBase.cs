/*
 * Provides the shared base for web storage backends. It serializes values to bytes with
 * BinaryFormatter, compares byte arrays, and wraps storage calls in a timing logger that emits
 * debug messages and performance events. Storage classes derive from PersistentBase and create a
 * PerformanceLogger in a using block for each operation. They feed it text through its
 * GetStorageMessage and AddMessage, and its Dispose emits that text and the timing when the block
 * ends. Session IDs are cut to eight characters by SafeSessionId and masked inside message text by
 * SanitizeString before they reach any log.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Runtime.CompilerServices;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using Web.Util;

namespace Obnevio.WebAccess.WebStorage
{
    public class PersistentBase
    {
        protected int MAX_ITEM_SIZE = 404480;
        protected static Crc32 crc = new Crc32();

        /// <summary>
        /// A null value gives null rather than serialized bytes; otherwise the whole formatter
        /// output is returned as a new array, and BinaryFormatter throws a SerializationException
        /// for types not marked serializable.
        /// </summary>
        public static byte[] Serialize<DataType>(DataType value)
        {
            if (Object.ReferenceEquals(value, null))
                return null;

            using (var memStream = new MemoryStream())
            {
                var formatter = new BinaryFormatter();
                formatter.Serialize(memStream, value);
                return memStream.ToArray();
            }
        }

        /// <summary>
        /// Both Deserialize overloads hand off to SerializationWrapper, which installs its binder
        /// built from the requested type's assemblies; a null or empty array yields
        /// default(DataType).
        /// </summary>
        public static DataType Deserialize<DataType>(byte[] data)
        {
            return SerializationWrapper.Deserialize<DataType>(data);
        }

        public static DataType Deserialize<DataType>(MemoryStream memStream)
        {
            return SerializationWrapper.Deserialize<DataType>(memStream);
        }

        /// <summary>
        /// Null and empty count as equal: ArraysDiffer(null, new byte[0]) sees both lengths as 0
        /// and returns false at the second length check; otherwise arrays differ on unequal lengths
        /// or at the first mismatched byte.
        /// </summary>
        public static bool ArraysDiffer(byte[] ar1, byte[] ar2)
        {
            if (ar2 == null && ar1 == null)
                return false;

            int ar1Length = ar1 != null ? ar1.Length : 0;
            int ar2Length = ar2 != null ? ar2.Length : 0;

            if (ar2Length != ar1Length)
                return true;
            if (ar2Length == 0)
                return false;

            if (ar2 == null || ar1 == null)
                return true;

            for (int i = 0; i < ar2Length; i++)
            {
                if (ar1[i] != ar2[i])
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Nothing is sent when debug logging is off, because GetStorageMessage returns null in
        /// that case.
        /// </summary>
        protected void LogStorageMessage(string messageFormat, params object[] messageParams)
        {
            var logMessage = GetStorageMessage(messageFormat, messageParams);

            if (logMessage == null)
                return;

            // EVENT VH52-RTX - Storage Messages
            // Params: text
            StorageEvents.MessageOccurred(LogLevel.Debug, "{0}", logMessage);
        }

        protected string GetStorageMessage(string messageFormat, params object[] messageParams)
        {
            // Checked first so the formatting and the stack walk below are skipped entirely when
            // debug logging is disabled.
            if (!StorageEvents.IsMessageLoggingEnabled(LogLevel.Debug))
                return null;

            string message = null;
            // With no parameters the format string is used verbatim, so braces inside it are not
            // interpreted and cannot make string.Format throw.
            if (messageParams == null || messageParams.Length == 0)
                message = messageFormat;
            else
                message = string.Format(messageFormat, messageParams);

            // StackTrace(1) skips this method's own frame, so frame 0 is whichever method called
            // GetStorageMessage directly; the type part comes from the runtime type, so a derived
            // class shows its own name.
            MethodBase method = new StackTrace(1).GetFrame(0).GetMethod();
            string callingMethodName = string.Format("{0}.{1}()", GetType().GetFriendlyName(), method.Name);

            return string.Format("{0} {1}", callingMethodName, message);
        }

        /// <summary>
        /// C# fills methodName with the calling member's name, so a call made inside Add yields
        /// "&lt;type&gt;.Add", and a call inside a property accessor gives the property name.
        /// </summary>
        protected string GetCurrentMethodName([CallerMemberName] string methodName = "")
        {
            return string.Format("{0}.{1}", GetType().GetFriendlyName(), methodName);
        }

        /// <summary>
        /// Runs one storage call under a PerformanceLogger for the session; a failure is reported
        /// as critical and rethrown.
        /// </summary>
        protected static T LoggedCall<T>(string sessionId, string methodName, string message, Func<T> call)
        {
            try
            {
                // The using block disposes the logger before the catch runs, so a failed call
                // still emits its timing before the exception is reported and rethrown.
                using (PerformanceLogger logger = new PerformanceLogger(true, methodName))
                {
                    logger.SetSessionId(sessionId);
                    // The text is masked with SanitizeString first; GetStorageMessage returns null
                    // when neither debug logging nor performance tracing is on, and AddMessage
                    // then drops it.
                    logger.AddMessage(logger.GetStorageMessage("{0}", SanitizeString(sessionId, message)));
                    return call();
                }
            }
            catch (Exception e)
            {
                // EVENT VH62-RTX - Unhandled Exception in Web Server
                StorageEvents.CriticalExceptionOccurred(e);
                // A bare throw keeps the original stack trace for the caller.
                throw;
            }
        }

        protected static void LoggedCall(string sessionId, string methodName, string message, Action call)
        {
            // Wraps the Action in a Func that returns a dummy 0, so both overloads share one
            // logging and exception path.
            LoggedCall(sessionId, methodName, message, () => { call(); return 0; });
        }

        /// <summary>
        /// Times one storage operation from construction to Dispose and collects the text to log
        /// with it; each instance is meant for a single using block.
        /// </summary>
        public class PerformanceLogger : IDisposable
        {
            private Stopwatch m_stopwatch;
            private DateTime m_timestamp = DateTime.MinValue;
            private string m_message;
            private string m_callingMethodName = "";
            private bool m_tracePerformance;
            private string m_sessionId;

            public string MethodName => m_callingMethodName;

            public PerformanceLogger(bool tracePerformance, string callingMethodName)
            {
                m_callingMethodName = callingMethodName;
                // Tracing needs both the caller's request and performance monitoring being enabled
                // in StorageEvents.
                m_tracePerformance = tracePerformance && StorageEvents.IsPerformanceMonitoringEnabled();
                // The stopwatch exists only when some output is possible; Dispose and AddMessage
                // test it for null, so with all logging off the logger does nothing.
                if (StorageEvents.IsMessageLoggingEnabled(LogLevel.Debug) || m_tracePerformance)
                {
                    m_stopwatch = Stopwatch.StartNew();
                    m_timestamp = DateTime.Now;
                }
            }

            public void SetSessionId(string sessionId)
            {
                m_sessionId = sessionId;
            }

            public string GetStorageMessage(string messageFormat, params object[] messageParams)
            {
                // Unlike the base class version, this one also builds text when only performance
                // tracing is on, because the text goes into the performance event.
                if (!StorageEvents.IsMessageLoggingEnabled(LogLevel.Debug) && !m_tracePerformance)
                    return null;

                string message = null;
                if (messageParams == null || messageParams.Length == 0)
                    message = messageFormat;
                else
                    message = string.Format(messageFormat, messageParams);

                // Uses the name passed to the constructor rather than walking the stack.
                return string.Format("{0} {1}", m_callingMethodName, message);
            }

            public void Dispose()
            {
                if (m_stopwatch == null) return;

                long ticks = m_stopwatch.ElapsedTicks;
                int elapsedMilliseconds = (int)m_stopwatch.ElapsedMilliseconds;
                // Ticks become nanoseconds for a fractional time: with a frequency of 10,000,000
                // and 12,345 ticks this is 1,234,500 ns, printed below as "1.23" ms, while
                // elapsedTime holds the truncated whole value 1.
                double elapsedNanoSeconds = 1000000000.0 * ticks / Stopwatch.Frequency;

                PerformanceEvent perf = new PerformanceEvent
                {
                    elapsedTime = elapsedMilliseconds,
                    threadId = Thread.CurrentThread.ManagedThreadId,
                    timestamp = m_timestamp,
                };

                // The debug message is emitted only when some text was added during the operation.
                if (m_message != null)
                {
                    string time = (elapsedNanoSeconds / 1000000).ToString("0.##");
                    // EVENT VH52-RTX - Storage Messages
                    // Params: text (time spent in milliseconds to do request)
                    StorageEvents.MessageOccurred(LogLevel.Debug, "{0} ({1}ms)", m_message, time);
                }

                if (m_tracePerformance)
                {
                    perf.message = m_message;
                    // The session ID is shortened with SafeSessionId before it is placed in the
                    // event.
                    perf.sessionID = SafeSessionId(m_sessionId);
                    perf.operationType = WebStorageUtil.GetWebStorageMode().ToString();
                    perf.operationName = m_callingMethodName;

                    // EVENT VH60-RTX - Performance Tracking
                    // Params: sessionID (first 8 chars), threadID, method, time
                    StorageEvents.PerformanceEventOccurred(perf);
                }
            }

            public void AddMessage(string message)
            {
                // Text is ignored when nothing is being timed; several messages are joined with
                // single spaces.
                if (message == null || m_stopwatch == null)
                    return;
                if (m_message != null)
                    m_message = m_message + ' ' + message;
                else
                    m_message = message;
            }
        }

        /// <summary>
        /// IDs containing "global" (case-sensitive here) are kept whole; others keep at most their
        /// first eight characters, so "abcdef123456" becomes "abcdef12".
        /// </summary>
        public static string SafeSessionId(string sessionId)
        {
            if (string.IsNullOrEmpty(sessionId))
                return "";
            else if (sessionId.Contains("global"))
                return sessionId;
            else if (sessionId.Length <= 8)
                return sessionId;
            else
                return sessionId.Substring(0, 8);
        }

        /// <summary>
        /// Replaces each occurrence of the full session ID in msg with its first eight characters
        /// padded with '*' to the original length, so "abcdef123456" becomes "abcdef12****"; a null
        /// or empty msg gives "", and the "global" test here ignores case.
        /// </summary>
        public static string SanitizeString(string sessionId, string msg)
        {
            if (string.IsNullOrEmpty(msg))
                return "";
            else if (string.IsNullOrEmpty(sessionId))
                return msg;
            else if (sessionId.ToLower().Contains("global"))
                return msg;
            else
            {
                string padded = SafeSessionId(sessionId).PadRight(sessionId.Length, '*');
                return msg.Replace(sessionId, padded);
            }
        }
    }
}
