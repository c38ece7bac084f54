/*
 * Receives EMIS LED UDP messages through the UdpReceiver base and passes each one to
 * EmisLedParser. Only a message the parser approves goes on to CallLogic, which runs on its own
 * Task so the receiver returns at once. Continuations log success or fault.
 */
using Integrate.SharedFunctions;
using CallingServices.callLogic;
using CallingServices.storage;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace CallingServices.EmisLedCall
{
    class EmisLedUdpReceiver : UdpReceiver
    {
        private readonly CallGlobalSettings _globalSettings;
        private readonly LocalStorage _localStorage;
        private readonly EmisLedParser _emisLedParser;

        public EmisLedUdpReceiver(Log log, CallGlobalSettings globalSettings, LocalStorage localStorage, EmisLedParser emisLedParser, IPEndPoint ipEndPoint, CancellationTokenSource cancellationTokenSource) : base(log, ipEndPoint, cancellationTokenSource)
        {
            _globalSettings = globalSettings;
            _localStorage = localStorage;
            _emisLedParser = emisLedParser;
        }

        /// <summary>
        /// Parsing runs on the receiving thread. Only the call handling is moved onto a Task.
        /// </summary>
        public override void HandleResponse(string response)
        {
            //Parse the returned message
            _emisLedParser.Parse(response, out var parsedData, out var callReceived);
            // A rejected host, a settings message and a failed parse all end here.
            if (!callReceived)
            {
                Log.LogMessage($@"{nameof(EmisLedUdpReceiver)}", "Call not sent, Hostnames or EmisServiceIdentifier not whitelisted");
                return;
            }

            var handleResultTask = new Task(() =>
            {
                var logic = new CallLogic(parsedData, Log, _globalSettings, _localStorage);
                logic.Start();
            }, CancellationTokenSource.Token);

            // Continuations are attached before Start, so no outcome is missed. A cancelled task
            // matches neither option and logs nothing.
            handleResultTask.ContinueWith(_ =>
            {
                Log.LogMessage($@"{nameof(EmisLedUdpReceiver)} : {nameof(HandleResponse)}", "Message process has now completed.");
            }, TaskContinuationOptions.OnlyOnRanToCompletion);

            handleResultTask.ContinueWith(_ =>
            {
                Log.LogError($@"{nameof(EmisLedUdpReceiver)} : {nameof(HandleResponse)}", "Could not send message.");
            }, TaskContinuationOptions.OnlyOnFaulted);

            handleResultTask.Start();
        }
    }
}
