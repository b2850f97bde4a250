/*
 * Wraps a single NLog logger behind static methods, one per level. Each public method first asks
 * the logger whether its level is enabled, so no event is built and no stack is walked when the
 * level is off. The private helpers build a LogEventInfo that carries the calling type's full name
 * as its logger name. They pass this class as the wrapper type so NLog's call-site lookup skips
 * these frames.
 */
using System.Diagnostics;
using System.Reflection;
using NLog;

namespace EVREREN.Integration.Common.Logging
{
    public static class EVRERENLogger
    {
        private static Logger NLogLogger;

        static EVRERENLogger()
        {
            // The Is…Enabled checks below use this one logger, which is named after this class.
            NLogLogger = LogManager.GetCurrentClassLogger();
        }
        private static string GetCallerName()
        {
            // A call that goes through another helper records that helper's type. For example, a
            // message logged by Extensions.UnwindAndLog is recorded under Extensions, not under
            // the code that called it.
            StackTrace trace = new StackTrace();
            // Frames 1 and 2 are this class's own helper and public method; frame 3 is the caller.
            if (trace.FrameCount > 3)
            {
                return trace.GetFrame(3).GetMethod().ReflectedType.FullName;
            }
            // With three frames or fewer, frame 0 is this method itself, so the name falls back to
            // this class.
            return trace.GetFrame(0).GetMethod().ReflectedType.FullName;
        }
        private static void NLOG_Info(string message)
        {
            LogEventInfo loggingEvent = new LogEventInfo(LogLevel.Info, GetCallerName(), null, message, null);
            // Passing typeof(EVRERENLogger) marks this class as a wrapper, so call-site layouts
            // report the first frame outside it.
            NLogLogger.Log(typeof(EVRERENLogger), loggingEvent);
        }

        private static void NLOG_Warn(string message)
        {
            LogEventInfo loggingEvent = new LogEventInfo(LogLevel.Warn, GetCallerName(), null, message, null);
            NLogLogger.Log(typeof(EVRERENLogger), loggingEvent);
        }

        private static void NLOG_Error(string message)
        {

            LogEventInfo loggingEvent = new LogEventInfo(LogLevel.Error, GetCallerName(), null, message, null);
            NLogLogger.Log(typeof(EVRERENLogger), loggingEvent);
        }

        private static void NLOG_Fatal(string message)
        {
            LogEventInfo loggingEvent = new LogEventInfo(LogLevel.Fatal, GetCallerName(), null, message, null);
            NLogLogger.Log(typeof(EVRERENLogger), loggingEvent);
        }

        private static void NLOG_Debug(string message)
        {
            LogEventInfo loggingEvent = new LogEventInfo(LogLevel.Debug, GetCallerName(), null, message, null);
            NLogLogger.Log(typeof(EVRERENLogger), loggingEvent);
        }

        private static void NLOG_Trace(string message)
        {
            LogEventInfo loggingEvent = new LogEventInfo(LogLevel.Trace, GetCallerName(), null, message, null);
            NLogLogger.Log(typeof(EVRERENLogger), loggingEvent);
        }


        public static void Info(string Message)
        {
            // The check comes first so a disabled level costs neither the StackTrace nor the event
            // allocation.
            if (NLogLogger.IsInfoEnabled)
            {
                NLOG_Info(Message);
            }
        }
        public static void Warn(string Message)
        {
            if (NLogLogger.IsWarnEnabled)
            {
                NLOG_Warn(Message);
            }
        }
        public static void Error(string Message)
        {
            if (NLogLogger.IsErrorEnabled)
            {
                NLOG_Error(Message);
            }
        }
        public static void Fatal(string Message)
        {
            if (NLogLogger.IsFatalEnabled)
            {
                NLOG_Fatal(Message);
            }
        }
        public static void Debug(string Message)
        {
            if (NLogLogger.IsDebugEnabled)
            {
                NLOG_Debug(Message);
            }
        }
        public static void Trace(string Message)
        {
            if (NLogLogger.IsTraceEnabled)
            {
                NLOG_Trace(Message);
            }
        }

    }

}
