using System;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using CallingServices.EmisLedCall;
using CallingServices.EnlightenCall;
using CallingServices.Replacer;
using CallingServices.Serial;
using CallingServices.storage;
using IntegrateCallingService;
using Newtonsoft.Json.Linq;
using Quartz;
using Quartz.Impl;
using Xunit;
using static CallingServices.storage.StorageSchemas;

namespace CallingServices.Tests
{
    public class CallPathTests : DeviceTest
    {
        /// <summary>
        /// Passed to every parser, receiver and call logic the tests build, so hosts, aliases and
        /// call groups added here shape what those objects decide.
        /// </summary>
        private readonly LocalStorage _storage;

        public CallPathTests()
        {
            _storage = new LocalStorage(Log, Settings);
        }

        private static string EmisMessage(string inner)
        {
            // XElement escapes a string child as text, so the inner markup travels as escaped text
            // inside EMISMsg rather than as child elements; that is the shape the receiver and
            // parser get in these tests.
            return new XElement("EMISData", new XElement("EMISMsg", inner)).ToString();
        }

        private static string EmisCall(string computer, string lineOne, string lineTwo)
        {
            // A call from one computer with two display lines, in the form the UDP receiver gets
            // it.
            return EmisMessage($@"<LedNotifyMessage SentFromComputerName=""{computer}""><LedMessage LineOneMessage=""{lineOne}"" LineTwoMessage=""{lineTwo}""/></LedNotifyMessage>");
        }

        private bool Whitelisted(string computer)
        {
            // Runs only the parser, with no receiver or displays, and returns its second out
            // value, which the tests read as whether the call is let through.
            new EmisLedParser(Log, Settings, _storage).Parse(EmisCall(computer, "Mr Smith", "Room 2"), out _, out var call);
            return call;
        }

