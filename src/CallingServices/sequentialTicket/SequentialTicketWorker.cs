/*
 * Announces numbered tickets by building two display lines, "Number n" and "Please go to" plus the
 * alias, and starting CallLogic on a new thread for them. CallNext takes the next number from
 * LocalStorage and logs it against the host. CallSame repeats a given number without drawing a new
 * one. Both return true once the thread has started, not when the call is delivered.
 */
using System;
using CallingServices.callLogic;
using CallingServices.storage;
using Integrate.SharedFunctions;

namespace CallingServices.sequentialTicket
{
    class SequentialTicketWorker
    {
        private readonly LocalStorage _localStorage;
        private readonly Log _runningLog;
        private readonly CallGlobalSettings _globalSettings;

        public SequentialTicketWorker(Log log, CallGlobalSettings globalSettings, LocalStorage localStorage)
        {
            _runningLog = log;
            _globalSettings = globalSettings;
            _localStorage = localStorage;
        }

        public bool CallNext(string hostname, string call_alias, bool next)
        {
            try
            {
                // The number is drawn before the alias and count log are written. If UpdateAlias
                // or AddCountLog throws, Next has already been called and the method returns
                // false.
                int count = _localStorage.Next();
                _localStorage.UpdateAlias(call_alias, hostname);
                _localStorage.AddCountLog(hostname, count);

                // With count 12 and alias "Room 3", the lines are "Number 12" and "Please go to
                // Room 3".
                StorageSchemas.CallDetails callDetails = new StorageSchemas.CallDetails
                {
                    LineOne = "Number " + count,
                    LineTwo = "Please go to " + call_alias
                };
                var callLogicService = new CallLogic(callDetails, _runningLog, _globalSettings, _localStorage);//No personalisation as yet;
                System.Threading.Thread mThread = new System.Threading.Thread(callLogicService.Start);
                // Exceptions inside CallLogic.Start are raised on that thread and are not caught
                // by this try.
                mThread.Start();
                return true;
            }
            catch (Exception e)
            {
                _runningLog.LogMessage("SequentialTicketWorker :: CallNext - Somthing went wrong!! " + e);
                return false;
            }
        }

        public bool CallSame(string hostname, string call_alias, int num)
        {
            try
            {
                // Only the alias is updated here; no number is drawn and nothing is added to the
                // count log.
                _localStorage.UpdateAlias(call_alias, hostname);

                StorageSchemas.CallDetails callDetails = new StorageSchemas.CallDetails
                {
                    LineOne = "Number " + num,
                    LineTwo = "Please go to " + call_alias
                };
                var callLogicService = new CallLogic(callDetails, _runningLog, _globalSettings, _localStorage);//No personalisation as yet;
                System.Threading.Thread mThread = new System.Threading.Thread(callLogicService.Start);
                mThread.Start();
                return true;
            }
            catch (Exception e)
            {
                _runningLog.LogMessage("SequentialTicketWorker :: CallSame - Something went wrong!! " + e);
                return false;
            }
        }
    }
}
