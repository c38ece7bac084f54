/*
 * Plain data classes for the service's stored settings and local state, with no behaviour of their
 * own. GlobalVars describes the configured players, inputs, outputs and ports. LocalStore holds
 * hostnames, aliases, the ticket counter and its log, screens, EMIS settings and LED messages.
 * CallDetails carries the two lines of one call to CallLogic.
 */
using System.Collections.Generic;

namespace CallingServices.storage
{
    class StorageSchemas
    {
        public class GlobalVars
        {
            /// <summary>
            /// Each entry pairs a port name with a baud rate, the same two values that
            /// SerialReader's constructor takes.
            /// </summary>
            public List<COMS> Coms { get; set; }
            public List<DsPlayers> DsPlayers { get; set; }
            public List<EnlPlayers> EnlPlayers { get; set; }
            public List<Services> Services { get; set; }
            public InstanceSettings InstanceSettings { get; set; }
            /// <summary>
            /// TcpPort and UdpPort are plain ints with no range check in this class.
            /// </summary>
            public int TcpPort { get; set; }
            public int UdpPort { get; set; }
            /// <summary>
            /// CallTypeServers holds output switches and CallTypeReceivers input switches. Both are
            /// sets of independent flags, so several can be true at once.
            /// </summary>
            public CallTypeServers CallTypeServers{ get; set; }
            public CallTypeReceivers CallTypeReceivers { get; set; }
            public string EmisServIden { get; set; }
            public bool EnlBroadcast { get; set; }
        }

        public class COMS
        {
            public string ComPort { get; set; }
            public int BaudRate { get; set; }
        }
        public class DsPlayers
        {
            public string Name { get; set; }
            public string Ip { get; set; }
        }
        /// <summary>
        /// Inherits Name and Ip from DsPlayers and adds nothing, giving the EnlPlayers list its own
        /// element type.
        /// </summary>
        public class EnlPlayers : DsPlayers
        {

        }
        public class Services
        {
            public string Name { get; set; }
            public bool Active { get; set; }
        }
        public class InstanceSettings
        {
            public string InstanceId { get; set; }
            public int PluginId { get; set; }
            public string InstanceUrl { get; set; }
        }

        public class CallTypeServers
        {
            public bool DsCall { get; set; }
            public bool EnlCall { get; set; }
        }

        public class CallTypeReceivers
        {
            public bool EnlUdp { get; set; }
            public bool EmisUdp{ get; set; }
            public bool RemoteCall { get; set; }
            public bool ComPort { get; set; }
        }

        public class LocalStore
        {
            public List<HostNames> HostNames { get; set; }
            public List<Alias> Alias { get; set; }
            public bool ReplacerType { get; set; }
            public CountingCount CountingCount { get; set; }

            public List<CountingCountLog> CountingCountLog { get; set; }
            
            public List<Screens> Screens { get; set; }

            public List<ScreenGroups> ScreenGroups { get; set; }
            public List<EMIShostnames> EmisHosts { get; set; }

            public List<EMISserviceSettings> EmisSettings { get; set; }

            public List<LedMessage> LedMessages { get; set; }

            public List<EmisCallGroup> EmisCallGroups { get; set; }
        }

        public class HostNames
        {
            public int Id { get; set; }
            public string HostName { get; set; }
        }

        public class Alias
        {
            public string Name { get; set; }
            public string LastHost { get; set; }
        }
        /// <summary>
        /// Ticket counter state: StartNumber, ToNumber and LastNumber are plain ints and
        /// DateLastNumber is a DateTime. Nothing in this class ties them together.
        /// </summary>
        public class CountingCount
        {
            public int ToNumber { get; set; }
            public int StartNumber { get; set; }
            public int LastNumber { get; set; }
            public System.DateTime DateLastNumber { get; set; }
        }
        /// <summary>
        /// Pairs a ticket number with a host. SequentialTicketWorker.CallNext passes the host and
        /// the drawn number to AddCountLog.
        /// </summary>
        public class CountingCountLog
        {
            public string LastHost { get; set; }
            public int Number { get; set; }
        }
        public class Screens
        {
            public int Id { get; set; }
            public string Name { get; set; }
            /// <summary>
            /// A list, so one screen can carry several ids.
            /// </summary>
            public List<int>  GroupId { get; set; }
        }
        public class ScreenGroups
        {
            public int Id { get; set; }
            public string Name { get; set; }
        }

        /// <summary>
        /// D300Interpreter and SequentialTicketWorker set only LineOne and LineTwo, so ComputerName
        /// is left null by both.
        /// </summary>
        public class CallDetails
        {
            public string LineOne { get; set; }
            public string LineTwo { get; set; }
            public string ComputerName { get; set; }
        }
        public class EMIShostnames
        {
            public string ServiceID { get; set; }
            public string ComputerName { get; set; }
        }

        public class EMISserviceSettings
        {
            public string ServiceId { get; set; }
            public bool LedBeep { get; set; }
            public string Description { get; set; }
            /// <summary>
            /// Hang time and queue duration are stored as strings, not numbers, and TwoLineMode
            /// below is also a string.
            /// </summary>
            public string LedHangTime { get; set; }
            public string LedQueueDuration { get; set; }
        }
        public class LedMessage
        {
            public string Description { get; set; }
            public string LineOneMessage { get; set; }
            public string LineTwoMessage { get; set; }
            public string TwoLineMode { get; set; }
        }

        public class EmisCallHost
        {
            public string Hostname { get; set; }
            public string Alias { get; set; }
        }

        /// <summary>
        /// A named group of hosts, each host paired with an alias.
        /// </summary>
        public class EmisCallGroup
        {
            public string GroupName { get; set; }
            public List<EmisCallHost> Hosts { get; set; }
        }
    }
}
