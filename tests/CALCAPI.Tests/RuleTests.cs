/*
 * Checks, with no port open, how each settings class stores the value text for a subindex, and the
 * static CALCDevice helpers that match answers to commands, decide which commands pass in active
 * mode and name sensor types. Every test builds its own objects, so these tests share no state.
 */
using System;
using System.Linq;
using CALCAPI;
using Xunit;

namespace CALCAPI.Tests
{
    /// <summary>
    /// The settings text rules and the protocol rules, without a unit.
    /// </summary>
    public class RuleTests
    {
        /// <summary>
        /// Joins every public property value with commas. Comparing two snapshots shows whether a
        /// rejected write changed any field.
        /// </summary>
        private static string Values(object settings)
        {
            return string.Join(",", settings.GetType().GetProperties().Select(p => p.GetValue(settings)));
        }

        /// <summary>
        /// For RS232Settings, where last is 5, writes to subindexes 0 and 6 must return false and
        /// leave every property unchanged, while a write to 5 must succeed. The write to last runs
        /// after the comparison so it cannot affect it. The value 7 is valid text both in decimal
        /// and in hex.
        /// </summary>
        private static void AssertSubindexRange<T>(T settings, Func<T, uint, string, bool> write, uint last)
        {
            string before = Values(settings);
            Assert.False(write(settings, 0, "7"));
            Assert.False(write(settings, last + 1, "7"));
            Assert.Equal(before, Values(settings));
            Assert.True(write(settings, last, "7"));
        }

        [Fact]
        public void WriteValue_IsFalseOnlyForAnUnknownSubindex()
        {
            // The last value passed for each class is its highest valid subindex.
            AssertSubindexRange(new RS232Settings(), (s, i, v) => s.WriteValue(i, v), 5);
            AssertSubindexRange(new EncoderSettings(), (s, i, v) => s.WriteValue(i, v), 3);
            AssertSubindexRange(new BarameterSettings(), (s, i, v) => s.WriteValue(i, v), 5);
            AssertSubindexRange(new PressureDepthSettings(), (s, i, v) => s.WriteValue(i, v), 4);
            AssertSubindexRange(new AngleSettings(), (s, i, v) => s.WriteValue(i, v), 5);
            AssertSubindexRange(new CableLengthSettings(), (s, i, v) => s.WriteValue(i, v), 11);
            AssertSubindexRange(new BucketSettings(), (s, i, v) => s.WriteValue(i, v), 2);
            AssertSubindexRange(new UserFeedbackSettings(), (s, i, v) => s.WriteValue(i, v), 5);
            AssertSubindexRange(new SystemInstallationSettings(), (s, i, v) => s.WriteValue(i, v), 17);
        }

        [Fact]
        public void WriteValue_StoresTheSentinelForBadText()
        {
            // Text that does not parse or does not fit is still accepted and stores a sentinel.
            // Unsigned fields get their type's maximum: 300 does not fit DataBits and gives 255,
            // and fast for Baud gives UInt32.MaxValue. Signed fields get -1.
            RS232Settings rs232 = new RS232Settings();
            Assert.True(rs232.WriteValue(1, "fast"));
            Assert.True(rs232.WriteValue(2, "300"));
            Assert.Equal(UInt32.MaxValue, rs232.Baud);
            Assert.Equal(255, rs232.DataBits);

            EncoderSettings encoder = new EncoderSettings();
            // 70000 is above 65535, so the maximum 65535 is stored.
            Assert.True(encoder.WriteValue(1, "70000"));
            Assert.Equal(65535, encoder.Pulses_Per_Rev);

            BarameterSettings barameter = new BarameterSettings();
            Assert.True(barameter.WriteValue(2, "x"));
            Assert.Equal(-1, barameter.Pressure_Offset);

            PressureDepthSettings pressureDepth = new PressureDepthSettings();
            Assert.True(pressureDepth.WriteValue(1, "256"));
            Assert.True(pressureDepth.WriteValue(2, ""));
            Assert.Equal(255, pressureDepth.NodeID);
            Assert.Equal(-1, pressureDepth.Gain);

            AngleSettings angle = new AngleSettings();
            // 40000 does not fit Offset, so -1 is stored.
            Assert.True(angle.WriteValue(3, "40000"));
            Assert.Equal(-1, angle.Offset);

            CableLengthSettings cable = new CableLengthSettings();
            // 1.5 is not an integer, so Gain becomes -1. -1 in the unsigned InitialWrapCount
            // becomes 65535.
            Assert.True(cable.WriteValue(1, "1.5"));
            Assert.True(cable.WriteValue(7, "-1"));
            Assert.Equal(-1, cable.Gain);
            Assert.Equal(65535, cable.InitialWrapCount);

            BucketSettings bucket = new BucketSettings();
            Assert.True(bucket.WriteValue(1, "open"));
            Assert.Equal(-1, bucket.BucketOpenLength);

            UserFeedbackSettings feedback = new UserFeedbackSettings();
            Assert.True(feedback.WriteValue(3, "loud"));
            Assert.Equal(-1, feedback.Alarm2);

            SystemInstallationSettings installation = new SystemInstallationSettings();
            Assert.True(installation.WriteValue(1, "long"));
            Assert.True(installation.WriteValue(9, "-5"));
            Assert.Equal(-1, installation.BoomArmLength);
            Assert.Equal(65535, installation.MastAngle);
        }

