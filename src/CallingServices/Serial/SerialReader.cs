/*
 * Opens a serial port and passes each received block of bytes, as hex text, to a new
 * D300Interpreter. Start runs a background loop that calls StartRead every five seconds while the
 * port is not marked open. The loop stops once CallService.status is false or the token is
 * cancelled. StartRead sets portRun only after Open succeeds, and that is what ends the retries.
 * If the loop task faults, its continuation calls Start again unless cancellation was requested.
 */
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.IO.Ports;
using System;
using System.Threading;
using Integrate.SharedFunctions;
using CallingServices.storage;
using System.Threading.Tasks;

namespace CallingServices.Serial
{
    class SerialReader
    {
        public SerialPort serialPort;
        public StringBuilder comPort = new StringBuilder();
        public static List<string> deviceIPs = new List<string>();
        public int baudRate;
        public static int numDevices;
        /// <summary>
        /// Written by StartRead on a pool thread and read by the loop in Start. It is true after a
        /// successful Open and false after a failed attempt.
        /// </summary>
        public bool portRun;

        private readonly Log _log;
        private readonly CallGlobalSettings _globalSettings;
        private readonly LocalStorage _localStorage;
        private readonly CancellationTokenSource _cancellationTokenSource;

        public SerialReader(string inPort, int inRate, Log log, CallGlobalSettings gSet, LocalStorage lStore, CancellationTokenSource cancellationTokenSource)
        {
            baudRate = inRate;
            comPort.Append(inPort);
            _log = log;
            _globalSettings = gSet;
            _localStorage = lStore;
            _cancellationTokenSource = cancellationTokenSource;
        }

        public void Start()
        {
            // Task<Task> wraps the async lambda so that Unwrap below can see faults from the whole
            // loop, not only from the lambda's synchronous start.
            var task = new Task<Task>(async () =>
            {
                var run = true;
                while (run && !_cancellationTokenSource.IsCancellationRequested)
                {
                    if (!portRun)
                    {
                        // Not awaited. StartRead catches its own exceptions, and the loop learns
                        // the outcome only through portRun on a later pass.
                        Task.Run(StartRead);
                        try
                        {
                            await Task.Delay(5000, _cancellationTokenSource.Token);
                        }
                        catch (TaskCanceledException)
                        {
                            // cancelled while waiting: the loop's own check ends it
                        }
                    }
                    else
                    {
                        // This blocking wait ignores the token, so cancellation while the port is
                        // open is noticed up to five seconds later.
                        Thread.Sleep(5000);
                    }
                    if (!CallService.status)
                    {
                        run = false;
                    }
                }
            }, _cancellationTokenSource.Token);
            // Restarts the loop only when it faulted. A normal end, through status or
            // cancellation, does not restart it.
            task.Unwrap().ContinueWith((t) =>
            {
                if (!_cancellationTokenSource.IsCancellationRequested)
                {
                    Start();
                }

            }, TaskContinuationOptions.OnlyOnFaulted
            );
            task.Start();
        }

        public void StartRead()//should be well structured method
        {
            try
            {
                // A new SerialPort is made on every attempt, fixed at 8 data bits, one stop bit
                // and no parity. Only the name and baud rate come from the constructor.
                serialPort = new SerialPort(comPort.ToString());
                serialPort.BaudRate = baudRate;
                serialPort.StopBits = StopBits.One;
                serialPort.DataBits = 8;
                serialPort.Parity = Parity.None;                                
                _log.LogMessage("Thread ID: " + Thread.CurrentThread.ManagedThreadId.ToString() + " :: Opening COM: " + comPort.ToString());
                serialPort.DataReceived += new SerialDataReceivedEventHandler(DataReceivedHandler);
                serialPort.Open();
                portRun = true;
            }
            catch (UnauthorizedAccessException e) //port in use/access denied
            {               
                serialPort.Close();
                portRun = false;
                _log.LogError("COM Read :: thread ID: " + Thread.CurrentThread.ManagedThreadId.ToString(), e);
            }
            catch(IOException e)//cant find port
            {
                serialPort.Close();
                portRun = false;
                _log.LogError("COM Read :: thread ID: " + Thread.CurrentThread.ManagedThreadId.ToString(), e);
            }
            catch (Exception e)//bad port name or settings
            {
                serialPort?.Close();
                portRun = false;
                _log.LogError("COM Read :: thread ID: " + Thread.CurrentThread.ManagedThreadId.ToString(), e);
            }
        }

        private void DataReceivedHandler(object sender, SerialDataReceivedEventArgs e)//callable by Events...
        {
            // Reads only what is buffered now, so one frame can arrive split over several events.
            // The interpreter's shared buffer joins those pieces.
            int bytesToRead = serialPort.BytesToRead;
            byte[] d300Bytestream = new byte[bytesToRead];
            serialPort.Read(d300Bytestream, 0, bytesToRead);
            //convert hex etc                        
            StringBuilder d300Data = new StringBuilder();
            for (int i = 0; i < d300Bytestream.Length; i++)
            {
                // Each byte becomes a space plus uppercase hex without padding, so bytes FF 01 FE
                // give " FF 1 FE". The parser's token checks depend on this format.
                d300Data.Append(" " + d300Bytestream[i].ToString("X"));
            }            
            // The instance is discarded because its constructor does the work: it appends the text
            // and starts the parser thread.
            _ = new D300Interpreter(d300Data.ToString(), _log, _globalSettings,_localStorage);
        }
    }
}
