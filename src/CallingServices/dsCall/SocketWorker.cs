/*
 * Sends one JSON payload to a device over a short-lived TCP connection on port 7473 and reports
 * success as a boolean. Run connects, writes the whole string as ASCII, then shuts down and closes
 * the socket. Any exception is logged and turned into false.
 */
using System;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Integrate.SharedFunctions;
using CallingServices.storage;

namespace CallingServices.dsCall
{
    class SocketWorker
    {
        private readonly Log _runningLog;
        private readonly CallGlobalSettings _globalSettings;
        private readonly int _port = 7473;
        private readonly string _deviceIp;
        private readonly string _json;

        public SocketWorker(string deviceIPL, string jsonL,Log log, CallGlobalSettings globalSettings)
        {
            _runningLog = log;
            _deviceIp = deviceIPL;
            _json = jsonL;
            _globalSettings = globalSettings;
        } 

        /// <summary>
        /// Marked async, but nothing is awaited. The connect and send block the caller, and the
        /// returned task is already complete.
        /// </summary>
        public async Task<bool> Run()
        {
            Socket s = null;
            try
            {
                s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

                // Connect takes a host string, so _deviceIp may be a name or an address. The call
                // blocks until it connects or throws.
                s.Connect(_deviceIp, _port);

                _runningLog.LogMessage("Run", $"Call Socket connected to: {s.RemoteEndPoint.ToString()}");
          
                // ASCII encoding turns any character above 127 into '?'.
                byte[] msg = Encoding.ASCII.GetBytes( _json);
                // The returned count of bytes sent is ignored.
                _ = s.Send(msg);

                s.Shutdown(SocketShutdown.Both);
                s.Close();
            }
            catch (ArgumentNullException ane)
            {
                _runningLog.LogError("Run", $"Call Socket ArgumentNullException: {ane.ToString()}");
                return false;
            }
            catch (SocketException se)
            {
                _runningLog.LogError("Run", $"Call Socket SocketException: {se.ToString()}");
                return false;
            }
            catch (Exception e)
            {
                _runningLog.LogError("Run", $"Call Socket Unexpected exception: {e.ToString()}");
                return false;
            }
            finally
            {
                // Also runs after the Close above; closing an already closed socket has no further
                // effect.
                s?.Close();
            }
            return true;
        }
    }
}
