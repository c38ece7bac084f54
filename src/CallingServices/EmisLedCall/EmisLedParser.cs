/*
 * Parses an EMIS message whose EMISMsg element holds a second XML document as text, then handles
 * one of two kinds of content. An LedNotifyMessage becomes call details, and the call is allowed
 * through a host whitelist check. An LedScreenType becomes stored service settings, LED messages
 * and the host list for that service. Parse sets both out values before it does any work. Every
 * exception is caught and logged, so a bad message gives the caller empty or part-filled details
 * and a false call flag.
 */
using Integrate.SharedFunctions;
using CallingServices.storage;
using System;
using System.Xml;

namespace CallingServices.EmisLedCall
{
    class EmisLedParser
    {
        private readonly Log _runningLog;
        private readonly CallGlobalSettings _globalSettings;
        /// <summary>
        /// Serves two purposes: whitelist lookups when a call arrives, and persisting screen
        /// settings when a settings message arrives.
        /// </summary>
        private readonly LocalStorage _localStorage;

        public EmisLedParser(Log log, CallGlobalSettings gSet, LocalStorage lStore)
        {
            _runningLog = log;
            _globalSettings = gSet;
            _localStorage = lStore;
        }

        /// <summary>
        /// The call flag is set true only in the LedNotifyMessage branch, and only after a host
        /// check passes; every other path, including a caught exception, leaves it false.
        /// </summary>
        public void Parse(string msg, out StorageSchemas.CallDetails callDetails, out bool call)
        {
            _runningLog.LogMessage($@"{nameof(EmisLedParser)} : {nameof(Parse)}", "Starting parse!");
            _runningLog.DebugLogMessage($@"{nameof(EmisLedParser)} : {nameof(Parse)}", $@"Parsing message: {msg}");

            // Both out parameters are assigned before the try block, so they are definitely set
            // even when parsing throws and the catch below swallows the exception.
            callDetails = new StorageSchemas.CallDetails();
            call = false;

            try
            {
                // After parsing the File Check which type of Call we are receiving Led/Gen/Ped too.
                // Led Call at the moment is the most Widely used.

                #region LED_Call

                var xmlSource = new XmlDocument();
                // With no resolver, loading does not fetch external DTDs or entities that the
                // message text refers to.
                xmlSource.XmlResolver = null;
                xmlSource.LoadXml(msg);

                //First we take the inner text from EMISMsg
                string ledText = "";
                // Only the last EMISMsg element's text survives this loop. If there is none,
                // ledText stays empty, the second LoadXml throws, and the catch below logs it.
                foreach (XmlNode node in xmlSource.GetElementsByTagName("EMISMsg"))
                {
                    // InnerText returns the element's text with escapes undone, which is what lets
                    // the next LoadXml read the embedded markup as its own document.
                    ledText = node.InnerText;
                }

                //Next we reload with the inner text and can then get the elements that we want
                xmlSource.LoadXml(ledText);

                //either LedNotifyMessage or LedScreenType
                var ledNotifyMessages = xmlSource.GetElementsByTagName("LedNotifyMessage");
                // Both lists come from the reloaded inner document. When both kinds of element
                // exist, notify messages win and the settings are ignored.
                var screenSettings = xmlSource.GetElementsByTagName("LedScreenType");

                // If neither element is present, nothing is logged or stored and the call flag
                // stays false.
                if (ledNotifyMessages.Count > 0)
                {
                    string emisHost = "";
                    string lineOne = "";
                    string lineTwo = "";

                    // Each notify element and each LedMessage child overwrites the values before
                    // it, so the last one wins. A missing attribute makes the indexer return null,
                    // and the Value access then throws into the catch.
                    foreach (XmlNode childrenNode in ledNotifyMessages)
                    {
                        //settings the var of the computer name so it can be added to the table
                        emisHost = childrenNode.Attributes["SentFromComputerName"].Value;

                        //var to get the rest of the node attributes
                        var guts = childrenNode.SelectNodes("LedMessage");

                        foreach (XmlNode child in guts)
                        {
                            XmlAttributeCollection attrColl = child.Attributes;

                            // If a notify element has no LedMessage child, both lines stay empty
                            // strings but the host is still checked.
                            lineOne = attrColl["LineOneMessage"].Value;
                            lineTwo = attrColl["LineTwoMessage"].Value;
                        }
                    }

                    _runningLog.LogMessage($@"{nameof(EmisLedParser)} : {nameof(Parse)}", "Call Received from: " + emisHost + " - MSG-- L1: " + lineOne + " -- L2: " + lineTwo);
                    // The details are filled in before any whitelist decision, so a rejected call
                    // still returns the host and both lines.
                    callDetails.ComputerName = emisHost;
                    callDetails.LineOne = lineOne;
                    callDetails.LineTwo = lineTwo;

                    // The checks run in a fixed order: a configured service id first, then the
                    // call group replacer, and only when neither applies is every host accepted.
                    if (_globalSettings.HasEmisServiceId())
                    {
                        if (_localStorage.ValidEmisHost(emisHost, _globalSettings.GetEmisServiceId()))
                        {
                            call = true;
                            _runningLog.LogMessage($@"{nameof(EmisLedParser)} : {nameof(Parse)}", "[EMIS ServiceID Set] hostname: " + emisHost + " for Service ID: " + _globalSettings.GetEmisServiceId() + " whitelisted!");
                        }
                        else
                        {
                            _runningLog.LogMessage($@"{nameof(EmisLedParser)} : {nameof(Parse)}", "[EMIS ServiceID Set] hostname: " + emisHost + "is Blacklisted for Service ID: " + _globalSettings.GetEmisServiceId());
                        }
                    }
                    else
                    {
                        // Hostnames are compared with string.Equals, which is exact and
                        // case-sensitive. The loop stops at the first match, and no match leaves
                        // the call flag false.
                        if (_globalSettings.GetServiceStatus("emisCallGroupReplacer"))
                        {
                            var whiteListedComputers = _localStorage.GetAllEmisGroupsHostnames();

                            foreach (var pc in whiteListedComputers)
                            {
                                if (emisHost.Equals(pc.Hostname))
                                {
                                    call = true;
                                    _runningLog.LogMessage($@"{nameof(EmisLedParser)} : {nameof(Parse)}", "[EMIS Call Groups Replacement Active] hostname: " + emisHost + " whitelisted!");
                                    break;
                                }
                            }
                        }
                        else
                        {
                            // With neither a service id nor the replacer switched on, any sending
                            // host is accepted.
                            call = true;
                            _runningLog.LogMessage("emisLEDParser", "hostname: " + emisHost + " whitelisted as there is no [EMIS ServiceID] or [EMIS Call Groups Replacement]");
                        }
                    }
                }
                else if (screenSettings.Count > 0)
                {
                    _runningLog.LogMessage($@"{nameof(EmisLedParser)} : {nameof(Parse)}", "LED Settings received ");

                    // servId is declared outside the loop, but each LedScreenType element sets it
                    // again before using it for its own settings and hosts.
                    string servId = "";
                    foreach (XmlNode childrenNode in screenSettings)
                    {
                        XmlAttributeCollection attrColl = childrenNode.Attributes;
                        //Settings we are receiving
                        servId = attrColl["ServiceIdentifier"].Value;
                        string hTime = attrColl["HangTime"].Value;
                        string beep = attrColl["Beep"].Value;
                        string qDur = attrColl["QueueDuration"].Value;
                        string desc = attrColl["Description"].Value;

                        // Order matters here. Settings are saved first, then all hosts for this
                        // service id are removed, then the LedComputers below are added, so the
                        // host list is replaced rather than merged.
                        _localStorage.SaveServiceSettings(servId, hTime, beep, qDur, desc);

                        //clear old calls and replace with new
                        _localStorage.RemoveEmisHostsByServiceId(servId);

                        // All the messages of Led screen
                        foreach (XmlNode node in childrenNode.SelectNodes("LedMessages"))
                        {
                            // Each LedMessages element needs all four attributes. If one is
                            // missing, parsing stops in the catch, and the settings and messages
                            // already saved stay saved.
                            XmlAttributeCollection attr = node.Attributes;
                            var descMes = attr["Description"].Value;
                            var line1Mes = attr["LineOneMessage"].Value;
                            var line2Mes = attr["LineTwoMessage"].Value;
                            var twoLineM = attr["TwoLineMode"].Value;

                            _localStorage.SaveLedMessage(descMes, line1Mes, line2Mes, twoLineM);
                        }

                        // Different computer names : Bank of Host Machines
                        foreach (XmlNode node in childrenNode.SelectNodes("LedComputers"))
                        {
                            XmlAttributeCollection attr = node.Attributes;
                            var pcName = attr["ComputerName"].Value;
                            var pcDesc = attr["Description"].Value;

                            // Each computer name is stored under the ServiceIdentifier of the
                            // screen element that encloses it.
                            _localStorage.AddEmisHost(pcName, servId);
                        }
                    }
                }
                #endregion
            }
            catch (Exception ex)
            {
                // The full exception text is logged. Storage writes made before the failure are
                // not undone.
                _runningLog.LogError($@"{nameof(EmisLedParser)} : {nameof(Parse)}", "parse failed: " + ex);
            }
        }
    }
}
