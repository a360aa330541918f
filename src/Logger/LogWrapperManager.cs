using System;
using System.Diagnostics;

namespace RaldaNo.Logger
{
    /// <summary>
    /// Hands out loggers that write through System.Diagnostics.Trace under the type's name.
    /// </summary>
    public static class LogWrapperManager
    {
        public static ILogWrapper GetLogWrapper(Type type)
        {
            return new TraceLogWrapper(type.Name);
        }

        private class TraceLogWrapper : ILogWrapper
        {
            private readonly string m_Name;

            public TraceLogWrapper(string name)
            {
                m_Name = name;
            }

            public void Fatal(string message, Exception exception)
            {
                Trace.TraceError("{0}: FATAL {1}: {2}", m_Name, message, exception);
            }

            public void Error(Exception exception)
            {
                Trace.TraceError("{0}: ERROR {1}", m_Name, exception);
            }
        }
    }
}
