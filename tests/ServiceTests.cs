using System.IO;
using System.Net.Sockets;
using Xunit;

namespace CallingServices.Tests
{
    public class ServiceTests : DeviceTest
    {
        private const string SettingsFile = "/etc/mivabex/integrate/settings/CallingServicesSettings.json";

        [Fact]
        public void AFirstStartComesUpOnTheTemplateAnnouncesItselfAndStops()
        {
            var kept = File.Exists(SettingsFile) ? File.ReadAllText(SettingsFile) : null;
            File.Delete(SettingsFile);
            try
            {
                using (var serviceAnnouncements = new UdpListener(31330))
                using (var integrationAnnouncements = new UdpListener(31337))
                {
                    var service = new CallService();
                    var log = Output(() =>
                    {
                        service.Start(new string[0]);
                        Assert.True(File.Exists(SettingsFile));
                        Assert.Contains("CallingServices", serviceAnnouncements.Next());
                        Assert.Contains("CallingServices", integrationAnnouncements.Next());
                        Assert.True((bool)SocketApiTests.Request(@"{""type"":""getNumbers""}", 7460)["success"]);
                        service.Stop();
                    });
                    Assert.Contains("Service exiting.", log);
                    Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", 7460));
                }
            }
            finally
            {
                File.Delete(SettingsFile);
                if (kept != null)
                {
                    File.WriteAllText(SettingsFile, kept);
                }
            }
        }
    }
}
