#region Using Directives

using System.Diagnostics;

#endregion

namespace Obtanix.CanOpen
{
    /// <summary>
    ///   Centralized interface to .NET Framework's Trace class
    /// </summary>
    /// 
    /// <remarks>
    ///   This class categorizes trace messages so they can be filtered and displayed by the runtime's trace listeners.
    /// </remarks>
    internal static class Trace
    {
        /// <summary>
        /// Listeners can filter this library's messages by this category.
        /// </summary>
        private const string TraceCategory = "CanOpen";


        public static void WriteLine(string message)
        {
            System.Diagnostics.Trace.WriteLine(message, TraceCategory);
        }

        public static void WriteLine(object obj)
        {
            System.Diagnostics.Trace.WriteLine(obj, TraceCategory);
        }

        public static void Write(string message)
        {
            // Unlike WriteLine, this passes no category.
            System.Diagnostics.Trace.Write(message);
        }
    }

    /// <summary>
    ///   A class for trace-based logging that should only occur while debug code is included.
    /// </summary>
    internal static class DebugTrace
    {
        /// <summary>
        /// Calls, including their argument expressions, are compiled out unless CAN_TRACE_ENABLED
        /// is defined where the caller is built.
        /// </summary>
        [Conditional("CAN_TRACE_ENABLED")]
        public static void WriteLine(string message)
        {
            Trace.WriteLine(message);
        }

        [Conditional("CAN_TRACE_ENABLED")]
        public static void WriteLine(object obj)
        {
            Trace.WriteLine(obj);
        }

        [Conditional("CAN_TRACE_ENABLED")]
        public static void Write(string message)
        {
            Trace.Write(message);
        }
    }
}
