/*
 * Provides a small logging interface and a factory whose loggers write each message as one Trace
 * line, prefixed by the logger's name and the level. For example, GetLogger("Sdo").Debug("x")
 * writes "Sdo DEBUG x". Both level checks return true, so callers that test IsDebugEnabled always
 * format their text. What ends up anywhere depends on the attached Trace listeners, which the
 * tests capture with a TextWriterTraceListener.
 */
using System;
using System.Diagnostics;

namespace Ellalin.Metrology.Common.Logging
{
    public interface ILog
    {
        bool IsErrorEnabled { get; }

        bool IsDebugEnabled { get; }

        void Error(string message);

        void Debug(string message);
    }

    /// <summary>
    /// Loggers write through System.Diagnostics.Trace, with the logger's name in front.
    /// </summary>
    public static class LogManager
    {
        public static ILog GetLogger(string name)
        {
            // Each call gives a new object; a logger keeps only its name, so two loggers with the
            // same name write alike.
            return new TraceLog(name);
        }

        private class TraceLog : ILog
        {
            public TraceLog(string name)
            {
                this.name = name;
            }

            public bool IsErrorEnabled
            {
                get
                {
                    return true;
                }
            }

            public bool IsDebugEnabled
            {
                get
                {
                    return true;
                }
            }

            public void Error(string message)
            {
                Trace.WriteLine(String.Format("{0} ERROR {1}", this.name, message));
            }

            public void Debug(string message)
            {
                Trace.WriteLine(String.Format("{0} DEBUG {1}", this.name, message));
            }

            private string name;
        }
    }
}
