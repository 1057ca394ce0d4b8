/*
 * Holds configuration and measurement data as plain serializable classes. Each settings class
 * keeps one device group's parameters, with defaults set in field initializers or constructors.
 * Most of them offer WriteValue, which takes a 1-based subindex and a text value, parses the text
 * into the matching field and stores a fixed sentinel when parsing fails. CALCSettings bundles one
 * instance of each settings class, including two encoder, three angle and two cable length groups
 * that are set independently. The output classes only carry values that callers set, and the enum
 * and delegates define connection status codes and event signatures.
 */
using System;
using System.IO.Ports;
using log4net;
using log4net.Config;
using System.Collections.Concurrent;
using System.ComponentModel.Design;


namespace CALCAPI
{
    /// <summary>
    /// Serial link parameters are stored as plain numbers rather than port enums, so Parity and
    /// StopBits are bytes with no meaning assigned inside this class. [Serializable] lets the group
    /// be serialized together with its auto-property backing fields.
    /// </summary>
    [Serializable]
    public class RS232Settings
    {
        /// <summary>
        /// Defaults are 115200 baud, 8 data bits and an UpdateRate of 10. Parity 4 and StopBits 0
        /// are stored exactly as given, with no mapping applied here.
        /// </summary>
        public RS232Settings()
        {
            Baud = 115200;
            DataBits = 8;
            Parity = 4;
            StopBits = 0;
            UpdateRate = 10;
        }
        public UInt32 Baud { get; set; }
        public byte DataBits { get; set; }
        public byte Parity { get; set; }
        public byte StopBits { get; set; }
        public byte UpdateRate { get; set; }
        /// <summary>
        /// Subindex 1 to 5 map onto Baud, DataBits, Parity, StopBits and UpdateRate in declaration
        /// order. The text is parsed as decimal, so "9600" sets Baud to 9600. "abc" or "-1" throws
        /// inside the try, and Baud becomes UInt32.MaxValue. The return value only reports whether
        /// the subindex was known: a failed parse still returns true, so callers must check the
        /// stored value for the sentinel.
        /// </summary>
        public bool WriteValue(UInt32 subindex, string value)
        {
            switch (subindex)
            {
                case 1:
                    // Convert throws FormatException for non-numeric text and OverflowException
                    // for out-of-range text, and the bare catch handles both. A null string does
                    // not throw, because Convert returns 0 for null, so Baud becomes 0 rather than
                    // the sentinel.
                    try { Baud = Convert.ToUInt32(value); }
                    catch { Baud = UInt32.MaxValue; }
                    break;
                case 2:
                    // The byte properties fall back to 255 on any failure. For example, "256"
                    // overflows a byte and yields 255, which cannot be told apart from a caller
                    // writing "255".
                    try { DataBits = Convert.ToByte(value); }
                    catch { DataBits = 255; }
                    break;
                case 3:
                    try { Parity = Convert.ToByte(value); }
                    catch { Parity = 255; }
                    break;
                case 4:
                    try { StopBits = Convert.ToByte(value); }
                    catch { StopBits = 255; }
                    break;
                case 5:
                    try { UpdateRate = Convert.ToByte(value); }
                    catch { UpdateRate = 255; }
                    break;
                // Subindex 0, or anything above 5, leaves every property untouched and returns
                // false.
                default:
                    return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Holds two bytes with constructor defaults. Unlike the other settings groups it has no
    /// WriteValue, so it changes only through its property setters.
    /// </summary>
    [Serializable]
    public class SensorSettings
    {
        public SensorSettings()
        {
            // BaudRate 3 and NodeNumber 16 are stored as given; no conversion to an actual rate
            // happens here.
            BaudRate = 3;
            NodeNumber = 16;
        }
        public byte BaudRate { get; set; }
        public byte NodeNumber { get; set; }
    }
    /// <summary>
    /// Defaults come from field initializers rather than a constructor, so they apply to each
    /// instance, including both encoder groups in CALCSettings.
    /// </summary>
    [Serializable]
    public class EncoderSettings
    {
        private ushort mPulses_Per_Rev = 100;
        private byte mMode = 1;
        private byte mReserved = 0;
        public ushort Pulses_Per_Rev { get { return mPulses_Per_Rev; } set { mPulses_Per_Rev = value; } }
        public byte Mode { get { return mMode; } set { mMode = value; } }
        public byte Reserved { get { return mReserved; } set { mReserved = value; } }
        /// <summary>
        /// Subindex 1 writes Pulses_Per_Rev as a 16-bit unsigned value, 2 writes Mode and 3 writes
        /// Reserved, all directly into the backing fields. A failed parse stores the type's maximum
        /// (65535 or 255) and still returns true; only an unknown subindex returns false.
        /// </summary>
        public bool WriteValue(UInt32 subindex, string value)
        {
            switch (subindex)
            {
                case 1:
                    // For example, "70000" exceeds the ushort range, so Convert throws
                    // OverflowException and Pulses_Per_Rev becomes 65535.
                    try { mPulses_Per_Rev = Convert.ToUInt16(value); }
                    catch { mPulses_Per_Rev = 65535; }
                    break;
                case 2:
                    try { mMode = Convert.ToByte(value); }
                    catch { mMode = 255; }
                    break;
                case 3:
                    try { mReserved = Convert.ToByte(value); }
                    catch { mReserved = 255; }
                    break;
                default:
                    return false;

            }
            return true;
        }
    }
    /// <summary>
    /// Holds signed gain and offset pairs for pressure and temperature, defaulting to gain 1 and
    /// offset 0. No arithmetic is done with them in this class.
    /// </summary>
    [Serializable]
    public class BarameterSettings
    {
        private short mPressure_Gain = 1;
        private short mPressure_Offset = 0;
        private short mTemperature_Gain = 1;
        private short mTemperature_Offset = 0;
        private byte mReserved = 0;
        public short Pressure_Gain { get { return mPressure_Gain; } set { mPressure_Gain = value; } }
        public short Pressure_Offset { get { return mPressure_Offset; } set { mPressure_Offset = value; } }
        public short Temperature_Gain { get { return mTemperature_Gain; } set { mTemperature_Gain = value; } }
        public short Temperature_Offset { get { return mTemperature_Offset; } set { mTemperature_Offset = value; } }
        public byte Reserved { get { return mReserved; } set { mReserved = value; } }
        /// <summary>
        /// Subindex 1 to 5 map to pressure gain, pressure offset, temperature gain, temperature
        /// offset and Reserved. Signed fields fall back to -1 on a bad parse, which is also a value
        /// a caller could write on purpose. Both "-1" and "x" leave Pressure_Offset at -1.
        /// </summary>
        public bool WriteValue(UInt32 subindex, string value)
        {
            switch (subindex)
            {
                case 1:
                    // Convert.ToInt16 accepts -32768 to 32767, so "40000" overflows and stores -1.
                    try { mPressure_Gain = Convert.ToInt16(value); }
                    catch { mPressure_Gain = -1; }
                    break;
                case 2:
                    try { mPressure_Offset = Convert.ToInt16(value); }
                    catch { mPressure_Offset = -1; }
                    break;
                case 3:
                    try { mTemperature_Gain = Convert.ToInt16(value); }
                    catch { mTemperature_Gain = -1; }
                    break;
                case 4:
                    try { mTemperature_Offset = Convert.ToInt16(value); }
                    catch { mTemperature_Offset = -1; }
                    break;
                case 5:
                    try { mReserved = Convert.ToByte(value); }
                    catch { mReserved = 255; }
                    break;
                default:
                    return false;

            }
            return true;
        }
    }

    /// <summary>
    /// Defaults are NodeID 1, gain 1, offset 0 and Reserved 0, all set by field initializers.
    /// </summary>
    [Serializable]
    public class PressureDepthSettings
    {
        private byte mNodeID = 1;
        private short mGain = 1;
        private short mOffset = 0;
        private byte mReserved = 0;
        public byte NodeID { get { return mNodeID; } set { mNodeID = value; } }
        public short Gain { get { return mGain; } set { mGain = value; } }
        public short Offset { get { return mOffset; } set { mOffset = value; } }
        public byte Reserved { get { return mReserved; } set { mReserved = value; } }
        /// <summary>
        /// Subindex 1 writes NodeID, 2 Gain, 3 Offset and 4 Reserved. In AngleSettings, subindex 4
        /// is Mode instead, so a subindex number only has meaning within its own class.
        /// </summary>
        public bool WriteValue(UInt32 subindex, string value)
        {
            switch (subindex)
            {
                case 1:
                    try { mNodeID = Convert.ToByte(value); }
                    catch { mNodeID = 255; }
                    break;
                case 2:
                    try { mGain = Convert.ToInt16(value); }
                    catch { mGain = -1; }
                    break;
                case 3:
                    try { mOffset = Convert.ToInt16(value); }
                    catch { mOffset = -1; }
                    break;
                case 4:
                    try { mReserved = Convert.ToByte(value); }
                    catch { mReserved = 255; }
                    break;
                default:
                    return false;
            }
            return true;
        }
    }
    /// <summary>
    /// NodeID defaults to 255, the same value WriteValue stores when a NodeID string fails to
    /// parse. A default instance and one given a bad NodeID therefore look the same in that field.
    /// </summary>
    [Serializable]
    public class AngleSettings
    {
        private byte mNodeID = 255;
        private short mGain = 1;
        private short mOffset = 0;
        private byte mMode = 0;
        private byte mReserved = 0;
        public byte NodeID { get { return mNodeID; } set { mNodeID = value; } }
        public short Gain { get { return mGain; } set { mGain = value; } }
        public short Offset { get { return mOffset; } set { mOffset = value; } }
        public byte Mode { get { return mMode; } set { mMode = value; } }
        public byte Reserved { get { return mReserved; } set { mReserved = value; } }
        /// <summary>
        /// Subindex 1 to 5 map to NodeID, Gain, Offset, Mode and Reserved. Byte fields fall back to
        /// 255 and short fields to -1; any other subindex returns false.
        /// </summary>
        public bool WriteValue(UInt32 subindex, string value)
        {
            switch (subindex)
            {
                case 1:
                    try { mNodeID = Convert.ToByte(value); }
                    catch { mNodeID = 255; }
                    break;
                case 2:
                    try { mGain = Convert.ToInt16(value); }
                    catch { mGain = -1; }
                    break;
                case 3:
                    try { mOffset = Convert.ToInt16(value); }
                    catch { mOffset = -1; }
                    break;
                case 4:
                    try { mMode = Convert.ToByte(value); }
                    catch { mMode = 255; }
                    break;
                case 5:
                    try { mReserved = Convert.ToByte(value); }
                    catch { mReserved = 255; }
                    break;
                default:
                    return false;
            }
            return true;
        }
    }
    /// <summary>
    /// Defaults are gain 1000, pulses per length 271, cable diameter 616, drum diameter 71, X set
    /// point 1200, and one wrap after each trigger direction. Nothing in this class computes with
    /// these values.
    /// </summary>
    [Serializable]
    public class CableLengthSettings
    {
        private int mGain = 1000;
        private int mOffset = 0;
        private int mPulsesPerLength = 271;
        private ushort mCableDiameter = 616;
        private ushort mDrumDiameter = 71;
        private ushort mDrumWidth = 0;
        private ushort mInitialWrapCount = 0;
        private byte mWrapsAfterTriggerUp = 1;
        private byte mWrapsAfterTriggerDown = 1;
        private short mXSetPoint = 1200;
        private byte mReserved = 0;
        public int Gain { get { return mGain; } set { mGain = value; } }
        public int Offset { get { return mOffset; } set { mOffset = value; } }
        public int PulsesPerLength { get { return mPulsesPerLength; } set { mPulsesPerLength = value; } }
        public ushort CableDiameter { get { return mCableDiameter; } set { mCableDiameter = value; } }
        public ushort DrumDiameter { get { return mDrumDiameter; } set { mDrumDiameter = value; } }
        public ushort DrumWidth { get { return mDrumWidth; } set { mDrumWidth = value; } }
        public ushort InitialWrapCount { get { return mInitialWrapCount; } set { mInitialWrapCount = value; } }
        public byte WrapsAfterTriggerUp { get { return mWrapsAfterTriggerUp; } set { mWrapsAfterTriggerUp = value; } }
        public byte WrapsAfterTriggerDown { get { return mWrapsAfterTriggerDown; } set { mWrapsAfterTriggerDown = value; } }
        public short XSetPoint { get { return mXSetPoint; } set { mXSetPoint = value; } }
        public byte Reserved { get { return mReserved; } set { mReserved = value; } }
        /// <summary>
        /// Eleven subindices map to the fields in declaration order, from Gain at 1 to Reserved at
        /// 11. Each case catches its own parse error and stores a sentinel, so a bad value still
        /// returns true. The result is false only when the subindex lies outside 1 to 11 or an
        /// exception escapes the switch.
        /// </summary>
        public bool WriteValue(UInt32 subindex, string value)
        {
            try
            {
                switch (subindex)
                {
                    case 1:
                        // Gain, Offset and PulsesPerLength are 32-bit signed, so "3000000000"
                        // overflows and stores -1.
                        try { mGain = Convert.ToInt32(value); }
                        catch { mGain = -1; }
                        break;
                    case 2:
                        try { mOffset = Convert.ToInt32(value); }
                        catch { mOffset = -1; }
                        break;
                    case 3:
                        try { mPulsesPerLength = Convert.ToInt32(value); }
                        catch { mPulsesPerLength = -1; }
                        break;
                    case 4:
                        // The ushort fields use 65535 as the failure value, and a negative string
                        // such as "-3" also overflows to that sentinel.
                        try { mCableDiameter = Convert.ToUInt16(value); }
                        catch { mCableDiameter = 65535; }
                        break;
                    case 5:
                        try { mDrumDiameter = Convert.ToUInt16(value); }
                        catch { mDrumDiameter = 65535; }
                        break;
                    case 6:
                        try { mDrumWidth = Convert.ToUInt16(value); }
                        catch { mDrumWidth = 65535; }
                        break;
                    case 7:
                        try { mInitialWrapCount = Convert.ToUInt16(value); }
                        catch { mInitialWrapCount = 65535; }
                        break;
                    case 8:
                        // The wrap counts are bytes, so a count above 255 cannot be stored and
                        // "300" yields the 255 sentinel.
                        try { mWrapsAfterTriggerUp = Convert.ToByte(value); }
                        catch { mWrapsAfterTriggerUp = 255; }
                        break;
                    case 9:
                        try { mWrapsAfterTriggerDown = Convert.ToByte(value); }
                        catch { mWrapsAfterTriggerDown = 255; }
                        break;
                    case 10:
                        try { mXSetPoint = Convert.ToInt16(value); }
                        catch { mXSetPoint = -1; }
                        break;

                    case 11:
                        // Unlike the other cases, Reserved is parsed in base 16. "1F" stores 31
                        // and "FF" stores 255, while a decimal-looking "10" stores 16. A failure
                        // such as "G1" also gives 255, so "FF" and a bad value look the same.
                        try { mReserved = Convert.ToByte(value, 16); }
                        catch { mReserved = 255; }
                        break;
                    default:
                        return false;

                }
            }
            catch
            {
                return false;
            }
            return true;
        }
    }

    /// <summary>
    /// BucketOpenLength is a short here but an int in SystemInstallationSettings. They are separate
    /// fields, and nothing in this file copies one to the other.
    /// </summary>
    [Serializable]
    public class BucketSettings
    {
        private short mBucketOpenLength = 100;
        private byte mReserved = 0;
        public short BucketOpenLength { get { return mBucketOpenLength; } set { mBucketOpenLength = value; } }
        public byte Reserved { get { return mReserved; } set { mReserved = value; } }
        /// <summary>
        /// Subindex 1 writes BucketOpenLength (-1 on failure) and 2 writes Reserved (255 on
        /// failure); any other subindex returns false without changing anything.
        /// </summary>
        public bool WriteValue(UInt32 subindex, string value)
        {
            switch (subindex)
            {
                case 1:
                    try { mBucketOpenLength = Convert.ToInt16(value); }
                    catch { mBucketOpenLength = -1; }
                    break;
                case 2:
                    try { mReserved = Convert.ToByte(value); }
                    catch { mReserved = 255; }
                    break;
                default:
                    return false;

            }
            return true;
        }
    }

    /// <summary>
    /// There are no initializers, so each field starts at zero. The properties are declared after
    /// WriteValue but act like those in the other settings classes.
    /// </summary>
    [Serializable]
    public class UserFeedbackSettings
    {
        private byte mMode;
        private short mAlarm1LengthPerTick;
        private short mAlarm2;
        private byte mIntensity;
        private byte mReserved;
        /// <summary>
        /// Subindex 1 to 5 map to Mode, Alarm1LengthPerTick, Alarm2, Intensity and Reserved. The
        /// byte fields fall back to 255 and the short fields to -1 on a bad parse.
        /// </summary>
        public bool WriteValue(UInt32 subindex, string value)
        {
            switch (subindex)
            {
                case 1:
                    try { mMode = Convert.ToByte(value); }
                    catch { mMode = 255; }
                    break;
                case 2:
                    try { mAlarm1LengthPerTick = Convert.ToInt16(value); }
                    catch { mAlarm1LengthPerTick = -1; }
                    break;
                case 3:
                    try { mAlarm2 = Convert.ToInt16(value); }
                    catch { mAlarm2 = -1; }
                    break;
                case 4:
                    try { mIntensity = Convert.ToByte(value); }
                    catch { mIntensity = 255; }
                    break;
                case 5:
                    try { mReserved = Convert.ToByte(value); }
                    catch { mReserved = 255; }
                    break;
                default:
                    return false;

            }
            return true;
        }
        public byte Mode { get { return mMode; } set { mMode = value; } }
        public short Alarm1LengthPerTick { get { return mAlarm1LengthPerTick; } set { mAlarm1LengthPerTick = value; } }
        public short Alarm2 { get { return mAlarm2; } set { mAlarm2 = value; } }
        public byte Intensity { get { return mIntensity; } set { mIntensity = value; } }
        public byte Reserved { get { return mReserved; } set { mReserved = value; } }
    }

    /// <summary>
    /// Each instance field starts at zero, and the 17 subindices of WriteValue follow the field
    /// declaration order.
    /// </summary>
    [Serializable]
    public class SystemInstallationSettings
    {
        /// <summary>
        /// index is static and settable, so every instance shares one value and a change is seen by
        /// all of them. Because it is static, serialization of an instance does not carry it.
        /// WriteValue does not read it.
        /// </summary>
        public static UInt32 index = 0x8C0;
        private int mBoomArmLength;
        private int mPressureDepthX;
        private int mPressureDepthY;
        private int mPressureDepthZ;
        private int mHeelPinX;
        private int mHeelPinY;
        private int mHeelPinZ;
        private int mMastLength;
        private ushort mMastAngle;
        private ushort mCableDiameter;
        private ushort mHoldingLineEncoderPulsesPerRevolution;
        private ushort mClosingLineEncoderPulsesPerRevolution;
        private int mBucketOpenLength;
        private ushort mWaterDensity;
        private int mZDeltaOffset;
        private byte mWrapCounterInstalled;
        private byte mReserved;
        public int BoomArmLength { get { return mBoomArmLength; } set { mBoomArmLength = value; } }
        public int PressureDepthX { get { return mPressureDepthX; } set { mPressureDepthX = value; } }
        public int PressureDepthY { get { return mPressureDepthY; } set { mPressureDepthY = value; } }
        public int PressureDepthZ { get { return mPressureDepthZ; } set { mPressureDepthZ = value; } }
        public int HeelPinX { get { return mHeelPinX; } set { mHeelPinX = value; } }
        public int HeelPinY { get { return mHeelPinY; } set { mHeelPinY = value; } }
        public int HeelPinZ { get { return mHeelPinZ; } set { mHeelPinZ = value; } }
        public int MastLength { get { return mMastLength; } set { mMastLength = value; } }
        public ushort MastAngle { get { return mMastAngle; } set { mMastAngle = value; } }
        public ushort CableDiameter { get { return mCableDiameter; } set { mCableDiameter = value; } }
        public ushort HoldingLineEncoderPulsesPerRevolution { get { return mHoldingLineEncoderPulsesPerRevolution; } set { mHoldingLineEncoderPulsesPerRevolution = value; } }
        public ushort ClosingLineEncoderPulsesPerRevolution { get { return mClosingLineEncoderPulsesPerRevolution; } set { mClosingLineEncoderPulsesPerRevolution = value; } }
        public int BucketOpenLength { get { return mBucketOpenLength; } set { mBucketOpenLength = value; } }
        public ushort WaterDensity { get { return mWaterDensity; } set { mWaterDensity = value; } }
        public int ZDeltaOffset { get { return mZDeltaOffset; } set { mZDeltaOffset = value; } }
        public byte WrapCounterInstalled { get { return mWrapCounterInstalled; } set { mWrapCounterInstalled = value; } }
        public byte Reserved { get { return mReserved; } set { mReserved = value; } }
        /// <summary>
        /// Subindex 1 to 8 parse the 32-bit signed lengths and positions, 9 to 12 the unsigned
        /// 16-bit angle, diameter and pulse counts, and 13 to 17 BucketOpenLength, WaterDensity,
        /// ZDeltaOffset, WrapCounterInstalled and Reserved. Sentinels follow the field type: -1 for
        /// int, 65535 for ushort and 255 for byte. A subindex outside 1 to 17 returns false.
        /// </summary>
        public bool WriteValue(UInt32 subindex, string value)
        {
            try
            {
                switch (subindex)
                {
                    case 1:
                        try { mBoomArmLength = Convert.ToInt32(value); }
                        catch { mBoomArmLength = -1; }
                        break;
                    case 2:
                        try { mPressureDepthX = Convert.ToInt32(value); }
                        catch { mPressureDepthX = -1; }
                        break;
                    case 3:
                        try { mPressureDepthY = Convert.ToInt32(value); }
                        catch { mPressureDepthY = -1; }
                        break;
                    case 4:
                        try { mPressureDepthZ = Convert.ToInt32(value); }
                        catch { mPressureDepthZ = -1; }
                        break;
                    case 5:
                        try { mHeelPinX = Convert.ToInt32(value); }
                        catch { mHeelPinX = -1; }
                        break;
                    case 6:
                        try { mHeelPinY = Convert.ToInt32(value); }
                        catch { mHeelPinY = -1; }
                        break;
                    case 7:
                        try { mHeelPinZ = Convert.ToInt32(value); }
                        catch { mHeelPinZ = -1; }
                        break;
                    case 8:
                        try { mMastLength = Convert.ToInt32(value); }
                        catch { mMastLength = -1; }
                        break;
                    case 9:
                        // MastAngle is unsigned, so a negative string such as "-5" overflows and
                        // stores 65535 rather than a negative angle.
                        try { mMastAngle = Convert.ToUInt16(value); }
                        catch { mMastAngle = 65535; }
                        break;
                    case 10:
                        try { mCableDiameter = Convert.ToUInt16(value); }
                        catch { mCableDiameter = 65535; }
                        break;
                    case 11:
                        try { mHoldingLineEncoderPulsesPerRevolution = Convert.ToUInt16(value); }
                        catch { mHoldingLineEncoderPulsesPerRevolution = 65535; }
                        break;
                    case 12:
                        try { mClosingLineEncoderPulsesPerRevolution = Convert.ToUInt16(value); }
                        catch { mClosingLineEncoderPulsesPerRevolution = 65535; }
                        break;
                    case 13:
                        try { mBucketOpenLength = Convert.ToInt32(value); }
                        catch { mBucketOpenLength = -1; }
                        break;
                    case 14:
                        try { mWaterDensity = Convert.ToUInt16(value); }
                        catch { mWaterDensity = 65535; }
                        break;
                    case 15:
                        try { mZDeltaOffset = Convert.ToInt32(value); }
                        catch { mZDeltaOffset = -1; }
                        break;
                    case 16:
                        // WrapCounterInstalled is a byte, not a bool, so "1" and "0" are accepted
                        // but "true" fails and stores 255.
                        try { mWrapCounterInstalled = Convert.ToByte(value); }
                        catch { mWrapCounterInstalled = 255; }
                        break;
                    case 17:
                        // As in CableLengthSettings, Reserved is read as hexadecimal, so "A"
                        // stores 10 and "ZZ" stores the 255 sentinel.
                        try { mReserved = Convert.ToByte(value, 16); }
                        catch { mReserved = 255; }
                        break;
                    default:
                        return false;

                }
            }
            catch
            {
                return false;
            }
            return true;
        }
    }
    /// <summary>
    /// Each group is created once by its field initializer. The get-only properties return the same
    /// object as the public m-prefixed field, so changes made through either one are shared, and a
    /// group can only be replaced by assigning the field. AngleBoomTip, AngleDeck and AngleCrane
    /// are separate AngleSettings instances that each start with NodeID 255. The two cable length
    /// groups likewise start with identical defaults.
    /// </summary>
    [Serializable]
    public class CALCSettings
    {

        //*******************************
        //********CALC SETTINGS**********
        //*******************************
        public EncoderSettings mHoldingLineEncoder = new EncoderSettings();
        public EncoderSettings HoldingLineEncoder { get { return mHoldingLineEncoder; } }
        public EncoderSettings mClosingLineEncoder = new EncoderSettings();
        public EncoderSettings ClosingLineEncoder { get { return mClosingLineEncoder; } }
        public BarameterSettings mBarameter = new BarameterSettings();
        public BarameterSettings Barameter { get { return mBarameter; } }
        public PressureDepthSettings mPressureDepth = new PressureDepthSettings();
        public PressureDepthSettings PressureDepth { get { return mPressureDepth; } }
        public AngleSettings mAngleBoomTip = new AngleSettings();
        public AngleSettings AngleBoomTip { get { return mAngleBoomTip; } }
        public AngleSettings mAngleDeck = new AngleSettings();
        public AngleSettings AngleDeck { get { return mAngleDeck; } }
        public AngleSettings mAngleCrane = new AngleSettings();
        public AngleSettings AngleCrane { get { return mAngleCrane; } }
        public CableLengthSettings mCableLength1 = new CableLengthSettings();
        public CableLengthSettings CableLength1 { get { return mCableLength1; } }
        public CableLengthSettings mCableLength2 = new CableLengthSettings();
        public CableLengthSettings CableLength2 { get { return mCableLength2; } }
        public BucketSettings mBucket = new BucketSettings();
        public BucketSettings Bucket { get { return mBucket; } }
        public UserFeedbackSettings mUserFeedback = new UserFeedbackSettings();
        public UserFeedbackSettings UserFeedback { get { return mUserFeedback; } }
        /// <summary>
        /// This group starts with all fields at zero, since its class sets no initial values.
        /// </summary>
        public SystemInstallationSettings mSystemInstallation = new SystemInstallationSettings();
        public SystemInstallationSettings SystemInstallation { get { return mSystemInstallation; } }
        /// <summary>
        /// RS232 starts with the RS232Settings constructor defaults, including 115200 baud.
        /// </summary>
        public RS232Settings mRS232 = new RS232Settings();
        public RS232Settings RS232 { get { return mRS232; } } 
    }

    /// <summary>
    /// Stores computed results as independent settable values. Nothing here derives one value from
    /// another, so keeping BucketDepth and BucketOpen consistent is up to the code that fills them.
    /// </summary>
    [Serializable]
    public class CALCOutput
    {
        private int mBucketDepth;
        public int BucketDepth { get { return mBucketDepth; } set { mBucketDepth = value; } }

        private bool mBucketOpen;
        public bool BucketOpen { get { return mBucketOpen; } set { mBucketOpen = value; } }

        private short mDeltaCableLength;
        public short DeltaCableLength { get { return mDeltaCableLength; } set { mDeltaCableLength = value; } }

        private int mHoldingLineCableLength;
        public int HoldingLineCableLength { get { return mHoldingLineCableLength; } set { mHoldingLineCableLength = value; } }

        private int mClosingLineCableLength;
        public int ClosingLineCableLength { get { return mClosingLineCableLength; } set { mClosingLineCableLength = value; } }

        private int mFreeBoardDepthOutput;
        public int FreeBoardDepthOutput { get { return mFreeBoardDepthOutput; } set { mFreeBoardDepthOutput = value; } }

        private ushort mBarometer;
        public ushort Barometer { get { return mBarometer; } set { mBarometer = value; } }

        private short mBarometerTemperature;
        public short BarometerTemperature { get { return mBarometerTemperature; } set { mBarometerTemperature = value; } }

        private int mHoldingLineEncoderRaw;
        public int HoldingLineEncoderRaw { get { return mHoldingLineEncoderRaw; } set { mHoldingLineEncoderRaw = value; } }

        private int mClosingLineEncoderRaw;
        public int ClosingLineEncoderRaw { get { return mClosingLineEncoderRaw; } set { mClosingLineEncoderRaw = value; } }

        /// <summary>
        /// The boom tip angles are unsigned while the deck and crane angles are signed, so a
        /// negative boom tip value cannot be stored here without conversion by the writer.
        /// </summary>
        private ushort mAngleBoomTip;
        public ushort AngleBoomTip { get { return mAngleBoomTip; } set { mAngleBoomTip = value; } }

        private ushort mAngleBoomTipLateral;
        public ushort AngleBoomTipLateral { get { return mAngleBoomTipLateral; } set { mAngleBoomTipLateral = value; } }

        private short mAngleDeck;
        public short AngleDeck { get { return mAngleDeck; } set { mAngleDeck = value; } }

        private short mAngleDeckLateral;
        public short AngleDeckLateral { get { return mAngleDeckLateral; } set { mAngleDeckLateral = value; } }

        private short mAngleCrane;
        public short AngleCrane { get { return mAngleCrane; } set { mAngleCrane = value; } }

        private short mAngleCraneLateral;
        public short AngleCraneLateral { get { return mAngleCraneLateral; } set { mAngleCraneLateral = value; } }

        /// <summary>
        /// PressureDepth is a 64-bit unsigned value, wider than the 32-bit PressureDepthC0 and
        /// PressureDepthBC0 in CALCOutputC0.
        /// </summary>
        private ulong mPressureDepth;
        public ulong PressureDepth { get { return mPressureDepth; } set { mPressureDepth = value; } }
    }

    /// <summary>
    /// Holds a second set of integer angle and pressure depth values. Here the deck angles are
    /// unsigned, although AngleDeck in CALCOutput is signed, so the same reading may need a sign
    /// conversion between the two classes.
    /// </summary>
    [Serializable]
    public class CALCOutputC0
    {
        private ushort mAngleBoomTipC0;
        public ushort AngleBoomTipC0 { get { return mAngleBoomTipC0; } set { mAngleBoomTipC0 = value; } }
        private ushort mAngleBoomTipLateralC0;
        public ushort AngleBoomTipLateralC0 { get { return mAngleBoomTipLateralC0; } set { mAngleBoomTipLateralC0 = value; } }
        private ushort mAngleDeckC0;
        public ushort AngleDeckC0 { get { return mAngleDeckC0; } set { mAngleDeckC0 = value; } }
        private ushort mAngleDeckLateralC0;
        public ushort AngleDeckLateralC0 { get { return mAngleDeckLateralC0; } set { mAngleDeckLateralC0 = value; } }
        private short mAngleCraneC0;
        public short AngleCraneC0 { get { return mAngleCraneC0; } set { mAngleCraneC0 = value; } }
        private short mAngleCraneLateralC0;
        public short AngleCraneLateralC0 { get { return mAngleCraneLateralC0; } set { mAngleCraneLateralC0 = value; } }
        private uint mPressureDepthC0;
        public uint PressureDepthC0 { get { return mPressureDepthC0; } set { mPressureDepthC0 = value; } }
        private uint mPressureDepthBC0;
        public uint PressureDepthBC0 { get { return mPressureDepthBC0; } set { mPressureDepthBC0 = value; } }
    }
    /// <summary>
    /// Raw readings use float for angles and temperature, and separate flags record whether each
    /// source is connected. The flags and readings are independent, so a reading can be nonzero
    /// while its flag is false.
    /// </summary>
    [Serializable]
    public class CALCRawOutput
    {
        public bool CraneConnected { get; set; }
        public bool BoomTipConnected { get; set; }
        public bool BargeConnected { get; set; }
        public bool DraftConnected { get; set; }
        float mCraneRoll;
        public float CraneRoll { get { return mCraneRoll; } set { mCraneRoll = value; } }
        float mCranePitch;
        public float CranePitch { get { return mCranePitch; } set { mCranePitch = value; } }
        float mBoomAngle;
        public float BoomAngle { get { return mBoomAngle; } set { mBoomAngle = value; } }
        float mBargeRoll;
        public float BargeRoll { get { return mBargeRoll; } set { mBargeRoll = value; } }
        float mBargePitch;
        public float BargePitch { get { return mBargePitch; } set { mBargePitch = value; } }
        uint mBarometer;
        public uint Barometer { get { return mBarometer; } set { mBarometer = value; } }
        uint mDraft;
        public uint Draft { get { return mDraft; } set { mDraft = value; } }
        float mTemperature;
        public float Temperature { get { return mTemperature; } set { mTemperature = value; } }
    }
    /// <summary>
    /// Holds three connection flags and four float readings. There is no separate flag for each
    /// clam shell axis, only ClamShellConnected.
    /// </summary>
    [Serializable]
    public class CALCRaw2Output
    {
        public bool StickConnected { get; set; }
        public bool BackhoeConnected { get; set; }
        public bool ClamShellConnected { get; set; }
        float mStick;
        public float Stick { get { return mStick; } set { mStick = value; } }
        float mBackhoe;
        public float Backhoe { get { return mBackhoe; } set { mBackhoe = value; } }
        float mClamShell_X;
        public float ClamShell_X { get { return mClamShell_X; } set { mClamShell_X = value; } }
        float mClamShell_Y;
        public float ClamShell_Y { get { return mClamShell_Y; } set { mClamShell_Y = value; } }
    }
    /// <summary>
    /// Pairs a float corrected bucket depth with an open flag; neither value is checked against the
    /// other.
    /// </summary>
    [Serializable]
    public class CALCDAT1Output
    {
        private float mCorrectedBucketDepth;
        public float CorrectedBucketDepth { get { return mCorrectedBucketDepth; } set { mCorrectedBucketDepth = value; } }
        private bool mIsOpen;
        public bool IsOpen { get { return mIsOpen; } set { mIsOpen = value; } }
    }
    /// <summary>
    /// Each line pairs a byte mode with a float uncorrected length. The mode values are not
    /// interpreted in this class.
    /// </summary>
    [Serializable]
    public class CALCDAT2Output
    {
        private float mCorrectedDraft;
        public float CorrectedDraft { get { return mCorrectedDraft; } set { mCorrectedDraft = value; } }
        private byte mHoldingLineMode;
        public byte HoldingLineMode { get { return mHoldingLineMode; } set { mHoldingLineMode = value; } }
        private float mUncorrectedLineLengthHolding;
        public float UncorrectedLineLengthHolding { get { return mUncorrectedLineLengthHolding; } set { mUncorrectedLineLengthHolding = value; } }
        private byte mClosingLineMode;
        public byte ClosingLineMode { get { return mClosingLineMode; } set { mClosingLineMode = value; } }
        private float mUncorrectedLineLengthClosing;
        public float UncorrectedLineLengthClosing { get { return mUncorrectedLineLengthClosing; } set { mUncorrectedLineLengthClosing = value; } }
    }

    /// <summary>
    /// Values are set explicitly from 0 to 4, so their numbers stay fixed if members are reordered.
    /// Status_NotConnected is 0 and is therefore the value of an unassigned ConnectionStatus field.
    /// </summary>
    public enum ConnectionStatus
    {
        Status_NotConnected = 0,
        Status_Connected = 1,
        Status_Disconnected = 2,
        Status_NoCOMPortsFound = 3,
        Status_NoDeviceFound = 4
    };

    /// <summary>
    /// EventHandler delegate for connection status changes
    /// </summary>
    public delegate void ConnectionStatusChangedEventHandler(object sender, ConnectionStatusEventArgs e);
    /// <summary>
    /// Event handler for received data processed messages
    /// </summary>
    public delegate void DataProcessedEventHandler(object sender, DataProcessedEventArgs e);
    /// <summary>
    /// No incoming data traffic
    /// </summary>
    public delegate void NoResponseEventHandler(object sender, NoResponseEventArgs e);

}
