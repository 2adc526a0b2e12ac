using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace IS.GTNExpert.Platform.Common
{
    public static class ExceptionHelper
    {
        /// <summary>
        /// The messages of the exception and of all its inner exceptions, one a line, outermost
        /// first.
        /// </summary>
        public static string GetFullMessage(this Exception exception)
        {
            var messages = new List<string>();
            for (Exception e = exception; e != null; e = e.InnerException)
            {
                messages.Add(e.Message);
            }
            return string.Join(Environment.NewLine, messages);
        }

        /// <summary>
        /// The messages of the exception chain followed by the exception with its stack traces.
        /// </summary>
        public static string GetFullMessageWithStackTrace(Exception exception)
        {
            if (exception == null)
                return string.Empty;

            return GetFullMessage(exception) + Environment.NewLine + exception;
        }

        /// <summary>
        /// The name of the method that calls this one.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetCurrentMethodName()
        {
            return new StackFrame(1).GetMethod().Name;
        }
    }
}
