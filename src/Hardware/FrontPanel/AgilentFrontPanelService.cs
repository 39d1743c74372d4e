using System;
using System.Diagnostics;
using System.ServiceProcess;
using Agilent.Cdf.Api;
using Agilent.Cdf.Api.Hardware.FrontPanel.MapLanguage;
using Microsoft.Win32;

namespace Agilent.Cdf.Api.Hardware.FrontPanel
{
    #region "Constants"
    #region "KeyMap"
    public enum KeyType
    {
        None,
        Qwerty,
        RowColumn,
        Unique,
        Volume,
    }
    #endregion // KeyMap

    /// <summary>
    ///     Common Agilent Front Panel Specification Constants
    /// </summary>
    public enum CommonFrontPanelSpecification
    {
        /// <summary>
        /// The enum allows duplicate values. CommandSetId and SimulateKey are both 1, so converting
        /// 1 back to a name may return either one.
        /// </summary>
        None                                    = 0,
        CommandSetId                            = 1,
        /// <summary>
        /// At most three keys can be reported as held down at the same time.
        /// </summary>
        MaxKeysDown                             = 3,
        /// <summary>
        /// A 64-byte HID report minus the one byte used by the report ID leaves 63 payload bytes.
        /// </summary>
        DataIOInterfaceOutReportSize            = 64 - 1,
        DataIOInterfaceInReportSize             = 64 - 1,
        AgilentVendorIdentification             = 0x0957,
        AgilentFrontPanelProductIdentification1 = 0x210A,
        AgilentFrontPanelProductIdentification2 = 0x220A,
        EepromSize                              = 8192,
        IdSize                                  = 64,
        /// <summary>
        /// 10 rows by 8 columns gives 80 row/column key positions.
        /// </summary>
        Rows                                    = 10,
        Columns                                 = 8,
        KeyMapSize                              = 243,
        /// <summary>
        /// This is the 243-byte key map padded up to 256.
        /// </summary>
        KeyMapSizeRounded                       = 256,
        KeyMapOffset                            = 13,
        XmlContentSize                          = 256,
        /// <summary>
        /// 0x1ECD is 7885. Adding the rounded 256-byte map ends at 8141, which stays below the
        /// 8192-byte EEPROM size. Moving this address or growing the map must preserve that bound.
        /// </summary>
        KeyMapAddress                           = 0x1ECD,
        UsagePage                               = 0xFFA0,
        /// <summary>
        /// The Simulate* values 1..5 are sub-codes for SimulateFrontPanelActivity. They overlap
        /// other members' values numerically, so Enum.ToString or GetName can return an unexpected
        /// name for them.
        /// </summary>
        SimulateKey                             = 1,
        SimulateRpgSpin                         = 2,
        SimulateMouseXY                         = 3,
        SimulateMouseButtonPress                = 4,
        SimulateMouseWheel                      = 5,
    }

    #region "Commands"

    /// <summary>
    ///     Defines the IO spaces of the Agilent front panel port expander inside the PIC.
    /// </summary>
    public enum IOSpace
    {
        None                          = 0,

        /// <summary>
        ///     This IOSpace is for internal data reads and writes (3 Kbyte).
        /// </summary>
        ExternalDataSpace             = 1,

        /// <summary>
        ///     This IOSpace is for Special Function Register (SFR) reads and writes (512 bytes).
        /// </summary>
        SpecialFunctionRegisterSpace  = 2,
    }

    public enum InReportReason
    {
        None,
        /// <summary>
        /// All input report reasons have the high bit set (0x80..0x84), which keeps them apart from
        /// None (0).
        /// </summary>
        RowColumnKeyPressEvent  = 0x80,
        RpgSpinEvent            = 0x81,
        UniqueEvent             = 0x82,
        CommandResponseEvent    = 0x83,
        RawKeyPressEvent        = 0x84,
    }

    /// <summary>
    ///     Interesting Agilent Front Panel inside Port Expander (Agilent HW PIC)
    ///     registers.
    /// </summary>
    public enum PicCpldRegister
    {
        Control                 = 0x00,
        KeyboardScan            = 0x01,
        Rpg                     = 0x02,
        Audio                   = 0x03,
        Display                 = 0x04,
        Led                     = 0x05,
    }

    /// <summary>
    ///     This is the enumeration for generating lockouts.
    /// </summary>
    public enum Lockout
    {
        /// <summary>
        /// The lockout values are sent as a single byte with SetKeyLockout.
        /// </summary>
        None                    = 0x00,
        AllButLocal             = 0x01,
        All                     = 0x02,
    };


    /// <summary>
    ///     A modifier byte is situated right after the report ID in the 3-byte input or output
    ///     reports. Modifier bits act like the 'ctrl', 'shift', 'function'. While these are
    ///     supplied here graphically as separate keys, they are actually in the same byte.
    ///     So pressing Left Ctrl + Left Shift would look line 0x00000011.
    /// </summary>
    internal enum ModifierByte
    {
        /// <summary>
        /// Each modifier is one bit of a single byte, so modifiers combine with OR: Left Ctrl plus
        /// Left Shift gives 0x01 | 0x02 = 0x03.
        /// </summary>
        None                    = 0x00,
        LeftCtrl                = 0x01,
        LeftShift               = 0x02,
        LeftAlt                 = 0x04,
        LeftGui                 = 0x08,
        RightCtrl               = 0x10,
        RightShift              = 0x20,
        RightAlt                = 0x40,
        RightGui                = 0x80,
    }
    #endregion //Commands

