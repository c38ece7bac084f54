/*
 * Keeps up to 50 recent call messages with their times so a repeat of the same message within 45
 * seconds can be detected. SaveLastCall records a call and DuplicatedCallCheck looks one up; both
 * expire slots against DateTime.UtcNow, so times passed in must be UTC. The latest message and
 * time are also kept separately for GetLastCall and GetLastCallTime, and ResetLastCall clears only
 * that pair.
 */
using Integrate.SharedFunctions;
using System;

namespace CallingServices
{
    /// <summary>
    /// This is our failsafe against duplicated calls.
    /// 
    /// All devices last call is kept locally for 45 seconds.
    /// 
    /// This class performs a full clean up of any calls that are above 45sec ago, and then checks for the passed in call to
    /// see if it happened in the last 45sec. If so then a false is returned
    /// </summary>
    internal class CallLog
    {
        private Log running_log;
        string callMsg = "";
        DateTime time = new DateTime(1970, 1, 1, 0, 0, 1);
        /// <summary>
        /// Slot i holds the message at [i,0] and its DateTime at [i,1]; a null message marks a free
        /// slot.
        /// </summary>
        object[,] lastCalls = new object[50, 2];

        public CallLog(Log log)
        {
            running_log = log;
        }

        public bool SaveLastCall(DateTime timeL, string callMsgL)
        {
            time = timeL;
            callMsg = callMsgL;
            // Takes the first free or expired slot; with all 50 slots live the call is not stored
            // and false is returned.
            for (var i = 0; i < 50; i++)
            {
                if (lastCalls[i, 0] == null)
                {
                    //is empty - so fill
                    lastCalls[i, 0] = callMsgL;
                    lastCalls[i, 1] = timeL;
                    return true;
                }
                var oldTime = (DateTime)lastCalls[i, 1];
                if (DateTime.Compare(DateTime.UtcNow, oldTime.AddSeconds(45)) > 0)
                {
                    //Dates over 45sec ago - so fill
                    lastCalls[i, 0] = callMsgL;
                    lastCalls[i, 1] = timeL;
                    return true;
                }

            }
            return false;
        }

        public string GetLastCall()
        {
            return callMsg;
        }

        public System.DateTime GetLastCallTime()
        {
            return time;
        }

        public bool DuplicatedCallCheck(DateTime timeL, string callMsgL)
        {
            for (var i = 0; i < 50; i++)
            {
                if (lastCalls[i, 1] != null)
                {
                    DateTime oldTime = (DateTime)lastCalls[i, 1];
                    DateTime cTime = oldTime.AddSeconds(45);
                    // Example: a call saved at 10:00:00 UTC and checked again at 10:00:30 matches
                    // and returns false; checked at 10:00:50 its slot is cleared first and true is
                    // returned. Matching is exact string Equals, and a null callMsgL throws once a
                    // live slot is reached.
                    if (DateTime.Compare(DateTime.UtcNow, cTime) > 0)
                    {
                        //Dates over 45sec ago
                        lastCalls[i, 0] = null;
                        lastCalls[i, 1] = null;
                    }
                }
            }
            for (var j = 0; j < 50; j++)
            {
                if (lastCalls[j, 1] != null)
                {
                    var lCallMsg = (string)lastCalls[j, 0];
                    if (callMsgL.Equals(lCallMsg))
                    {
                        //is not empty - so compare calls
                        return false;
                    }
                }
            }
            return true;
        }

        public void ResetLastCall()
        {
            time = new DateTime(1970, 1, 1, 0, 0, 1);
            callMsg = "";
        }
    }
}
