/*
 * Keeps the calling service's configuration in memory: COM ports, display players, services,
 * instance identity, listening ports, and which call servers and receivers are switched on. The
 * constructor builds one GlobalVars object with empty lists, all flags off and default ports. Each
 * public method after that reads or writes through that object. Nothing here validates or
 * deduplicates entries, so adding the same port, service or player twice stores two entries.
 */
using System;
using System.Collections.Generic;
using Integrate.SharedFunctions;
using Integrate.SharedSchemas.ServiceManagement;
using static CallingServices.storage.StorageSchemas;

namespace CallingServices.storage
{
    class CallGlobalSettings : BaseGlobalSettings
    {
        /// <summary>
        /// These lists and the settings objects below are created in the constructor and handed to
        /// _globalVars, and the methods then work through _globalVars rather than these fields.
        /// </summary>
        private readonly List<COMS> _coms;
        private readonly List<DsPlayers> _dsPlayers;
        private readonly List<EnlPlayers> _enlPlayers;
        private readonly List<Services> _services;

        private readonly InstanceSettings _instanceSettings;

        private readonly GlobalVars _globalVars;
        private readonly CallTypeServers _callTypeServers;
        private readonly CallTypeReceivers _callTypeReceivers;

        /// <summary>
        /// Stays empty. GetEmisServiceId and HasEmisServiceId read _globalVars.EmisServIden, which
        /// SetEmisServiceId changes.
        /// </summary>
        private readonly string _emisServIden;
        /// <summary>
        /// A bool copy of the broadcast flag. AddPlayer sets it together with
        /// _globalVars.EnlBroadcast, but SetEnlBroadcast and GetEnlBroadcastServer use only
        /// _globalVars, so the two can differ after SetEnlBroadcast(false).
        /// </summary>
        private bool _enlBroadcast;


        public CallGlobalSettings()
        {
            this._coms = new List<COMS>();
            this._dsPlayers = new List<DsPlayers>();
            this._enlPlayers = new List<EnlPlayers>();
            this._services = new List<Services>();

            this._instanceSettings= new InstanceSettings();

            // Both call server types and all four receiver types start off, and none is enabled
            // until one of the Set methods is called.
            _callTypeServers = new CallTypeServers
            {
                DsCall = false,
                EnlCall = false
            };

            _callTypeReceivers = new CallTypeReceivers
            {
                EnlUdp = false,
                EmisUdp = false,
                RemoteCall = false,
                ComPort = false
            };

            // Starts with no sites and an empty EMIS identifier, so HasEmisServiceId returns false
            // until SetEmisServiceId is given a non-empty string.
            Sites = new List<Integrate.SharedSchemas.Site>();
            _emisServIden = "";

            IntegrationName = "CALLINGSERVICES";


            _enlBroadcast = false;


            // The TCP port defaults to MivabexServiceTcpPorts.Calling and the UDP port to 31330.
            // SetTCPPort and SetUDPPort can replace either later.
            _globalVars = new GlobalVars()
            {
                Coms = _coms,
                DsPlayers = _dsPlayers,
                EnlPlayers = _enlPlayers,
                Services = _services,
                InstanceSettings = _instanceSettings,

                TcpPort = MivabexServiceTcpPorts.Calling,
                UdpPort = 31330,

                CallTypeServers = _callTypeServers,
                CallTypeReceivers = _callTypeReceivers,

                EmisServIden = _emisServIden,

                EnlBroadcast = _enlBroadcast
            };
        }

        /// <summary>
        /// There is no range check, so any int, including zero or a negative number, is stored as
        /// given.
        /// </summary>
        public void SetTCPPort(int newPort)
        {
            _globalVars.TcpPort = newPort;
        }

        public int GetTCPPort()
        {
            return _globalVars.TcpPort;
        }

        public void SetUDPPort(int newPort)
        {
            _globalVars.UdpPort = newPort;
        }

        public int GetUDPPort()
        {
            return _globalVars.UdpPort;
        }

        public void AddCOMPort(string portName, int baudRate)
        {
            // The entry is appended without looking for an existing port of the same name, so
            // CountPorts grows by one on every call.
            var newPort = new COMS {ComPort = portName, BaudRate = baudRate};
            _globalVars.Coms.Add(newPort);
        }

