/*
 * Turns an install exception into one user-facing line: a TLS or certificate-trust WebException
 * gets a fixed hint about the clock, any other WebException shows its status and message, and
 * other exceptions show their innermost message.
 */
using System;
using System.Net;

namespace Launcher
{
    public static class TlsConfig
    {
        /// <summary>One line for the user about a failed install.</summary>
        public static string FriendlyError(Exception ex)
        {
            var we = ex as WebException;
            if (we != null && (we.Status == WebExceptionStatus.SecureChannelFailure || we.Status == WebExceptionStatus.TrustFailure))
                return "The secure (TLS) connection to the download server failed. Check that the system clock is right, then try again.";
            if (we != null)
                return we.Status + ": " + we.Message;
            while (ex.InnerException != null) ex = ex.InnerException;
            return ex.Message;
        }
    }
}
