/*
 * Stand-in for the maker's shared Integrate libraries (Integrate.SharedFunctions and
 * Integrate.SharedSchemas), which cannot be had here: the settings base classes, the settings
 * file schema and reader/writer, sites, service names and ports, and the service monitor that
 * CallingServices calls.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Integrate.SharedSchemas;
using Integrate.SharedSchemas.Call;
using Newtonsoft.Json;

namespace Integrate.SharedFunctions
{
    public class BaseGlobalSettings
    {
        private bool _debug;

        public List<Site> Sites { get; set; }
        public string IntegrationName { get; set; }

        public void SetDebug(bool debug)
        {
            _debug = debug;
        }

        public bool GetDebug()
        {
            return _debug;
        }

        public void SetSites(List<Site> sites)
        {
            Sites = sites;
        }
    }

    /// <summary>
    /// Reads and writes the JSON settings file.
    /// </summary>
    public class SharedSettingsWorker
    {
        protected readonly Log _log;

        public SharedSettingsWorker(Log log)
        {
            _log = log;
        }

        public CallingServiceSettings GetCallingServiceSettings(string path)
        {
            return JsonConvert.DeserializeObject<CallingServiceSettings>(File.ReadAllText(path));
        }

        public void GenerateCallingServiceSettings(string path, CallingServiceSettings settings)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonConvert.SerializeObject(settings, Formatting.Indented));
        }
    }

    /// <summary>
    /// Plain stand-in: the service host's thread monitor is not part of this program.
    /// </summary>
    public class IntegrateServiceMonitor
    {
        public static IntegrateServiceMonitor Instance { get; } = new IntegrateServiceMonitor();

        public void Initialize()
        {
        }

        public void NotifyAllThreads()
        {
        }
    }
}

namespace Integrate.SharedSchemas
{
    public class Site
    {
        public string Name { get; set; }

        public static List<Site> StringListToSiteList(List<string> names)
        {
            return names.Select(name => new Site { Name = name }).ToList();
        }
    }
}

namespace Integrate.SharedSchemas.ServiceManagement
{
    public static class MivabexServices
    {
        public const string Calling = "CallingServices";
    }

    public static class MivabexServiceTcpPorts
    {
        public const int Calling = 7460;
    }
}

namespace Integrate.SharedSchemas.Call
{
    public class CallingServiceSettings
    {
        public string Process { get; set; }
        public string[] Sites { get; set; }
        public bool Debug { get; set; }
        public int Port { get; set; }
        public CallTypeReceivers CallTypeReceivers { get; set; }
        public CallTypeServers CallTypeServers { get; set; }
        public List<Coms> Coms { get; set; }
        public List<CallingSettingsServices> Services { get; set; }
        public string EmisServiceIdentifier { get; set; }
        public List<CallingSettingsDevices> CallDevices { get; set; }
    }

    public class CallTypeReceivers
    {
        public bool ComPort { get; set; }
        public bool EmisUdp { get; set; }
        public bool EnlCall { get; set; }
        public bool RemoteCall { get; set; }
    }

    public class CallTypeServers
    {
        public bool DsCall { get; set; }
        public bool EnlCall { get; set; }
    }

    public class Coms
    {
        public string ComPort { get; set; }
        public int BaudRate { get; set; }
    }

    public class CallingSettingsServices
    {
        public string Name { get; set; }
        public bool Active { get; set; }
    }

    public class CallingSettingsDevices
    {
        public string Name { get; set; }
        public string Ip { get; set; }
        public string Type { get; set; }
    }
}
