/*
 * Talks to a device over a serial line, deriving from SerialPort and using a line-based text
 * protocol. A receive worker writes commands from SendDataQueue one at a time, waits for the
 * matching reply via IsResponseToMessage, resends once, counts failures, and pushes every
 * non-empty line it reads into DataQueue. A parser worker drains DataQueue through ProcessLine,
 * which updates the shared output and settings objects, and its ProgressChanged handler raises
 * DataProcessed and ConnectionStatusChanged. The Request and Set methods only enqueue commands,
 * mostly after queueing SETUP, and FindAndConnectToDevice walks the COM ports until a recognised
 * line marks one as connected.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using log4net;
using System.IO.Ports;

namespace CALCAPI{
    /// <summary>
    /// The port settings passed to the constructor stay in force for the life of the object; only
    /// PortName is changed later, by ConnectToPort during the port search.
    /// </summary>
    public class CALCDevice : SerialPort
    {
        private readonly ILog _logger = LogManager.GetLogger(typeof(CALCDevice));

        /// <summary>
        /// Next key for timersToRemove. ConnectSensor reads it into the timer state and
        /// post-increments it under the lock, so each pending timer gets its own key.
        /// </summary>
        private int timerIndex = 0;
        /// <summary>
        /// Holds each pending ConnectSensor timer by key, which keeps the one-shot timer referenced
        /// until its callback removes and disposes it. Access is guarded by locking the dictionary
        /// itself.
        /// </summary>
        private Dictionary<int, Timer> timersToRemove = new Dictionary<int, Timer>();
        /// <summary>
        /// Parser worker running bw_DoWork. ConnectToPort creates a new one for each connection,
        /// and DisconnectPort cancels it and clears the field, so it is null until a port has been
        /// connected.
        /// </summary>
        private BackgroundWorker mDataParserWorker;
        /// <summary>
        /// Receiver worker running bw_ReceiverDoWork, the only code that writes queued commands to
        /// the port and reads lines from it. Open starts it, and replaces it first if the previous
        /// run is still finishing.
        /// </summary>
        private BackgroundWorker mDataReceiverWorker;
        /// <summary>
        /// Trimmed, non-empty lines from the receiver worker, in arrival order, consumed by the
        /// parser worker. A ConcurrentQueue because the two workers use it from different threads.
        /// </summary>
        public ConcurrentQueue<string> DataQueue { get; private set; }
        /// <summary>
        /// Outgoing commands queued by SendATCommand and by the recovery code in bw_DoWork. The
        /// receiver takes one only when no earlier command is still awaiting its reply.
        /// EnterDeviceSetupMode and ExitDeviceSetupMode scan it for a pending SETUP or RESET.
        /// </summary>
        public ConcurrentQueue<string> SendDataQueue { get; private set; }
        /// <summary>
        /// Settings groups filled in by ProcessLine from Index replies, one object per group
        /// number.
        /// </summary>
        public CALCSettings calcSettings { get; private set; }
        /// <summary>
        /// Changed by the search completion handler, DisconnectPort and bw_ProgressChanged.
        /// DisconnectPort sets NotConnected without raising ConnectionStatusChanged.
        /// </summary>
        public ConnectionStatus connectionStatus { get; private set; }

        /// <summary>
        /// Raised by the receiver when a command gets no reply even after its resend. It is reset
        /// to zero by any matching reply, any line containing RESET, or the recovery code in
        /// bw_DoWork. Any value above zero starts that recovery and makes bw_ProgressChanged raise
        /// a Type_NoResponse event. It is shared between threads without a lock.
        /// </summary>
        public int consecutiveNoResponses = 0;
        /// <summary>
        /// Set by bw_DoWork while it rebuilds SendDataQueue during recovery. While it is true, the
        /// receiver takes no new commands from the queue.
        /// </summary>
        public bool paused = false;
        /// <summary>
        /// True from the moment the receiver writes SETUP outside setup mode, or RESET inside it,
        /// until ProcessLine sees the mode actually change. The recovery code uses it to decide
        /// whether drained commands are kept.
        /// </summary>
        private bool requestedToChangeMode = false;
        /// <summary>
        /// The device mode as inferred by ProcessLine from received lines. The receiver writes most
        /// commands only while it is true, and the setup-mode helpers use it to decide whether
        /// SETUP or RESET must be queued.
        /// </summary>
        public bool inSetupMode = false;

        /// <summary>
        /// Raised from bw_ProgressChanged for every result ProcessLine returns. It is also raised
        /// for Type_NoResponse notices and for the empty-string repeat sent after a second of
        /// silence.
        /// </summary>
        public event DataProcessedEventHandler DataProcessed;
        /// <summary>
        /// Raised when the first recognised line arrives and the status becomes Connected, or when
        /// a port search ends with no ports or with no device found.
        /// </summary>
        public event ConnectionStatusChangedEventHandler ConnectionStatusChanged;

        /// <summary>
        /// ProcessLine overwrites these instances in place on the parser thread. Readers therefore
        /// see fields change between events rather than receiving new objects.
        /// </summary>
        public CALCRawOutput RawData { get; private set; }
        public CALCRaw2Output Raw2Data { get; private set; }
        public CALCDAT1Output Dat1Data { get; private set; }
        public CALCDAT2Output Dat2Data { get; private set; }
        public CALCOutput OutputData { get; private set; }
        /// <summary>
        /// Node number and baud code from groups 3000 and 3001. 0xFF marks a reply value that did
        /// not parse as a byte.
        /// </summary>
        public SensorSettings sensorSetting { get; private set; }
        /// <summary>
        /// Builds the port with the given settings but does not open it. The output objects are
        /// created once and reused. The receiver worker is wired here but started only by Open, and
        /// the parser worker is created later by ConnectToPort.
        /// </summary>
        public CALCDevice(string portName = "COM1",
                                         int baudRate = 115200,
                                         Parity parity = Parity.None,
                                         int dataBits = 8,
                                         StopBits stopBits = StopBits.One) : base(portName, baudRate, parity, dataBits, stopBits)
        {

            calcSettings = new CALCSettings();
            RawData = new CALCRawOutput();
            Raw2Data = new CALCRaw2Output();
            Dat1Data = new CALCDAT1Output();
            Dat2Data = new CALCDAT2Output();
            OutputData = new CALCOutput();
            sensorSetting = new SensorSettings();
            connectionStatus = ConnectionStatus.Status_NotConnected;

            mDataReceiverWorker = new BackgroundWorker();
            mDataReceiverWorker.WorkerSupportsCancellation = true;
            mDataReceiverWorker.WorkerReportsProgress = true;
            mDataReceiverWorker.DoWork += new DoWorkEventHandler(bw_ReceiverDoWork);
            mDataReceiverWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bw_ReceiverRunWorkerCompleted);
            DataQueue = new ConcurrentQueue<string>();
            SendDataQueue = new ConcurrentQueue<string>();
        }

        ~CALCDevice()
        {
        }

        #region Connection

        /// <summary>
        /// Enters Setup mode for each port and tries to connect on the right port ..
        /// dirty way of doing things but all we have at the moment
        /// </summary>
        public void FindAndConnectToDevice()
        {
            // The port list is read once, before the worker starts, so ports that appear later are
            // not tried in this search.
            string[] availablePorts = SerialPort.GetPortNames();

            // This worker only drives the search. Each candidate port is opened through
            // ProgressChanged, and success is detected through connectionStatus, which
            // bw_ProgressChanged sets on the first non-Unknown line.
            BackgroundWorker findDeviceWorker = new BackgroundWorker();
            findDeviceWorker.WorkerReportsProgress = true;

            findDeviceWorker.DoWork += delegate (object sender, DoWorkEventArgs e)
            {
                // With no ports the loop below does nothing. The short sleep only delays the
                // completion handler, which then reports NoCOMPortsFound.
                if (availablePorts.Length == 0)
                {
                    Thread.Sleep(500);
                }

                // Every port GetPortNames returns is tried, starting with the first.
                for (int currentPortIndex = 0;
                     currentPortIndex < availablePorts.Length;
                     currentPortIndex++)
                {
                    // try opening port..
                    try
                    {
                        // The port is opened in the ProgressChanged handler, so ConnectToPort runs
                        // on the thread that started the search. The index travels with the
                        // report, so the handler opens the port that was reported.
                        findDeviceWorker.ReportProgress(currentPortIndex);
                    }
                    catch { }

                    // Gives the device two seconds to stream on its own. Any recognised line
                    // parsed in that time switches the status to Connected.
                    Thread.Sleep(2000);
                    
            
                    // A quiet device is asked to enter setup mode, because the reply to SETUP is
                    // also a recognised line. EnterDeviceSetupMode only queues commands, and
                    // SendATCommand queues only when the port actually opened, so a port that
                    // failed to open is sent nothing.
                    if (connectionStatus != ConnectionStatus.Status_Connected)
                    {
                        EnterDeviceSetupMode();
                        Thread.Sleep(2000);
                    }

                    // if connection switched to connected, thats our port. Stop iterating through ports..
                    if (connectionStatus == ConnectionStatus.Status_Connected)
                    {
                        break;
                    }
                }
            };

            // ProgressPercentage carries the port index, not a percentage. ConnectToPort first
            // closes whichever port was open, so at most one candidate is open at a time.
            findDeviceWorker.ProgressChanged += delegate (object sender, ProgressChangedEventArgs e)
            {
                ConnectToPort(availablePorts[e.ProgressPercentage]);
            };

            // Only a search that found ports and still has the status NotConnected reports
            // NoDeviceFound, and the last port tried is closed first. A Connected result raises
            // nothing here, since bw_ProgressChanged has already reported it.
            findDeviceWorker.RunWorkerCompleted += delegate (object sender, RunWorkerCompletedEventArgs e)
            {
                if (availablePorts.Length == 0)
                {
                    // no ports found, thats an interesting status ...
                    connectionStatus = ConnectionStatus.Status_NoCOMPortsFound;
                    OnConnectionStatusChanged(new ConnectionStatusEventArgs { connectionStatus = connectionStatus });
                }
                else if (connectionStatus == ConnectionStatus.Status_NotConnected)
                {
                    DisconnectPort();
                    connectionStatus = ConnectionStatus.Status_NoDeviceFound;
                    OnConnectionStatusChanged(new ConnectionStatusEventArgs { connectionStatus = connectionStatus });
                }
            };
            findDeviceWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Disconnects the port and marks the connection status as disconnected
        /// </summary>
        private void DisconnectPort()
        {
            // Cancellation is only requested; bw_DoWork sees it at its next loop check. Clearing
            // the field lets ConnectToPort start a fresh parser.
            if (mDataParserWorker != null)
            {
                try
                {
                    mDataParserWorker.CancelAsync();
                }
                catch { }
                mDataParserWorker = null;
            }

            // Inside this class this calls CALCDevice.Close, which also cancels the receiver
            // worker before closing.
            if (IsOpen)
                Close(); //port is open
            // Set without raising ConnectionStatusChanged. The search completion handler raises
            // its own event after calling this.
            connectionStatus = ConnectionStatus.Status_NotConnected;

        }

        /// <summary>
        /// Forms a connection using the provided port string
        /// </summary>
        /// <param name="port"></param>
        private void ConnectToPort(string port)
        {
            // The parse worker of the previous port is cancelled and the port closed first, so
            // only one parse worker reads the queues at a time.
            DisconnectPort();
            // PortName can only be changed on a closed port, and the DisconnectPort call above
            // makes sure the port is closed.
            PortName = port;
            // This is CALCDevice.Open, which swallows failures. The parser below starts even when
            // the port did not open, and SendATCommand then refuses to queue anything.
            Open();
        
            // A fresh parser for each connection. Its ProgressChanged handler is where
            // DataProcessed and ConnectionStatusChanged are raised.
            mDataParserWorker = new BackgroundWorker();
            mDataParserWorker.WorkerReportsProgress = true;
            mDataParserWorker.WorkerSupportsCancellation = true;
            mDataParserWorker.DoWork += new DoWorkEventHandler(bw_DoWork);
            mDataParserWorker.ProgressChanged += new ProgressChangedEventHandler(bw_ProgressChanged);
            mDataParserWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bw_RunWorkerCompleted);
            mDataParserWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Returns the port as a string when connected to the CALC device
        /// </summary>
        /// <returns></returns>
        public string GetConnectedPort()
        {
            // Returns an empty string when the port is closed or its state cannot be read.
            try
            {
                if (IsOpen)
                {
                    return PortName;
                }
                return "";
            }
            catch
            {
                return "";
            }
        }

        #endregion

        #region Commands

        /// <summary>
        /// If "network" field is enabled some sensors need to be polled to start/stop.
        /// This is easiest way of polling most sensors together at the same time.
        /// </summary>
        public void RequestAllData(string System_Installation_Settings_ReservedBValue = "B")
        {
            // Uses the 0x prefix instead of 0d and writes index 11 of group 2240 with the given
            // value, "B" by default. ExitDeviceSetupMode sends it just before RESET, and the
            // ConnectSensor timer passes "F".
            SendATCommand("0x:2240:11:" + System_Installation_Settings_ReservedBValue);
        }


        //should pull info about main board
        public bool GetDeviceInformation()
        {
            // Queues SETUP; because that SETUP is normally still queued, ExitDeviceSetupMode then
            // queues the RequestAllData write and RESET. Nothing is read back here, and the result
            // is always false.
            EnterDeviceSetupMode();
            ExitDeviceSetupMode();
            return false;
        }

        /// <summary>
        /// Request hardware and environment settings
        /// 2240
        /// </summary>
        public void RequestSystemInstallationSettings()
        {
            // SETUP is queued on the calling thread before the worker starts, so it sits ahead of
            // the queries in SendDataQueue. Each Request and Set method uses its own worker, so
            // commands from two calls made back to back may interleave.
            EnterDeviceSetupMode();
            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += delegate (object sender, DoWorkEventArgs e)
            {
                for (ushort i = 0x1; i <= 0x11; i++) //1->11
                {
                    // The hex index is lowercase and unpadded: i = 10 gives "0d:2240:a:?" and i =
                    // 17 gives "0d:2240:11:?", so seventeen queries go out. Each reply comes back
                    // as an Index line that ProcessLine writes into
                    // calcSettings.SystemInstallation.
                    SendATCommand("0d:2240:" + string.Format("{0:X}", i).ToLower() + ":?");
                }
                return;
            };
            bw.RunWorkerAsync();
        }

        /// <summary>
        /// Set hardware and environment settings
        /// 2240
        /// </summary>
        public void SetSystemInstallationSettings(SystemInstallationSettings settings)
        {
            // Writes indexes 1 through 10 hex, sixteen values, each appended as the property's
            // string form. Index 11 of this group is written only through RequestAllData.
            EnterDeviceSetupMode();
            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += delegate (object sender, DoWorkEventArgs e)
            {
                // The receiver sends each of these only after the previous one is answered or
                // given up on, so a full write takes at least sixteen round trips.
                SendATCommand("0d:2240:1:" + settings.BoomArmLength);
                SendATCommand("0d:2240:2:" + settings.PressureDepthX);
                SendATCommand("0d:2240:3:" + settings.PressureDepthY);
                SendATCommand("0d:2240:4:" + settings.PressureDepthZ);
                SendATCommand("0d:2240:5:" + settings.HeelPinX);
                SendATCommand("0d:2240:6:" + settings.HeelPinY);
                SendATCommand("0d:2240:7:" + settings.HeelPinZ);
                SendATCommand("0d:2240:8:" + settings.MastLength);
                SendATCommand("0d:2240:9:" + settings.MastAngle);
                SendATCommand("0d:2240:a:" + settings.CableDiameter);
                SendATCommand("0d:2240:b:" + settings.HoldingLineEncoderPulsesPerRevolution);
                SendATCommand("0d:2240:c:" + settings.ClosingLineEncoderPulsesPerRevolution);
                SendATCommand("0d:2240:d:" + settings.BucketOpenLength);
                SendATCommand("0d:2240:e:" + settings.WaterDensity);
                SendATCommand("0d:2240:f:" + settings.ZDeltaOffset);
                SendATCommand("0d:2240:10:" + settings.WrapCounterInstalled);
                return;
            };
            bw.RunWorkerAsync();
        }

        /// <summary>
        /// Request Buzzer settings
        /// 2230
        /// </summary>
        public void RequestUserFeedbackSettings()
        {
            // Five queries, indexes 1 to 5 of group 2230. Replies land in
            // calcSettings.UserFeedback and are reported as Type_UserFeedback.
            EnterDeviceSetupMode();
            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += delegate (object sender, DoWorkEventArgs e)
            {
                for (ushort i = 0x1; i <= 0x5; i++)
                {
                    SendATCommand("0d:2230:" + string.Format("{0:X}", i).ToLower() + ":?");
                }
                return;
            };
            bw.RunWorkerAsync();
        }

        /// <summary>
        /// Set Buzzer settings
        /// 2230
        /// </summary>
        public void SetUserFeedbackSettings(UserFeedbackSettings settings)
        {
            // Writes indexes 1 to 5 of group 2230 in order. Like every 0d command, they are
            // written only while inSetupMode is true.
            EnterDeviceSetupMode();
            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += delegate (object sender, DoWorkEventArgs e)
            {
                SendATCommand("0d:2230:1:" + settings.Mode);
                SendATCommand("0d:2230:2:" + settings.Alarm1LengthPerTick);
                SendATCommand("0d:2230:3:" + settings.Alarm2);
                SendATCommand("0d:2230:4:" + settings.Intensity);
                SendATCommand("0d:2230:5:" + settings.Reserved);
                return;
            };
            bw.RunWorkerAsync();
        }

        /// <summary>
        /// Request Encoder1 settings
        /// 2100
        /// </summary>
        public void RequestEncoder1Settings()
        {
            // Indexes 1 to 3 of group 2100. Replies go to calcSettings.HoldingLineEncoder and are
            // reported as Type_Encoder1.
            EnterDeviceSetupMode();
            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += delegate (object sender, DoWorkEventArgs e)
            {
                for (ushort i = 0x1; i <= 0x3; i++)
                {
                    SendATCommand("0d:2100:" + string.Format("{0:X}", i).ToLower() + ":?");
                }
                return;
            };
            bw.RunWorkerAsync();
        }

        /// <summary>
        /// Set Encoder1 settings
        /// 2100
        /// </summary>
        public void SetEncoder1Settings(EncoderSettings settings)
        {
            // ProcessLine stores group 2100 as HoldingLineEncoder, so this Encoder1 write and that
            // settings object cover the same group.
            EnterDeviceSetupMode();
            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += delegate (object sender, DoWorkEventArgs e)
            {
                SendATCommand("0d:2100:1:" + settings.Pulses_Per_Rev);
                SendATCommand("0d:2100:2:" + settings.Mode);
                SendATCommand("0d:2100:3:" + settings.Reserved);
                return;
            };
            bw.RunWorkerAsync();
        }

        /// <summary>
        /// Request Encoder2 settings
        /// 2101
        /// </summary>
        public void RequestEncoder2Settings()
        {
            // Group 2101 replies are stored in calcSettings.ClosingLineEncoder and reported as
            // Type_Encoder2.
            EnterDeviceSetupMode();
            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += delegate (object sender, DoWorkEventArgs e)
            {
                for (ushort i = 0x1; i <= 0x3; i++)
                {
                    SendATCommand("0d:2101:" + string.Format("{0:X}", i).ToLower() + ":?");
                }
                return;
            };
            bw.RunWorkerAsync();
        }

        /// <summary>
        /// Set Encoder2 settings
        /// 2101
        /// </summary>
        public void SetEncoder2Settings(EncoderSettings settings)
        {
            // Group 2101 counterpart of SetEncoder1Settings, with the same index order.
            EnterDeviceSetupMode();
            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += delegate (object sender, DoWorkEventArgs e)
            {
                SendATCommand("0d:2101:1:" + settings.Pulses_Per_Rev);
                SendATCommand("0d:2101:2:" + settings.Mode);
                SendATCommand("0d:2101:3:" + settings.Reserved);
                return;
            };
            bw.RunWorkerAsync();
        }

        /// <summary>
        /// Request Barameter settings
        /// 2110
        /// </summary>
        public void RequestBarameterSettings()
        {
            // Five queries for group 2110. Replies go to calcSettings.Barameter and are reported
            // as Type_Barameter.
            EnterDeviceSetupMode();
            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += delegate (object sender, DoWorkEventArgs e)
            {
                for (ushort i = 0x1; i <= 0x5; i++)
                {
                    SendATCommand("0d:2110:" + string.Format("{0:X}", i).ToLower() + ":?");
                }
                return;
            };
            bw.RunWorkerAsync();
        }

        /// <summary>
        /// Set Barameter settings
        /// 2110
        /// </summary>
        public void SetBarameterSettings(BarameterSettings settings)
        {
            // Writes pressure gain and offset, then temperature gain and offset, then the reserved
            // value, as indexes 1 to 5.
            EnterDeviceSetupMode();
            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += delegate (object sender, DoWorkEventArgs e)
            {
                SendATCommand("0d:2110:1:" + settings.Pressure_Gain);
                SendATCommand("0d:2110:2:" + settings.Pressure_Offset);
                SendATCommand("0d:2110:3:" + settings.Temperature_Gain);
                SendATCommand("0d:2110:4:" + settings.Temperature_Offset);
                SendATCommand("0d:2110:5:" + settings.Reserved);
                return;
            };
            bw.RunWorkerAsync();
        }

        /// <summary>
        /// Request PressureDepth settings
        /// 2120
        /// </summary>
        public void RequestPressureDepthSettings()
        {
            // Indexes 1 to 4 of group 2120. Replies update calcSettings.PressureDepth.
            EnterDeviceSetupMode();
            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += delegate (object sender, DoWorkEventArgs e)
            {
                for (ushort i = 0x1; i <= 0x4; i++)
                {
                    SendATCommand("0d:2120:" + string.Format("{0:X}", i).ToLower() + ":?");
                }
                return;
            };
            bw.RunWorkerAsync();
        }

        /// <summary>
        /// Set PressureDepth settings
        /// 2120
        /// </summary>
        public void SetPressureDepthSettings(PressureDepthSettings settings)
        {
            // NodeID goes first at index 1, before gain, offset and the reserved value.
            EnterDeviceSetupMode();
            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += delegate (object sender, DoWorkEventArgs e)
            {
                SendATCommand("0d:2120:1:" + settings.NodeID);
                SendATCommand("0d:2120:2:" + settings.Gain);
                SendATCommand("0d:2120:3:" + settings.Offset);
                SendATCommand("0d:2120:4:" + settings.Reserved);
                return;
            };
            bw.RunWorkerAsync();
        }

        /// <summary>
        /// Request AngleBoomtip settings
        /// 2130
        /// </summary>
        public void RequestAngleBoomtipSettings()
        {
            // Indexes 1 to 5 of group 2130. Replies update calcSettings.AngleBoomTip and are
            // reported as Type_AngleBoomTip.
            EnterDeviceSetupMode();
            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += delegate (object sender, DoWorkEventArgs e)
            {
                for (ushort i = 0x1; i <= 0x5; i++)
                {
                    SendATCommand("0d:2130:" + string.Format("{0:X}", i).ToLower() + ":?");
                }
                return;
            };
            bw.RunWorkerAsync();
        }

        /// <summary>
        /// Set AngleBoomtip settings
        /// 2130
        /// </summary>
        public void SetAngleBoomtipSettings(AngleSettings settings)
        {
            // The only setter that logs its own call.
            _logger.Info("SetAngleBoomtipSettings");

            EnterDeviceSetupMode();
            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += delegate (object sender, DoWorkEventArgs e)
            {
                SendATCommand("0d:2130:1:" + settings.NodeID);
                SendATCommand("0d:2130:2:" + settings.Gain);
                SendATCommand("0d:2130:3:" + settings.Offset);
                SendATCommand("0d:2130:4:" + settings.Mode);
                SendATCommand("0d:2130:5:" + settings.Reserved);
                return;
            };
            bw.RunWorkerAsync();
        }

        /// <summary>
        /// Request AngleDeck settings
        /// 2140
        /// </summary>
        public void RequestAngleDeckSettings()
        {
            // Indexes 1 to 5 of group 2140. Replies update calcSettings.AngleDeck.
            EnterDeviceSetupMode();
            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += delegate (object sender, DoWorkEventArgs e)
            {
                for (ushort i = 0x1; i <= 0x5; i++)
                {
                    SendATCommand("0d:2140:" + string.Format("{0:X}", i).ToLower() + ":?");
                }
                return;
            };
            bw.RunWorkerAsync();
        }

        /// <summary>
        /// Set AngleDeck settings
        /// 2140
        /// </summary>
        public void SetAngleDeckSettings(AngleSettings settings)
        {
            // Shares AngleSettings and the index layout with the boom-tip and crane setters; only
            // the group number differs.
            EnterDeviceSetupMode();
            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += delegate (object sender, DoWorkEventArgs e)
            {
                SendATCommand("0d:2140:1:" + settings.NodeID);
                SendATCommand("0d:2140:2:" + settings.Gain);
                SendATCommand("0d:2140:3:" + settings.Offset);
                SendATCommand("0d:2140:4:" + settings.Mode);
                SendATCommand("0d:2140:5:" + settings.Reserved);
                return;
            };
            bw.RunWorkerAsync();
        }

        /// <summary>
        /// Request AngleCrane settings
        /// 2150
        /// </summary>
        public void RequestAngleCraneSettings()
        {
            // Indexes 1 to 5 of group 2150. Replies update calcSettings.AngleCrane.
            EnterDeviceSetupMode();
            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += delegate (object sender, DoWorkEventArgs e)
            {
                for (ushort i = 0x1; i <= 0x5; i++)
                {
                    SendATCommand("0d:2150:" + string.Format("{0:X}", i).ToLower() + ":?");
                }
                return;
            };
            bw.RunWorkerAsync();
        }

        /// <summary>
        /// Set AngleCrane settings
        /// 2150
        /// </summary>
        public void SetAngleCraneSettings(AngleSettings settings)
        {
            // Same five-index layout as the boom-tip and deck setters, here for group 2150.
            EnterDeviceSetupMode();
            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += delegate (object sender, DoWorkEventArgs e)
            {
                SendATCommand("0d:2150:1:" + settings.NodeID);
                SendATCommand("0d:2150:2:" + settings.Gain);
                SendATCommand("0d:2150:3:" + settings.Offset);
                SendATCommand("0d:2150:4:" + settings.Mode);
                SendATCommand("0d:2150:5:" + settings.Reserved);
                return;
            };
            bw.RunWorkerAsync();
        }

        /// <summary>
        /// Request CableLength1 settings
        /// 2200
        /// </summary>
        public void RequestCableLength1Settings()
        {
            // Indexes 1 to B hex, eleven queries; i = 10 and i = 11 are sent as "a" and "b".
            EnterDeviceSetupMode();
            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += delegate (object sender, DoWorkEventArgs e)
            {
                for (ushort i = 0x1; i <= 0xB; i++)
                {
                    SendATCommand("0d:2200:" + string.Format("{0:X}", i).ToLower() + ":?");
                }
                return;
            };
            bw.RunWorkerAsync();
        }

        /// <summary>
        /// Set CableLength1 settings
        /// 2200
        /// </summary>
        public void SetCableLength1Settings(CableLengthSettings settings)
        {
            // Writes all eleven indexes that RequestCableLength1Settings queries, in the same
            // order.
            EnterDeviceSetupMode();
            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += delegate (object sender, DoWorkEventArgs e)
            {
                SendATCommand("0d:2200:1:" + settings.Gain);
                SendATCommand("0d:2200:2:" + settings.Offset);
                SendATCommand("0d:2200:3:" + settings.PulsesPerLength);
                SendATCommand("0d:2200:4:" + settings.CableDiameter);
                SendATCommand("0d:2200:5:" + settings.DrumDiameter);
                SendATCommand("0d:2200:6:" + settings.DrumWidth);
                SendATCommand("0d:2200:7:" + settings.InitialWrapCount);
                SendATCommand("0d:2200:8:" + settings.WrapsAfterTriggerUp);
                SendATCommand("0d:2200:9:" + settings.WrapsAfterTriggerDown);
                // Setting indexes A and B are written in uppercase here, while the read loops send
                // lowercase. IsResponseToMessage compares indexes without regard to case.
                SendATCommand("0d:2200:A:" + settings.XSetPoint);
                SendATCommand("0d:2200:B:" + settings.Reserved);
                return;
            };
            bw.RunWorkerAsync();
        }

        /// <summary>
        /// Request CableLength2 settings
        /// 2210
        /// </summary>
        public void RequestCableLength2Settings()
        {
            // Eleven queries for group 2210. Replies update calcSettings.CableLength2.
            EnterDeviceSetupMode();
            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += delegate (object sender, DoWorkEventArgs e)
            {
                for (ushort i = 0x1; i <= 0xB; i++)
                {
                    SendATCommand("0d:2210:" + string.Format("{0:X}", i).ToLower() + ":?");
                }
                return;
            };
            bw.RunWorkerAsync();
        }

        /// <summary>
        /// Set CableLength2 settings
        /// 2210
        /// </summary>
        public void SetCableLength2Settings(CableLengthSettings settings)
        {
            // Same layout as SetCableLength1Settings, for group 2210. IsResponseToMessage ignores
            // case, so the uppercase A and B still match their replies.
            EnterDeviceSetupMode();
            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += delegate (object sender, DoWorkEventArgs e)
            {
                SendATCommand("0d:2210:1:" + settings.Gain);
                SendATCommand("0d:2210:2:" + settings.Offset);
                SendATCommand("0d:2210:3:" + settings.PulsesPerLength);
                SendATCommand("0d:2210:4:" + settings.CableDiameter);
                SendATCommand("0d:2210:5:" + settings.DrumDiameter);
                SendATCommand("0d:2210:6:" + settings.DrumWidth);
                SendATCommand("0d:2210:7:" + settings.InitialWrapCount);
                SendATCommand("0d:2210:8:" + settings.WrapsAfterTriggerUp);
                SendATCommand("0d:2210:9:" + settings.WrapsAfterTriggerDown);
                SendATCommand("0d:2210:A:" + settings.XSetPoint);
                SendATCommand("0d:2210:B:" + settings.Reserved);
                return;
            };
            bw.RunWorkerAsync();
        }

        /// <summary>
        /// Request Bucket settings
        /// 2220
        /// </summary>
        public void RequestBucketSettings()
        {
            // Two queries for group 2220. Replies update calcSettings.Bucket.
            EnterDeviceSetupMode();
            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += delegate (object sender, DoWorkEventArgs e)
            {
                for (ushort i = 0x1; i <= 0x2; i++)
                {
                    SendATCommand("0d:2220:" + string.Format("{0:X}", i).ToLower() + ":?");
                }
                return;
            };
            bw.RunWorkerAsync();
        }

        /// <summary>
        /// Set Bucket settings
        /// 2220
        /// </summary>
        public void SetBucketSettings(BucketSettings settings)
        {
            // BucketOpenLength is also written by SetSystemInstallationSettings, as index d of
            // group 2240; the two are separate entries on the device.
            EnterDeviceSetupMode();
            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += delegate (object sender, DoWorkEventArgs e)
            {
                SendATCommand("0d:2220:1:" + settings.BucketOpenLength);
                SendATCommand("0d:2220:2:" + settings.Reserved);
                return;
            };
            bw.RunWorkerAsync();
        }

        /// <summary>
        /// Request RS232 settings
        /// 2000
        /// </summary>
        public void RequestRS232Settings()
        {
            // Five queries for group 2000. Replies update calcSettings.RS232.
            EnterDeviceSetupMode();
            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += delegate (object sender, DoWorkEventArgs e)
            {
                for (ushort i = 0x1; i <= 0x5; i++)
                {
                    SendATCommand("0d:2000:" + string.Format("{0:X}", i).ToLower() + ":?");
                }
                return;
            };
            bw.RunWorkerAsync();
        }

        /// <summary>
        /// Set RS232 settings
        /// 2000
        /// </summary>
        public void SetRS232Settings(RS232Settings settings)
        {
            // These values are only sent to the device. This port keeps the baud rate and framing
            // it was constructed with.
            EnterDeviceSetupMode();
            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += delegate (object sender, DoWorkEventArgs e)
            {
                SendATCommand("0d:2000:1:" + settings.Baud);
                SendATCommand("0d:2000:2:" + settings.DataBits);
                SendATCommand("0d:2000:3:" + settings.Parity);
                SendATCommand("0d:2000:4:" + settings.StopBits);
                SendATCommand("0d:2000:5:" + settings.UpdateRate);
                return;
            };
            bw.RunWorkerAsync();
        }


        /// <summary>
        /// Request Sensor Settings
        /// 3000, 3001
        /// </summary>
        public void RequestSensorSettings()
        {
            // Index 0 of groups 3000 and 3001. IsResponseToMessage treats "0" and "000" as the
            // same index, because both trim to an empty string.
            EnterDeviceSetupMode();
            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += delegate (object sender, DoWorkEventArgs e)
            {
                SendATCommand("0d:3000:0:?");
                SendATCommand("0d:3001:0:?");
                return;
            };
            bw.RunWorkerAsync();
        }

        /// <summary>
        /// Set Sensor settings
        /// 3000, 3001
        /// </summary>
        public void SetSensorSettings(SensorSettings settings)
        {
            // ProcessLine reads these back as bytes, and stores 0xFF when a reply value does not
            // fit a byte.
            EnterDeviceSetupMode();
            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += delegate (object sender, DoWorkEventArgs e)
            {
                SendATCommand("0d:3000:0:" + settings.NodeNumber);
                SendATCommand("0d:3001:0:" + settings.BaudRate);
                return;
            };
            bw.RunWorkerAsync();
        }

        /// <summary>
        /// Request zero point setting
        /// </summary>
        public void RequestHoldingLineZeroPointSet()
        {
            // ZERO1 is allowed outside setup mode, and IsResponseToMessage accepts any line as its
            // reply. A "$>ENC1.ZERO" line is reported as Type_SetPointZero1.
            SendATCommand("ZERO1");
        }

        /// <summary>
        /// Request zero point setting
        /// </summary>
        public void RequestClosingLineZeroPointSet()
        {
            // Mirror of ZERO1 for the second encoder. A "$>ENC2.ZERO" line is reported as
            // Type_SetPointZero2.
            SendATCommand("ZERO2");
        }

        /// <summary>
        /// Request set point restoration
        /// </summary>
        public void RequestHoldingLinePointSet(uint value)
        {
            // Sends "SP1:" plus the decimal value, so 1500 gives "SP1:1500". It is allowed outside
            // setup mode and is answered by a line starting with SAVED1 or containing "at Zero".
            SendATCommand("SP1:" + value);
        }

        /// <summary>
        /// Request bucket depth reading
        /// </summary>
        public void RequestBucketDepthOutput()
        {
            // The group 2700 reply is parsed with Int32.Parse into OutputData.BucketDepth. This
            // command is not in IsAllowedInActiveMode, so it is written only while in setup mode.
            SendATCommand("0d:2700:0:?");
        }

        /// <summary>
        /// Request set point restoration
        /// </summary>
        public void RequestClosingLinePointSet(uint value)
        {
            // Same as RequestHoldingLinePointSet, but answered by SAVED2 or "at Zero".
            SendATCommand("SP2:" + value);
        }

        /// <summary>
        /// Connects a sensor only!
        /// Must be in Setup Mode!!
        /// </summary>
        /// <param name="sensorType"></param>
        public void ConnectSensorOnce(SensorType sensorType, bool asString = false)
        {
            // The name form uses SensorTypeToString. A type that method does not list gives null,
            // which concatenates as empty, so "CANOPEN:SETNODE:" is sent.
            if (asString)
            {
                SendATCommand("CANOPEN:SETNODE:" + SensorTypeToString(sensorType));
            }
            else
            {
                SendATCommand("CANOPEN:SETNODE:" + ((int)sensorType));
            }
            

        }
        /// <summary>
        /// Connects a sensor and exits setup mode.
        /// 
        /// Takes 4 seconds to connect sensor, so Setup Mode is exited after 4 seconds
        /// </summary>
        /// <param name="sensorType"></param>
        public void ConnectSensor(SensorType sensorType)
        {
            // Sends SETNODE four times, twice with the number and twice with the name. Any reply
            // containing CANOPEN answers each one. ProcessLine reports a bare sensor name line
            // such as "BOOMTIP" as the matching Type_CANOpen_Confirm type.
            EnterDeviceSetupMode();

            ConnectSensorOnce(sensorType, false);
            ConnectSensorOnce(sensorType, false);
            ConnectSensorOnce(sensorType, true);
            ConnectSensorOnce(sensorType, true);


            // The timer lets the unit spend 4 s pairing the sensor before the exit. It is kept in
            // timersToRemove under its own index so it is not collected before it fires, and the
            // callback disposes it and removes that entry.
            var timer = new Timer(delegate (object s)
            {
                // The state carries the key captured when the timer was built, which is the key it
                // is stored under below.
                SensorTimerState state = (SensorTimerState)s;
                Timer fired;
                lock (timersToRemove)
                {
                    if (timersToRemove.Remove(state.timerIndex, out fired))
                        fired.Dispose();
                }
                ExitDeviceSetupMode("F"); //full so that it doesn't mess with sensor value of GUI
            },
               new SensorTimerState { st = sensorType, timerIndex = this.timerIndex },
               4000,
               Timeout.Infinite
           );
            // Post-increment: a timer built while timerIndex is 3 is stored under 3, and the next
            // call uses 4.
            lock (timersToRemove)
            {
                timersToRemove[timerIndex++] = timer;
            }
        }

        /// <summary>
        /// Enters Setup Mode
        /// </summary>
        public void EnterDeviceSetupMode()
        {
            // Reads as (not in setup and no SETUP queued) or a RESET queued. A pending RESET means
            // the device is about to leave setup mode, so SETUP is queued again behind it. Two
            // SETUPs are always queued together.
            if (!inSetupMode && !SendDataQueue.Contains("SETUP") || SendDataQueue.Contains("RESET"))
            {
                SendATCommand("SETUP");
                SendATCommand("SETUP");
            }
        }

        /// <summary>
        /// Exit Setup Mode
        /// </summary>
        public bool ExitDeviceSetupMode(string System_Installation_Settings_ReservedBValue = "B")
        {
            // Reads as (in setup and no RESET queued) or a SETUP queued, so an exit requested
            // right after an enter still leaves setup mode. Returns true whenever the condition
            // holds, even if the port was closed and nothing was queued.
            if (inSetupMode && !SendDataQueue.Contains("RESET") || SendDataQueue.Contains("SETUP"))
            {
                // The index 11 write of group 2240 goes out before RESET, while the device is
                // still in setup mode.
                RequestAllData(System_Installation_Settings_ReservedBValue);
                SendATCommand("RESET");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Sends a command to the device
        /// </summary>
        /// <param name="command"></param>
        public bool SendATCommand(string command)
        {
            // Only queues the command; nothing is written here. The receiver writes it later, and
            // only if the device is in setup mode or IsAllowedInActiveMode accepts it. On a closed
            // port the command is dropped and the result is false.
            if (IsOpen)
            {
                SendDataQueue.Enqueue(command);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Writes raw bytes straight to the port, bypassing SendDataQueue and reply tracking.
        /// Returns false on a closed port or on any write error.
        /// </summary>
        private bool SendATCommand(byte[] bytes)
        {
            try
            {
                if (IsOpen)
                {
                    Write(bytes, 0, bytes.Length);
                    return true;
                }
            }
            catch
            {

            }
            return false;
        }
        #endregion

        #region Data Processing

        // Returns; valid when the message is valid, message type is the
        // raw, dat1, dat2 or sats type
        private DataProcessedEventArgs ProcessLine(string line)
        {
            // Branch order matters. "$RAW2" is tested before "$RAW" because every RAW2 line also
            // starts with "$RAW", and the Index branch comes before the SETUP and RESET Contains
            // tests.
            float floatArg;
            // process new type of raw ..
            if (line.StartsWith("$RAW2"))
            {
                // 0: $RAW2
                // 1: Stick
                // 2: Backhoe
                // 3: Clamshell X
                // 4: Clamshell Y
                string[] raw2Splits = line.Split(',');

                // A field that does not parse as a float, in the current culture, zeroes the value
                // and marks that sensor disconnected. A line with fewer than five fields throws
                // here, after the earlier fields were updated, and bw_DoWork drops it without an
                // event.
                if (float.TryParse(raw2Splits[1], out floatArg))
                {
                    Raw2Data.Stick = floatArg;
                    Raw2Data.StickConnected = true;
                }
                else
                {
                    Raw2Data.Stick = 0.0f;
                    Raw2Data.StickConnected = false;
                }

                if (float.TryParse(raw2Splits[2], out floatArg))
                {
                    Raw2Data.Backhoe = floatArg;
                    Raw2Data.BackhoeConnected = true;
                }
                else
                {
                    Raw2Data.Backhoe = 0.0f;
                    Raw2Data.BackhoeConnected = false;
                }

                // Only the X field decides ClamShellConnected. The Y field is zeroed on failure
                // but changes no flag.
                if (float.TryParse(raw2Splits[3], out floatArg))
                {
                    Raw2Data.ClamShell_X = floatArg;
                    Raw2Data.ClamShellConnected = true;
                }
                else
                {
                    Raw2Data.ClamShell_X = 0.0f;
                    Raw2Data.ClamShellConnected = false;
                }

                if (float.TryParse(raw2Splits[4], out floatArg))
                {
                    Raw2Data.ClamShell_Y = floatArg;
                }
                else
                {
                    Raw2Data.ClamShell_Y = 0.0f;
                }

                return new DataProcessedEventArgs { MessageType = ProcessedMessageType.Type_RAW2, ReceivedString = line };
            }
            else if (line.StartsWith("$RAW")) // RAW
            {
                // Unlike RAW2, each field has its own try, so a short line or a bad field takes
                // the fallback value. For "$RAW,1.5", CraneRoll becomes 1.5 and every later field
                // takes its fallback.
                string[] rawSplits = line.Split(',');

                try
                {
                    RawData.CraneRoll = Convert.ToSingle(rawSplits[1]);
                }
                catch
                {
                    RawData.CraneRoll = -0.01f;
                }

                try
                {
                    RawData.CranePitch = Convert.ToSingle(rawSplits[2]);
                }
                catch
                {
                    RawData.CranePitch = -0.01f;
                }

                // Disconnected only when both values equal the -0.01 fallback. One good axis keeps
                // the crane connected, and a reading of exactly -0.01 on both axes also counts as
                // disconnected.
                if (RawData.CraneRoll == -0.01f
                    && RawData.CranePitch == -0.01f)
                {
                    RawData.CraneConnected = false;
                }
                else
                {
                    RawData.CraneConnected = true;
                }

                try
                {
                    RawData.BoomAngle = Convert.ToSingle(rawSplits[3]);
                }
                catch
                {
                    RawData.BoomAngle = -90.0f;
                }

                // -90 is the fallback, so a reported angle of exactly -90 also marks the boom tip
                // disconnected.
                if (RawData.BoomAngle == -90.0f)
                {
                    RawData.BoomTipConnected = false;
                }
                else
                {
                    RawData.BoomTipConnected = true;
                }

                try
                {
                    RawData.BargeRoll = Convert.ToSingle(rawSplits[4]);
                }
                catch
                {
                    RawData.BargeRoll = -0.01f;
                }


                try
                {
                    RawData.BargePitch = Convert.ToSingle(rawSplits[5]);
                }
                catch
                {
                    RawData.BargePitch = -0.01f;
                }


                if (RawData.BargeRoll == -0.01f
                   && RawData.BargePitch == -0.01f)
                {
                    RawData.BargeConnected = false;
                }
                else
                {
                    RawData.BargeConnected = true;
                }

                try
                {
                    // Parsed as an unsigned integer, so decimal or negative text falls back to 0.
                    RawData.Barometer = Convert.ToUInt32(rawSplits[6]);
                }
                catch
                {
                    RawData.Barometer = 0;
                }

                try
                {
                    RawData.Draft = Convert.ToUInt32(rawSplits[7]);
                    RawData.DraftConnected = true;
                }
                catch
                {
                    RawData.Draft = 10135;
                    RawData.DraftConnected = false;
                }

                // 10135 is also the failure fallback, so a successfully parsed 10135 still leaves
                // DraftConnected false.
                if (RawData.Draft == 10135)
                {
                    RawData.DraftConnected = false;
                }

                try
                {
                    RawData.Temperature = Convert.ToSingle(rawSplits[8]);
                }
                catch
                {
                    RawData.Temperature = 0.0f;
                }

                return new DataProcessedEventArgs { MessageType = ProcessedMessageType.Type_RAW, ReceivedString = line };
            }
            else if (line.StartsWith("$DAT1"))
            {
                string[] singleDatSplits = line.Split(',');

                try
                {
                    Dat1Data.CorrectedBucketDepth = Convert.ToSingle(singleDatSplits[1]);
                }
                catch
                {
                    Dat1Data.CorrectedBucketDepth = 0.0f;
                }

                try
                {
                    // The bucket counts as open when the field is 0: "0" gives true, "1" gives
                    // false, and text that is not a byte gives true.
                    Dat1Data.IsOpen = Convert.ToByte(singleDatSplits[2]) == 0;

                }
                catch
                {
                    Dat1Data.IsOpen = true;
                }

                return new DataProcessedEventArgs { MessageType = ProcessedMessageType.Type_DAT, ReceivedString = line };
            }
            else if (line.StartsWith("$DAT2"))
            {
                string[] singleDatSplits = line.Split(',');

                try
                {
                    // A whole-number parse stored into a float. "1250" stores 1250, but "1250.5"
                    // fails and stores 0. The same applies to both line lengths below.
                    Dat2Data.CorrectedDraft = Convert.ToUInt32(singleDatSplits[1]);
                }
                catch
                {
                    Dat2Data.CorrectedDraft = 0.0f;
                }

                try
                {
                    // Modes parse as bytes, so a value outside 0 to 255 or non-numeric text
                    // becomes 0.
                    Dat2Data.HoldingLineMode = Convert.ToByte(singleDatSplits[2]);

                }
                catch
                {
                    Dat2Data.HoldingLineMode = 0;
                }
                try
                {
                    Dat2Data.UncorrectedLineLengthHolding = Convert.ToUInt32(singleDatSplits[3]);
                }
                catch
                {
                    Dat2Data.UncorrectedLineLengthHolding = 0.0f;
                }
                try
                {
                    Dat2Data.ClosingLineMode = Convert.ToByte(singleDatSplits[4]);

                }
                catch
                {
                    Dat2Data.ClosingLineMode = 0;
                }
                try
                {
                    Dat2Data.UncorrectedLineLengthClosing = Convert.ToUInt32(singleDatSplits[5]);
                }
                catch
                {
                    Dat2Data.UncorrectedLineLengthClosing = 0.0f;
                }

                return new DataProcessedEventArgs { MessageType = ProcessedMessageType.Type_DAT2, ReceivedString = line };
            }
            else if (line.StartsWith("Index"))
            {
                //"Index:%04ld:%03lx:%-36s:%12f:Set"
                //"Index:%04d:%03x:%-36s:%@:Set"
                string[] rowData = line.Split(new char[] { ':', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                // The row splits on colons and spaces with empty entries removed. Piece 1 is read
                // as the decimal group and piece 3 as the hex index. Piece 5 is the value, used
                // only when the row has exactly six pieces.
                UInt32 group;
                UInt32 index;
                try
                {
                    // Group "2240" parses to 2240 and index "00a" parses as hex to 10. Only a
                    // FormatException returns null, which bw_DoWork skips. A short row or an
                    // overflowing number throws out of this method, and the parser's catch drops
                    // the line.
                    group = Convert.ToUInt32(rowData[1]);
                    index = Convert.ToUInt32(rowData[3], 16);
                }
                catch (FormatException)
                {
                    return null;
                }

                // there are some that don't have a data and respond with just
                // "Index:02180:032: CAN OPEN error to get the settings" but don't parse these (length is 3)
                if (rowData.Length == 6)
                {
                    // Each known group passes the value to its settings object's WriteValue and
                    // returns a type for that group. Unknown groups fall through to Type_Index.
                    if (group == 2240)
                    {
                        calcSettings.SystemInstallation.WriteValue(index, rowData[5]);

                        return new DataProcessedEventArgs { MessageType = ProcessedMessageType.Type_Settings, ReceivedString = line };
                    }
                    else if (group == 2130)
                    {
                        calcSettings.AngleBoomTip.WriteValue(index, rowData[5]);

                        return new DataProcessedEventArgs { MessageType = ProcessedMessageType.Type_AngleBoomTip, ReceivedString = line };
                    }
                    else if (group == 2230)
                    {
                        calcSettings.UserFeedback.WriteValue(index, rowData[5]);

                        return new DataProcessedEventArgs { MessageType = ProcessedMessageType.Type_UserFeedback, ReceivedString = line };
                    }
                    else if (group == 2700)
                    {
                        // Int32.Parse is not guarded here, so a non-integer value throws out of
                        // ProcessLine and the line is dropped without an event.
                        OutputData.BucketDepth = Int32.Parse(rowData[5]);
                        return new DataProcessedEventArgs { MessageType = ProcessedMessageType.Type_BucketDepth, ReceivedString = line };
                    }
                    else if (group == 2100)
                    {
                        calcSettings.HoldingLineEncoder.WriteValue(index, rowData[5]);

                        return new DataProcessedEventArgs { MessageType = ProcessedMessageType.Type_Encoder1, ReceivedString = line };
                    }
                    else if (group == 2101)
                    {
                        calcSettings.ClosingLineEncoder.WriteValue(index, rowData[5]);

                        return new DataProcessedEventArgs { MessageType = ProcessedMessageType.Type_Encoder2, ReceivedString = line };
                    }
                    else if (group == 2110)
                    {
                        calcSettings.Barameter.WriteValue(index, rowData[5]);

                        return new DataProcessedEventArgs { MessageType = ProcessedMessageType.Type_Barameter, ReceivedString = line };
                    }
                    else if (group == 2120)
                    {
                        calcSettings.PressureDepth.WriteValue(index, rowData[5]);

                        return new DataProcessedEventArgs { MessageType = ProcessedMessageType.Type_PressureDepth, ReceivedString = line };
                    }
                    else if (group == 2140)
                    {
                        calcSettings.AngleDeck.WriteValue(index, rowData[5]);

                        return new DataProcessedEventArgs { MessageType = ProcessedMessageType.Type_AngleDeck, ReceivedString = line };
                    }
                    else if (group == 2150)
                    {
                        calcSettings.AngleCrane.WriteValue(index, rowData[5]);

                        return new DataProcessedEventArgs { MessageType = ProcessedMessageType.Type_AngleCrane, ReceivedString = line };
                    }
                    else if (group == 2200)
                    {
                        calcSettings.CableLength1.WriteValue(index, rowData[5]);

                        return new DataProcessedEventArgs { MessageType = ProcessedMessageType.Type_CableLength1, ReceivedString = line };
                    }
                    else if (group == 2210)
                    {
                        calcSettings.CableLength2.WriteValue(index, rowData[5]);

                        return new DataProcessedEventArgs { MessageType = ProcessedMessageType.Type_CableLength2, ReceivedString = line };
                    }
                    else if (group == 2220)
                    {
                        calcSettings.Bucket.WriteValue(index, rowData[5]);

                        return new DataProcessedEventArgs { MessageType = ProcessedMessageType.Type_BucketSettings, ReceivedString = line };
                    }
                    else if (group == 2000)
                    {
                        calcSettings.RS232.WriteValue(index, rowData[5]);

                        return new DataProcessedEventArgs { MessageType = ProcessedMessageType.Type_RS232Settings, ReceivedString = line };
                    }
                    // sensor node number
                    else if (group == 3000)
                    {

                        // Only index 0 is recognised; other indexes of groups 3000 and 3001 fall
                        // through to Type_Index. A value that is not a byte is stored as 0xFF.
                        if (index == 0)
                        {
                            try
                            {
                                sensorSetting.NodeNumber = Convert.ToByte(rowData[5]);
                            }
                            catch
                            {
                                sensorSetting.NodeNumber = 0xFF;
                            }

                            return new DataProcessedEventArgs { MessageType = ProcessedMessageType.Type_SensorSettings, ReceivedString = line };
                        }
                    }
                    else if (group == 3001)
                    {
                        if (index == 0)
                        {
                            try
                            {
                                sensorSetting.BaudRate = Convert.ToByte(rowData[5]);
                            }
                            catch
                            {
                                sensorSetting.BaudRate = 0xFF;
                            }

                            return new DataProcessedEventArgs { MessageType = ProcessedMessageType.Type_SensorSettings, ReceivedString = line };
                        }
                    }
                }

                // Rows with another piece count, an unknown group, or a non-zero sensor index end
                // here.
                return new DataProcessedEventArgs() { MessageType = ProcessedMessageType.Type_Index, ReceivedString = line };

            }
            else if (line.StartsWith("ENTER Program Mode") || line.Contains("SETUP"))
            {
                // This line shows the mode actually switched, so a pending change request is
                // cleared. A repeated SETUP line while already in setup mode leaves the request as
                // it was. Any line containing SETUP that reaches this branch counts.
                if (!inSetupMode)
                    requestedToChangeMode = false;

                inSetupMode = true;
                return new DataProcessedEventArgs() { MessageType = ProcessedMessageType.Type_EnterProgramMode, ReceivedString = line };
            }
            else if (line.StartsWith("EXIT Program Mode") || line.Contains("RESET"))
            {
                // Mirror of the SETUP case: leaving setup mode clears a pending change request.
                // Lines such as "RESET CAUSE" reach here because the test uses Contains.
                if (inSetupMode)
                    requestedToChangeMode = false;

                inSetupMode = false;
                return new DataProcessedEventArgs() { MessageType = ProcessedMessageType.Type_ExitProgramMode, ReceivedString = line };
            }
            else if (line.StartsWith("$>ENC1.ZERO"))
            {
                return new DataProcessedEventArgs() { MessageType = ProcessedMessageType.Type_SetPointZero1, ReceivedString = line };
            }
            else if (line.StartsWith("$>ENC2.ZERO"))
            {
                return new DataProcessedEventArgs() { MessageType = ProcessedMessageType.Type_SetPointZero2, ReceivedString = line };
            }
            else if (line.StartsWith("SAVED1"))
            {
                return new DataProcessedEventArgs() { MessageType = ProcessedMessageType.Type_SetPointPosition1, ReceivedString = line };
            }
            else if (line.StartsWith("SAVED2"))
            {
                return new DataProcessedEventArgs() { MessageType = ProcessedMessageType.Type_SetPointPosition2, ReceivedString = line };
            }
            else if (line.StartsWith("Command not found"))
            {
                return new DataProcessedEventArgs() { MessageType = ProcessedMessageType.Type_InvalidCommand, ReceivedString = line };
            }
            else
            {
                // Bare sensor names, compared after trimming, are reported as CAN open
                // confirmations. The names are the ones SensorTypeToString produces.
                ProcessedMessageType type = ProcessedMessageType.Type_Unknown;
                switch (line.Trim())
                {
                    case "BCKHOE":
                        type = ProcessedMessageType.Type_CANOpen_ConfirmBackhoe;
                        break;
                    case "DECK":
                        type = ProcessedMessageType.Type_CANOpen_ConfirmBarge;
                        break;
                    case "BOOMTIP":
                        type = ProcessedMessageType.Type_CANOpen_ConfirmBoomtip;
                        break;
                    case "CLAMS":
                        type = ProcessedMessageType.Type_CANOpen_ConfirmClamshell;
                        break;
                    case "CRANE":
                        type = ProcessedMessageType.Type_CANOpen_ConfirmCrane;
                        break;
                    case "DRAFT":
                        type = ProcessedMessageType.Type_CANOpen_ConfirmDraft;
                        break;
                    case "STICK":
                        type = ProcessedMessageType.Type_CANOpen_ConfirmStick;
                        break;
                    default:
                        break;

                }
                if (type != ProcessedMessageType.Type_Unknown)
                    return new DataProcessedEventArgs { MessageType = type, ReceivedString = line };
            }

            // Type_Unknown lines are still reported to subscribers, but bw_ProgressChanged does
            // not count them toward connection and bw_DoWork does not track them.
            return new DataProcessedEventArgs { MessageType = ProcessedMessageType.Type_Unknown, ReceivedString = line };


        }

        /// <summary>
        /// Called only from bw_ProgressChanged, once per parsed result and once per no-response
        /// notice.
        /// </summary>
        protected virtual void OnDataProcessed(DataProcessedEventArgs eventArgs)
        {
            if (DataProcessed != null)
                DataProcessed(this, eventArgs);
        }

        /// <summary>
        /// Raised from bw_ProgressChanged on first connection and from the search completion
        /// handler. DisconnectPort changes the status without calling this.
        /// </summary>
        protected virtual void OnConnectionStatusChanged(ConnectionStatusEventArgs eventArgs)
        {
            if (ConnectionStatusChanged != null)
                ConnectionStatusChanged(this, eventArgs);
        }

        /// <summary>
        /// This is a dumb way of doing things, but essentially compares the inputs and sees if the response is the proper response 
        /// to the request
        /// </summary>
        /// <param name="request">message index or string starting with $ or $ included. "0d"</param>
        /// <param name="response">a string with the response</param>
        /// <returns>if the response is a response to the request</returns>
        public static bool IsResponseToMessage(string request, string response)
        {
            // Checks run in order and the first match wins. A request that matches no rule returns
            // false, and the receiver keeps waiting until its retry and give-up timers run out.
            if (request == "SETUP")
            {
                // Uses the same test that ProcessLine uses to mark setup mode as entered, so the
                // reply that ends the wait also sets inSetupMode.
                if (response.StartsWith("ENTER Program Mode") || response.Contains("SETUP"))
                    return true;
            }

            // Any line containing CANOPEN answers any CANOPEN request, so each queued SETNODE can
            // be cleared by a different such line.
            if (request.StartsWith("CANOPEN") && response.Contains("CANOPEN"))
            {
                return true;
            }

            if (request == "RESET")
            {
                // The receiver already abandons the wait on any line containing RESET, before this
                // check runs.
                if (response.Contains("RESET CAUSE"))
                    return true;
            }

            // ZERO1 and ZERO2 accept any line, so the first non-empty line read after sending ends
            // the wait, whatever it says.
            if (request == "ZERO1")
            {
                return true;
            }

            if (request == "ZERO2")
            {
                return true;
            }

            if (request.StartsWith("SP1"))
            {
                // Answered by a line starting with SAVED1 or containing "at Zero"; SP2 below uses
                // SAVED2.
                if (response.StartsWith("SAVED1") || response.Contains("at Zero"))
                    return true;
            }

            if (request.StartsWith("SP2"))
            {
                if (response.StartsWith("SAVED2") || response.Contains("at Zero"))
                    return true;
            }

            // A "Command not found" line answers every request, so a rejected command does not
            // wait out its timers.
            if (response.StartsWith("Command not found"))
                return true;

            if (response.StartsWith("Index"))
            {
                string[] responsePieces = response.Split(new char[] { ':', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                // Request pieces are split on colons only, response pieces on colons and spaces.
                // Piece 1 is the group in both, and request piece 2 is compared with response
                // piece 3.
                string[] requestPieces = request.Split(':');
                // A read such as "0d:2240:a:?" matches a six-piece reply with the same group and
                // the same hex index, whatever its case and leading zeros, so "a" matches "00a".
                if (requestPieces.Contains("?") &&
                   requestPieces.Length == 4 &&
                   responsePieces.Length == 6 &&
                   requestPieces[1] == responsePieces[1] &&
                   string.Equals(requestPieces[2].TrimStart('0'), responsePieces[3].TrimStart('0'), StringComparison.OrdinalIgnoreCase))
                {
                    // For index 0 both sides trim to empty, so "0d:3000:0:?" matches a reply whose
                    // index reads "000".
                    return true;
                }
                else if (requestPieces.Length == 4 &&
                   responsePieces.Length == 5 &&
                   requestPieces[1] == responsePieces[1] &&
                   string.Equals(requestPieces[2].TrimStart('0'), responsePieces[3].TrimStart('0'), StringComparison.OrdinalIgnoreCase) &&
                   responsePieces[4] == "Set")
                {
                    // A write such as "0d:2200:A:5" matches a five-piece reply with the same group
                    // and index whose last piece is "Set".
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// This is hacky as well.
        /// Just returns if the provided (fromm the application) request should be allowed when not in Setup Mode
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public static bool IsAllowedInActiveMode(string request)
        {
            // SETUP must match exactly, while the others match anywhere in the text, so "SP1:1500"
            // passes. Any other command is dequeued but not written while the device is not in
            // setup mode.
            if (request.Equals("SETUP"))
                return true;
            else if (request.Contains("SP1"))
            {
                return true;
            }
            else if (request.Contains("SP2"))
            {
                return true;
            }
            else if (request.Contains("ZERO1"))
            {
                return true;
            }
            else if (request.Contains("ZERO2"))
            {
                return true;
            }
            return false;
        }
        #endregion

        #region Software Serial Port Reading/Writing
        private void bw_DoWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker bw = (BackgroundWorker)sender;
            DateTime dataReceived = DateTime.Now;
            // Type_Init means no type is tracked. Tracking starts on a non-Unknown message and
            // lasts only while the same type keeps arriving.
            ProcessedMessageType lastMessageType = ProcessedMessageType.Type_Init;
            while (!bw.CancellationPending)
            {
                // Everything in the pass is inside this try. Any exception, including one from
                // ProcessLine, skips the rest of the pass, and the loop carries on until
                // cancellation.
                try
                {
                    // Type_Init means no message type is tracked. Any other value means a message
                    // type is being tracked, so once a full second passes with no lines, that type
                    // is reported again with an empty string.
                    if (lastMessageType != ProcessedMessageType.Type_Init)
                    {
                        if (DateTime.Now > dataReceived.AddMilliseconds(1000))
                        {
                            // The empty ReceivedString tells subscribers the tracked stream went
                            // quiet. Tracking then stops, so one silence produces one report.
                            bw.ReportProgress(0, new DataProcessedEventArgs { MessageType = lastMessageType, ReceivedString = "" });
                            lastMessageType = ProcessedMessageType.Type_Init;
                        }
                    }

                    // Recovery outside setup mode. With paused set, the receiver takes no new
                    // commands while the queue is rebuilt as SETUP, SETUP, RESET. The drained
                    // commands are put back, after another SETUP pair, only when a mode change was
                    // requested; otherwise they are dropped.
                    if (consecutiveNoResponses > 0 && !inSetupMode)
                    {
                        paused = true;
                        string temp;
                        List<string> allCommands = new List<string>();
                        // Draining in queue order means re-queued commands keep their original
                        // order.
                        while (!SendDataQueue.IsEmpty)
                        {
                            SendDataQueue.TryDequeue(out temp);
                            allCommands.Add(temp);
                        }
                        SendDataQueue.Enqueue("SETUP");
                        SendDataQueue.Enqueue("SETUP");
                        SendDataQueue.Enqueue("RESET");

                        if (requestedToChangeMode)
                        {
                            SendDataQueue.Enqueue("SETUP");
                            SendDataQueue.Enqueue("SETUP");
                            foreach (var value in allCommands)
                            {
                                SendDataQueue.Enqueue(value);
                            }
                        }
                        // The count is reset before the sleep, and the receiver may raise it again
                        // while this thread sleeps.
                        consecutiveNoResponses = 0;
                        paused = false;
                        // Parsing stops for 10 s. Lines the receiver reads meanwhile pile up in
                        // DataQueue and are processed afterwards.
                        Thread.Sleep(10 * 1000);
                    }
                    // The receive worker may raise the count after the check above, so this
                    // branch, recovery in setup mode, checks the mode as well.
                    else if (consecutiveNoResponses > 0 && inSetupMode)
                    {
                        // Here every drained command is put back. When still in setup mode, a
                        // RESET goes first, followed by a fresh SETUP pair unless a mode change is
                        // already requested. No sleep follows.
                        paused = true;
                        string temp;
                        List<string> allCommands = new List<string>();
                        while (!SendDataQueue.IsEmpty)
                        {
                            SendDataQueue.TryDequeue(out temp);
                            allCommands.Add(temp);
                        }
                        if (inSetupMode)
                        {
                            SendDataQueue.Enqueue("RESET");
                            if (!requestedToChangeMode)
                            {
                                SendDataQueue.Enqueue("SETUP");
                                SendDataQueue.Enqueue("SETUP");
                            }
                        }
                        foreach (var value in allCommands)
                        {
                            SendDataQueue.Enqueue(value);
                        }
                        consecutiveNoResponses = 0;
                        paused = false;
                    }


                    // One line per loop pass. A null result from ProcessLine, an Index row that
                    // failed to parse, is neither reported nor counted as activity.
                    if (DataQueue.Count > 0)
                    {
                        string line;
                        DataQueue.TryDequeue(out line);

                        DataProcessedEventArgs processedData = ProcessLine(line);
                        if (processedData != null)
                        {
                            // Trace: RAW then RAW tracks RAW, and a following DAT clears tracking;
                            // the next DAT then starts tracking DAT. An Unknown line also clears a
                            // tracked type, since Type_Unknown differs from it.
                            if (lastMessageType != ProcessedMessageType.Type_Init && lastMessageType != processedData.MessageType)
                                lastMessageType = ProcessedMessageType.Type_Init;
                            else if (processedData.MessageType != ProcessedMessageType.Type_Unknown)
                                lastMessageType = processedData.MessageType;


                            // Every processed line, Unknown included, restarts the one-second
                            // silence timer.
                            dataReceived = DateTime.Now;
                            bw.ReportProgress(0, processedData);
                        }
                    }
                }
                catch (ObjectDisposedException) { }
                catch (InvalidOperationException) { }
                catch (ArgumentOutOfRangeException) { }
                catch (TimeoutException) { }
                catch { }
            }
        }

        private void bw_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {

            // While a failure count is pending, a Type_NoResponse event with no ReceivedString is
            // raised before each forwarded result.
            if (consecutiveNoResponses > 0)
                OnDataProcessed(new DataProcessedEventArgs { MessageType = ProcessedMessageType.Type_NoResponse });
            // Any recognised message, including an empty-string silence report, marks the device
            // connected. The status event fires only on the change to Connected, and that change
            // is what ends the port search.
            if (((DataProcessedEventArgs)e.UserState).MessageType != ProcessedMessageType.Type_Unknown)
            {
                if (connectionStatus != ConnectionStatus.Status_Connected)
                {
                    connectionStatus = ConnectionStatus.Status_Connected;
                    OnConnectionStatusChanged(new ConnectionStatusEventArgs { connectionStatus = ConnectionStatus.Status_Connected });
                }
            }

            OnDataProcessed((DataProcessedEventArgs)e.UserState);
        }

        private void bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
        }

        /// <summary>
        /// This hides SerialPort.Open rather than overriding it. The receive worker starts only
        /// when the call goes through a CALCDevice reference, and any exception from opening is
        /// swallowed, so a failed open leaves IsOpen false. A receive worker that is still ending
        /// after a Close just before is left to end, and a new one reads the reopened port.
        /// </summary>
        public new void Open()
        {
            try
            {
                base.Open();
                // RunWorkerAsync throws InvalidOperationException on a busy worker, and the catch
                // below would swallow it and leave the open port without a reader.
                if (mDataReceiverWorker.IsBusy)
                {
                    mDataReceiverWorker = new BackgroundWorker();
                    mDataReceiverWorker.WorkerSupportsCancellation = true;
                    mDataReceiverWorker.WorkerReportsProgress = true;
                    mDataReceiverWorker.DoWork += new DoWorkEventHandler(bw_ReceiverDoWork);
                    mDataReceiverWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bw_ReceiverRunWorkerCompleted);
                }
                mDataReceiverWorker.RunWorkerAsync();
            }
            catch { }
        }

        public new void Close()
        {
            try
            {
                // Cancellation is requested before the port closes. The receiver loop also exits
                // once IsOpen turns false, whichever it sees first. Any exception is swallowed.
                mDataReceiverWorker.CancelAsync();
                base.Close();
            }
            catch { }
            
        }

        private void bw_ReceiverDoWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker worker = sender as BackgroundWorker;
            string line = "";
            // The single in-flight command; the receiver never has more than one command awaiting
            // a reply.
            string curr_out_Command = "";
            // True from writing a command until a matching reply, a RESET line, or the second
            // timeout.
            bool commandSent = false;
            // Set by any line containing RESET. While it is set no command is sent, until a line
            // containing DAT or RAW arrives or 15 s pass.
            bool inResetSetupMode = false;
            // Resend count for the in-flight command: 0 before its one resend and 1 after it.
            int waiting = 0;
            // Start of the current wait. It is reset when a command is written or resent and when
            // a RESET line arrives.
            DateTime start = DateTime.Now;
            this.ReadTimeout = 1;
            while (!worker.CancellationPending && this.IsOpen)
            {
                // The 200 ms read timeout sets the length of each read pass, and so how often the
                // queue and retry timers are checked: a pass ends after 200 ms of quiet, or after
                // 200 ms of lines.
                ReadTimeout = 200;
                // A command is taken only when nothing awaits a reply, no device reset is
                // settling, and bw_DoWork is not rebuilding the queue.
                if (!SendDataQueue.IsEmpty && !commandSent && !inResetSetupMode && !paused)
                {
                    if (!SendDataQueue.TryDequeue(out curr_out_Command))
                        curr_out_Command = "";

                    if (curr_out_Command != "")
                    {
                        try
                        {
                            if (IsOpen)
                            {
                                // Outside setup mode, only commands that IsAllowedInActiveMode
                                // accepts are written. Others are dequeued and never written, yet
                                // still marked sent, so they wait out both timeouts and then raise
                                // consecutiveNoResponses.
                                if ((!inSetupMode && IsAllowedInActiveMode(curr_out_Command)) || inSetupMode)
                                {
                                    WriteLine(curr_out_Command);
                                }
                            }
                            // A RESET written in setup mode, or a SETUP written outside it, is a
                            // mode change request; ProcessLine clears it when the matching mode
                            // line arrives. The mode tested here is the one before this command
                            // takes effect.
                            if (inSetupMode && curr_out_Command.Equals("RESET"))
                            {
                                requestedToChangeMode = true;
                            }

                            if (!inSetupMode && curr_out_Command.Equals("SETUP"))
                            {
                                requestedToChangeMode = true;
                            }


                            _logger.Info("Write: " + curr_out_Command);
                            commandSent = true;
                            start = DateTime.Now;
                            waiting = 0;
                        }
                        catch { }
                    }
                }
                try
                {
                    //read from the serial port into the line and queue
                    DateTime readPassEnd = DateTime.Now.AddMilliseconds(ReadTimeout);
                    // ReadLine waits up to ReadTimeout for a full line and throws TimeoutException
                    // if none arrives. The catch below then ends the pass early.
                    while (DateTime.Now < readPassEnd)
                    {
                        if (!this.IsOpen)
                        {
                            break;
                        }

                        line = this.ReadLine();
                        line = line.Trim();
                        if (line != "")
                        {
                            // Any RESET line clears the failure count, abandons the in-flight
                            // command, and opens the reset window. A line that also contains
                            // "CAUSE: 8" empties the whole send queue.
                            if (line.Contains("RESET"))
                            {
                                consecutiveNoResponses = 0;
                                if (line.Contains("CAUSE: 8"))
                                {
                                    while (!SendDataQueue.IsEmpty)
                                    {
                                        SendDataQueue.TryDequeue(out curr_out_Command);
                                    }
                                }

                                start = DateTime.Now;
                                inResetSetupMode = true;
                                commandSent = false;
                            }


                            if (inResetSetupMode)
                            {
                                // A line containing DAT or RAW closes the reset window, and
                                // sending resumes on the next pass.
                                if (line.Contains("DAT") || line.Contains("RAW"))
                                {
                                    inResetSetupMode = false;
                                }
                            }
                            // A matching reply frees the receiver for the next command and clears
                            // the failure count. The line is queued for parsing either way.
                            if (commandSent && IsResponseToMessage(curr_out_Command, line))
                            {
                                commandSent = false;
                                consecutiveNoResponses = 0;

                            }
                            DataQueue.Enqueue(line);

                            try
                            {
                                _logger.Info("Read: " + line);
                            }
                            catch { }
                        }
                    }
                }
                catch
                {
                    // A read timeout, or a port closed mid-read, lands here. The rest of the pass
                    // is skipped, but the timers below still run.
                    line = "";
                }


                // Fifteen seconds after a RESET line with no DAT or RAW line, sending resumes
                // anyway.
                if (inResetSetupMode && DateTime.Now > start.AddMilliseconds(15000))
                {
                    inResetSetupMode = false;
                }
                // Timing: a command written at 0 s is resent at about 10 s and given up at about
                // 20 s, which raises consecutiveNoResponses. The checks run once per read pass, so
                // each step can come up to a pass late.
                if (commandSent && DateTime.Now > start.AddMilliseconds(10000))
                {
                    if (waiting >= 1)
                    {
                        waiting = 0;
                        commandSent = false;
                        consecutiveNoResponses++;
                        try
                        {
                            _logger.Info("No Response: " + curr_out_Command);
                        }
                        catch { }
                    }
                    else
                    {
                        waiting++;
                        start = DateTime.Now;
                        try
                        {
                            if (IsOpen)
                            {
                                // The resend follows the same setup-mode rule as the first write.
                                if ((!inSetupMode && IsAllowedInActiveMode(curr_out_Command)) || inSetupMode)
                                {
                                    WriteLine(curr_out_Command);
                                }
                            }
                        }
                        catch { }

                        try
                        {
                            _logger.Info("Sent at" + DateTime.Now.TimeOfDay.ToString() + "|\t" + curr_out_Command);
                        }
                        catch { }
                    }

                }

            }

            // closing up

            try
            {
                // Logs how many commands are still queued when the loop stops, whether from
                // cancellation or from a closed port.
                _logger.Info("Closing with " + SendDataQueue.Count + " left in Send Queue");
            }
            catch { }
                
            // Setting Cancel makes RunWorkerCompleted report this run as cancelled rather than
            // finished.
            if (worker.CancellationPending)
            {
                e.Cancel = true;
            }
        }

        private void bw_ReceiverRunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
        }

        /// <summary>
        /// True while commands wait in SendDataQueue. The command already dequeued and awaiting its
        /// reply is not counted, so this can be false before the last command is answered.
        /// </summary>
        public bool StillSending()
        {
            return !SendDataQueue.IsEmpty;
        }

        /// <summary>
        /// These names match the bare lines that ProcessLine maps to Type_CANOpen_Confirm types,
        /// and ConnectSensorOnce sends them in its name form. A type not listed returns null.
        /// </summary>
        public static string SensorTypeToString(SensorType st)
        {
            if (st == SensorType.BackHoe_Sensor)
            {
                return "BCKHOE";
            }
            else if (st == SensorType.Barge_Sensor)
            {
                return "DECK";
            }
            else if (st == SensorType.BoomTip_Sensor)
            {
                return "BOOMTIP";
            }
            else if (st == SensorType.ClamShell_Sensor)
            {
                return "CLAMS";
            }
            else if (st == SensorType.Crane_Sensor)
            {
                return "CRANE";
            }
            else if (st == SensorType.Draft_Sensor)
            {
                return "DRAFT";
            }
            else if (st == SensorType.Stick_Sensor)
            {
                return "STICK";
            }
            else { return null; }
        }

        #endregion
    }
}
