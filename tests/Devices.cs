/*
 * Local sockets on 127.0.0.1 that play the display devices, and the shared set-up of every test:
 * the broadcast address setting points at this machine and no storage file is left over.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using CallingServices.storage;
using Integrate.SharedFunctions;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CallingServices.Tests
{
    /// <summary>
    /// Base of every test class: xUnit creates a new instance for each test, so this constructor
    /// runs before every test and each test gets its own log and settings objects.
    /// </summary>
    public abstract class DeviceTest
    {
        /// <summary>
        /// The fixed path where the service's storage is expected; tests read it directly to check
        /// what was written.
        /// </summary>
        public const string StorageFile = "C:\\Mivabex\\Integrate\\CallServicesStorage.json";

        internal readonly Log Log = new Log("Tests", "1.0");
        internal readonly CallGlobalSettings Settings = new CallGlobalSettings();

        protected DeviceTest()
        {
            // A process-wide setting read by UdpSender on each send, so broadcasts reach the
            // loopback UdpListeners and not the network.
            Environment.SetEnvironmentVariable("INTEGRATE_BROADCAST_ADDRESS", "127.0.0.1");
            // Each test starts without storage left over from the one before.
            File.Delete(StorageFile);
        }

        /// <summary>
        /// Console output while the action runs.
        /// </summary>
        protected static string Output(Action action)
        {
            var original = Console.Out;
            var output = new StringWriter();
            // Synchronized, because service threads write log lines while the action runs on the
            // test thread.
            Console.SetOut(TextWriter.Synchronized(output));
            try
            {
                action();
            }
            finally
            {
                // Restored even when the action throws, so a failing assertion inside it does not
                // leave later output captured.
                Console.SetOut(original);
            }
            return output.ToString();
        }
    }

    /// <summary>
    /// A ConnectDisplay player: TCP 127.0.0.1:7473, one call a connection.
    /// </summary>
    public sealed class DisplayListener : IDisposable
    {
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 7473);

        public DisplayListener()
        {
            // Set before Start, where the bind happens, so each test can bind the port again while
            // connections from the last test may still hold it.
            _listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _listener.Start();
        }

        /// <summary>
        /// A pending accept kept across calls: after a timeout, the next call waits on the same
        /// accept rather than starting a second one.
        /// </summary>
        private Task<TcpClient> _accept;

        public string Next(int timeoutMs = 5000)
        {
            _accept = _accept ?? _listener.AcceptTcpClientAsync();
            if (!_accept.Wait(timeoutMs))
            {
                // No connection within the timeout gives null, which the tests assert to show that
                // nothing was sent.
                return null;
            }
            var accepted = _accept;
            // Cleared before the result is used, so the next call starts a fresh accept.
            _accept = null;
            using (var client = accepted.Result)
            using (var reader = new StreamReader(client.GetStream(), Encoding.ASCII))
            {
                // Reads until the sender closes the connection, so each connection yields one
                // whole message.
                return reader.ReadToEnd();
            }
        }

        public void Dispose()
        {
            _listener.Stop();
        }
    }

    /// <summary>
    /// A UDP device or listener on 127.0.0.1 at one port.
    /// </summary>
    public sealed class UdpListener : IDisposable
    {
        private readonly UdpClient _client;

        public UdpListener(int port)
        {
            // Bound to the loopback address only, so it gets only datagrams sent there at this
            // port.
            _client = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
        }

        public string Next(int timeoutMs = 5000)
        {
            // Set on each call because the timeout belongs to the socket; when it runs out,
            // Receive throws a SocketException, which gives null.
            _client.Client.ReceiveTimeout = timeoutMs;
            try
            {
                var remote = new IPEndPoint(IPAddress.Any, 0);
                return Encoding.UTF8.GetString(_client.Receive(ref remote));
            }
            catch (SocketException)
            {
                return null;
            }
        }

        public static void Send(int port, string message)
        {
            // A fresh client each time; the datagram goes to the loopback address at the given
            // port.
            using (var client = new UdpClient())
            {
                var bytes = Encoding.UTF8.GetBytes(message);
                client.Send(bytes, bytes.Length, "127.0.0.1", port);
            }
        }

        public void Dispose()
        {
            _client.Close();
        }
    }
}
