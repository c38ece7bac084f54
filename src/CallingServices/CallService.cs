/*
 * Windows service host that wires the calling components together on start and tears them down on
 * stop or shutdown. OnStart builds one CallGlobalSettings and one LocalStorage that every
 * receiver, announcer, the socket server and the scheduled alias reset share, then retries the
 * settings load every five seconds until it succeeds. Which receivers start depends on the flags
 * just loaded, while the two announcers and the local socket server always start. All workers get
 * the same cancellation source; Terminate cancels it, stops the listeners and then joins each
 * tracked thread in turn.
 */
using CallingServices.EmisLedCall;
using CallingServices.EnlightenCall;
using CallingServices.Network;
using CallingServices.Serial;
using CallingServices.storage;
using Integrate.SharedFunctions;
using Integrate.SharedSchemas.ServiceManagement;
using IntegrateCallingService;
using IntegrateCallingService.storage;
using Quartz;
using Quartz.Impl;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;

namespace CallingServices
{
    public class CallService : ServiceBase
    {

        /// <summary>
        /// Worker threads kept so Terminate can join them; the EMIS and Enlighten threads stay null
        /// when their receivers are not started.
        /// </summary>
        private Thread _networkUdp;
        private Thread _udpAnnouncerThread;
        private Thread _socketServerThread;
        private Thread _enlightenUdpThread;
        private Thread _emisUdpThread;

        /// <summary>
        /// One source shared by every worker and the scheduler task; cancelling it in Terminate is
        /// the stop signal for all of them.
        /// </summary>
        private readonly CancellationTokenSource _globalCancellationTokenSource = new CancellationTokenSource();


        private Log _log;
        private SocketServer _socketServer;
        private EmisLedUdpReceiver _emisUdpReceiver;
        private EnlightenUdpReceiver _enlightenUdpReceiver;
        private IScheduler _scheduler;

        public static bool status = true;

        public CallService()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Public entry for console runs, since OnStart itself is protected.
        /// </summary>
        public void Start(string[] args)
        {
            OnStart(args);
        }

        protected override void OnStart(string[] args)
        {
            IntegrateServiceMonitor.Instance.Initialize();
            _log = new Log("CallService", FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion);
            _log.LogMessage("CallService : OnStart", $"Service starting: {MivabexServices.Calling}");
            _log.DebugLogMessage("CallService : OnStart", $"TLS version: {ServicePointManager.SecurityProtocol}");
            var settingsLocation = "C:\\Mivabex\\Integrate\\Settings\\IntegrateCallingServiceSettings.json";
            // Environment.OSVersion reports a Unix platform on non-Windows runtimes, which selects
            // the alternative path.
            if (Environment.OSVersion.ToString().Contains("Unix"))
            {
                settingsLocation = "/etc/mivabex/integrate/settings/CallingServicesSettings.json";
            }

            var fileManager = new FileManager(_log);

            var callingSettings = new CallGlobalSettings();
            var localStorage = new LocalStorage(_log, callingSettings);
            var localCallSettings = new LocalCallSettingsParser(settingsLocation, localStorage, callingSettings, _log, fileManager, _globalCancellationTokenSource);
            var readSettings = false;

            // OnStart blocks here until a read succeeds; each failed attempt has already triggered
            // the default-file write, and debug logging only takes the configured value after a
            // good read.
            while (!readSettings)
            {
                try
                {
                    _log.LogMessage("CallService : OnStart", "Initial Settings read");
                    localCallSettings.ParseAndSave();
                    readSettings = true;
                    _log.SetDebug(callingSettings.GetDebug());
                }
                catch (Exception e)
                {
                    _log.LogError("CallService : OnStart", $"Settings Loop says: {e}");
                    Thread.Sleep(5000);
                    _log.LogError("CallService : OnStart", "Settings Contigency loop");
                }
            }

            // Serial receiver
            if (callingSettings.GetComPortReceiver())
            {
                // One SerialReader per configured port; none is kept in a field, so the shared
                // cancellation source is the only stop path Terminate has for them.
                var comPort = callingSettings.GetCOMPorts();
                foreach (var com in comPort)
                {
                    _log.LogMessage("CallService : OnStart", $"Will be reading from COM: {com.ComPort} with baud rate: {com.BaudRate}.");
                    var serialReader = new SerialReader(com.ComPort, com.BaudRate, _log, callingSettings, localStorage, _globalCancellationTokenSource);
                    serialReader.Start();
                }
            }

            // Emis Led Udp receiver
            if (callingSettings.GetEmisUDPReceiver() && !callingSettings.GetJxRemoteCallTCPReceiver())
            {
                // EMIS UDP receiving is skipped whenever the remote-call TCP receiver is on, even
                // when its own flag is true; it listens on all interfaces at port 8089.
                var emisUdpParser = new EmisLedParser(_log, callingSettings, localStorage);
                _emisUdpReceiver = new EmisLedUdpReceiver(_log, callingSettings, localStorage, emisUdpParser, new IPEndPoint(IPAddress.Any, 8089), _globalCancellationTokenSource);
                StartProcessThread(ref _emisUdpThread, _emisUdpReceiver.Start, "EmisLedUdpReceiver");
            }

            // Enlighten Udp receiver
            if (callingSettings.GetEnlUDPReceiver())
            {
                // Listens on all interfaces at UDP port 32145.
                _enlightenUdpReceiver = new EnlightenUdpReceiver(_log, callingSettings, localStorage, new IPEndPoint(IPAddress.Any, 32145), _globalCancellationTokenSource);
                StartProcessThread(ref _enlightenUdpThread, _enlightenUdpReceiver.Start, "EnlightenUdpReceiver");
            }

            // The announcers and the socket server start regardless of the receiver flags.
            var serviceAnnouncer = new ServiceUdpAnnouncer(callingSettings.GetUDPPort(), MivabexServices.Calling, _log, callingSettings, _globalCancellationTokenSource);
            StartProcessThread(ref _networkUdp, serviceAnnouncer.Announce, "ServiceUdpAnnouncer");

            var announcer = new IntegrationUdpAnnouncer(31337, MivabexServices.Calling, _log, callingSettings, _globalCancellationTokenSource);
            StartProcessThread(ref _udpAnnouncerThread, announcer.Announce, "IntegrationUdpAnnouncer");

            // Bound to loopback only, so only processes on this machine can connect.
            _socketServer = new SocketServer(_log, new IPEndPoint(IPAddress.Parse("127.0.0.1"), MivabexServiceTcpPorts.Calling), callingSettings, localStorage, _globalCancellationTokenSource);
            StartProcessThread(ref _socketServerThread, _socketServer.Start, "SocketServer");

            // Quartz job that resets aliases per day.
            new Task(async () =>
            {
                // Scheduler setup runs on its own task so OnStart does not wait for Quartz to
                // start.
                await SetCronTimers(localStorage);
            }, _globalCancellationTokenSource.Token).Start();
        }

