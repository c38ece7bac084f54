/*
 * Answers one JSON request that arrived on a socket. The request's "type" field picks the action:
 * calling tickets, starting a call, or reading and changing the numbers, count log, aliases,
 * hostnames, screens and groups in local storage. Every outcome, including bad JSON, missing
 * fields and exceptions thrown by the storage or call code, becomes one JSON reply sent back on
 * the same socket, and then the socket is closed. Start therefore ends the instance's use of its
 * socket, so call it once per instance.
 */
using System;
using System.Net.Sockets;
using System.Text;
using System.Security.Cryptography;
using System.Threading;
using CallingServices.callLogic;
using CallingServices.sequentialTicket;
using CallingServices.storage;
using Integrate.SharedFunctions;
using Integrate.SharedSchemas;
using Integrate.SharedSchemas.ServiceManagement;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CallingServices.Network
{
    internal partial class SocketParser
    {
        private readonly Log _runningLog;
        private readonly CallGlobalSettings _globalSettings;
        private readonly LocalStorage _localStorage;
        /// <summary>
        /// Start shuts down and closes this socket after replying, so the parser owns the
        /// connection from that point on.
        /// </summary>
        private readonly Socket _conSocket;
        private readonly string _receivedJson;
        private readonly CancellationTokenSource _cancellationTokenSource;

        /// <summary>
        /// Only stores references; the JSON is not parsed until Start, so malformed input becomes a
        /// failure reply rather than a constructor exception.
        /// </summary>
        public SocketParser(string outJson, Socket lHand, Log log, CallGlobalSettings gSet, LocalStorage lStore, CancellationTokenSource cancellationTokenSource)
        {
            _runningLog = log;
            _globalSettings = gSet;
            _localStorage = lStore;
            _conSocket = lHand;
            _receivedJson = outJson;
            _cancellationTokenSource = cancellationTokenSource;
        }

        /// <summary>
        /// Acts on the request's type and answers with one JSON object
        /// {"success": true|false, "data": ..., "message": "..."}, then closes the socket.
        /// </summary>
        public void Start()
        {
            // Success starts true, and cases that don't assign it stay true unless an exception
            // reaches the catch below.
            var reply = new JObject { ["success"] = true };
            try
            {
                // JObject.Parse throws when the text is not valid JSON or its root is not an
                // object, and the catch turns that into a failure reply.
                var request = JObject.Parse(_receivedJson);
                // Stays null for actions that only change state, so those replies carry no
                // payload.
                object data = null;
                // A missing "type" casts to null, matches no case and falls to default.
                switch ((string)request["type"])
                {
                    case "callNext":
                        // The reply's success is whatever CallNext returns; the steps after it
                        // still run when it returns false.
                        reply["success"] = new SequentialTicketWorker(_runningLog, _globalSettings, _localStorage).CallNext(Field(request, "hostname"), Field(request, "alias"), true);
                        // Read after CallNext, so it is the stored last number as it stands after
                        // the call attempt.
                        data = _localStorage.GetLastNumber();
                        // The announcement is sent whether or not CallNext succeeded.
                        new CallingUdpAnnouncer(_globalSettings.GetUDPPort(), MivabexServices.Calling, _runningLog, _globalSettings, _cancellationTokenSource).BurstLastNumber((int)data);
                        break;
                    case "callSame":
                        reply["success"] = new SequentialTicketWorker(_runningLog, _globalSettings, _localStorage).CallSame(Field(request, "hostname"), Field(request, "alias"), Field<int>(request, "number"));
                        break;
                    case "call":
                        // When this setting is off the request fails with this message and no call
                        // is made.
                        if (!_globalSettings.GetJxRemoteCallTCPReceiver())
                        {
                            throw new InvalidOperationException("The remote call receiver is off");
                        }
                        // All three lines are required; a missing one fails the request before
                        // CallLogic is created.
                        var callDetails = new StorageSchemas.CallDetails { LineOne = Field(request, "lineOne"), LineTwo = Field(request, "lineTwo"), ComputerName = Field(request, "computerName") };
                        new CallLogic(callDetails, _runningLog, _globalSettings, _localStorage).Start();
                        break;
                    case "setNumbers":
                        // Each number is optional and is set on its own, in order. If a later cast
                        // fails, earlier values have already been stored, and the request still
                        // reports failure.
                        if (request["startNumber"] != null) _localStorage.SetStartNumber((int)request["startNumber"]);
                        if (request["lastNumber"] != null) _localStorage.SetLastNumber((int)request["lastNumber"]);
                        if (request["maxNumber"] != null) _localStorage.SetMaxNumber((int)request["maxNumber"]);
                        // Falls into getNumbers so the reply echoes the stored values. For
                        // example, {"type":"setNumbers","lastNumber":12} replies with the current
                        // start and max numbers and lastNumber 12.
                        goto case "getNumbers";
                    case "getNumbers":
                        data = new { startNumber = _localStorage.GetStartNumber(), lastNumber = _localStorage.GetLastNumber(), maxNumber = _localStorage.GetMaxNumber() };
                        break;
                    case "getCountLog":
                        // Without "number" the whole count log is returned; with it, only the
                        // entries for that number. The object cast gives both branches one type.
                        data = request["number"] == null ? (object)_localStorage.GetCountLog() : _localStorage.GetCountLogByNumber((int)request["number"]);
                        break;
                    case "resetCountLog":
                        _localStorage.ResetLog();
                        break;
                    case "getAliases":
                        data = _localStorage.GetAllAliases();
                        break;
                    case "getAlias":
                        data = _localStorage.GetAlias(Field(request, "name"));
                        break;
                    case "getAliasByHost":
                        data = _localStorage.GetAliasByHost(Field(request, "hostname"));
                        break;
                    case "addAlias":
                        // Only "name" is required; a missing or null "lastHost" is passed as an
                        // empty string.
                        data = _localStorage.SetAlias(Field(request, "name"), (string)request["lastHost"] ?? "");
                        break;
                    case "updateAlias":
                        data = _localStorage.UpdateAlias(Field(request, "name"), (string)request["lastHost"] ?? "");
                        break;
                    case "removeAlias":
                        _localStorage.RemoveAlias(Field(request, "name"));
                        break;
                    case "resetAliases":
                        _localStorage.ResetAllAliases();
                        break;
                    case "getReplacerType":
                        data = _localStorage.GetReplacerType();
                        break;
                    case "setReplacerType":
                        // The value must be present and convertible to bool, or the request fails.
                        _localStorage.SetReplacerType(Field<bool>(request, "value"));
                        break;
                    case "getHostnames":
                        data = _localStorage.GetAllHosts();
                        break;
                    case "addHostname":
                        data = _localStorage.SetHostName(Field(request, "hostname"));
                        break;
                    case "removeHostname":
                        _localStorage.RemoveHostName(Field(request, "hostname"));
                        break;
                    case "addScreen":
                        _localStorage.AddScreen(Field(request, "name"));
                        break;
                    case "removeScreen":
                        _localStorage.RemoveScreen(Field(request, "name"));
                        break;
                    case "addScreenGroup":
                        _localStorage.AddScreenGroup(Field(request, "name"));
                        break;
                    case "removeScreenGroup":
                        _localStorage.RemoveScreenGroup(Field(request, "name"));
                        break;
                    case "addScreenToGroup":
                        // "group" is converted to int, and a value that can't be converted fails
                        // the request.
                        _localStorage.AddScreenToGroup(Field(request, "name"), Field<int>(request, "group"));
                        break;
                    case "removeScreenFromGroup":
                        _localStorage.RemoveScreenFromGroup(Field(request, "name"), Field<int>(request, "group"));
                        break;
                    case "getEmisGroups":
                        data = _localStorage.GetAllGroups();
                        break;
                    case "getEmisGroup":
                        data = _localStorage.GetGroupByEmisGroupName(Field(request, "groupName"));
                        break;
                    case "isEmisGroup":
                        data = _localStorage.IsEmisGroup(Field(request, "groupName"));
                        break;
                    case "addEmisGroup":
                        // The nested "group" object is deserialized into the schema type through
                        // ToObject.
                        data = _localStorage.AddEmisCallGroup(Field<StorageSchemas.EmisCallGroup>(request, "group"));
                        break;
                    case "updateEmisGroup":
                        data = _localStorage.UpdateEmisGroup(Field<StorageSchemas.EmisCallGroup>(request, "group"));
                        break;
                    case "removeEmisGroup":
                        _localStorage.RemoveGroup(Field(request, "groupName"));
                        break;
                    case "removeAllEmisGroups":
                        _localStorage.RemoveAllGroups();
                        break;
                    case "addEmisGroupHost":
                        data = _localStorage.AddEmisHostToGroup(Field(request, "groupName"), Field(request, "hostname"), Field(request, "alias"));
                        break;
                    case "removeEmisGroupHost":
                        _localStorage.RemoveGroupHost(Field(request, "groupName"), Field(request, "hostname"));
                        break;
                    case "addEmisHost":
                        data = _localStorage.AddEmisHost(Field(request, "hostname"), Field(request, "serviceId"));
                        break;
                    case "removeEmisHost":
                        _localStorage.RemoveEmisHost(Field(request, "hostname"), Field(request, "serviceId"));
                        break;
                    case "validEmisHost":
                        // The presence of "serviceId" chooses which ValidEmisHost overload checks
                        // the host.
                        data = request["serviceId"] == null ? _localStorage.ValidEmisHost(Field(request, "hostname")) : _localStorage.ValidEmisHost(Field(request, "hostname"), (string)request["serviceId"]);
                        break;
                    default:
                        // Also reached when "type" is absent, in which case the message ends with
                        // an empty name.
                        throw new ArgumentException($"Unknown request type: {request["type"]}");
                }
                // Any result is converted to a JSON token so that anonymous objects and storage
                // results serialize into the reply.
                reply["data"] = data == null ? null : JToken.FromObject(data);
            }
            catch (Exception e)
            {
                // The same exception message is logged and returned to the client as "message".
                _runningLog.LogError($"{nameof(SocketParser)} : {nameof(Start)}", $"Request failed: {e.Message}");
                reply["success"] = false;
                reply["message"] = e.Message;
            }

            // The reply is one unframed UTF-8 send. Shutting down both directions and closing
            // marks its end for the reader.
            _conSocket.Send(Encoding.UTF8.GetBytes(reply.ToString(Formatting.None)));
            _conSocket.Shutdown(SocketShutdown.Both);
            _conSocket.Close();
        }

        /// <summary>
        /// A request field that must be present.
        /// </summary>
        private static T Field<T>(JObject request, string name)
        {
            var value = request[name];
            if (value == null || value.Type == JTokenType.Null)
            {
                throw new ArgumentException($"Missing field: {name}");
            }
            return value.ToObject<T>();
        }

        /// <summary>
        /// A string shorthand; an empty string passes, since only absence and null are rejected.
        /// </summary>
        private static string Field(JObject request, string name)
        {
            return Field<string>(request, name);
        }
    }
}
