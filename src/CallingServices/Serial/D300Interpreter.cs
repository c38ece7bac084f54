/*
 * Turns space-separated hex text from the serial reader into two display lines and passes them on
 * as a call. Each incoming chunk is appended to the static _allData buffer, and a parser thread
 * checks whether the buffer now ends in a frame trailer. If it does, the parser cuts out the first
 * frame after an FF 1 FE header and starts an interpreter thread on it. The interpreter clears the
 * buffer, decodes the character pairs, drops blank or repeated calls using the stored call log,
 * and starts CallLogic on its own thread. The static _running flag lets only one interpreter work
 * at a time, and _allData is also the lock for both statics.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;
using Integrate.SharedFunctions;
using CallingServices.storage;

namespace CallingServices.Serial
{
    class D300Interpreter
    {
        /// <summary>
        /// Shared by every instance, so chunks from separate DataReceived events build up into one
        /// message until an interpreter clears it. It is also the lock object around _running.
        /// </summary>
        static readonly StringBuilder _allData = new StringBuilder();
        /// <summary>
        /// Set while an interpreter is decoding, so a frame that arrives meanwhile is dropped
        /// rather than queued.
        /// </summary>
        static bool _running = false; 
        private readonly Log _runningLog;
        private readonly CallGlobalSettings _globalSettings;
        private readonly LocalStorage _localStorage;
                
        /// <summary>
        /// Constructing an instance is the whole entry point. The append happens under the lock
        /// before the parser thread starts, so the parser always sees this chunk. The parser
        /// receives the shared buffer itself, not rawData.
        /// </summary>
        public D300Interpreter(string rawData, Log log, CallGlobalSettings gSet, LocalStorage lStore)
        {
            lock (_allData) _allData.Append(rawData);
            _runningLog = log;           
            _globalSettings = gSet;
            _localStorage = lStore;
            Thread mThread = new Thread(D300MessageParser)
            {
                IsBackground = true
            };
            mThread.Start(_allData);   
        }

        /// <summary>
        /// Runs on a fresh background thread for each chunk. When the buffer does not yet end in a
        /// trailer, the method just returns and leaves the text in _allData, so a later chunk can
        /// complete the frame.
        /// </summary>
        private void D300MessageParser(object msgToparse)
        {
           List<string> D300MessageList = new List<string>();
           string parseString = "";
            try
            {
                // The snapshot is taken under the lock so that a concurrent Append from another
                // chunk cannot change the text while it is read.
                lock (_allData) parseString = msgToparse.ToString();
            }catch(ArgumentOutOfRangeException e)
            {
                _runningLog.LogError("D300MessageParser", "string conversion error, in Thread ID:" + Thread.CurrentThread.ManagedThreadId.ToString() + "Error:" + e);
            }
            // Tokens are bytes in unpadded hex, each written by SerialReader with a leading space.
            // Index 0 is therefore an empty string, and bytes below 0x10 appear as one digit, such
            // as "1" or "0".
            List<string> stringByte = new List<string>(parseString.Split(' '));         
            int cnt = stringByte.Count;
            if (stringByte.Count > 3)
            {
                // Accepts endings such as FF F4 (FF at cnt-2, F4 at cnt-1) or FF 0 F4 (FF at
                // cnt-3, F4 at cnt-1).
                if ((stringByte[cnt - 3].Equals("FF") || stringByte[cnt - 2].Equals("FF")) && (stringByte[cnt - 2].Equals("F4") || stringByte[cnt - 1].Equals("F4")))
                {
                    // Starts at 1 because index 0 is the empty token before the first space.
                    for (int i = 1; i < stringByte.Count; i++)
                    { 
                        // The header FF 1 FE marks a frame start, and the frame body begins at the
                        // token after FE.
                        if (stringByte[i].Equals("FF") && i + 2 <= stringByte.Count && stringByte[i + 1].Equals("1") && stringByte[i + 2].Equals("FE"))
                        {
                            int counter = i + 3;
                            List<string> frame = new List<string>();
                            for (int j = counter; j < stringByte.Count; j++)
                            {
                                frame.Add(stringByte[j]);
                                // The frame keeps its closing F4. Only the first completed frame
                                // is passed on: the abort ends this parser thread right after the
                                // interpreter thread starts, so later frames in the same buffer
                                // are not scanned.
                                if (stringByte[j].Equals("F4"))
                                {
                                    D300MessageList = frame;
                                    Thread mThread = new Thread(D300MessageInterpreter)
                                    {
                                        IsBackground = true
                                    };
                                    mThread.Start(D300MessageList);
                                    Thread.CurrentThread.Abort();
                                }
                            }  
                        }
                    }
                }
            }
            else
            {
                // Three or fewer tokens cannot hold a trailer, so this thread ends without
                // touching the buffer.
                Thread.CurrentThread.Abort();
            }          
        }

        /// <summary>
        /// One decoded character position. Column is the index of the four-token group in the
        /// filtered list, and Line1 and Line2 are the hex codes for the two display rows.
        /// </summary>
        public class D300Lines
        {
            public int Column { get; set; }
            public string Line1 { get; set; }
            public string Line2 { get; set; }
        }
        
        /// <summary>
        /// Decodes one frame and, unless it is blank or a repeat, starts CallLogic for it. Token
        /// indexes below count from the first token after FE.
        /// </summary>
        private void D300MessageInterpreter(object d300MSGlist)
        {
            // Only the if/else runs under this lock, which makes the check-and-set of _running
            // atomic between interpreter threads.
            lock (_allData)
            if (_running)
            {
                Thread.CurrentThread.Abort();//terminate this thread so that it does not keep queueing, D300 sometimes spams the one message.                 
            }else if(d300MSGlist == null)
            {
                Thread.CurrentThread.Abort();
            }else
            {
                _running = true;
            }
            // Clearing after winning _running discards whatever else is buffered, so the next
            // frame is built from fresh chunks.
            lock (_allData) _allData.Clear();
            //two stage process
            List<string> tempD300Message = (List<string>)d300MSGlist;
            
            //stage one, deal with malformed packets from D300 (3B, or 2B before line data section), set beep flag. 
            string[,] specialCases = new string[,] { { "11", "Apear" }, { "3B", "Apear+beep" }, { "2B", "ShiftRight+beep" } };
            // Beep starts true and is turned off when token 3 is 11, 3B or 2B. The second column
            // of specialCases is never read.
            bool beep=true;
            for(int i = 0; i < specialCases.GetLength(0); i++)
            {
                if (tempD300Message.Count > 3 && specialCases[i, 0].Equals(tempD300Message[3]))
                {
                    //is special case, no beep
                    beep = false; 
                }
            }
            
            //stage two remove all extraneous HEX and save
            List<D300Lines> lines = new List<D300Lines>();
            // Line data is decoded only when token 6 is 41. Otherwise lines stays empty, both
            // strings come out empty, and the empty-message branch below handles the call.
            if (tempD300Message.Count > 6 && tempD300Message[6].Equals("41")){
                List<string> finalD300list = new List<string>(tempD300Message);
                //remove the first 6 hex chars               
                finalD300list.RemoveRange(0, 6);
                //remove 0 DF FF F4 2
                finalD300list.RemoveAll(RemoveExtraHex);
                // After the first six tokens and every 0, DF, FF, F4 and 2 are removed, the rest
                // is read in groups of four: the second token is the Line1 character and the
                // fourth is the Line2 character. With eight tokens left, Line1 comes from indexes
                // 1 and 5 and Line2 from 3 and 7. A trailing group shorter than four is ignored.
                for (int i = 0; i < finalD300list.Count; i++)
                {
                    //wrap up the characters in a pair
                    if (i % 4 == 0 && finalD300list.Count>i+3)
                    {
                        lines.Add(new D300Lines { Column = i, Line1 = finalD300list[i + 1], Line2 = finalD300list[i + 3] });
                    }
                }
            }
            //convert the hex strings to characters
            StringBuilder line1 = new StringBuilder();
            StringBuilder line2 = new StringBuilder();

            for (int i = 0; i < lines.Count; i++)
            {
                // Each code is parsed as hex and taken as a character code, so "48" becomes 72 and
                // then 'H'.
                line1.Append(Convert.ToString(Convert.ToChar(int.Parse(lines[i].Line1, NumberStyles.HexNumber))));
            }
            for (int i = 0; i < lines.Count; i++)
            {
                line2.Append(Convert.ToString(Convert.ToChar(int.Parse(lines[i].Line2, NumberStyles.HexNumber))));
            }
            _runningLog.LogMessage("Full message has been retrieved. \n Line1 :: " + line1.ToString() + "\n Line2 :: " + line2.ToString() +"\n Beep enabled? :: "+ beep.ToString() + "\n");           

           

           // Released before the call-log checks, so none of the aborts below leave other frames
           // locked out.
           _running = false;
            
            //need to session limit the calls that are send otherwise the D300 will send the same data for 30-40 seconds for a single call.
            CallLog callLogger = _localStorage.GetCallLog(); //loads in files, set values null if files not present.
            //(2 tests) virtual vision spits out full string of spaces, D300 just gives us a null string. These two else ifs ignore
            //a full string of spaces or a null string, while only the not case will process the string.
            if ((line1.ToString().Contains("                            ")) && (line2.ToString().Contains("                            ")))
            {
                _runningLog.LogMessage("*****Vision empty");
                Thread.CurrentThread.Abort();
            }
            // Both lines are empty, which also covers frames without 41 at token 6. The stored
            // last call is reset before the thread ends.
            if (line1.Length == 0 && line2.Length == 0)
            {
                _runningLog.LogMessage("*****EMIS empty");
                callLogger.ResetLastCall();
                Thread.CurrentThread.Abort();
            }
            DateTime now = DateTime.UtcNow;
            string mMsg = line1.ToString()+";"+line2.ToString();
            // The message key joins both lines with a semicolon. A false result is handled as a
            // repeat: the last call is updated in callLogger, but this path ends before
            // SaveCallLog is reached.
            if (!callLogger.DuplicatedCallCheck(now, mMsg))
            {
                callLogger.SaveLastCall(now, mMsg);
                _runningLog.LogMessage("*****Killing thread because of same call");
                Thread.CurrentThread.Abort();
            }else
            {
                callLogger.SaveLastCall(now, mMsg);
            }

            _localStorage.SaveCallLog(callLogger);

            // CallLogic runs on a new foreground thread with only the two lines set, so
            // ComputerName stays null.
            var callDetails = new StorageSchemas.CallDetails() { LineOne = line1.ToString(), LineTwo = line2.ToString() };
            var callLogicService = new callLogic.CallLogic(callDetails, _runningLog, _globalSettings, _localStorage);
            Thread mThread = new Thread(callLogicService.Start);
            mThread.Start();
            _runningLog.LogMessage("D300 - Message process has now completed!");
        }
        /// <summary>
        /// Predicate for List.RemoveAll. It returns true for the control tokens 0, DF, FF, F4 and 2
        /// wherever they occur, including inside the character data.
        /// </summary>
        private static bool RemoveExtraHex(string s)
        {
            if (s.Equals("0"))
                return true;
            if (s.Equals("DF"))
                return true;           
            if(s.Equals("FF"))
                return true;
            if (s.Equals("F4"))
                return true;            
            if (s.Equals("2"))
                return true;
            return false;
        }    
        public class D300Message
        {
            public bool Beep { get; set; }
            public string Line1 { get; set; }
            public string Line2 { get; set; }
        }  
    }
}
