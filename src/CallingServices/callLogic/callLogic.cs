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
        private StorageSchemas.CallDetails _callStringList;

        public CallLogic(StorageSchemas.CallDetails callStringList, Log log, CallGlobalSettings globalSettings, LocalStorage localStorage)
        {
            _runningLog = log;
            _globalSettings = globalSettings;
            _localStorage = localStorage;
            _callStringList = callStringList;
        }

        public void Start()
        {
            if (_globalSettings.GetServiceStatus("replacer"))
            {
                // ReplacerWorker is responsible for all the sermon connections
                var replacerWorker = new ReplacerWorker(_runningLog, _globalSettings, _localStorage);
                _callStringList = replacerWorker.DoIt(_callStringList);
                // It will return back the list with correct servName, pagerToCall and the time now as a string.
            }

            if (_globalSettings.GetDsCallServer()) // condition to check the call server is DS or not
            {
                var json = new JsonWorker(_globalSettings.GetInstanceID(), _globalSettings.GetPluginID().ToString(), true, _callStringList.LineOne, _callStringList.LineTwo)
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
                    var xmlWorkerEnlightenEnlightenDirectedUdp = new EnlightenXmlGeany(_runningLog);
                    var xmlResult = xmlWorkerEnlightenEnlightenDirectedUdp.Geany(udp.Ip, _callStringList.LineOne, _callStringList.LineTwo, "", xmlWorkerEnlightenEnlightenDirectedUdp.EnlightenCallPattern[2]); // data from xmlWorkerEnlightenEnlightenDirectedUdp, from the 2 | Add Message

                    var udpSendThread = new Thread(new EnlightenDirectedUdpWorker(udp.Ip, xmlResult, _runningLog).Start); // each one is send to there own thread
                    udpSendThread.Start();
                }
            }

            if (_globalSettings.GetEnlBroadcastServer()) // condition to check the call server is ENL or not
            {
                _runningLog.LogMessage($@"{nameof(CallLogic)}", "Starting the UDP worker for loop for multiple devices.");
                _runningLog.DebugLogMessage($@"{nameof(CallLogic)}", $@"UDP devices list: {JsonConvert.SerializeObject(_globalSettings.GetEnlPlayers())}");
                var xmlWorkerEnlightenMulticastUdp = new EnlightenXmlGeany(_runningLog);
                var xmlResult = xmlWorkerEnlightenMulticastUdp.Geany("255.255.255.255", _callStringList.LineOne, _callStringList.LineTwo, "", xmlWorkerEnlightenMulticastUdp.EnlightenCallPattern[2]); // data from xmlWorkerEnlightenEnlightenDirectedUdp, from the 2 | Add Message

                var broadcastTask = new Thread(new EnlightenMulticastUdpWorker(xmlResult, _runningLog).Start);
                broadcastTask.Start();
            }
        }
    }
}
