/*
 * Stand-in for the maker's shared Integrate library (Integrate.SharedFunctions), which cannot be
 * had here: the Enlighten call message and the workers that send it as a UDP datagram to one
 * player, or to the broadcast address setting, at the Enlighten port.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace Integrate.SharedFunctions
{
    public class EnlightenXmlGeany
    {
        public const int EnlightenUdpPort = 32145;

        private readonly Log _log;

        public EnlightenXmlGeany(Log log)
        {
            _log = log;
        }

        public List<string> EnlightenCallPattern { get; } = new List<string> { "Clear Messages", "Delete Message", "Add Message" };

        public string Geany(string ip, string lineOne, string lineTwo, string lineThree, string pattern)
        {
            var xml = new XElement("EnlightenCall",
                new XAttribute("Ip", ip),
                new XAttribute("Pattern", pattern),
                new XElement("LineOne", lineOne),
                new XElement("LineTwo", lineTwo),
                new XElement("LineThree", lineThree)).ToString(SaveOptions.DisableFormatting);
            _log.DebugLogMessage(nameof(EnlightenXmlGeany), xml);
            return xml;
        }
    }

    public class EnlightenDirectedUdpWorker
    {
        private readonly string _ip;
        private readonly string _xml;
        private readonly Log _log;

        public EnlightenDirectedUdpWorker(string ip, string xml, Log log)
        {
            _ip = ip;
            _xml = xml;
            _log = log;
        }

        public void Start()
        {
            try
            {
                UdpSender.Send(_ip, EnlightenXmlGeany.EnlightenUdpPort, _xml);
                _log.LogMessage(nameof(EnlightenDirectedUdpWorker), $"Sent to {_ip}");
            }
            catch (Exception e)
            {
                _log.LogError(nameof(EnlightenDirectedUdpWorker), e);
            }
        }
    }

    public class EnlightenMulticastUdpWorker
    {
        private readonly string _xml;
        private readonly Log _log;

        public EnlightenMulticastUdpWorker(string xml, Log log)
        {
            _xml = xml;
            _log = log;
        }

        public void Start()
        {
            try
            {
                UdpSender.Send(UdpSender.BroadcastAddress, EnlightenXmlGeany.EnlightenUdpPort, _xml);
                _log.LogMessage(nameof(EnlightenMulticastUdpWorker), $"Broadcast to {UdpSender.BroadcastAddress}");
            }
            catch (Exception e)
            {
                _log.LogError(nameof(EnlightenMulticastUdpWorker), e);
            }
        }
    }
}
