/*
 * Adds a screen alias to a call's second line before the call is passed on. DoIt looks up the
 * alias by the call's computer name in local storage, then either replaces LineTwo with it or
 * appends it after a dash depending on the replacer type flag. It changes the given object in
 * place and returns that same object.
 */
using CallingServices.storage;
using static CallingServices.storage.StorageSchemas;
using Integrate.SharedFunctions;

namespace CallingServices.Replacer
{
    /// <summary>
    /// Does replacements to CallDetails before sending them on to ENL.
    /// <example>
    ///  <code>
    ///  var replacer = new ReplacerWorker(_log, _globalSettings, _localStorage);
    ///  UpdatedMessages = replacer.DoIt(callDetails);
    ///  </code>
    ///</example>
    /// </summary>
    internal class ReplacerWorker
    {
        private readonly Log _runningLog;
        private readonly CallGlobalSettings _globalSettings;
        private readonly LocalStorage _localStorage;

        public ReplacerWorker(
            Log log,
            CallGlobalSettings globalSettings,
            LocalStorage localStorage)
        {
            _runningLog = log;
            _globalSettings = globalSettings;
            _localStorage = localStorage;
        }

        public CallDetails DoIt(CallDetails callDetails)
        {
            var alias = _localStorage.GetAliasByHost(callDetails.ComputerName);

            // A lookup miss shows as a null Name, so GetAliasByHost must return an object even
            // when nothing is found; on a miss LineTwo is left unchanged and an error is logged.
            if (alias.Name != null)
            {
                // Example: with LineTwo "Room 3" and alias "Desk A", a true flag gives "Desk A"
                // and a false flag gives "Room 3 - Desk A".
                if (_localStorage.GetReplacerType())
                {
                    callDetails.LineTwo = alias.Name;
                }
                else
                {
                    callDetails.LineTwo = $"{callDetails.LineTwo} - {alias.Name}";
                }
            }
            else
            {
                _runningLog.LogError($"Call computer name was not found, so no alias was found.", $"ReplacerWorker - doIt");
            }

            return callDetails;
        }
    }
}
