/*
 * Declares two enumerations in the CALCAPI namespace: sensor kinds with fixed numeric codes, and
 * categories of processed messages.
 */
using log4net;
using System.Collections.Concurrent;

namespace CALCAPI
{
    #region Enums
    /// <summary>
    /// Codes are set explicitly from 1 to 7, so casting 0 or any number above 7 gives a value with
    /// no named member.
    /// </summary>
    public enum SensorType
    {
        BoomTip_Sensor = 1,
        Barge_Sensor = 2,
        Crane_Sensor = 3,
        Draft_Sensor = 4,
        Stick_Sensor = 5,
        BackHoe_Sensor = 6,
        ClamShell_Sensor = 7,
    }
    /// <summary>
    /// Members take implicit values counting from zero (Type_Init 0, Type_RAW 16), so inserting or
    /// reordering entries shifts every later number.
    /// </summary>
    public enum ProcessedMessageType
    {
        Type_Init,
        Type_Unknown,
        Type_EnterProgramMode,
        Type_ExitProgramMode,
        Type_Settings,
        Type_SetPointZero1,
        Type_SetPointZero2,
        Type_SetPointPosition1,
        Type_SetPointPosition2,
        /// <summary>
        /// These seven entries follow SensorType's order, so each value is the sensor's code plus 8
        /// (BoomTip 1 gives 9).
        /// </summary>
        Type_CANOpen_ConfirmBoomtip,
        Type_CANOpen_ConfirmBarge,
        Type_CANOpen_ConfirmCrane,
        Type_CANOpen_ConfirmDraft,
        Type_CANOpen_ConfirmStick,
        Type_CANOpen_ConfirmBackhoe,
        Type_CANOpen_ConfirmClamshell,
        Type_RAW,
        Type_RAW2,
        Type_DAT,
        Type_DAT2,
        Type_Index,
        Type_BucketDepth,
        Type_Encoder1,
        Type_Encoder2,
        Type_Barameter,
        Type_PressureDepth,
        Type_AngleBoomTip,
        Type_AngleDeck,
        Type_AngleCrane,
        Type_CableLength1,
        Type_CableLength2,
        Type_BucketSettings,
        Type_RS232Settings,
        Type_SensorSettings,
        Type_UserFeedback,
        Type_InvalidCommand,
        Type_NoResponse,
    }
    #endregion

}
