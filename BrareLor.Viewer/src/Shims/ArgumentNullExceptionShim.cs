using System;

namespace BrareLor.Viewer.Shims
{
    /// <summary>
    /// Derives from ArgumentException, so catch blocks for ArgumentNullException do not see it.
    /// </summary>
    internal sealed class ArgumentNullExceptionShim : ArgumentException
    {
        private const string DefaultMessage = "Value cannot be null.";

        public ArgumentNullExceptionShim()
            : base(DefaultMessage)
        {
        }

        public ArgumentNullExceptionShim(string paramName)
            : base(DefaultMessage, paramName)
        {
        }

        public ArgumentNullExceptionShim(string paramName, string message)
            : base(message ?? DefaultMessage, paramName)
        {
        }

        /// <summary>
        /// Throws only for null; a null paramName is passed through to the exception.
        /// </summary>
        public static void ThrowIfNull(object argument, string? paramName = null)
        {
            if (argument is null)
            {
                throw new ArgumentNullExceptionShim(paramName!);
            }
        }
    }
}
