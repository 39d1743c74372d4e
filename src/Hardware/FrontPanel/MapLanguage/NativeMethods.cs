using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace Agilent.Cdf.Api.Hardware.FrontPanel.MapLanguage
{
    /// <summary>
    /// The keyboard layout functions of user32.dll and the key tables the language key maps are
    /// built from.
    /// </summary>
    internal static class NativeMethods
    {
        private const string User32 = "user32.dll";

        /// <summary>
        /// The handle of the US layout: language 0x0409, keyboard 0x0409.
        /// </summary>
        private const int LanguageIdUs = 0x04090409;

        internal enum MapVirtualKeyMapTypes : uint
        {
            /// <summary>
            /// Scan code to virtual key, telling left and right keys apart; an extended scan code
            /// carries 0xE0 or 0xE1 in its high byte.
            /// </summary>
            MAPVK_VSC_TO_VK_EX = 3,
        }

        /// <summary>
        /// Gives the active layout's id as 8 hex digits; the buffer must hold at least 9
        /// characters.
        /// </summary>
        [DllImport(User32, CharSet = CharSet.Unicode)]
        internal static extern bool GetKeyboardLayoutNameW(StringBuilder pwszKLID);

        [DllImport(User32, CharSet = CharSet.Unicode)]
        internal static extern IntPtr LoadKeyboardLayout(string pwszKLID, uint flags);

        [DllImport(User32, CharSet = CharSet.Unicode)]
        internal static extern uint MapVirtualKeyEx(uint uCode, uint uMapType, IntPtr dwhkl);

        /// <summary>
        /// Names the key whose scan code is in bits 16..23 of lParam, in the active layout.
        /// Returns the length of the name, 0 if the key has none.
        /// </summary>
        [DllImport(User32, CharSet = CharSet.Unicode)]
        internal static extern int GetKeyNameText(uint lParam, StringBuilder lpString, int cchSize);

        /// <summary>
        /// The HID keyboard usages 1..0x65 with their IBM PC (set 1) scan codes, 0 where the
        /// usage has none; an extended scan code carries its 0xE0 or 0xE1 prefix in the high byte.
        /// </summary>
        private static readonly object[,] IbmKeyBoard =
        {
            { 0x01, 0x00, "ErrorRollOver" },   { 0x02, 0x00, "POSTFail" },
            { 0x03, 0x00, "ErrorUndefined" },  { 0x04, 0x1E, "a A" },
            { 0x05, 0x30, "b B" },             { 0x06, 0x2E, "c C" },
            { 0x07, 0x20, "d D" },             { 0x08, 0x12, "e E" },
            { 0x09, 0x21, "f F" },             { 0x0A, 0x22, "g G" },
            { 0x0B, 0x23, "h H" },             { 0x0C, 0x17, "i I" },
            { 0x0D, 0x24, "j J" },             { 0x0E, 0x25, "k K" },
            { 0x0F, 0x26, "l L" },             { 0x10, 0x32, "m M" },
            { 0x11, 0x31, "n N" },             { 0x12, 0x18, "o O" },
            { 0x13, 0x19, "p P" },             { 0x14, 0x10, "q Q" },
            { 0x15, 0x13, "r R" },             { 0x16, 0x1F, "s S" },
            { 0x17, 0x14, "t T" },             { 0x18, 0x16, "u U" },
            { 0x19, 0x2F, "v V" },             { 0x1A, 0x11, "w W" },
            { 0x1B, 0x2D, "x X" },             { 0x1C, 0x15, "y Y" },
            { 0x1D, 0x2C, "z Z" },             { 0x1E, 0x02, "1 !" },
            { 0x1F, 0x03, "2 @" },             { 0x20, 0x04, "3 #" },
            { 0x21, 0x05, "4 $" },             { 0x22, 0x06, "5 %" },
            { 0x23, 0x07, "6 ^" },             { 0x24, 0x08, "7 &" },
            { 0x25, 0x09, "8 *" },             { 0x26, 0x0A, "9 (" },
            { 0x27, 0x0B, "0 )" },             { 0x28, 0x1C, "Return" },
            { 0x29, 0x01, "Escape" },          { 0x2A, 0x0E, "Backspace" },
            { 0x2B, 0x0F, "Tab" },             { 0x2C, 0x39, "Space" },
            { 0x2D, 0x0C, "- _" },             { 0x2E, 0x0D, "= +" },
            { 0x2F, 0x1A, "[ {" },             { 0x30, 0x1B, "] }" },
            { 0x31, 0x2B, "\\ |" },            { 0x32, 0x2B, "Non-US # ~" },
            { 0x33, 0x27, "; :" },             { 0x34, 0x28, "' \"" },
            { 0x35, 0x29, "` ~" },             { 0x36, 0x33, ", <" },
            { 0x37, 0x34, ". >" },             { 0x38, 0x35, "/ ?" },
            { 0x39, 0x3A, "Caps Lock" },       { 0x3A, 0x3B, "F1" },
            { 0x3B, 0x3C, "F2" },              { 0x3C, 0x3D, "F3" },
            { 0x3D, 0x3E, "F4" },              { 0x3E, 0x3F, "F5" },
            { 0x3F, 0x40, "F6" },              { 0x40, 0x41, "F7" },
            { 0x41, 0x42, "F8" },              { 0x42, 0x43, "F9" },
            { 0x43, 0x44, "F10" },             { 0x44, 0x57, "F11" },
            { 0x45, 0x58, "F12" },             { 0x46, 0xE037, "Print Screen" },
            { 0x47, 0x46, "Scroll Lock" },     { 0x48, 0xE11D, "Pause" },
            { 0x49, 0xE052, "Insert" },        { 0x4A, 0xE047, "Home" },
            { 0x4B, 0xE049, "Page Up" },       { 0x4C, 0xE053, "Delete" },
            { 0x4D, 0xE04F, "End" },           { 0x4E, 0xE051, "Page Down" },
            { 0x4F, 0xE04D, "Right Arrow" },   { 0x50, 0xE04B, "Left Arrow" },
            { 0x51, 0xE050, "Down Arrow" },    { 0x52, 0xE048, "Up Arrow" },
            { 0x53, 0x45, "Num Lock" },        { 0x54, 0xE035, "Keypad /" },
            { 0x55, 0x37, "Keypad *" },        { 0x56, 0x4A, "Keypad -" },
            { 0x57, 0x4E, "Keypad +" },        { 0x58, 0xE01C, "Keypad Enter" },
            { 0x59, 0x4F, "Keypad 1 End" },    { 0x5A, 0x50, "Keypad 2 Down" },
            { 0x5B, 0x51, "Keypad 3 PageDn" }, { 0x5C, 0x4B, "Keypad 4 Left" },
            { 0x5D, 0x4C, "Keypad 5" },        { 0x5E, 0x4D, "Keypad 6 Right" },
            { 0x5F, 0x47, "Keypad 7 Home" },   { 0x60, 0x48, "Keypad 8 Up" },
            { 0x61, 0x49, "Keypad 9 PageUp" }, { 0x62, 0x52, "Keypad 0 Insert" },
            { 0x63, 0x53, "Keypad . Delete" }, { 0x64, 0x56, "Non-US \\ |" },
            { 0x65, 0xE05D, "Application" },
        };

        /// <summary>
        /// The HID usage table keyed by usage id, 1 up to Count with no gap.
        /// </summary>
        internal static Dictionary<int, HidData> HIDs_IBMKeyBoard()
        {
            Dictionary<int, HidData> hids = new Dictionary<int, HidData>();
            for (int i = 0; i < IbmKeyBoard.GetLength(0); i++)
            {
                HidData hid = new HidData();
                hid.HidKeyCode = (int)IbmKeyBoard[i, 0];
                hid.ScanCode = (int)IbmKeyBoard[i, 1];
                hid.Comment = (string)IbmKeyBoard[i, 2];
                hids.Add(hid.HidKeyCode, hid);
            }
            return hids;
        }

        /// <summary>
        /// Layout names keyed by the lower-case layout id that GetKeyboardLayoutNameW gives.
        /// </summary>
        internal static Dictionary<string, string> KeyboardNamesFromId()
        {
            Dictionary<string, string> names = new Dictionary<string, string>();
            names.Add("00000409", "US");
            names.Add("00000407", "German");
            names.Add("00000807", "Swiss German");
            names.Add("0000040c", "French");
            names.Add("0000080c", "Belgian French");
            names.Add("00000809", "United Kingdom");
            names.Add("00000410", "Italian");
            names.Add("0000040a", "Spanish");
            names.Add("00000411", "Japanese");
            names.Add("00020409", "United States-International");
            return names;
        }

        /// <summary>
        /// The key facts of the US layout.
        /// </summary>
        internal static KeyFacts UsKeys()
        {
            return new KeyFacts(new IntPtr(LanguageIdUs));
        }
    }
}