        public List<COMS> GetCOMPorts()
        {
            return _globalVars.Coms;
        }

        public int CountPorts()
        {
            return _globalVars.Coms.Count;
        }

        public void AddService(string serviceName, bool active)
        {
            var service = new Services {Name = serviceName, Active = active};
            _globalVars.Services.Add(service);
        }

        public List<Services> GetServices()
        {
            return _globalVars.Services;
        }


        /// <summary>
        /// Scans the whole list and returns true when any entry has exactly this name
        /// (case-sensitive) and is active, so a duplicate inactive entry does not cancel an active
        /// one. Any exception during the scan, such as one from an entry with a null Name, is
        /// swallowed and the result found so far is returned. An unknown name, an empty list or
        /// such an error all give false unless a match came first.
        /// </summary>
        public bool GetServiceStatus(string serviceName)
        {
            var returnVal = false;
            try
            {
                foreach (var service in _globalVars.Services)
                {
                    if (service.Name.Equals(serviceName) && service.Active)
                    {
                        returnVal = true;
                    }
                }
            }
            catch (Exception)
            {
                // ignored
            }

            return returnVal;
        }

        public int CountServices()
        {
            return _globalVars.Services.Count;
        }

        /// <summary>
        /// The type string chooses the target by exact, case-sensitive match. "ConnectDisplay" adds
        /// to the display players and "EnlightenCall" adds to the Enlighten players.
        /// "EnlightenBroadcast" only turns the broadcast flag on and ignores name and ip. Any other
        /// type is dropped without error, and a null type throws.
        /// </summary>
        public void AddPlayer(string playerName, string ip, string type)
        {
            if (type.Equals("ConnectDisplay"))
            {
                var dsPlayer = new DsPlayers {Name = playerName, Ip = ip};
                _globalVars.DsPlayers.Add(dsPlayer);
            }
            else if (type.Equals("EnlightenCall"))
            {
                var enlPlayer = new EnlPlayers {Name = playerName, Ip = ip};
                _globalVars.EnlPlayers.Add(enlPlayer);
            }
            else if (type.Equals("EnlightenBroadcast"))
            {
                _enlBroadcast = true;
                _globalVars.EnlBroadcast = true;
            }
        }

        public List<DsPlayers> GetDsPlayers()
        {
            return _globalVars.DsPlayers;
        }

        public List<EnlPlayers> GetEnlPlayers()
        {
            return _globalVars.EnlPlayers;
        }

        public int CountDsPlayers()
        {
            return _globalVars.DsPlayers.Count;
        }

        public int CountEnlPlayers()
        {
            return _globalVars.EnlPlayers.Count;
        }

        /// <summary>
        /// Overwrites all three instance values together. The three getters below return whatever
        /// was last set here, or the InstanceSettings defaults before any call.
        /// </summary>
        public void SetInstanceSettings(string instanceID, int pluginID, string instanceURL)
        {
            _globalVars.InstanceSettings.InstanceId = instanceID;
            _globalVars.InstanceSettings.PluginId = pluginID;
            _globalVars.InstanceSettings.InstanceUrl = instanceURL;
        }

        public string GetInstanceID()
        {
            return _globalVars.InstanceSettings.InstanceId;
        }

        public int GetPluginID()
        {
            return _globalVars.InstanceSettings.PluginId;
        }

        public string GetInstanceURL()
        {
            return _globalVars.InstanceSettings.InstanceUrl;
        }

        /// <summary>
        /// The parameterless overload toggles the flag, so off becomes on and on becomes off.
        /// Calling it twice from the default ends back at false, and the bool overload below sets
        /// the value directly.
        /// </summary>
        public void SetDsCallServer()
        {
            if (!_globalVars.CallTypeServers.DsCall)
            {
                _globalVars.CallTypeServers.DsCall = true;
            }
            else
            {
                _globalVars.CallTypeServers.DsCall = false;
            }
        }

        public void SetDsCallServer(bool value)
        {
            _globalVars.CallTypeServers.DsCall = value;
        }