        protected override void OnStop()
        {
            Terminate();
        }

        /// <summary>
        /// System shutdown runs the same teardown as a normal stop.
        /// </summary>
        protected override void OnShutdown()
        {
            Terminate();
        }

        private async Task SetCronTimers(LocalStorage localStorage)
        {
            // construct a scheduler factory
            var schedFact = new StdSchedulerFactory();

            // get a scheduler
            var sched = _scheduler = await schedFact.GetScheduler();
            // Needed because ResetAliasJob has no parameterless constructor; the factory hands
            // each job the same LocalStorage the receivers use.
            sched.JobFactory = new ResetAliasJobFactory(localStorage, _log);

            // define the job and ask it to run
            var job = JobBuilder.Create<ResetAliasJob>()
                .WithIdentity("Job::Reset All Aliases", MivabexServices.Calling)
                .Build();

            // Fires daily from 08:00 every 12 hours, which gives 08:00 and 20:00 each day in the
            // scheduler's local time zone.
            ITrigger trigger = TriggerBuilder.Create()
              .WithIdentity("Trigger::Reset All Aliases", MivabexServices.Calling)
              .WithDailyTimeIntervalSchedule(builder =>
              {
                  builder.StartingDailyAt(TimeOfDay.HourAndMinuteOfDay(8, 0))
                      .WithIntervalInHours(12);
              })
              .Build();

            // Tell quartz to schedule the job using our trigger
            await sched.ScheduleJob(job, trigger);

            // and start it off
            await sched.Start();
        }

        #region Thread Management
        /// <summary>
        /// The ref parameter stores the new thread in the caller's field so StopProcessThread can
        /// find it later.
        /// </summary>
        private void StartProcessThread(ref Thread thread, ThreadStart start, string processName = "process")
        {
            _log.DebugLogMessage("CallService : StartProcessThread", $"Starting new thread for {processName}");

            thread = new Thread(start);
            thread.Start();
        }

        /// <summary>
        /// Join blocks until the worker's delegate returns, so Terminate waits for each thread in
        /// turn; a null thread would throw here.
        /// </summary>
        private void StopProcessThread(ref Thread thread, string processName = "process")
        {
            _log.DebugLogMessage("CallService : StopProcessThread", $"Stopping thread for {processName}");
            thread.Join();
            thread.Abort();
        }

        /// <summary>
        /// Cancellation and listener stops come first so the worker loops can end; joining before
        /// signalling would wait on threads still running, and the optional receiver threads are
        /// joined only when they were created.
        /// </summary>
        private void Terminate(string message = "Service exiting.")
        {
            //stop all threads
            IntegrateServiceMonitor.Instance.NotifyAllThreads();
            _globalCancellationTokenSource.Cancel();
            _globalCancellationTokenSource.Dispose();

            // socket threads.
            _socketServer?.Stop();
            _emisUdpReceiver?.Stop();
            _enlightenUdpReceiver?.Stop();
            _scheduler?.Shutdown().Wait();

            StopProcessThread(ref _networkUdp, "NetworkUdp");
            StopProcessThread(ref _udpAnnouncerThread, "UdpAnnouncer");
            StopProcessThread(ref _socketServerThread, "ServiceSocketAPI");
            if (_emisUdpThread != null)
            {
                StopProcessThread(ref _emisUdpThread, "EmisUdp");
            }

            if (_enlightenUdpThread != null)
            {
                StopProcessThread(ref _enlightenUdpThread, "EnlightenUdp");
            }

            _log.LogMessage($"{nameof(CallService)} : {nameof(Terminate)}", message);
        }
        #endregion

        #region Default Code

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private System.ComponentModel.IContainer components = null;
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            ServiceName = "directCallService";
        }

        #endregion
    }
}
