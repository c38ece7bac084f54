/*
 * Starts the whole calling service twice. The first run is in this process, a first start with no
 * settings file. The second runs under the mono-service host with two serial ports set up and is
 * ended by SIGTERM. WithSettings puts the wanted content at the fixed settings path for the run
 * and afterwards restores whatever was there before. The first test judges the service by its UDP
 * announcements, a request to its socket API on port 7460 and its log; the second judges it by the
 * host process's standard output and exit code.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace CallingServices.Tests
{
    public class ServiceTests : DeviceTest
    {
        /// <summary>
        /// The fixed path the service uses for its settings; both tests write a file here or expect
        /// one to appear.
        /// </summary>
        private const string SettingsFile = "/etc/mivabex/integrate/settings/CallingServicesSettings.json";

        /// <summary>
        /// Runs the action with the settings file holding json (none when null), then puts back what was there.
        /// </summary>
        private static void WithSettings(string json, Action action)
        {
            // The earlier content is read before the delete, so a settings file already on the
            // machine comes back afterwards; null means there was none, and then nothing is
            // written back.
            var kept = File.Exists(SettingsFile) ? File.ReadAllText(SettingsFile) : null;
            File.Delete(SettingsFile);
            try
            {
                if (json != null)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile));
                    File.WriteAllText(SettingsFile, json);
                }
                action();
            }
            finally
            {
                // Removes the test's file, or any template the service wrote, before restoring.
                File.Delete(SettingsFile);
                if (kept != null)
                {
                    File.WriteAllText(SettingsFile, kept);
                }
            }
        }

        [Fact]
        public void AFirstStartComesUpOnTheTemplateAnnouncesItselfAndStops()
        {
            WithSettings(null, () =>
            {
                // Bound before the service starts, so announcements sent during start-up are not
                // missed.
                using (var serviceAnnouncements = new UdpListener(31330))
                using (var integrationAnnouncements = new UdpListener(31337))
                {
                    var service = new CallService();
                    var log = Output(() =>
                    {
                        // Started with no arguments and no settings file, the service is expected
                        // to write a settings file and run on it.
                        service.Start(new string[0]);
                        Assert.True(File.Exists(SettingsFile));
                        Assert.Contains("CallingServices", serviceAnnouncements.Next());
                        Assert.Contains("CallingServices", integrationAnnouncements.Next());
                        // A getNumbers request over TCP port 7460 must report success, which shows
                        // the socket API is up.
                        Assert.True((bool)SocketApiTests.Request(@"{""type"":""getNumbers""}", 7460)["success"]);
                        // Stop is called inside the capture so that its exit message lands in the
                        // log.
                        service.Stop();
                    });
                    Assert.Contains("Service exiting.", log);
                    // A refused connection after Stop shows that the listener has closed.
                    Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", 7460));
                }
            });
        }

        [Fact]
        public void UnderTheServiceHostEachComPortOpensUnderItsOwnNameAndSigtermEndsTheService()
        {
            // Only the COM port receiver is on, with two ports at different baud rates.
            WithSettings(@"{ ""Port"": 7460,
                ""CallTypeReceivers"": { ""ComPort"": true, ""EmisUdp"": false, ""EnlCall"": false, ""RemoteCall"": false },
                ""Coms"": [ { ""ComPort"": ""/dev/ttyA1"", ""BaudRate"": 9600 }, { ""ComPort"": ""/dev/ttyB2"", ""BaudRate"": 4800 } ] }", () =>
            {
                // The test host swallows exceptions that escape a worker, so the service runs as the README starts it.
                var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
                var log = new StringBuilder();
                // The lock file lives in a fresh temporary folder, so no lock from elsewhere is
                // reused; the last argument is the local file path of the assembly that holds
                // CallService.
                var start = new ProcessStartInfo("mono-service", $"--debug -l:{folder}/service.lock {new Uri(typeof(CallService).Assembly.CodeBase).LocalPath}")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    WorkingDirectory = folder
                };
                using (var host = Process.Start(start))
                {
                    string line;
                    // Collects output up to the first line containing "Listening on", which ends
                    // the wait, and that line itself is not kept; if the host exits first,
                    // ReadLine gives null and the loop ends.
                    while ((line = host.StandardOutput.ReadLine()) != null && !line.Contains("Listening on"))
                    {
                        log.AppendLine(line);
                    }
                    // Gives start-up a moment after the listener line before the stop.
                    Thread.Sleep(1000);
                    // Sends SIGTERM through kill; the test expects the host to stop the service
                    // and exit on it.
                    Process.Start("kill", $"-TERM {host.Id}").WaitForExit();
                    // ReadToEnd returns only once the host closes its output, which normally
                    // happens when it exits.
                    log.Append(host.StandardOutput.ReadToEnd());
                    Assert.True(host.WaitForExit(10000));
                    // The stop must be clean: the host exits within ten seconds with exit code 0.
                    Assert.Equal(0, host.ExitCode);
                }
                Directory.Delete(folder, true);
                // Each line must end right after the port name, with an optional carriage return:
                // "Opening COM: /dev/ttyA1" matches, but a line with anything after the name does
                // not, so each port is logged under its own name.
                Assert.Matches(new Regex(@"Opening COM: /dev/ttyA1\r?$", RegexOptions.Multiline), log.ToString());
                Assert.Matches(new Regex(@"Opening COM: /dev/ttyB2\r?$", RegexOptions.Multiline), log.ToString());
                Assert.Contains("Service exiting.", log.ToString());
            });
        }
    }
}