        /// <summary>
        /// Toggles the same way as SetDsCallServer(). Use the bool overload when a known end state
        /// is needed.
        /// </summary>
        public void SetEnlCallServer()
        {
            if (!_globalVars.CallTypeServers.EnlCall)
            {
                _globalVars.CallTypeServers.EnlCall = true;
            }
            else
            {
                _globalVars.CallTypeServers.EnlCall = false;
            }
        }

        public void SetEnlCallServer(bool value)
        {
            _globalVars.CallTypeServers.EnlCall = value;
        }

        /// <summary>
        /// Toggles the Enlighten UDP receiver flag, so its result depends on the current value and
        /// not only on the call.
        /// </summary>
        public void SetEnlUDPCallReceiver()
        {
            if (!_globalVars.CallTypeReceivers.EnlUdp)
            {
                _globalVars.CallTypeReceivers.EnlUdp = true;
            }
            else
            {
                _globalVars.CallTypeReceivers.EnlUdp = false;
            }
        }

        public void SetEnlUDPCallReceiver(bool value)
        {
            _globalVars.CallTypeReceivers.EnlUdp = value;
        }

        /// <summary>
        /// Toggles the EMIS UDP receiver flag, and the bool overload sets it directly.
        /// </summary>
        public void SetEmisUDPReceivers()
        {
            if (!_globalVars.CallTypeReceivers.EmisUdp)
            {
                _globalVars.CallTypeReceivers.EmisUdp = true;
            }
            else
            {
                _globalVars.CallTypeReceivers.EmisUdp = false;
            }
        }

        public void SetEmisUDPReceivers(bool value)
        {
            _globalVars.CallTypeReceivers.EmisUdp = value;
        }

        public bool GetDsCallServer()
        {
            return _globalVars.CallTypeServers.DsCall;
        }

        public bool GetEnlCallServer()
        {
            return _globalVars.CallTypeServers.EnlCall;
        }

        /// <summary>
        /// Reads the flag in _globalVars, which AddPlayer with "EnlightenBroadcast" or
        /// SetEnlBroadcast changes.
        /// </summary>
        public bool GetEnlBroadcastServer()
        {
            return _globalVars.EnlBroadcast;
        }

        public bool GetEnlUDPReceiver()
        {
            return _globalVars.CallTypeReceivers.EnlUdp;
        }

        public bool GetEmisUDPReceiver()
        {
            return _globalVars.CallTypeReceivers.EmisUdp;
        }

        public bool GetJxRemoteCallTCPReceiver()
        {
            return _globalVars.CallTypeReceivers.RemoteCall;
        }

        /// <summary>
        /// Toggles the remote call receiver flag, so calling it twice from the default leaves it
        /// false.
        /// </summary>
        public void SetJxRemoteCallTCPReceiver()
        {
            if (!_globalVars.CallTypeReceivers.RemoteCall)
            {
                _globalVars.CallTypeReceivers.RemoteCall = true;
            }
            else
            {
                _globalVars.CallTypeReceivers.RemoteCall = false;
            }
        }

        public void SetJxRemoteCallTCPReceiver(bool value)
        {
            _globalVars.CallTypeReceivers.RemoteCall = value;
        }

        public void SetComPortReceiver()
        {
            if (!_globalVars.CallTypeReceivers.ComPort)
            {
                _globalVars.CallTypeReceivers.ComPort = true;
            }
            else
            {
                _globalVars.CallTypeReceivers.ComPort = false;
            }
        }

        public void SetComPortReceiver(bool value)
        {
            _globalVars.CallTypeReceivers.ComPort = value;
        }

        public bool GetComPortReceiver()
        {
            return _globalVars.CallTypeReceivers.ComPort;
        }

        public void SetEmisServiceId(string eServIden)
        {
            _globalVars.EmisServIden = eServIden;
        }

        public bool HasEmisServiceId()
        {
            // Returns true for any non-empty string, including whitespace. If SetEmisServiceId was
            // given null, this call throws.
            return !_globalVars.EmisServIden.Equals("");
        }

        public string GetEmisServiceId()
        {
            return _globalVars.EmisServIden;
        }

        /// <summary>
        /// Changes only _globalVars.EnlBroadcast and leaves the _enlBroadcast field as it was.
        /// </summary>
        public void SetEnlBroadcast(bool value)
        {
            _globalVars.EnlBroadcast = value;
        }
    }
}
