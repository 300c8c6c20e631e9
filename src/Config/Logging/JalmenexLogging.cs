/*
 * The program's log: error and debug entries written through System.Diagnostics.Trace.
 */
using System;
using System.Diagnostics;

namespace CalibrationUtilityTool.Config.Logging
{
    public static class JalmenexLogging
    {
        public static void LogErrorException(Type type, string method, string message, Exception exception, string exceptionMessage)
        {
            // The message runs straight into the exception's type name with no space, and a null
            // type or exception prints as empty text, so it reads like "Device.ReadParameters:
            // failedIOException: timeout".
            Trace.TraceError("{0}.{1}: {2}{3}: {4}", type?.Name, method, message, exception?.GetType().Name, exceptionMessage);
        }

        public static void LogDebugMessage(Type type, string method, string status, string message, string details)
        {
            // "Debug" goes as the trace category, which listeners put in front of the text, and a
            // null type again leaves an empty name before the dot.
            Trace.WriteLine(string.Format("{0}.{1}: {2} {3} {4}", type?.Name, method, status, message, details), "Debug");
        }
    }
}