        [Fact]
        public void WriteValue_ParsesOnlyTheReservedFieldsAsHex()
        {
            // Only the Reserved fields are parsed as hex. The text 10 gives 10 for
            // WrapCounterInstalled and XSetPoint, but 0x10, which is 16, for Reserved. 1F gives
            // 31.
            SystemInstallationSettings installation = new SystemInstallationSettings();
            Assert.True(installation.WriteValue(16, "10"));
            Assert.True(installation.WriteValue(17, "1F"));
            Assert.Equal(10, installation.WrapCounterInstalled);
            Assert.Equal(0x1F, installation.Reserved);

            CableLengthSettings cable = new CableLengthSettings();
            Assert.True(cable.WriteValue(10, "10"));
            Assert.True(cable.WriteValue(11, "10"));
            Assert.Equal(10, cable.XSetPoint);
            Assert.Equal(0x10, cable.Reserved);
            // G is not a hex digit, so Reserved takes the sentinel 255.
            Assert.True(cable.WriteValue(11, "G"));
            Assert.Equal(255, cable.Reserved);
        }

        [Fact]
        public void IsResponseToMessage_MatchesSettingsAnswersByGroupAndSubindex()
        {
            // Settings answers match by group index and subindex, not by value. Subindexes compare
            // ignoring leading zeros and letter case, so 00a matches both a and A. A live line
            // never matches a settings command.
            Assert.True(CALCDevice.IsResponseToMessage("0d:2240:a:?", "Index:2240 Sub:a Val:616"));
            Assert.False(CALCDevice.IsResponseToMessage("0d:2240:a:?", "Index:2240 Sub:b Val:616"));
            Assert.True(CALCDevice.IsResponseToMessage("0d:2240:a:?", "Index:2240 Sub:00a Val:616"));
            Assert.True(CALCDevice.IsResponseToMessage("0d:3000:0:?", "Index:3000 Sub:000 Val:42"));
            Assert.False(CALCDevice.IsResponseToMessage("0d:2240:a:?", "Index:2230 Sub:a Val:616"));
            Assert.True(CALCDevice.IsResponseToMessage("0d:2200:A:1200", "Index:2200 Sub:00a Set"));
            Assert.False(CALCDevice.IsResponseToMessage("0d:2200:A:1200", "Index:2200 Sub:B Set"));
            Assert.False(CALCDevice.IsResponseToMessage("0d:2200:A:1200", "$RAW,1,2"));
        }

        [Fact]
        public void IsResponseToMessage_MatchesCommandAnswers()
        {
            // ZERO1 and ZERO2 are answered by any live line. SP1 is answered by SAVED1 or by
            // Encoder at Zero, and SP2 only by SAVED2. Command not found answers every command.
            Assert.True(CALCDevice.IsResponseToMessage("SETUP", "ENTER Program Mode"));
            Assert.False(CALCDevice.IsResponseToMessage("SETUP", "$RAW,1,2"));
            Assert.True(CALCDevice.IsResponseToMessage("RESET", "RESET CAUSE: 8"));
            Assert.False(CALCDevice.IsResponseToMessage("RESET", "ENTER Program Mode"));
            Assert.True(CALCDevice.IsResponseToMessage("CANOPEN:SETNODE:1", "CANOPEN:SETNODE:1"));
            Assert.False(CALCDevice.IsResponseToMessage("CANOPEN:SETNODE:1", "BOOMTIP"));
            Assert.True(CALCDevice.IsResponseToMessage("ZERO1", "$RAW,1,2"));
            Assert.True(CALCDevice.IsResponseToMessage("ZERO2", "$DAT1,1,0"));
            Assert.True(CALCDevice.IsResponseToMessage("SP1:120", "SAVED1"));
            Assert.True(CALCDevice.IsResponseToMessage("SP1:120", "Encoder at Zero"));
            Assert.False(CALCDevice.IsResponseToMessage("SP1:120", "SAVED2"));
            Assert.True(CALCDevice.IsResponseToMessage("SP2:340", "SAVED2"));
            Assert.False(CALCDevice.IsResponseToMessage("SP2:340", "SAVED1"));
            Assert.True(CALCDevice.IsResponseToMessage("0d:2240:1:?", "Command not found"));
            Assert.True(CALCDevice.IsResponseToMessage("RESET", "Command not found"));
        }

        [Fact]
        public void IsAllowedInActiveMode_LetsOnlySetupAndTheSetPointsThrough()
        {
            // The match is exact, so a trailing space makes SETUP fail.
            Assert.True(CALCDevice.IsAllowedInActiveMode("SETUP"));
            Assert.False(CALCDevice.IsAllowedInActiveMode("SETUP "));
            Assert.True(CALCDevice.IsAllowedInActiveMode("SP1:120"));
            Assert.True(CALCDevice.IsAllowedInActiveMode("SP2:340"));
            Assert.True(CALCDevice.IsAllowedInActiveMode("ZERO1"));
            Assert.True(CALCDevice.IsAllowedInActiveMode("ZERO2"));
            Assert.False(CALCDevice.IsAllowedInActiveMode("RESET"));
            Assert.False(CALCDevice.IsAllowedInActiveMode("0d:2700:0:?"));
            Assert.False(CALCDevice.IsAllowedInActiveMode("CANOPEN:SETNODE:1"));
        }

        [Fact]
        public void SensorTypeToString_NamesEachSensorAndNoOther()
        {
            // Values 1 to 7 map to names in this order. The default value 0 and any value past 7
            // give null.
            Assert.Equal(new string[] { "BOOMTIP", "DECK", "CRANE", "DRAFT", "STICK", "BCKHOE", "CLAMS" },
                Enumerable.Range(1, 7).Select(i => CALCDevice.SensorTypeToString((SensorType)i)));
            Assert.Null(CALCDevice.SensorTypeToString(default(SensorType)));
            Assert.Null(CALCDevice.SensorTypeToString((SensorType)8));
        }
    }
}
