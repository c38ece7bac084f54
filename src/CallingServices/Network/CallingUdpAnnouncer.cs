/*
 * Broadcasts a small JSON status payload with the last number through the UdpAnnouncer base.
 */
using Integrate.SharedFunctions;
using CallingServices.storage;
using System.Threading;

namespace CallingServices.Network
{
    class CallingUdpAnnouncer:UdpAnnouncer
    {
        public CallingUdpAnnouncer(int broadcastPort, string appName, Log log, CallGlobalSettings globalSettings, CancellationTokenSource cancellationTokenSource) : base(broadcastPort, appName, log, globalSettings, cancellationTokenSource)
        {

        }
        /// <summary>
        /// The JSON is built by concatenation, and an int needs no escaping. For example, 42 gives
        /// {"type":"callServices","lastNumber":42}, which is then handed to the base Start.
        /// </summary>
        public void BurstLastNumber(int lastNumb)
        {
            // Json String to be Single Use for Vega Service Panel Communication
            var str = "{" + "\"type\":\"callServices\"," + "\"lastNumber\":" + lastNumb + "}";

            base.Start(str);
        }
    }
}
