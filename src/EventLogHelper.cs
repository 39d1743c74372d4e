using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Security;
using System.Text;
using Agilent.Cdf.Api.Portability;

namespace Agilent.Cdf.Api
{
    /// <summary>
    /// Encapsulates an instance of the EventLog class.
    /// </summary>
    internal static class EventLogHelper
    {
        #region Private Fields

        private static readonly Object s_sourceNameLock = new Object();
        private static readonly Object s_eventLogLock = new Object();
        private const string ApplicationLogName = "Application";
        private static volatile string s_sourceName;
        private static volatile EventLog s_eventLog;

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets the source name used when writing to the event log.
        /// </summary>
        /// <value>The source name.</value>
        public static string SourceName
        {
            get
            {
                string result;
                // Double-checked lazy init: the volatile field lets the unlocked read skip the
                // lock once set, and the second check inside the lock stops two threads both
                // computing the name.
                if (s_sourceName == null)
                {
                    lock (s_sourceNameLock)
                    {
                        if (s_sourceName == null)
                        {
                            string processName = Utilities.GetProcessName();
                            // Stripping ".vshost" gives the same source name whether the process
                            // runs directly or under the debugger host process.
                            s_sourceName = processName.Replace(".vshost", String.Empty);
                            result = s_sourceName;

                            return result;
                        }
                    }
                }

                return s_sourceName;
            }
        }

        /// <summary>
        /// Ids 11 through 7999 are rejected; 0 to 10 and 8000 upward pass, as do negative values.
        /// </summary>
        internal static void CheckEventId(int eventId)
        {
            if (eventId > 10 && eventId < 8000)
            {
                throw new ArgumentOutOfRangeException("eventId", "Undefined CDF eventId.");
            }
        }

        public static void WriteEntry(string message, EventLogEntryType type, EventId eventId)
        {
            WriteEntry(message, type, (int) eventId);
        }

        internal static EventLog StandardEventLog
        {
            get
            {
                // Same double-checked pattern as SourceName; the EventLog is built once and shared
                // by all writers.
                if (s_eventLog == null)
                {
                    lock (s_eventLogLock)
                    {
                        if (s_eventLog == null)
                        {
                            s_eventLog = new EventLog();
                            // Reading SourceName here may take s_sourceNameLock while
                            // s_eventLogLock is held; that lock order is always event log then
                            // source name.
                            s_eventLog.Source = SourceName;
                        }
                    }
                }

                return s_eventLog;
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// An ArgumentException, such as when the source already exists, is swallowed; any other
        /// exception reaches the caller.
        /// </summary>
        public static void CreateEventSource()
        {
            try
            {
                // If we mean to use the Standard EventLog ("Application"), set the Event Log Register String to "EventLogMsgs.dll"
                // for the Standard log. In an Application event log, both the ArgumentException and SecurityException cases are
                // thrown while non-administrative users are logged-on.
                EventLog.CreateEventSource(SourceName, ApplicationLogName);
            }
            catch (ArgumentException)
            {
                //There's an unlikely situation where the Event Source might already exists but
                //not be mapped to the "Application" log. This is actually what we want!
            }
        }

        public static void CreateEventSource(string logName)
        {
            try
            {
                // If we mean to use a custom EventLog, set the Event Log Register String to "EventLogMsgs.dll" AFTER the
                // CreateEventSource has completed. If you set the Register String before the CreateEventSource is created,
                // the ArgumentException case will be thrown.

                EventLog.CreateEventSource(SourceName, logName);

                // The display name can only be registered after CreateEventSource succeeds; doing
                // it first raises ArgumentException.
                EventLog eventLog = new EventLog(logName, ".", SourceName);
                eventLog.RegisterDisplayName("EventLogMsgs.dll", 20481);
            }
            catch (ArgumentException)
            {
                //There's an unlikely situation where the Event Source might already exists but
                //not be mapped to the "Application" log. This is actually what we want!
            }
        }

        public static void WriteEntry(string message, EventLogEntryType type, int eventId)
        {
            // Validation runs before the message is built, so an undefined id throws without
            // touching the log.
            CheckEventId(eventId);

            Assembly assembly = Assembly.GetExecutingAssembly();
            AssemblyName assemblyName = assembly.GetName();
            Version version = assemblyName.Version;

            // Each entry starts with the local time and the executing assembly version, then a
            // blank line, then the caller's message.
            StringBuilder eventLogMessage = new StringBuilder(String.Format("{0} (version = {1})",
                                                                            DateTime.Now,
                                                                            version));
            eventLogMessage.Append(Environment.NewLine);
            eventLogMessage.Append(Environment.NewLine);
            eventLogMessage.Append(message);

            try
            {
                StandardEventLog.WriteEntry(eventLogMessage.ToString(), (System.Diagnostics.EventLogEntryType) type, eventId);
            }
            catch (Win32Exception w32ex)
            {
                // Native error 0x5DE is ignored so a failed write is dropped quietly; every other
                // Win32 error is rethrown.
                if (w32ex.NativeErrorCode  == 0x5DE)
                    return;

                throw;
            }
            catch (SecurityException)
            {
                // Unfortunate use of Try? Catch? SecurityException is being thrown by end users running KeyControl under their
                // normal (limited permissions) account. Appears to be trying to update the registry, or some-such.
                return;
            }
        }

        #endregion
    }
}
