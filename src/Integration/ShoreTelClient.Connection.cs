using System;
using Microsoft.Practices.EnterpriseLibrary.Logging;

namespace ShoretelIntegration_Part.Integration
{
    internal partial class ShoreTelClient
    {
        private readonly object reconnectLock = new object();

        /// <summary>
        /// The retry timer's callback. While the softphone runs and no control is there, it creates
        /// the control and listens to it; the control then reports its line, which
        /// ShoreTelInterfaceEventReady opens. When the softphone is gone the client is unavailable.
        /// </summary>
        private void Reconnect(object state)
        {
            lock (reconnectLock)
            {
                try
                {
                    if (!IsShoreTelSoftphoneRunning())
                    {
                        ShoreTelUnavailable(shoreTelProcessFound);
                    }
                    else if (shoreTelInterface == null)
                    {
                        shoreTelInterface = new STMLCONTROLLib.Ctl();
                        shoreTelInterface.EventReady += ShoreTelInterfaceEventReady;
                    }
                }
                catch (Exception e)
                {
                    Logger.Write("SHORETEL Reconnect exception: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Stops listening and drops the control, which ends the loop in ShoreTelInterfaceEventReady.
        /// </summary>
        private void UnSubscribeShoreTelEvents()
        {
            STMLCONTROLLib.Ctl control = shoreTelInterface;
            shoreTelInterface = null;
            if (control != null)
            {
                control.EventReady -= ShoreTelInterfaceEventReady;
            }
        }
    }
}
