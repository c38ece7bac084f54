using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using CallingServices.Network;
using CallingServices.storage;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CallingServices.Tests
{
    /// <summary>
    /// Requests to SocketServer on a real loopback socket, as CallService joins it.
    /// </summary>
    public class SocketApiTests : DeviceTest, IDisposable
    {
        /// <summary>
        /// Every test uses this one port, so the server from one test must be stopped in Dispose
        /// before the next test's server can bind to it.
        /// </summary>
        private const int Port = 17460;
        private readonly SocketServer _server;

        public SocketApiTests()
        {
            Settings.SetDsCallServer(true);
            Settings.AddPlayer("hall", "127.0.0.1", "ConnectDisplay");
            _server = new SocketServer(Log, new IPEndPoint(IPAddress.Loopback, Port), Settings, new LocalStorage(Log, Settings), new CancellationTokenSource());
            // Start runs on its own thread, so the constructor can return before the server
            // listens; Request retries to cover that gap.
            new Thread(_server.Start).Start();
        }

        public void Dispose()
        {
            _server.Stop();
        }

        /// <summary>
        /// Each call makes one connection with one request and one reply. A SocketException is
        /// caught while attempt is 0 to 19, each time after a 100 ms sleep. The 21st failure
        /// propagates, so a connection is tried 21 times over about two seconds.
        /// </summary>
        internal static JObject Request(string json, int port = Port)
        {
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    using (var client = new TcpClient("127.0.0.1", port))
                    {
                        var bytes = Encoding.UTF8.GetBytes(json);
                        client.GetStream().Write(bytes, 0, bytes.Length);
                        // Closing the send side tells the server that the request is complete, and
                        // ReadToEnd then returns once the server closes its side.
                        client.Client.Shutdown(SocketShutdown.Send);
                        return JObject.Parse(new StreamReader(client.GetStream()).ReadToEnd());
                    }
                }
                catch (SocketException) when (attempt < 20)
                {
                    Thread.Sleep(100);
                }
            }
        }

        [Fact]
        public void AnAliasAddedIsReadBack()
        {
            Assert.True((bool)Request(@"{""type"":""addAlias"",""name"":""Desk 1""}")["data"]);

            var alias = Request(@"{""type"":""getAlias"",""name"":""Desk 1""}");
            Assert.True((bool)alias["success"]);
            Assert.Equal("Desk 1", (string)alias["data"]["Name"]);
            // No host has called through this alias yet, so LastHost is empty rather than null.
            Assert.Equal("", (string)alias["data"]["LastHost"]);
        }

        [Fact]
        public void CallNextCallsTheNextNumberToTheDisplaysAndBurstsIt()
        {
            using (var display = new DisplayListener())
            using (var panel = new UdpListener(Settings.GetUDPPort()))
            {
                Request(@"{""type"":""addAlias"",""name"":""Desk 1""}");
                // Setting the last number to 41 makes the next call 42.
                Request(@"{""type"":""setNumbers"",""lastNumber"":41}");

                // This one call gives the reply number 42, sends the display lines "Number 42" and
                // "Please go to Desk 1", sends lastNumber to the UDP panel, and records PC7 as the
                // alias's LastHost.
                var reply = Request(@"{""type"":""callNext"",""hostname"":""PC7"",""alias"":""Desk 1""}");

                Assert.True((bool)reply["success"]);
                Assert.Equal(42, (int)reply["data"]);
                var call = JObject.Parse(display.Next());
                Assert.Equal("Number 42", (string)call["D300Message"]["Line1"]);
                Assert.Equal("Please go to Desk 1", (string)call["D300Message"]["Line2"]);
                Assert.Equal(42, (int)JObject.Parse(panel.Next())["lastNumber"]);
                Assert.Equal("PC7", (string)Request(@"{""type"":""getAliases""}")["data"][0]["LastHost"]);
                Assert.Equal(42, (int)Request(@"{""type"":""getNumbers""}")["data"]["lastNumber"]);
            }
        }

        [Fact]
        public void ARemoteCallIsSentOnlyWhileItsReceiverIsOn()
        {
            const string call = @"{""type"":""call"",""lineOne"":""Mr Smith"",""lineTwo"":""Room 2"",""computerName"":""PC1""}";
            using (var display = new DisplayListener())
            {
                // The remote-call receiver is off at this point, so the reply fails and nothing
                // reaches the display in the wait given to Next.
                Assert.False((bool)Request(call)["success"]);
                Assert.Null(display.Next(1000));

                Settings.SetJxRemoteCallTCPReceiver(true);
                Assert.True((bool)Request(call)["success"]);
                Assert.Equal("Room 2", (string)JObject.Parse(display.Next())["D300Message"]["Line2"]);
            }
        }

        [Fact]
        public void ABadRequestAnswersFalseAndChangesNothing()
        {
            // The cases are text that is not JSON, an unknown type, addAlias with no name, and a
            // lastNumber that is not a number.
            foreach (var bad in new[] { "not json", @"{""type"":""launch""}", @"{""type"":""addAlias""}", @"{""type"":""setNumbers"",""lastNumber"":""x""}" })
            {
                var reply = Request(bad);
                Assert.False((bool)reply["success"]);
                Assert.False(string.IsNullOrEmpty((string)reply["message"]));
            }
            // After the four failures there is still no alias and the last number is 0, so no bad
            // request was partly applied.
            Assert.Empty(Request(@"{""type"":""getAliases""}")["data"]);
            Assert.Equal(0, (int)Request(@"{""type"":""getNumbers""}")["data"]["lastNumber"]);
        }
    }
}
