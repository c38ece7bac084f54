/*
 * Loads the calling service's JSON settings into the shared CallGlobalSettings and LocalStorage
 * objects that the rest of the service reads. ParseAndSave treats a missing file, null content or
 * a port below 1 as fatal: it passes a default settings object to the base class's generator for
 * the path it was given and throws, so the caller decides whether to retry, and CallService.OnStart loops
 * on it until it succeeds. Problems inside a section are not fatal: each one adds a tag to a
 * message that is logged once at the end, and the valid parts are still applied. Start runs the
 * same check on a background task tied to the cancellation source and logs if that task faults.
 */
using CallingServices.storage;
using Integrate.SharedFunctions;
using Integrate.SharedSchemas;
using Integrate.SharedSchemas.Call;
using Integrate.SharedSchemas.ServiceManagement;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace IntegrateCallingService.storage
{
    /// <summary>
    /// Imports settings from a json file. If no file is found a default will be created.
    /// </summary>
    internal class LocalCallSettingsParser : SharedSettingsWorker
    {
        private readonly CallGlobalSettings _globalSettings;
        private readonly LocalStorage _localStorage;
        /// <summary>
        /// Path that ParseAndSave checks, reads and, on any failure, hands to the
        /// default-settings generator.
        /// </summary>
        private readonly string _location;
        private readonly IFileManager _fileManager;
        private readonly CancellationTokenSource _cancellationTokenSource;

        public LocalCallSettingsParser(string location, 
                                       LocalStorage localStorage ,
                                       CallGlobalSettings globalSettings, 
                                       Log log, 
                                       IFileManager fileManager,
                                       CancellationTokenSource cancellationTokenSource = null)
            : base(log)
        {
            _location = location;
            _localStorage = localStorage;
            _globalSettings = globalSettings;
            _fileManager = fileManager;
            // With no source supplied, a private one is created, and the task in Start can then
            // only be cancelled through this instance.
            _cancellationTokenSource = cancellationTokenSource ?? new CancellationTokenSource();
        }

        /// <summary>
        /// Starts a background task that checks the settings.
        /// </summary>
        public void Start()
        {
            // ParseAndSave throws on any fatal problem, which faults this task; the continuation
            // below is what logs that fault, since nothing else observes the task.
            var task = new Task(() =>
            {
                _log.LogMessage($"{nameof(LocalCallSettingsParser)} : {nameof(Start)}", "Checking settings");
                ParseAndSave();
                Task.Delay(600000, _cancellationTokenSource.Token);
            }, _cancellationTokenSource.Token);

            task.ContinueWith(t =>
            {
                _log.LogError($"{nameof(LocalCallSettingsParser)} : {nameof(Start)}", "The settings loop failed!");
            }, TaskContinuationOptions.OnlyOnFaulted);

            task.Start();
        }

        /// <summary>
        /// Parses the settings file and saves the settings to GlobalSettings.
        /// </summary>
        public void ParseAndSave()
        {
            // Collects non-fatal problems as braced tags, for example " {Issue with Com ports}
            // {Issue with Services} "; an empty string at the end means a clean load.
            var errorMsg = "";
            try
            {
                var file = _location;

                // A missing file is handled like any other failure: the throw lands in the catch
                // below, which writes the default template that this log message refers to.
                if (!_fileManager.DoesFileExist(file))
                {
                    _log.LogError($"{nameof(LocalCallSettingsParser)} : {nameof(ParseAndSave)}", $"Settings file missing. A blank template has been created at {_location}");
                    throw new FileNotFoundException("Settings file missing");
                }

                var settings = GetCallingServiceSettings(file);
                // Null content or a port below 1 are the only content checks that abort the load;
                // every section after this point is tolerant and only adds issue tags.
                if (settings == null || settings.Port < 1)
                {
                    _log.LogError($"{nameof(LocalCallSettingsParser)} : {nameof(ParseAndSave)}", $"Settings file at {_location} is missing required settings please update");
                    throw new Exception("Settings file is missing required settings");
                }

                if (settings.Sites == null)
                {
                    // Without sites, a single site named default is used, so SetSites always gets
                    // at least one entry.
                    settings.Sites = new [] { "default" };
                }

                // Service settings
                _globalSettings.SetTCPPort(settings.Port);
                _globalSettings.SetDebug(settings.Debug);

                // Site settings
                _globalSettings.SetSites(Site.StringListToSiteList(settings.Sites.ToList()));

                // Types of Calls
                if (settings.CallTypeReceivers?.EmisUdp != null &&
                    settings.CallTypeReceivers?.RemoteCall != null &&
                    settings.CallTypeReceivers?.EnlCall != null &&
                    settings.CallTypeReceivers?.ComPort != null)
                {
                    // All four receiver flags must be present; if any one is missing, none of
                    // these setters is called and only an issue tag is recorded.
                    _globalSettings.SetEmisUDPReceivers(settings.CallTypeReceivers.EmisUdp);
                    _globalSettings.SetJxRemoteCallTCPReceiver(settings.CallTypeReceivers.RemoteCall);
                    _globalSettings.SetEnlUDPCallReceiver(settings.CallTypeReceivers.EnlCall);
                    _globalSettings.SetComPortReceiver(settings.CallTypeReceivers.ComPort);
                }
                else
                {
                    errorMsg += " {Issue with Call Type Receivers} ";
                }

                // The two server flags follow the same all-or-nothing rule as the receivers above.
                if (settings.CallTypeServers?.DsCall != null && settings.CallTypeServers?.EnlCall != null)
                {
                    _globalSettings.SetDsCallServer(settings.CallTypeServers.DsCall);
                    _globalSettings.SetEnlCallServer(settings.CallTypeServers.EnlCall);
                }
                else
                {
                    errorMsg += " {Issue with Call Type Servers} ";
                }

                // Serial settings
                if (settings.CallTypeReceivers?.ComPort == true && settings.Coms != null && settings.Coms?.Count > 0)
                {
                    // Ports are only read when the COM receiver flag is true; a false flag, a null
                    // list or an empty list each add the same single issue tag, and an entry
                    // without a port or baud rate is skipped with its own tag.
                    foreach (var com in settings.Coms)
                    {
                        if (com?.ComPort == null || com?.BaudRate == null)
                        {
                            errorMsg += " {Issue with Com ports} ";
                            continue;
                        }
                        _globalSettings.AddCOMPort(com.ComPort, com.BaudRate);
                    }
                }
                else
                {
                    errorMsg += " {Issue with Com ports} ";
                }

                // Service settings
                if (settings.CallTypeReceivers?.ComPort == true && settings.Services != null && settings.Services?.Count > 0)
                {
                    // Services are gated by the same COM receiver flag as the ports above, so with
                    // that flag off no service is added and an issue tag is recorded.
                    foreach (var service in settings.Services)
                    {
                        if (service?.Name == null || service?.Active == null)
                        {
                            errorMsg += " {Issue with Services} ";
                            continue;
                        }                                                        
                        _globalSettings.AddService(service.Name, service.Active);
                    }
                }
                else
                {
                    errorMsg += " {Issue with Services} ";
                }

                // Calling devices settings
                if (settings.CallDevices != null && settings.CallDevices?.Count > 0)
                {
                    // Each complete device is registered twice, as a screen in local storage and
                    // as a player in the global settings; entries missing a name, address or type
                    // are skipped one by one.
                    foreach (var callDevice in settings.CallDevices)
                    {
                        if (callDevice?.Name == null || callDevice?.Ip == null || callDevice?.Type == null)
                        {
                            errorMsg += " {Issue with CallDevices} ";
                            continue;
                        }
                        _localStorage.AddScreen(callDevice.Name);
                        _globalSettings.AddPlayer(callDevice.Name, callDevice.Ip, callDevice.Type);
                    }
                }
                else if (settings.CallDevices?.Count == 0)
                {
                    // An explicit empty device list is not an issue: it turns on Enl broadcast,
                    // while a null list falls through to the issue tag below.
                    _globalSettings.SetEnlBroadcast(true);
                }
                else
                {
                    errorMsg += " {Issue with CallDevices} ";
                }

                //EMIS settings
                if (!string.IsNullOrEmpty(settings.EmisServiceIdentifier))
                {
                    // An empty identifier means SetEmisServiceId is not called, and no issue tag
                    // is added for it.
                    _globalSettings.SetEmisServiceId(settings.EmisServiceIdentifier);
                }

                if (string.IsNullOrEmpty(errorMsg))
                {
                    _log.LogMessage($"{nameof(LocalCallSettingsParser)} : {nameof(ParseAndSave)}", "Completed");
                }
                else
                {
                    _log.LogError($"{nameof(LocalCallSettingsParser)} : {nameof(ParseAndSave)}", $"Completed with issues: {errorMsg}");
                }
            }
            catch (Exception e)
            {
                // Every exception in the try ends here, including the deliberate throws above;
                // defaults from SetDefaults are passed to the generator for the same path, and a
                // new exception is thrown so the caller sees the load as failed.
                _log.LogError($"{nameof(LocalCallSettingsParser)} : {nameof(ParseAndSave)}", $"CallDevices settings seem to have issues: {e}");
                GenerateCallingServiceSettings(_location, SetDefaults());
                throw new Exception("Settings fail..");
            }
        }

        /// <summary>
        /// Builds the default settings.
        /// Does not add anything to the devices list.
        /// </summary>
        /// <returns>
        /// Returns the default settings.
        /// </returns>
        private CallingServiceSettings SetDefaults()
        {
            // If read back as written, these defaults load with every receiver and server off,
            // issue tags for COM ports and services, and Enl broadcast switched on by the empty
            // device list.
            var settings = new CallingServiceSettings
            {
                Process = "IntegrateCallingService",
                Sites = new[] { "default" },
                Debug = false,
                Port = MivabexServiceTcpPorts.Calling,
                CallTypeReceivers = new CallTypeReceivers
                {
                    ComPort = false,
                    EmisUdp = false,
                    EnlCall = false,
                    RemoteCall = false
                },
                CallTypeServers = new CallTypeServers
                {
                    DsCall = false,
                    EnlCall = false
                },
                Coms = new System.Collections.Generic.List<Coms>(),
                Services = new System.Collections.Generic.List<CallingSettingsServices>(),
                EmisServiceIdentifier = "",
                CallDevices = new System.Collections.Generic.List<CallingSettingsDevices>()
            };

            return settings;
        }
    }
}