        [Fact]
        public void AnEmisLedCallAndScreenSettingsArriveOverUdp()
        {
            // Both display kinds are on and each has a player on loopback, so one accepted call
            // should reach the TCP display listener once and the Enlighten UDP listener once.
            Settings.SetDsCallServer(true);
            Settings.SetEnlCallServer(true);
            Settings.AddPlayer("hall", "127.0.0.1", "ConnectDisplay");
            Settings.AddPlayer("desk", "127.0.0.1", "EnlightenCall");
            Settings.SetEmisServiceId("S1");
            // Listens on every interface at 8089 on its own thread; Start blocks until Stop, which
            // the finally block calls even when an assertion fails.
            var receiver = new EmisLedUdpReceiver(Log, Settings, _storage, new EmisLedParser(Log, Settings, _storage), new IPEndPoint(IPAddress.Any, 8089), new CancellationTokenSource());
            new Thread(receiver.Start).Start();
            try
            {
                using (var display = new DisplayListener())
                using (var enlighten = new UdpListener(32145))
                {
                    // Gives the receiver thread time to bind before the first datagram, since a
                    // datagram sent to an unbound port is lost.
                    Thread.Sleep(300);
                    // Sends the same screen settings twice, with hang time 10 and then 20; the
                    // storage file must then hold a single entry carrying 20, so a repeat for the
                    // same service replaces the old entry rather than adding one.
                    foreach (var hangTime in new[] { "10", "20" })
                    {
                        UdpListener.Send(8089, EmisMessage($@"<LedScreenType ServiceIdentifier=""S1"" HangTime=""{hangTime}"" Beep=""true"" QueueDuration=""5"" Description=""Reception"">
                            <LedMessages Description=""m1"" LineOneMessage=""{hangTime}"" LineTwoMessage=""b"" TwoLineMode=""true""/>
                            <LedComputers ComputerName=""PC1"" Description=""desk one""/></LedScreenType>"));
                        // Lets each message be handled before the next one is sent and before
                        // storage is read.
                        Thread.Sleep(300);
                    }
                    // PC1 comes from the LedComputers element and is registered under S1.
                    Assert.True(_storage.ValidEmisHost("PC1", "S1"));
                    // Read straight from the storage file, so the check covers what reached disk
                    // and not only memory.
                    var stored = JObject.Parse(System.IO.File.ReadAllText(StorageFile));
                    Assert.Equal("20", (string)stored["EmisSettings"].Single()["LedHangTime"]);
                    Assert.Equal("20", (string)stored["LedMessages"].Single()["LineOneMessage"]);

                    // PC9 was never registered under S1, so its call should be dropped; it is sent
                    // first so that, if it were passed on, the first connection would carry its
                    // lines and the assertions below would fail.
                    UdpListener.Send(8089, EmisCall("PC9", "Mr Jones", "Room 9"));
                    UdpListener.Send(8089, EmisCall("PC1", "Mr Smith", "Room 2"));

                    var json = JObject.Parse(display.Next());
                    Assert.Equal("Mr Smith", (string)json["D300Message"]["Line1"]);
                    Assert.Equal("Room 2", (string)json["D300Message"]["Line2"]);
                    var xml = XElement.Parse(enlighten.Next());
                    Assert.Equal("Mr Smith", (string)xml.Element("LineOne"));
                    Assert.Equal("Room 2", (string)xml.Element("LineTwo"));
                    // No further connection within a second and no further datagram: only PC1's
                    // call went out, once on each path.
                    Assert.Null(display.Next(1000));
                    Assert.Null(enlighten.Next(100));
                }
            }
            finally
            {
                receiver.Stop();
            }
        }

        [Fact]
        public void EmisCallsAreWhitelistedByServiceIdElseByCallGroupsElseAllPass()
        {
            // With no service id and no active call group service, any computer passes.
            Assert.True(Whitelisted("PC2"));

            // Once the emisCallGroupReplacer service is active and a group exists, only hosts
            // listed in a group pass: PC1 is in, PC2 is out.
            Settings.AddService("emisCallGroupReplacer", true);
            _storage.AddEmisCallGroup(new EmisCallGroup { GroupName = "G1", Hosts = new[] { new EmisCallHost { Hostname = "PC1", Alias = "Room 1" } }.ToList() });
            Assert.True(Whitelisted("PC1"));
            Assert.False(Whitelisted("PC2"));

            // A service id takes over from the groups: a host registered under S1 passes (PC2),
            // while a host that is only in a group (PC1) or is registered under another id (PC3)
            // does not.
            Settings.SetEmisServiceId("S1");
            _storage.AddEmisHost("PC2", "S1");
            _storage.AddEmisHost("PC3", "S2");
            Assert.True(Whitelisted("PC2"));
            Assert.False(Whitelisted("PC1"));
            Assert.False(Whitelisted("PC3"));
        }

        [Fact]
        public void CallLogicSendsToEveryDisplayWithTheAlias()
        {
            // Both display kinds and the Enlighten broadcast are on, the replacer service is
            // active and PC1 has the alias Desk A.
            Settings.SetDsCallServer(true);
            Settings.SetEnlCallServer(true);
            Settings.SetEnlBroadcast(true);
            Settings.AddPlayer("hall", "127.0.0.1", "ConnectDisplay");
            Settings.AddPlayer("desk", "127.0.0.1", "EnlightenCall");
            Settings.AddService("replacer", true);
            _storage.SetAlias("Desk A", "PC1");

            using (var display = new DisplayListener())
            using (var enlighten = new UdpListener(32145))
            {
                // The call names its computer pc1 while the alias was set for PC1, so the match
                // the test expects ignores case.
                new callLogic.CallLogic(new CallDetails { LineOne = "Mr Smith", LineTwo = "Room 2", ComputerName = "pc1" }, Log, Settings, _storage).Start();

                // With the replacer type not set, the alias is added to line two after a dash:
                // Room 2 becomes Room 2 - Desk A.
                Assert.Equal("Room 2 - Desk A", (string)JObject.Parse(display.Next())["D300Message"]["Line2"]);
                // Two Enlighten datagrams reach the one loopback listener: the one for the player
                // and the broadcast, which reaches loopback because DeviceTest points the
                // broadcast setting there.
                var sent = new[] { XElement.Parse(enlighten.Next()), XElement.Parse(enlighten.Next()) };
                // Arrival order is not fixed, so the Ip attributes are sorted before comparing,
                // and as strings the loopback address sorts ahead of the broadcast address; the
                // attribute holds the address the message was built for, not where the datagram
                // actually went.
                Assert.Equal(new[] { "127.0.0.1", "255.255.255.255" }, sent.Select(xml => (string)xml.Attribute("Ip")).OrderBy(ip => ip));
                Assert.All(sent, xml => Assert.Equal("Room 2 - Desk A", (string)xml.Element("LineTwo")));
            }

            // With the replacer type set, the alias replaces line two outright, so Room 2 becomes
            // Desk A; DoIt is called directly, with no display involved.
            _storage.SetReplacerType(true);
            var replaced = new ReplacerWorker(Log, Settings, _storage).DoIt(new CallDetails { LineTwo = "Room 2", ComputerName = "PC1" });
            Assert.Equal("Desk A", replaced.LineTwo);
        }

        [Fact]
        public void AD300CallIsDecodedSentOnceAndAnEmptyMessageResetsTheLastCall()
        {
            // Only the ConnectDisplay path is on, so a decoded call shows up as one TCP
            // connection.
            Settings.SetDsCallServer(true);
            Settings.AddPlayer("hall", "127.0.0.1", "ConnectDisplay");
            // A frame too short to decode is dropped and does not hold up the next one.
            new D300Interpreter(" FF 1 FE 0 FF F4", Log, Settings, _storage);
            // Lets the short frame's handling finish while no listener exists, so nothing from it
            // can be taken for the next call.
            Thread.Sleep(300);
            // "HI" on line one and "Ro" on line two, as SerialReader's DataReceivedHandler writes the bytes.
            const string call = " FF 1 FE 0 0 0 1F 0 0 41 48 42 52 41 49 42 6F FF F4";

            using (var display = new DisplayListener())
            {
                // The constructor alone handles the frame; nothing else is called on the
                // interpreter.
                new D300Interpreter(call, Log, Settings, _storage);
                var json = JObject.Parse(display.Next());
                Assert.Equal("HI", (string)json["D300Message"]["Line1"]);
                Assert.Equal("Ro", (string)json["D300Message"]["Line2"]);

                // The same frame again brings no connection within a second, so a call equal to
                // the last one is not sent twice.
                new D300Interpreter(call, Log, Settings, _storage);
                Assert.Null(display.Next(1000));
            }

            // A frame with an empty message is expected to clear the call log's last call; the
            // pause gives that handling time before the log is read.
            new D300Interpreter(" FF 1 FE 0 0 0 1F 0 0 0 FF F4", Log, Settings, _storage);
            Thread.Sleep(500);
            Assert.Equal("", _storage.GetCallLog().GetLastCall());
        }

        [Fact]
        public void TheEnlightenReceiverLogsWhatItReceives()
        {
            // Binds every interface at the Enlighten port, which is free here because this test
            // opens no Enlighten listener.
            var receiver = new EnlightenUdpReceiver(Log, Settings, _storage, new IPEndPoint(IPAddress.Any, 32145), new CancellationTokenSource());
            // The receiver logs through Log, which writes to standard output, so capturing output
            // while the receiver runs shows what it logged; Stop is called inside the capture so
            // that the handled datagram's line is caught.
            var log = Output(() =>
            {
                new Thread(receiver.Start).Start();
                Thread.Sleep(300);
                UdpListener.Send(32145, "<Call/>");
                Thread.Sleep(300);
                receiver.Stop();
            });
            Assert.Contains("Message received: <Call/>", log);
        }

        [Fact]
        public async Task TheScheduledResetClearsEveryAliasLastHost()
        {
            _storage.SetAlias("Desk A", "PC1");
            _storage.SetAlias("Desk B", "PC2");
            // Its own instance name keeps this scheduler apart from any other scheduler made in
            // the same process.
            var scheduler = await new StdSchedulerFactory(new NameValueCollection { ["quartz.scheduler.instanceName"] = "ResetAliasTest" }).GetScheduler();
            // The custom factory is how the job gets this test's storage and log.
            scheduler.JobFactory = new ResetAliasJobFactory(_storage, Log);
            // A trigger with no schedule fires once, at once.
            await scheduler.ScheduleJob(JobBuilder.Create<ResetAliasJob>().Build(), TriggerBuilder.Create().StartNow().Build());
            await scheduler.Start();

            // Polls up to 50 times at 100 ms, about 5 seconds in all, and stops early once no
            // alias keeps a last host.
            for (var i = 0; i < 50 && _storage.GetAllAliases().Any(alias => alias.LastHost != ""); i++)
            {
                await Task.Delay(100);
            }
            // The checks below run whether or not the loop saw the reset, and fail if it did not
            // happen.
            await scheduler.Shutdown();
            Assert.All(_storage.GetAllAliases(), alias => Assert.Equal("", alias.LastHost));
            // A second, freshly made LocalStorage must see the reset too, so the job's change has
            // to outlast the instance it ran on.
            Assert.All(new LocalStorage(Log, Settings).GetAllAliases(), alias => Assert.Equal("", alias.LastHost));
        }
    }
}
