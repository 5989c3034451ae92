/*
 * Stand-in for the Enterprise Library logging block, which can't be had here: Logger.Write hands
 * each message on to System.Diagnostics.Trace, so that the host's trace listeners show it.
 */
using System.Diagnostics;

namespace Microsoft.Practices.EnterpriseLibrary.Logging
{
    public static class Logger
    {
        public static void Write(object message)
        {
            Trace.WriteLine(message);
        }
    }
}
