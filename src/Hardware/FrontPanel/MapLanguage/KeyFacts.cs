using System;
using System.Collections.Generic;
using System.Text;

namespace Agilent.Cdf.Api.Hardware.FrontPanel.MapLanguage
{
    /// <summary>
    /// KeyFacts
    /// </summary>
    public class KeyFacts
    {
        /// <summary>
        /// Holder of the facts.
        /// </summary>
        private List<KeyFact> keysList;

        /// <summary>
        /// Initializes a new instance of the <see cref="KeyFacts"/> class.
        /// </summary>
        /// <param name="keyboardLanguageId">The keyboard language id.</param>
        /// <param name="keys">List of Key Facts.</param>
        public KeyFacts(string keyboardLanguageId, List<KeyFact> keys)
        {
            KeyboardLanguageId = keyboardLanguageId;
            keysList = keys;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="KeyFacts"/> class.
        /// </summary>
        /// <param name="handleKeyboardLanguage">The handle keyboard language.</param>
        public KeyFacts(IntPtr handleKeyboardLanguage)
        {
            // The id is the handle as 8 lower-case hex digits. For example 0x04090409 gives
            // "04090409".
            KeyboardLanguageId = string.Format("{0:x8}", handleKeyboardLanguage.ToInt32());
            keysList = LoadHidList(handleKeyboardLanguage);
        }

        /// <summary>
        /// Gets or sets the keyboard language id.
        /// </summary>
        /// <value>The keyboard language id.</value>
        public string KeyboardLanguageId { get; set; }

        /// <summary>
        /// Gets the keys.
        /// </summary>
        /// <value>The keys.</value>
        public List<KeyFact> Keys
        {
            get
            {
                return keysList;
            }
        }

        /// <summary>
        /// Get key information from hid code.
        /// </summary>
        /// <param name="hidCode">The hid code.</param>
        /// <returns>The key info</returns>
        public KeyFact FromHidCode(int hidCode)
        {
            // This is a linear scan that returns the first match. A missing code gives null, and
            // callers that use the result directly will fail.
            foreach (KeyFact keyKnowledge in Keys)
            {
                if (keyKnowledge.HidCode == hidCode)
                {
                    return keyKnowledge;
                }
            }
            return null;
        }

        /// <summary>
        /// Get key information from virtual key.
        /// </summary>
        /// <param name="virtualKey">The virtual key.</param>
        /// <returns>The key info</returns>
        public KeyFact FromVirtualKey(int virtualKey)
        {
            foreach (KeyFact keyKnowledge in Keys)
            {
                if (keyKnowledge.VirtualKey == virtualKey)
                {
                    return keyKnowledge;
                }
            }
            return null;
        }

        /// <summary>
        /// Loads the hid list.
        /// </summary>
        /// <param name="klcid">The KLCID.</param>
        /// <returns>List of keyfacts</returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage(
            "Microsoft.Design", 
            "CA1062:Validate arguments of public methods",
            MessageId = "2",
            Justification = "Tool limitation: Microsoft.Windows.Win32.NativeMethods.MapVirtualKeyEx(System.Int32, Microsoft.Windows.Win32.NativeMethods.MapVirtualKeyMapTypes, System.IntPtr)"
            )]
        private static List<KeyFact> LoadHidList(string klcid)
        {
            List<KeyFact> keyStuff = new List<KeyFact>();
            Dictionary<int, HidData> hids = NativeMethods.HIDs_IBMKeyBoard();
            // Loading the layout id with flag 1 (KLF_ACTIVATE) makes it the active layout as a
            // side effect. That matters because GetKeyNameText below reads the active layout, not
            // hkl.
            IntPtr hkl = NativeMethods.LoadKeyboardLayout(klcid, 1);
            StringBuilder sb = new StringBuilder(50);
            // The loop bound is the HID code of the entry keyed by Count, so the table is assumed
            // to be keyed 1..Count. Codes at or above that bound, including that last entry
            // itself, are never visited.
            for (int i = hids[hids.Count].HidKeyCode, k = 0; k < i; k++)
            {
                if (hids.ContainsKey(k))
                {
                    HidData hData = hids[k];
                    //comment this line to remove hid keys which where not mapped in IBM map
                    if (hData.ScanCode > 0)
                    {
                        //get virtual key from scan code
                        uint vk = NativeMethods.MapVirtualKeyEx((uint)hData.ScanCode, (uint)NativeMethods.MapVirtualKeyMapTypes.MAPVK_VSC_TO_VK_EX, hkl);
                        //get key name from scan code
                        uint scanCode = (uint)((hData.ScanCode << 16) + 1);
                        if (NativeMethods.GetKeyNameText(scanCode, sb, 50) > 0)
                        {
                            keyStuff.Add(new KeyFact(hData.HidKeyCode, hData.ScanCode, (int)vk, sb.ToString()));
                        }
                        else
                        {
                            keyStuff.Add(new KeyFact(hData.HidKeyCode, hData.ScanCode, (int)vk, "NoName"));
                        }
                    }
                    else
                    {
                        // Keys with no scan code are kept with zero codes and the name "NULL", so
                        // every HID in range still has an entry.
                        keyStuff.Add(new KeyFact(hData.HidKeyCode, 0, 0, "NULL"));
                    }
                }
            }
            return keyStuff;
        }

        /// <summary>
        /// Loads the hid list.
        /// </summary>
        /// <param name="hkl">The HKL.</param>
        /// <returns>List of KeyFact of current keyboard layout</returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage(
            "Microsoft.Design",
            "CA1062:Validate arguments of public methods",
            MessageId = "2",
            Justification = "Tool limitation: Microsoft.Windows.Win32.NativeMethods.MapVirtualKeyEx(System.Int32, Microsoft.Windows.Win32.NativeMethods.MapVirtualKeyMapTypes, System.IntPtr)"
            )]
        private static List<KeyFact> LoadHidList(IntPtr hkl)
        {
            List<KeyFact> keyStuff = new List<KeyFact>();
            Dictionary<int, HidData> hids = NativeMethods.HIDs_IBMKeyBoard();
            StringBuilder sb = new StringBuilder(50);
            // This has the same bound rule as the string overload: keys are assumed to be
            // 1..Count, and the final HID code is excluded.
            for (int i = hids[hids.Count].HidKeyCode, k = 0; k < i; k++)
            {
                if (hids.ContainsKey(k))
                {
                    HidData hData = hids[k];
                    //comment this line to remove hid keys which where not mapped in IBM map
                    if (hData.ScanCode > 0)
                    {
                        //get virtual key from scan code
                        uint vk = NativeMethods.MapVirtualKeyEx((uint)hData.ScanCode, (uint)NativeMethods.MapVirtualKeyMapTypes.MAPVK_VSC_TO_VK_EX, hkl);
                        //get key name from scan code
                        uint scanCode = (uint)((hData.ScanCode << 16) + 1);
                        if (NativeMethods.GetKeyNameText(scanCode, sb, 50) > 0)
                        {
                            keyStuff.Add(new KeyFact(hData.HidKeyCode, hData.ScanCode, (int)vk, sb.ToString()));
                        }
                        else
                        {
                            keyStuff.Add(new KeyFact(hData.HidKeyCode, hData.ScanCode, (int)vk, "NoName"));
                        }
                    }
                    else
                    {
                        keyStuff.Add(new KeyFact(hData.HidKeyCode, 0, 0, "NULL"));
                    }
                }
            }
            return keyStuff;
        }
    }
}
