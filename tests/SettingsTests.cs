/*
 * Tests that a JSON settings file is parsed by LocalCallSettingsParser into the shared Settings
 * object and into LocalStorage. Each test writes its JSON to a fresh temporary path through Load,
 * which runs ParseAndSave, and then reads the values back through the Settings getters and the
 * storage. A section that is missing is reported in the log while the other sections still apply.
 * A missing file or a port below one makes the parser write a template with port 7460 and throw.
 */
using System;
using System.IO;
using CallingServices.storage;
using Integrate.SharedFunctions;
using Integrate.SharedSchemas.Call;
using IntegrateCallingService.storage;
using Newtonsoft.Json;
using Xunit;

namespace CallingServices.Tests
{
    public class SettingsTests : DeviceTest
    {
        /// <summary>
        /// A new GUID-named folder for each test instance keeps tests from sharing a settings file;
        /// the folder does not exist until Load creates it, and the missing-file test depends on
        /// that.
        /// </summary>
        private readonly string _file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "CallingServicesSettings.json");
        private readonly LocalStorage _storage;

        public SettingsTests()
        {
            // The storage uses the same Settings object the parser fills, so the screens it counts
            // come from the parsed CallDevices.
            _storage = new LocalStorage(Log, Settings);
        }

        private void Load(string json)
        {
            // The GUID folder does not exist yet, and File.WriteAllText would fail without it.
            Directory.CreateDirectory(Path.GetDirectoryName(_file));
            File.WriteAllText(_file, json);
            new LocalCallSettingsParser(_file, _storage, Settings, Log, new FileManager(Log)).ParseAndSave();
        }

        [Fact]
        public void AGoodFileLandsInTheSettingsAndStorage()
        {
            // The two devices have different types, so each is checked in its own list: hall
            // through GetDsPlayers and desk through GetEnlPlayers.
            Load(@"{ ""Port"": 7461, ""Debug"": true, ""Sites"": [""north""], ""EmisServiceIdentifier"": ""S1"",
                ""CallTypeReceivers"": { ""ComPort"": true, ""EmisUdp"": true, ""EnlCall"": true, ""RemoteCall"": true },
                ""CallTypeServers"": { ""DsCall"": true, ""EnlCall"": false },
                ""Coms"": [ { ""ComPort"": ""/dev/ttyS1"", ""BaudRate"": 9600 } ],
                ""Services"": [ { ""Name"": ""replacer"", ""Active"": true } ],
                ""CallDevices"": [ { ""Name"": ""hall"", ""Ip"": ""127.0.0.1"", ""Type"": ""ConnectDisplay"" },
                                   { ""Name"": ""desk"", ""Ip"": ""127.0.0.2"", ""Type"": ""EnlightenCall"" } ] }");

            Assert.Equal(7461, Settings.GetTCPPort());
            Assert.True(Settings.GetDebug());
            Assert.Equal("north", Settings.Sites[0].Name);
            Assert.True(Settings.GetComPortReceiver() && Settings.GetEmisUDPReceiver() && Settings.GetEnlUDPReceiver() && Settings.GetJxRemoteCallTCPReceiver());
            Assert.True(Settings.GetDsCallServer());
            Assert.False(Settings.GetEnlCallServer());
            Assert.Equal("/dev/ttyS1", Settings.GetCOMPorts()[0].ComPort);
            Assert.Equal(9600, Settings.GetCOMPorts()[0].BaudRate);
            Assert.True(Settings.GetServiceStatus("replacer"));
            Assert.Equal("127.0.0.1", Settings.GetDsPlayers()[0].Ip);
            Assert.Equal("127.0.0.2", Settings.GetEnlPlayers()[0].Ip);
            // The device list here is not empty, and the broadcast stays off; compare the empty
            // list in the next test.
            Assert.False(Settings.GetEnlBroadcastServer());
            Assert.Equal("S1", Settings.GetEmisServiceId());
            // Both listed devices, hall and desk, become screens, giving 2.
            Assert.Equal(2, _storage.CountScreens());
        }

        [Fact]
        public void ProblemsInASectionAreTaggedAndTheRestIsApplied()
        {
            // The JSON has no CallTypeReceivers section, so the log names that section, while the
            // CallTypeServers values are still applied.
            var log = Output(() => Load(@"{ ""Port"": 7460, ""CallTypeServers"": { ""DsCall"": true, ""EnlCall"": true }, ""CallDevices"": [] }"));

            Assert.Contains("{Issue with Call Type Receivers}", log);
            Assert.True(Settings.GetEnlCallServer());
            // An explicit empty device list turns on the Enlighten broadcast.
            Assert.True(Settings.GetEnlBroadcastServer());
        }

        [Fact]
        public void AMissingFileOrAPortBelowOneWritesTheTemplateAndThrows()
        {
            // No Load is called first, so neither the file nor its folder exists when ParseAndSave
            // runs.
            var parser = new LocalCallSettingsParser(_file, _storage, Settings, Log, new FileManager(Log));
            Assert.Throws<Exception>(() => parser.ParseAndSave());
            // The exception comes after the template is written, so the file can be read and gives
            // Port 7460.
            Assert.Equal(7460, JsonConvert.DeserializeObject<CallingServiceSettings>(File.ReadAllText(_file)).Port);

            // A port of 0 is rejected like a missing file, and the template overwrites the JSON
            // that was just written.
            Assert.Throws<Exception>(() => Load(@"{ ""Port"": 0 }"));
            Assert.Equal(7460, JsonConvert.DeserializeObject<CallingServiceSettings>(File.ReadAllText(_file)).Port);
        }
    }
}
