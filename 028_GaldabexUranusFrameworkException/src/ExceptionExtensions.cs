using System;

namespace Galdabex.Uranus.Framework.Exception
{
    /// <summary>
    /// Each level of the chain gives one "--&gt; Message :" entry, outermost first, joined by "\n";
    /// an exception with two inner exceptions yields three entries.
    /// </summary>
    public static class ExceptionExtensions
    {
        /// <summary>
        /// Get the full message for the exception and its inner exceptions
        /// </summary>
        /// <param name="ex">exception to parse</param>
        /// <returns>return all message in the exception stack</returns>
        public static string GetFullMessage(this System.Exception ex)
        {
            // Recursion stops at the first null InnerException, so a chain of any depth ends;
            // AggregateException siblings beyond InnerException are not listed.
            return ex.InnerException == null
                       ? $"--> Message : {ex.Message}"
                       : $"--> Message : {ex.Message}\n{ex.InnerException.GetFullMessage()}";
        }

        /// <summary>
        /// Get the full message with stack trace for exception and its inner exceptions
        /// </summary>
        /// <param name="ex">exception to parse</param>
        ///<returns>return all message with stacktrace in the exception stack</returns>
        public static string GetFullMessageWithStackTrace(this System.Exception ex)
        {
            // StackTrace is null for an exception that was never thrown, which leaves "StackTrace
            // : " empty for that level.
            return ex.InnerException == null
                       ? $"--> Message : {ex.Message}\nStackTrace : {ex.StackTrace}"
                       : $"--> Message : {ex.Message}\nStackTrace : {ex.StackTrace}\n{ex.InnerException.GetFullMessageWithStackTrace()}";
        }
    }
}
