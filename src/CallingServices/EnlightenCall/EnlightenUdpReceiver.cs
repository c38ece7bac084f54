/*
 * Receives UDP messages for the Enlighten path through the UdpReceiver base and only logs the text
 * of each message received.
 */
using Integrate.SharedFunctions;
using CallingServices.storage;
using System.Net;
using System.Threading;

namespace CallingServices.EnlightenCall
{
    class EnlightenUdpReceiver : UdpReceiver
    {
        private readonly CallGlobalSettings _globalSettings;
        private readonly LocalStorage _localStorage;

        /// <summary>
        /// The endpoint and cancellation source go to the base class, which does the listening and
        /// calls HandleResponse.
        /// </summary>
        public EnlightenUdpReceiver(Log log, CallGlobalSettings globalSettings, LocalStorage localStore, IPEndPoint ipEndPoint, CancellationTokenSource cancellationTokenSource) : base(log, ipEndPoint, cancellationTokenSource)
        {
            _globalSettings = globalSettings;
            _localStorage = localStore;
        }

        public override void HandleResponse(string response)
        {
            Log.LogMessage($@"{nameof(EnlightenUdpReceiver)} : {nameof(HandleResponse)}", "Method not implemented. Message received: " + response);
        }
    }
}
