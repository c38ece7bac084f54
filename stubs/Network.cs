/*
 * Stand-in for the maker's shared Integrate library (Integrate.SharedFunctions), which cannot be
 * had here: the UDP announcers, the loopback socket server and the UDP receiver that
 * CallingServices builds on. The broadcast address is a setting: the environment variable
 * INTEGRATE_BROADCAST_ADDRESS, 255.255.255.255 when it is not set.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Integrate.SharedFunctions
{
    internal static class UdpSender
    {
        public static string BroadcastAddress
        {
            get
            {
                var setting = Environment.GetEnvironmentVariable("INTEGRATE_BROADCAST_ADDRESS");
                return string.IsNullOrEmpty(setting) ? "255.255.255.255" : setting;
            }
        }

        public static void Send(string host, int port, string message)
        {
            using (var client = new UdpClient { EnableBroadcast = true })
            {
                var bytes = Encoding.UTF8.GetBytes(message);
                client.Send(bytes, bytes.Length, host, port);
            }
        }
    }

    /// <summary>
    /// Sends presence messages, or a single message, to the broadcast address at one port.
    /// </summary>
    public class UdpAnnouncer
    {
        private readonly int _port;
        private readonly string _appName;
        private readonly Log _log;
        private readonly BaseGlobalSettings _settings;
        private readonly CancellationToken _token;

        public UdpAnnouncer(int port, string appName, Log log, BaseGlobalSettings settings, CancellationTokenSource cancellationTokenSource)
        {
            _port = port;
            _appName = appName;
            _log = log;
            _settings = settings;
            _token = cancellationTokenSource.Token;
        }

        public void Start(string message)
        {
            try
            {
                UdpSender.Send(UdpSender.BroadcastAddress, _port, message);
            }
            catch (Exception e)
            {
                _log.LogError($"{GetType().Name} : Start", e);
            }
        }

        /// <summary>
        /// Announces the service every five seconds until the token is cancelled.
        /// </summary>
        public void Announce()
        {
            while (!_token.IsCancellationRequested)
            {
                Start(JsonConvert.SerializeObject(new
                {
                    appName = _appName,
                    integrationName = _settings.IntegrationName,
                    sites = _settings.Sites?.Select(site => site.Name)
                }));
                for (var i = 0; i < 50 && !_token.IsCancellationRequested; i++)
                {
                    Thread.Sleep(100);
                }
            }
        }
    }

    public class ServiceUdpAnnouncer : UdpAnnouncer
    {
        public ServiceUdpAnnouncer(int port, string appName, Log log, BaseGlobalSettings settings, CancellationTokenSource cancellationTokenSource)
            : base(port, appName, log, settings, cancellationTokenSource)
        {
        }
    }

    public class IntegrationUdpAnnouncer : UdpAnnouncer
    {
        public IntegrationUdpAnnouncer(int port, string appName, Log log, BaseGlobalSettings settings, CancellationTokenSource cancellationTokenSource)
            : base(port, appName, log, settings, cancellationTokenSource)
        {
        }
    }

    /// <summary>
    /// TCP server on 127.0.0.1: each connection's request is read until the client shuts down its
    /// sending side, then handed on with the still-open socket for the reply.
    /// </summary>
    public abstract class AsyncSocketServer
    {
        private Socket _listener;
        private volatile bool _stopped;

        public Log RunningLog { get; set; }

        protected AsyncSocketServer(Log log, CancellationTokenSource cancellationTokenSource)
        {
            RunningLog = log;
        }

        public void StartListening(int port)
        {
            _listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            _listener.Bind(new IPEndPoint(IPAddress.Loopback, port));
            _listener.Listen(100);
            RunningLog.LogMessage(nameof(AsyncSocketServer), $"Listening on {_listener.LocalEndPoint}");
            while (!_stopped)
            {
                try
                {
                    var handler = _listener.Accept();
                    Task.Run(() => Receive(handler));
                }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
                {
                    if (!_stopped)
                    {
                        RunningLog.LogError(nameof(AsyncSocketServer), e);
                    }
                }
            }
            _listener.Close();
        }

        public void Stop()
        {
            _stopped = true;
            _listener?.Close();
        }

        private void Receive(Socket handler)
        {
            try
            {
                var buffer = new byte[4096];
                var received = new StringBuilder();
                int read;
                while ((read = handler.Receive(buffer)) > 0)
                {
                    received.Append(Encoding.UTF8.GetString(buffer, 0, read));
                }
                ParseReceivedMessage(handler, received.ToString());
            }
            catch (SocketException e)
            {
                RunningLog.LogError(nameof(AsyncSocketServer), e);
                handler.Close();
            }
        }

        protected abstract void ParseReceivedMessage(Socket socketHandler, string socketReceivedString);
    }

    /// <summary>
    /// Binds one UDP endpoint and hands each datagram's text to HandleResponse until Stop.
    /// </summary>
    public abstract class UdpReceiver
    {
        private readonly IPEndPoint _endPoint;
        private UdpClient _client;
        private volatile bool _stopped;

        public Log Log { get; }
        public CancellationTokenSource CancellationTokenSource { get; }

        protected UdpReceiver(Log log, IPEndPoint endPoint, CancellationTokenSource cancellationTokenSource)
        {
            Log = log;
            _endPoint = endPoint;
            CancellationTokenSource = cancellationTokenSource;
        }

        public void Start()
        {
            _client = new UdpClient(_endPoint);
            Log.LogMessage(GetType().Name, $"Listening on UDP {_endPoint}");
            while (!_stopped)
            {
                try
                {
                    var remote = new IPEndPoint(IPAddress.Any, 0);
                    var bytes = _client.Receive(ref remote);
                    HandleResponse(Encoding.UTF8.GetString(bytes));
                }
                catch (Exception e)
                {
                    if (!_stopped)
                    {
                        Log.LogError(GetType().Name, e);
                    }
                }
            }
            _client.Close();
        }

        public void Stop()
        {
            _stopped = true;
            _client?.Close();
        }

        public abstract void HandleResponse(string response);
    }
}
