using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using CallingServices.storage;
using Integrate.SharedFunctions;
using Integrate.SharedSchemas;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CallingServices.Network
{
    internal partial class SocketParser
    {
        private readonly global::Integrate.SharedFunctions.Log _runningLog;
        private readonly CallGlobalSettings _globalSettings;
        private readonly LocalStorage _localStorage;
        private readonly Socket _conSocket;
        private readonly string _receivedJson;
        private readonly CancellationTokenSource _cancellationTokenSource;

        public SocketParser(string outJson, Socket lHand, global::Integrate.SharedFunctions.Log log, CallGlobalSettings gSet, LocalStorage lStore, CancellationTokenSource cancellationTokenSource)
        {
            _runningLog = log;
            _globalSettings = gSet;
            _localStorage = lStore;
            _conSocket = lHand;
            _receivedJson = outJson;
            _cancellationTokenSource = cancellationTokenSource;
        }
    }
}
