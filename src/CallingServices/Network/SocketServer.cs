/*
 * Runs a TCP server on the AsyncSocketServer base. For each non-empty received string, it starts a
 * Task that hands the text and the client socket to SocketParser, together with the settings,
 * storage and a shared cancellation source. Faults and completions are logged by continuations
 * attached before the task starts.
 */
using Integrate.SharedFunctions;
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CallingServices.storage;

namespace CallingServices.Network
{
    class SocketServer:AsyncSocketServer
    {
        private readonly CancellationTokenSource _cancellationTokenSource;
        private readonly Encoding _encoding = Encoding.ASCII;
        private IPEndPoint _ipEndPoint;
        private readonly CallGlobalSettings _globalSettings;
        private readonly LocalStorage _localStorage;

        internal SocketServer(Log log, IPEndPoint ipEndpoint, CallGlobalSettings globalSettings, LocalStorage localStorage, CancellationTokenSource cancellationTokenSource = null) : base(log, cancellationTokenSource)
        {
            RunningLog = log;
            _ipEndPoint = ipEndpoint;
            _globalSettings = globalSettings;
            _localStorage = localStorage;
            // A missing cancellation source is replaced with a new one, so tasks always have a
            // token. The base class still receives the value that was passed in, which may be
            // null.
            _cancellationTokenSource = cancellationTokenSource ?? new CancellationTokenSource();
        }

        public void Start()
        {
            // Only the endpoint's port goes to the base listener; the endpoint's address is not
            // passed.
            base.StartListening(_ipEndPoint.Port);
        }

        protected override void ParseReceivedMessage(Socket socketHandler, string socketReceivedString)
        {
            // Null or empty input is dropped with only a debug log, and no parser is started.
            if (string.IsNullOrEmpty(socketReceivedString))
            {
                RunningLog.DebugLogMessage($@"{nameof(SocketServer)} : {nameof(ParseReceivedMessage)}", "Empty message received. No data to be parsed");
                return;
            }

            RunningLog.DebugLogMessage($@"{nameof(SocketServer)} : {nameof(ParseReceivedMessage)}", "Handling received request...");

            // The task is tied to the shared token and gets its own parser for each message.
            // Parsing runs off the receiving thread.
            var mainTask = new Task(() =>
            {
                var parserHandlerTask = new SocketParser(socketReceivedString, socketHandler, RunningLog, _globalSettings, _localStorage, _cancellationTokenSource);
                parserHandlerTask.Start();
            }, _cancellationTokenSource.Token);

            mainTask.ContinueWith(_ =>
            {
                RunningLog.LogError($"{nameof(SocketServer)} : {nameof(ParseReceivedMessage)}", "Exception occurred when parsing socket string.");
            }, TaskContinuationOptions.OnlyOnFaulted);

            mainTask.ContinueWith(_ =>
            {
                RunningLog.DebugLogMessage($@"{nameof(SocketServer)} : {nameof(ParseReceivedMessage)}", "Completed handling of socket request");
            }, TaskContinuationOptions.OnlyOnRanToCompletion);

            mainTask.Start();
        }
    }
}
