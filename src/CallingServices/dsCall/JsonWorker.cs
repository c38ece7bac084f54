/*
 * Builds the JSON text for one call from a beep flag, two display lines and two ids. create stamps
 * the call with one UTC reading, used twice: as a digits-only prefix of CallID and as CallTime. It
 * then serializes a CallJSON with Newtonsoft.Json.
 */
using System;
using System.Collections.Generic;

namespace CallingServices.dsCall
{
    class JsonWorker
    {
        private readonly bool beepG;
        private readonly string line1G;
        private readonly string line2G;
        private readonly string globalID;
        private readonly string pluginID;

        public JsonWorker(string ID, string pID, bool beep, string line1, string line2)
        {
            beepG = beep;
            line1G = line1;
            line2G = line2;
            globalID = ID;
            pluginID = pID;
        }

        public string create()
        {          
            string mBeep;
            // CallBeep is sent as the string "true" or "false", so it appears quoted in the JSON
            // rather than as a boolean.
            if(beepG)
            {
                mBeep = "true";
            }else
            {
                mBeep = "false";
            }

            // Read once so that CallID and CallTime describe the same instant.
            var mDate = DateTime.UtcNow;
            // Digits only: the year, then two digits each for month, day, hour, minute and second,
            // and three for milliseconds. That is 17 characters for four-digit years, followed
            // directly by globalID.
            string timeString = mDate.Year.ToString() +
                                mDate.Month.ToString("00")+
                                mDate.Day.ToString("00")+
                                mDate.Hour.ToString("00")+
                                mDate.Minute.ToString("00")+
                                mDate.Second.ToString("00")+
                                mDate.Millisecond.ToString("000")+
                                 globalID;
            // The same instant in the form yyyy-MM-ddTHH:mm:ss.fffZ.
            string mTime = mDate.Year.ToString() +
                             "-" +
                             mDate.Month.ToString("00") +
                             "-" +
                             mDate.Day.ToString("00") +
                             "T" +
                             mDate.Hour.ToString("00") +
                             ":" +
                             mDate.Minute.ToString("00") +
                             ":" +
                             mDate.Second.ToString("00") +
                             "." +
                             mDate.Millisecond.ToString("000") +
                             "Z";

            CallJSON oJsonObject = new CallJSON{ 
                CallID = timeString, 
                PluginID = pluginID, 
                CallBeep = mBeep, 
                D300Message = new D300Message { Line1 = line1G, Line2 = line2G}, 
                CallTime = mTime };

            // CallJSON uses public fields, which Json.NET writes under their own names: CallID,
            // PluginID, CallBeep, D300Message and CallTime.
            string serializedjsonData = Newtonsoft.Json.JsonConvert.SerializeObject(oJsonObject);

            return serializedjsonData;
        }
    }

    public class Calldef
    {
        public IList<string> CallID { get; set; }
        public IList<string> PluginID { get; set; }
        public IList<string> CallBeep { get; set; }
        public D300Message CallLines { get; set; }
        public IList<string> CallTime { get; set; }
    }

    /// <summary>
    /// Separate from the nested class of the same name in D300Interpreter; this one has only the
    /// two lines.
    /// </summary>
    public class D300Message
    {
        public string Line1 { get; set; }
        public string Line2 { get; set; }
    }

    public class CallJSON
    {
        public string CallID;
        public string PluginID;
        public string CallBeep;
        public D300Message D300Message;
        public string CallTime;
    }
}
