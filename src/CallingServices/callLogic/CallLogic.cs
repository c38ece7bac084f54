using System.Threading;
using System.Threading.Tasks;
using Integrate.SharedFunctions;
using CallingServices.dsCall;
using CallingServices.Replacer;
using CallingServices.storage;
using Newtonsoft.Json;

namespace CallingServices.callLogic
{
    class CallLogic
    {
        private readonly Log _runningLog;
        private readonly CallGlobalSettings _globalSettings;
        private readonly LocalStorage _localStorage;
        private StorageSchemas.CallDetails _callDetails;

        public CallLogic(StorageSchemas.CallDetails callDetails, Log log, CallGlobalSettings globalSettings, LocalStorage localStorage)
        {
            _runningLog = log;
            _globalSettings = globalSettings;
            _localStorage = localStorage;
            _callDetails = callDetails;
        }

        public void Start()
        {
            if (_globalSettings.GetServiceStatus("replacer"))
            {
                // ReplacerWorker adds the calling computer's alias to line two
                var replacerWorker = new ReplacerWorker(_runningLog, _globalSettings, _localStorage);
                _callDetails = replacerWorker.DoIt(_callDetails);
            }

            if (_globalSettings.GetDsCallServer()) // condition to check the call server is DS or not
            {
                var json = new JsonWorker(_globalSettings.GetInstanceID(), _globalSettings.GetPluginID().ToString(), true, _callDetails.LineOne, _callDetails.LineTwo)
                    .create();

                _runningLog.LogMessage($@"{nameof(CallLogic)}", "Starting the TCP SOCKET for loop for multiple devices.");
                _runningLog.DebugLogMessage($@"{nameof(CallLogic)}", $@"TCP devices list: {JsonConvert.SerializeObject(_globalSettings.GetDsPlayers())}");
                // this is where the cycling through the items within the list is carried out.
                foreach (var dcs in _globalSettings.GetDsPlayers())
                {
                    // each one is send to there own TCP thread
                    var socketPlayerProcess = new SocketWorker(dcs.Ip, json, _runningLog, _globalSettings);
                    var socketPlayerAsync = new Task(() =>
                    {
                        socketPlayerProcess.Run();
                    });
                    socketPlayerAsync.Start();
                }
            }

            if (_globalSettings.GetEnlCallServer()) // condition to check the call server is ENL or not
            {
                _runningLog.LogMessage($@"{nameof(CallLogic)}", "Starting the UDP worker for loop for multiple devices.");
                _runningLog.DebugLogMessage($@"{nameof(CallLogic)}", $@"UDP devices list: {JsonConvert.SerializeObject(_globalSettings.GetEnlPlayers())}");
                foreach (var udp in _globalSettings.GetEnlPlayers()) // this is where the cycling through the items within the list is the device list is carried out
                {
                    var xmlWorkerEnlightenDirectedUdp = new EnlightenXmlGeany(_runningLog);
                    var xmlResult = xmlWorkerEnlightenDirectedUdp.Geany(udp.Ip, _callDetails.LineOne, _callDetails.LineTwo, "", xmlWorkerEnlightenDirectedUdp.EnlightenCallPattern[2]); // data from xmlWorkerEnlightenDirectedUdp, from the 2 | Add Message

                    var udpSendThread = new Thread(new EnlightenDirectedUdpWorker(udp.Ip, xmlResult, _runningLog).Start); // each one is send to there own thread
                    udpSendThread.Start();
                }
            }

            if (_globalSettings.GetEnlBroadcastServer()) // condition to check the call server is ENL or not
            {
                _runningLog.LogMessage($@"{nameof(CallLogic)}", "Starting the UDP worker for loop for multiple devices.");
                _runningLog.DebugLogMessage($@"{nameof(CallLogic)}", $@"UDP devices list: {JsonConvert.SerializeObject(_globalSettings.GetEnlPlayers())}");
                var xmlWorkerEnlightenMulticastUdp = new EnlightenXmlGeany(_runningLog);
                var xmlResult = xmlWorkerEnlightenMulticastUdp.Geany("255.255.255.255", _callDetails.LineOne, _callDetails.LineTwo, "", xmlWorkerEnlightenMulticastUdp.EnlightenCallPattern[2]); // data from xmlWorkerEnlightenMulticastUdp, from the 2 | Add Message

                var broadcastThread = new Thread(new EnlightenMulticastUdpWorker(xmlResult, _runningLog).Start);
                broadcastThread.Start();
            }
        }
    }
}