    #region "Command Set 1 Commands"
    /// <summary>
    ///     Command Set 1 Commands that can be sent to the PIC
    /// </summary>
    public enum CommandSetOne
    {
        /// <summary>
        /// Command numbers 1..23 are contiguous, then the numbering jumps to 41 and 42. Sentinel
        /// stays the highest value.
        /// </summary>
        None                    = 0x00,
        GetFirmwareInformation  = 1,
        GetCapabilities         = 2,
        WriteEeprom             = 3,
        ReadEeprom              = 4,
        Reset                   = 5,
        SetKeyLockout           = 6,
        SimulateFrontPanelActivity = 7,
        ExecuteWriteCycle       = 8,
        ExecuteReadCycle        = 9,
        BacklightOn             = 10,
        DisplayIntensity        = 11,
        SetSendRawFrontPanelInput = 12,
        DisplayOn               = 13,
        DisplayRotationZeroDegrees = 14,
        PrintHistory            = 15,
        GetRpgSampleClockPeriod = 16,
        AudioMute               = 17,
        WriteId                 = 18,
        ReadId                  = 19,
        BeginNormalOperation    = 20,
        SetRpgSampleClockPeriod = 21,
        ReadKeyMapInEeprom      = 22,
        ExecuteFirmwareDownloadCode = 23,
        OneClickPerDetent       = 41,
        Sentinel                = 42,
    }
    #endregion CommandSetOne Commands

    #region "Bus Commands"
    /// <summary>
    ///     The command bytes FrontPanelObject sends, under the names it uses; each takes its
    ///     number from CommandSetOne.
    /// </summary>
    internal enum BusCommand : byte
    {
        cmdGetVersion                   = CommandSetOne.GetFirmwareInformation,
        cmdGetCapabilities              = CommandSetOne.GetCapabilities,
        cmdWriteEeprom                  = CommandSetOne.WriteEeprom,
        cmdReadEeprom                   = CommandSetOne.ReadEeprom,
        cmdReset                        = CommandSetOne.Reset,
        cmdKeyLockout                   = CommandSetOne.SetKeyLockout,
        cmdSimulateFrontPanelActivity   = CommandSetOne.SimulateFrontPanelActivity,
        cmdExecuteIO                    = CommandSetOne.ExecuteWriteCycle,
        cmdExecuteReadIO                = CommandSetOne.ExecuteReadCycle,
        cmdBacklightOn                  = CommandSetOne.BacklightOn,
        cmdDisplayIntensity             = CommandSetOne.DisplayIntensity,
        cmdSendRawFrontPanelInput       = CommandSetOne.SetSendRawFrontPanelInput,
        cmdScreenOn                     = CommandSetOne.DisplayOn,
        cmdDisplayRotationZeroDegrees   = CommandSetOne.DisplayRotationZeroDegrees,
        cmdPrintHistory                 = CommandSetOne.PrintHistory,
        cmdGetSampleClockPeriod         = CommandSetOne.GetRpgSampleClockPeriod,
        cmdAudioMute                    = CommandSetOne.AudioMute,
        cmdWriteId                      = CommandSetOne.WriteId,
        cmdReadId                       = CommandSetOne.ReadId,
        cmdBeginNormalOperation         = CommandSetOne.BeginNormalOperation,
        cmdSetSampleClockPeriod         = CommandSetOne.SetRpgSampleClockPeriod,
        cmdLoadKeyMap                   = CommandSetOne.ReadKeyMapInEeprom,
        cmdExecuteDownloadCode          = CommandSetOne.ExecuteFirmwareDownloadCode,
        cmdClicksPerDetent              = CommandSetOne.OneClickPerDetent,
    }
    #endregion // "Bus Commands"

    #region "Enum HResult"
    /// <summary>
    ///     This enumeration contains HRESULT error codes.
    /// </summary>
    internal enum HResult
    {
        S_OK                      = 0x00000000,
        E_FAIL                    = 0x00000001,
        E_POINTER                 = unchecked((int)0x80004003),
        E_HANDLE                  = unchecked((int)0xFFFFFFFE),
        E_NOTIMPL                 = unchecked((int)0xFFFFFFFF),
        E_INVALIDARG              = 0x00000057,
        ERROR_GEN_FAILURE         = 0x0000001F,
    }
    #endregion // Enum HResult

    #region "HID Interfaces"
    internal enum HidInterface
    {
        /// <summary>
        /// These numbers identify the HID interfaces of one device. DataIO carries the 63-byte
        /// command and response reports.
        /// </summary>
        Keyboard                = 0,
        Mouse                   = 1,
        DataIO                  = 2,
    }
    #endregion // "HID interfaces"

    #region "Agilent PIC commands sent to the PIC in an output report"
    /// <summary>
    ///     Agilent PIC commands sent to the PIC in an output report
    /// </summary>
    internal enum PicFrontPanelOpCode : byte
    {
        ReadVersion         = 0x00,
        ReadFlash           = 0x01,
        WriteFlash          = 0x02,
        EraseFlash          = 0x03,
        ReadEepromData      = 0x04,
        WriteEepromData     = 0x05,
        ReadConfiguration   = 0x06,
        WriteConfiguration  = 0x07,
        UpdateLed           = 0x32,
        Reset               = 0xff,
    };
    #endregion // "Agilent PIC commands sent to the PIC in an output report"
    #endregion // "Constants"
}
namespace Agilent.Cdf.Api.Hardware.FrontPanel.MapLanguage
{
    public enum MultipleLanguageSupport
    {
        /// <summary>
        /// FullSupport is 0, so it is the default value of an unset field of this type.
        /// </summary>
        FullSupport                     = 0,
        SupportRequiresFirmware         = 1 ,
        NotSupportedByHardware          = 2,
        NotSupportedByOperatingSystem   = 3,
        NotSupportedUSKeyboardBeenRemoved = 4,
    };
    /// <summary>
    ///     MapManager Debug Log Callback Delegate Prototype Definition
    /// </summary>
    public delegate void LogCallback(int level, string msg);
}
