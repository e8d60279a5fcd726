using System.Diagnostics;

namespace Nokia.Wezen.Diagnostics
{
    /// <summary>
    /// Writes trace messages of a type through System.Diagnostics.Trace.
    /// </summary>
    /// <typeparam name="T">Type whose name is put in front of the messages.</typeparam>
    public static class Tracer<T>
    {
        /// <summary>
        /// Writes an informational message.
        /// </summary>
        /// <param name="message">Message to write.</param>
        public static void WriteInformation(string message)
        {
            Trace.TraceInformation(typeof(T).Name + ": " + message);
        }

        /// <summary>
        /// Writes an error message.
        /// </summary>
        /// <param name="message">Message to write.</param>
        public static void WriteError(string message)
        {
            Trace.TraceError(typeof(T).Name + ": " + message);
        }
    }
}
