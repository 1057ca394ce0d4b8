/*
 * Drives the shared CALCDevice through connection, parsing of live lines, setup mode, settings
 * reads and writes, set points, sensor pairing, recovery of the command queue, traffic logging and
 * closing, and checks each result against the values the attached unit is expected to send. Most
 * tests poll the events the fixture records and stop waiting as soon as the expected message
 * appears. One test opens its own pseudo-terminal through libc, so it can send lines faster than
 * the fixture's unit does.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using CALCAPI;
using log4net;
using log4net.Appender;
using log4net.Config;
using Xunit;

namespace CALCAPI.Tests
{
    /// <summary>
    /// One test a job, against the stand-in unit and the values of unit.txt. Each test leaves the
    /// unit in active mode.
    /// </summary>
    public class DeviceTests : IClassFixture<DeviceFixture>
    {
        /// <summary>
        /// xUnit creates the fixture once for this class and passes it to every test's constructor,
        /// so the connection and the recorded events carry over from test to test.
        /// </summary>
        private readonly DeviceFixture mFixture;
        private readonly CALCDevice mDevice;

        /// <summary>
        /// xUnit builds a new instance for every test, so this clear runs before each one.
        /// WaitForEvent and WaitForLine then only see messages processed during that test.
        /// </summary>
        public DeviceTests(DeviceFixture fixture)
        {
            mFixture = fixture;
            mDevice = fixture.Device;
            mFixture.ClearEvents();
        }

        [Fact]
        public void FindAndConnectToDevice_ConnectsOnTheOnlyPort()
        {
            // Statuses holds every status reported since the fixture connected, so this passes
            // even though the connection was made before any test ran.
            Assert.Contains(ConnectionStatus.Status_Connected, mFixture.Statuses);
            Assert.Equal("/dev/ttyS0", mDevice.GetConnectedPort());

            // Searching again closes the port and opens it at once, while the last receive loop
            // is still ending.
            mFixture.Connect();
            Assert.Equal("/dev/ttyS0", mDevice.GetConnectedPort());
        }

        [Fact]
        public void LiveLines_FillTheReadings()
        {
            // The test waits for all four live message types before reading any values. Each wait
            // scans the whole event list, so the order the lines arrive in does not matter.
            Assert.True(mFixture.WaitForEvent(ProcessedMessageType.Type_RAW));
            Assert.True(mFixture.WaitForEvent(ProcessedMessageType.Type_RAW2));
            Assert.True(mFixture.WaitForEvent(ProcessedMessageType.Type_DAT));
            Assert.True(mFixture.WaitForEvent(ProcessedMessageType.Type_DAT2));

            CALCRawOutput raw = mDevice.RawData;
            // Comparing arrays checks all six readings in one assertion. The expected values are
            // exact in binary floating point, which makes exact equality meaningful.
            Assert.Equal(new float[] { 2.5f, -1.5f, 35.25f, 0.5f, -0.75f, 21.5f },
                new float[] { raw.CraneRoll, raw.CranePitch, raw.BoomAngle, raw.BargeRoll, raw.BargePitch, raw.Temperature });
            Assert.Equal(1008u, raw.Barometer);
            Assert.Equal(95u, raw.Draft);
            Assert.True(raw.CraneConnected && raw.BoomTipConnected && raw.BargeConnected && raw.DraftConnected);

            CALCRaw2Output raw2 = mDevice.Raw2Data;
            // The test expects a sensor that is not connected to read as zero.
            Assert.False(raw2.StickConnected);
            Assert.Equal(0f, raw2.Stick);
            Assert.True(raw2.BackhoeConnected && raw2.ClamShellConnected);
            Assert.Equal(new float[] { 6.5f, 1.25f, 2.75f }, new float[] { raw2.Backhoe, raw2.ClamShell_X, raw2.ClamShell_Y });

            Assert.Equal(-12.5f, mDevice.Dat1Data.CorrectedBucketDepth);
            Assert.False(mDevice.Dat1Data.IsOpen);

            CALCDAT2Output dat2 = mDevice.Dat2Data;
            Assert.Equal(new float[] { 210f, 3150f, 3275f },
                new float[] { dat2.CorrectedDraft, dat2.UncorrectedLineLengthHolding, dat2.UncorrectedLineLengthClosing });
            Assert.Equal(new byte[] { 1, 2 }, new byte[] { dat2.HoldingLineMode, dat2.ClosingLineMode });
        }

        [Fact]
        public void SetupMode_IsEnteredAndLeftWithAllDataRequested()
        {
            mDevice.EnterDeviceSetupMode();
            Assert.True(mFixture.WaitForEvent(ProcessedMessageType.Type_EnterProgramMode));
            Assert.True(mDevice.inSetupMode);

            mDevice.ExitDeviceSetupMode();
            Assert.True(mFixture.WaitForEvent(ProcessedMessageType.Type_ExitProgramMode));
            Assert.False(mDevice.inSetupMode);

            // Reserved is cleared first so that the 0x0B asserted below can only come from parsing
            // the answer to the read. Subindexes are hex, as the a and b subindexes in the rule
            // tests show. Sub 11 is therefore subindex 17, the Reserved field that WriteValue
            // parses as hex.
            mDevice.calcSettings.SystemInstallation.Reserved = 0;
            mDevice.EnterDeviceSetupMode();
            mDevice.SendATCommand("0d:2240:11:?");
            // StartsWith matches the answer line without depending on the value text that follows
            // Val.
            Assert.True(mFixture.WaitForLine("Index:2240 Sub:11 Val"));
            Assert.Equal(0x0B, mDevice.calcSettings.SystemInstallation.Reserved);
            mFixture.BackToActiveMode();
        }

        [Fact]
        public void RequestSettings_ReadsTheStoredValues()
        {
            // Only the answer to the sensor request is awaited. This relies on the queue sending
            // the installation reads before it.
            mDevice.RequestSystemInstallationSettings();
            mDevice.RequestSensorSettings();
            Assert.True(mFixture.WaitForLine("Index:3001 Sub:0 Val"));

            SystemInstallationSettings installation = mDevice.calcSettings.SystemInstallation;
            Assert.Equal(new int[] { 1750, 410, -25 },
                new int[] { installation.BoomArmLength, installation.PressureDepthX, installation.PressureDepthY });
            Assert.Equal(616, installation.CableDiameter);
            Assert.Equal(1030, installation.WaterDensity);
            // 17 answers are expected, one for each SystemInstallation subindex from 1 to 17.
            // Events with an empty ReceivedString are left out of the count.
            Assert.Equal(17, mFixture.Events().Count(e => e.MessageType == ProcessedMessageType.Type_Settings && e.ReceivedString != ""));
            Assert.Equal(42, mDevice.sensorSetting.NodeNumber);
            Assert.Equal(5, mDevice.sensorSetting.BaudRate);
            // Two sensor-settings answers are expected, one for NodeNumber and one for BaudRate.
            Assert.Equal(2, mFixture.Events().Count(e => e.MessageType == ProcessedMessageType.Type_SensorSettings && e.ReceivedString != ""));
            mFixture.BackToActiveMode();
        }

        [Fact]
        public void SetSettings_AreStoredAndReadBack()
        {
            // Each field gets a distinct, non-default value. Offset and XSetPoint are negative to
            // exercise the signed fields. Reserved takes a hex value, so a swapped subindex or the
            // wrong number base would show in the read-back.
            CableLengthSettings written = new CableLengthSettings
            {
                Gain = 1250, Offset = -30, PulsesPerLength = 300, CableDiameter = 640, DrumDiameter = 80, DrumWidth = 45,
                InitialWrapCount = 3, WrapsAfterTriggerUp = 2, WrapsAfterTriggerDown = 4, XSetPoint = -150, Reserved = 0x2C
            };
            mDevice.SetCableLength1Settings(written);
            // Sub B is subindex 11, the last CableLength subindex, so this answer marks the end of
            // the writes. WaitForLine matches letter case, so the test expects the unit to echo an
            // upper-case B for a Set and a lower-case b for a Val.
            Assert.True(mFixture.WaitForLine("Index:2200 Sub:B Set"));
            mDevice.RequestCableLength1Settings();
            Assert.True(mFixture.WaitForLine("Index:2200 Sub:b Val"));

            CableLengthSettings read = mDevice.calcSettings.CableLength1;
            Assert.Equal(new int[] { 1250, -30, 300, 640, 80, 45, 3, 2, 4, -150, 0x2C },
                new int[] { read.Gain, read.Offset, read.PulsesPerLength, read.CableDiameter, read.DrumDiameter, read.DrumWidth,
                    read.InitialWrapCount, read.WrapsAfterTriggerUp, read.WrapsAfterTriggerDown, read.XSetPoint, read.Reserved });
            mFixture.BackToActiveMode();
        }

        [Fact]
        public void ZeroAndSetPoints_AreAnsweredOutsideSetupMode()
        {
            // The rule tests show that all four commands pass IsAllowedInActiveMode, so the test
            // sends them without entering setup mode. The assertion at the end confirms that the
            // unit stayed out of it.
            mDevice.RequestHoldingLineZeroPointSet();
            mDevice.RequestClosingLineZeroPointSet();
            mDevice.RequestHoldingLinePointSet(120);
            mDevice.RequestClosingLinePointSet(340);

            Assert.True(mFixture.WaitForEvent(ProcessedMessageType.Type_SetPointZero1));
            Assert.True(mFixture.WaitForEvent(ProcessedMessageType.Type_SetPointZero2));
            Assert.True(mFixture.WaitForEvent(ProcessedMessageType.Type_SetPointPosition1));
            Assert.True(mFixture.WaitForEvent(ProcessedMessageType.Type_SetPointPosition2));
            Assert.False(mDevice.inSetupMode);
        }

        [Fact]
        public void BucketDepth_IsReadInSetupMode()
        {
            // Unlike the set points, this read is only sent after setup mode has been entered; the
            // queue-recovery test shows what happens if it is sent in active mode.
            mDevice.EnterDeviceSetupMode();
            mDevice.RequestBucketDepthOutput();
            Assert.True(mFixture.WaitForEvent(ProcessedMessageType.Type_BucketDepth));
            Assert.Equal(-1234, mDevice.OutputData.BucketDepth);
            mFixture.BackToActiveMode();
        }

        [Fact]
        public void ConnectSensor_PairsAndLeavesSetupModeAfterFourSeconds()
        {
            // ConnectSensor is expected to hold setup mode for at least 4 s before leaving it on
            // its own.
            DateTime started = DateTime.Now;
            mDevice.ConnectSensor(SensorType.BoomTip_Sensor);
            Assert.True(mFixture.WaitForEvent(ProcessedMessageType.Type_CANOpen_ConfirmBoomtip));
            Assert.True(mFixture.WaitForEvent(ProcessedMessageType.Type_ExitProgramMode));
            Assert.True(DateTime.Now - started >= TimeSpan.FromSeconds(4));
            // ConnectSensor leaves setup mode itself, so the test only waits for active mode
            // rather than calling BackToActiveMode.
            mFixture.WaitForActiveMode();
        }

        [Fact]
        public void CommandQueue_FreesRejectedCommandsAndRecoversFromUnansweredOnes()
        {
            mDevice.EnterDeviceSetupMode();
            // Command not found counts as an answer to any command, so the rejected command is
            // freed from the queue and the read after it is still sent.
            mDevice.SendATCommand("NOSUCHCOMMAND");
            mDevice.SendATCommand("0d:2240:1:?");
            Assert.True(mFixture.WaitForEvent(ProcessedMessageType.Type_InvalidCommand));
            Assert.True(mFixture.WaitForLine("Index:2240 Sub:1 Val"));
            mFixture.BackToActiveMode();

            // Outside setup mode the read is not written: written again after 10 s, dropped after
            // 20 s, and the unit taken through SETUP, SETUP, RESET, whose answers are parsed once
            // the rebuild's 10 s hold is over.
            mFixture.ClearEvents();
            // The lower bound of 25 s shows that the answer to entering setup mode came from the
            // recovery sequence rather than promptly after the request.
            DateTime started = DateTime.Now;
            mDevice.RequestBucketDepthOutput();
            Assert.True(mFixture.WaitForEvent(ProcessedMessageType.Type_EnterProgramMode, 45));
            Assert.True(DateTime.Now - started >= TimeSpan.FromSeconds(25));
            Assert.True(mFixture.WaitForEvent(ProcessedMessageType.Type_ExitProgramMode, 30));
            mFixture.WaitForActiveMode();
            // The read was dropped rather than answered, so no bucket depth may have been parsed.
            Assert.DoesNotContain(mFixture.Events(), e => e.MessageType == ProcessedMessageType.Type_BucketDepth);
        }

        /// <summary>
        /// These are POSIX calls for a pseudo-terminal. read and write return ssize_t, which is
        /// mapped here to IntPtr.
        /// </summary>
        [DllImport("libc")]
        private static extern int posix_openpt(int flags);
        [DllImport("libc")]
        private static extern int grantpt(int fd);
        [DllImport("libc")]
        private static extern int unlockpt(int fd);
        [DllImport("libc")]
        private static extern IntPtr ptsname(int fd);
        [DllImport("libc")]
        private static extern IntPtr read(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc")]
        private static extern IntPtr write(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc")]
        private static extern int close(int fd);

        [Fact]
        public void CommandQueue_WritesWhileLinesComeFasterThanTheReadTimeout()
        {
            // The stand-in sends its live lines once a second. Here a pseudo-terminal of the test's
            // own sends one every 50 ms, more often than the 200 ms read timeout.
            int master = posix_openpt(2 | 0x100); // O_RDWR | O_NOCTTY
            // grantpt and unlockpt must both succeed before the slave side can be opened.
            Assert.True(master >= 0 && grantpt(master) == 0 && unlockpt(master) == 0);
            // ptsname gives the slave device path. The device is built on that path and opened
            // directly instead of searching for a port.
            CALCDevice device = new CALCDevice(Marshal.PtrToStringAnsi(ptsname(master)));
            // written is shared between the reader thread and the polling loop, which is why every
            // access goes through Volatile.
            string written = "";
            Thread reader = new Thread(() =>
            {
                byte[] buffer = new byte[256];
                int count;
                // The loop stops when read returns 0 or -1. IsBackground keeps the thread from
                // holding the process open.
                while ((count = (int)read(master, buffer, (IntPtr)buffer.Length)) > 0)
                    Volatile.Write(ref written, written + Encoding.ASCII.GetString(buffer, 0, count));
            }) { IsBackground = true };
            try
            {
                device.Open();
                Assert.True(device.IsOpen);
                reader.Start();
                // ZERO1 is allowed in active mode and is queued before any live line has been
                // written.
                device.RequestHoldingLineZeroPointSet();
                byte[] line = Encoding.ASCII.GetBytes("$RAW,1.25,-0.5,42.5,0.75,0.25,1013,120,18.5\r\n");
                // Each poll writes one RAW line, and WaitUntil sleeps 50 ms between polls, so
                // lines arrive faster than the 200 ms read timeout. Passing within 5 s means the
                // queued ZERO1 still reached the terminal.
                Assert.True(DeviceFixture.WaitUntil(() =>
                {
                    write(master, line, (IntPtr)line.Length);
                    return Volatile.Read(ref written).Contains("ZERO1\n");
                }, 5));
            }
            finally
            {
                device.Close();
                close(master);
            }
        }

        [Fact]
        public void TrafficLog_HoldsWrittenAndReadLines()
        {
            // The MemoryAppender is attached to the library's own log4net repository, so it
            // captures the device's traffic lines.
            MemoryAppender appender = new MemoryAppender();
            BasicConfigurator.Configure(LogManager.GetRepository(typeof(CALCDevice).Assembly), appender);
            try
            {
                mDevice.RequestHoldingLineZeroPointSet();
                Assert.True(mFixture.WaitForEvent(ProcessedMessageType.Type_SetPointZero1));
                string[] messages = appender.GetEvents().Select(e => e.RenderedMessage).ToArray();
                Assert.Contains("Write: ZERO1", messages);
                Assert.Contains("Read: $>ENC1.ZERO", messages);
            }
            finally
            {
                // Resetting the repository detaches the appender, so tests that run later do not
                // keep logging into it.
                LogManager.GetRepository(typeof(CALCDevice).Assembly).ResetConfiguration();
            }
        }

        [Fact]
        public void Close_ClosesThePortAndAllowsReconnecting()
        {
            mDevice.Close();
            Assert.False(mDevice.IsOpen);
            // After Close, an empty string means no port.
            Assert.Equal("", mDevice.GetConnectedPort());

            // The test waits half a second after Close before the search reopens the port.
            Thread.Sleep(500);
            mFixture.Connect();
            Assert.Equal("/dev/ttyS0", mDevice.GetConnectedPort());
        }
    }
}
