using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace Agilent.Cdf.Api.Hardware.FrontPanel.MapLanguage
{
    /// <summary>
    /// Agilent Key Map Manager
    /// </summary>
    public class KeyMapManager
    {
        /// <summary>
        /// Cached keyboard names.
        /// </summary>
        private static Dictionary<int, string> cachedKeyBoardNames = null;

        /// <summary>
        /// Coached keyboard LayoutNames
        /// </summary>
        private static Dictionary<int, string> cachedLayoutNames = null;

        /// <summary>
        /// The Front Panel Keys collection.
        /// </summary>
        private List<FrontPanelKey> frontPanelKeys = new List<FrontPanelKey>();
        
        /// <summary>
        /// Initializes a new instance of the <see cref="KeyMapManager"/> class.
        /// </summary>
        public KeyMapManager()
        {
        }
        
        /// <summary>
        /// Gets the H ds.
        /// </summary>
        /// <value>The H ds.</value>
        public static Dictionary<int, HidData> HIDs
        {
            get
            {
                return NativeMethods.HIDs_IBMKeyBoard();
            }
        }

        /// <summary>
        /// Gets the US keys.
        /// </summary>
        /// <value>The US keys.</value>
        public static KeyFacts USKeys
        {
            get
            {
                return NativeMethods.UsKeys();
            }
        }

        /// <summary>
        /// Preloads the initialize.
        /// </summary>
        public static void PreloadInitialize()
        {
            // Fills the static name cache for every installed language, so later calls skip
            // switching the input language.
            foreach (InputLanguage lang in InputLanguage.InstalledInputLanguages)
            {
                string keyBoardName = string.Empty;
                string keyBoardLayoutName = string.Empty;
                LoadNames(lang, ref keyBoardName, ref keyBoardLayoutName);
            }
        }

        /// <summary>
        /// Gets or sets the key map EN.
        /// </summary>
        /// <value>The key map EN.</value>
        public byte[] KeyMapEN { get; set; }
        
        /// <summary>
        /// Gets the front panel keys.
        /// </summary>
        /// <value>The front panel keys.</value>
        public List<FrontPanelKey> FrontPanelKeys
        {
            get
            {
                return frontPanelKeys;
            }
        }

        /// <summary>
        /// Gets or sets the non US keys.
        /// </summary>
        /// <value>The non US keys.</value>
        public KeyFacts NonUSKeys { get; set; }
        
        /// <summary>
        /// Gets or sets the language used.
        /// </summary>
        /// <value>The language used.</value>
        public InputLanguage LanguageUsed { get; set; }

        /// <summary>
        /// Loads the key map.
        /// </summary>
        /// <param name="xmlKeyMapFileName">Name of the XML key map file.</param>
        /// <param name="xmlSchemaFileName">Name of the XML schema file.</param>
        /// <param name="language">The language.</param>
        public void LoadKeyMap(string xmlKeyMapFileName, string xmlSchemaFileName, InputLanguage language)
        {
            LanguageUsed = language;
            InputLanguage saveCurrentInputLangue = InputLanguage.CurrentInputLanguage;
            // KeyFacts reads key names from the current input language, so the language is
            // switched in only for that call.
            InputLanguage.CurrentInputLanguage = language;
            NonUSKeys = new KeyFacts(this.LanguageUsed.Handle);
            InputLanguage.CurrentInputLanguage = saveCurrentInputLangue;
            FrontPanelXmlReader fpReader = new FrontPanelXmlReader(xmlKeyMapFileName, xmlSchemaFileName);
            // A failed validation is only logged, and loading goes on with whatever keys the
            // reader returns.
            if (fpReader.ValidateXmlFile() == false)
                Console.WriteLine(@"ValidateXmlFile failed [{0}] ConstructDesiredKeyMap", xmlKeyMapFileName);
            AgilentFrontPanelKey[] keys = fpReader.GetKeys();
            try
            {
                KeyMapEN = fpReader.ConstructDesiredKeyMap(keys);
            }
            catch (Exception ex)
            {
                Console.WriteLine(@"Error[{0}] ConstructDesiredKeyMap", ex.Message.ToString());
                throw;
            }

            LoadFpKeys(keys);
        }
        
        /// <summary>
        /// Gets the flash section.
        /// </summary>
        /// <param name="fp">The fp.</param>
        /// <param name="keyMapIndex">Index of the key map.</param>
        /// <returns>Front panel flash section.</returns>
        /// <exception cref="System.ArgumentNullException">FrontPanel Object is null</exception>
        /// <exception cref="System.ArgumentOutOfRangeException">keyMapIndex;Needs to be 1 or 2</exception>
        /// <exception cref="System.IO.IOException"></exception>
        public static FrontPanelFlashSection GetFlashSection(FrontPanelObject2KeyMaps fp, int keyMapIndex)
        {
            if (fp == null)
            {
                throw new ArgumentNullException("fp");
            }

            if (keyMapIndex != 1 && keyMapIndex != 2)
            {
                throw new ArgumentOutOfRangeException("keyMapIndex", "Needs to be 1 or 2");
            }

            const int sectionSize = 256;
            FrontPanelFlashSection fpfs = new FrontPanelFlashSection();
            // Map 1 sits at XmlContentAddress and map 2 in the 256-byte section just below it. For
            // example 0x0800 gives 0x0700 for map 2.
            int addr = fp.XmlContentAddress;
            if (keyMapIndex == 2)
            {
                addr -= sectionSize;
            }

            if (!fp.ReadEeprom(fpfs.FlashDirect, addr, sectionSize))
            {
                // GetLastWin32Error is only meaningful if ReadEeprom set the last error through
                // interop.
                string errmsg = string.Format("ReadEeprom Keymap {0} FAILED :Addr [0x{1:x4}] error [{2}]", keyMapIndex, addr, Marshal.GetLastWin32Error());
                throw new IOException(errmsg);
            }
            return fpfs;
        }

        /// <summary>
        /// Sets the flash section.
        /// </summary>
        /// <param name="fp">The fp.</param>
        /// <param name="keyMapIndex">Index of the key map.</param>
        /// <param name="frontPanelFlashSection">The front panel flash section.</param>
        /// <returns>setflashsection success fail</returns>
        /// <exception cref="System.ArgumentNullException">FrontPanel Object is null</exception>
        /// <exception cref="System.ArgumentOutOfRangeException">keyMapIndex;Needs to be 1 or 2</exception>
        /// <exception cref="System.IO.IOException"></exception>
        public static bool SetFlashSection(FrontPanelObject2KeyMaps fp, int keyMapIndex, FrontPanelFlashSection frontPanelFlashSection)
        {
            if (fp == null)
            {
                throw new ArgumentNullException("fp");
            }

            if (keyMapIndex != 1 && keyMapIndex != 2)
            {
                throw new ArgumentOutOfRangeException("keyMapIndex", "Needs to be 1 or 2");
            }

            int addr = fp.XmlContentAddress;
            if (keyMapIndex == 2)
            {
                addr -= 256;
            }

            // The checksum is recomputed just before writing, so later edits to the section are
            // always covered. A null section throws here rather than ArgumentNullException.
            frontPanelFlashSection.RecalculateChecksum();
            if (!fp.WriteEeprom(frontPanelFlashSection.FlashDirect, addr, 256))
            {
                string errmsg = string.Format("WriteEeprom Keymap {0} FAILED :Addr [0x{1:x4}] error [{2}]", keyMapIndex, addr, Marshal.GetLastWin32Error());
                throw new IOException(errmsg);
            }
            return true;
        }

        /// <summary>
        /// Languages the and keyboard name.
        /// </summary>
        /// <param name="langHandelValue">The lang handel value.</param>
        /// <returns>string representing langs and keyboard</returns>
        public static string LanguageAndKeyboardName(int langHandelValue)
        {
            // Zero means no language, and it gives an empty string, as an unmatched handle does.
            if (langHandelValue == 0)
                return string.Empty;
            foreach (InputLanguage lang in InputLanguage.InstalledInputLanguages)
            {
                if (lang.Handle.ToInt32() == langHandelValue)
                {
                    return LanguageAndKeyboardName(lang);
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Languages the and keyboard name.
        /// </summary>
        /// <param name="lang">The lang.</param>
        /// <returns>String representing lang and keyboard</returns>
        public static string LanguageAndKeyboardName(InputLanguage lang)
        {
            // separate out language from keyboard layout in the language handle

            int langHandleValue = lang.Handle.ToInt32();

            // get handle language
            int handleLanguage = langHandleValue & 0xFFFF;

            CultureInfo handleLanguageCI = CultureInfo.GetCultureInfo(handleLanguage);

            // get kb name
            string keyBoardName = string.Empty;
            string keyBoardLayoutName = string.Empty;
            LoadNames(lang, ref keyBoardName, ref keyBoardLayoutName);

            StringBuilder sb = new StringBuilder();
            // Gives text such as "EN-US ". It must stay in step with InputLanguageHelper.ToString.
            sb.AppendFormat("{0}-", handleLanguageCI.TwoLetterISOLanguageName.ToUpper());
            sb.AppendFormat("{0} ", keyBoardLayoutName);
            return sb.ToString();
        }

        /// <summary>
        /// Loads the names.
        /// </summary>
        /// <param name="lang">The lang.</param>
        /// <param name="keyBoardName">Name of the key board.</param>
        /// <param name="keyBoardLayoutName">Name of the key board layout.</param>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Security", "CA2116:AptcaMethodsShouldOnlyCallAptcaMethods", Justification = "Not called by client Code.")]
        private static void LoadNames(InputLanguage lang, ref string keyBoardName, ref string keyBoardLayoutName)
        {
            if (cachedKeyBoardNames == null)
            {
                cachedKeyBoardNames = new Dictionary<int, string>();
                cachedLayoutNames = new Dictionary<int, string>();
                // This handle is preset with "EN"/"US" so that it never needs the input language
                // to be switched or looked up.
                cachedKeyBoardNames[67699721] = "EN";
                cachedLayoutNames[67699721] = "US";

            }

            // The static caches are not synchronized, so concurrent callers can race on first use.
            if (cachedKeyBoardNames.Keys.Contains(lang.Handle.ToInt32()))
            {
                keyBoardName = cachedKeyBoardNames[lang.Handle.ToInt32()];
                keyBoardLayoutName = cachedLayoutNames[lang.Handle.ToInt32()];
                return;
            }

            InputLanguage presentLanguage = InputLanguage.CurrentInputLanguage;
            InputLanguage.CurrentInputLanguage = lang;
            //use a buffer at least 9 characters long 
            StringBuilder sb = new StringBuilder(40);
            NativeMethods.GetKeyboardLayoutNameW(sb);
            keyBoardName = sb.ToString();
            InputLanguage.CurrentInputLanguage = presentLanguage;
            // An id not found in the table throws before anything is cached.
            keyBoardLayoutName = NativeMethods.KeyboardNamesFromId()[keyBoardName.ToLower()];
            cachedKeyBoardNames[lang.Handle.ToInt32()] = keyBoardName;
            cachedLayoutNames[lang.Handle.ToInt32()] = keyBoardLayoutName;
        }

        /// <summary>
        /// Adds the info.
        /// </summary>
        /// <param name="msg">The MSG.</param>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "Not called by client Code.")]
        private static void AddInfo(string msg)
        {
            Console.WriteLine(msg);
        }

        /// <summary>
        /// Finds the key info.
        /// </summary>
        /// <param name="keys">The keys.</param>
        /// <param name="virtualKey">The virtual key.</param>
        /// <returns>Keyfact</returns>
        public static KeyFact FindKeyInfoVirtualKey(List<KeyFact> keys, int virtualKey)
        {
            foreach (KeyFact keyKnowledge in keys)
            {
                if (keyKnowledge.VirtualKey == virtualKey)
                {
                    return keyKnowledge;
                }
            }
            return null;
        }   
        
        /// <summary>
        /// Finds the key info.
        /// </summary>
        /// <param name="keys">The keys.</param>
        /// <param name="hidCode">The hid code.</param>
        /// <returns>keyfact</returns>
        private static KeyFact FindKeyInfo(List<KeyFact> keys, int hidCode)
        {
            foreach (KeyFact keyKnowledge in keys)
            {
                if (keyKnowledge.HidCode == hidCode)
                {
                    return keyKnowledge;
                }
            }
            return null;
        }

        /// <summary>
        /// Loads the fp keys.
        /// </summary>
        /// <param name="keys">The keys.</param>
        private void LoadFpKeys(AgilentFrontPanelKey[] keys)
        {
            frontPanelKeys = new List<FrontPanelKey>();
            foreach (AgilentFrontPanelKey akey in keys)
            {
                if (akey == null)
                    continue;
                QwertyKey key = akey as QwertyKey;
                if (key == null)
                {
                    continue;
                }

                FrontPanelKey fpKey = new FrontPanelKey();
                // Index is 1-based with 8 columns per row. For example row 2, column 3 gives 20.
                fpKey.Index = 1 + (akey.Row * 8) + akey.Column;
                fpKey.Row = akey.Row;
                fpKey.Column = akey.Column;
                fpKey.Label = akey.ButtonLabel;
                fpKey.KeyType = 1; // QwertyKeyType
                fpKey.HidModifier = key.HidModifier;
                fpKey.HidKeyCode = key.HidKeyCode;
                // A HID code missing from the US set gives a null KeyFact, and no counterpart.
                fpKey.KeyFact = USKeys.FromHidCode(fpKey.HidKeyCode);
                fpKey.KeyFactSecondKeyMap = NonUSKeys.FromHidCode(fpKey.HidKeyCode);
                // The second map is matched by the US virtual key, not by HID, so a key that moves
                // position in another layout still maps to the same character key.
                KeyFact keyFactSecondKeyMap = fpKey.KeyFact == null ? null : KeyMapManager.FindKeyInfoVirtualKey(NonUSKeys.Keys, fpKey.KeyFact.VirtualKey);
                // If the HID 0x2D virtual key is absent, the virtual key of HID 0x56 is tried
                // instead.
                if (null == keyFactSecondKeyMap && fpKey.HidKeyCode == 0x2D)
                {
                    KeyFact keyInfoUS;
                    keyInfoUS = USKeys.FromHidCode(0x56);
                    keyFactSecondKeyMap = KeyMapManager.FindKeyInfoVirtualKey(NonUSKeys.Keys, keyInfoUS.VirtualKey);
                }
                if (keyFactSecondKeyMap == null)
                {
                    // -1 marks a key with no counterpart in the second layout.
                    fpKey.HidKeyCodeSecondKeyMap = -1;
                    fpKey.InvalidInSecondKeyMap = true;
                }
                else
                {
                    fpKey.HidKeyCodeSecondKeyMap = keyFactSecondKeyMap.HidCode;
                    fpKey.InvalidInSecondKeyMap = false;
                }
                FrontPanelKeys.Add(fpKey);
            }
        }

        /// <summary>
        /// Loads the fp keys with the specified keyboardlanguageid
        /// </summary>
        /// <param name="keys">The keys.</param>
        /// <param name="keyBoardLanguageId">Keyboard language ID</param>
        [System.Diagnostics.CodeAnalysis.SuppressMessage(
            "Microsoft.Maintainability",
            "CA1502:AvoidExcessiveComplexity",
            Justification = "Message handling is inherently complex at the lowest level - OS interface.")
        ]
        private void LoadFpKeys(AgilentFrontPanelKey[] keys, string keyBoardLanguageId)
        {
            // This overload does not use the keyboard language id apart from reading its length,
            // which throws on null.
            int lenkeyBoardLanguageIdLength = keyBoardLanguageId.Length;
            frontPanelKeys = new List<FrontPanelKey>();
            foreach (AgilentFrontPanelKey akey in keys)
            {
                if (akey == null)
                    continue;
                QwertyKey key = akey as QwertyKey;
                if (key == null)
                {
                    continue;
                }

                FrontPanelKey fpKey = new FrontPanelKey();
                fpKey.Index = 1 + (akey.Row * 8) + akey.Column;
                fpKey.Row = akey.Row;
                fpKey.Column = akey.Column;
                fpKey.Label = akey.ButtonLabel;
                fpKey.KeyType = 1; // QwertyKeyType
                fpKey.HidModifier = key.HidModifier;
                fpKey.HidKeyCode = key.HidKeyCode;
                fpKey.KeyFact = USKeys.FromHidCode(fpKey.HidKeyCode);
                fpKey.KeyFactSecondKeyMap = NonUSKeys.FromHidCode(fpKey.HidKeyCode);

                KeyFact keyFactSecondKeyMap = fpKey.KeyFact == null ? null :
                    KeyMapManager.FindKeyInfoVirtualKey(
                    NonUSKeys.Keys, fpKey.KeyFact.VirtualKey);
                if (null == keyFactSecondKeyMap && fpKey.HidKeyCode == 0x2D)
                {
                    KeyFact keyInfoUS;
                    keyInfoUS = USKeys.FromHidCode(0x56);
                    keyFactSecondKeyMap = 
                        KeyMapManager.FindKeyInfoVirtualKey(
                        NonUSKeys.Keys,
                        keyInfoUS.VirtualKey);
                }

                if (keyFactSecondKeyMap == null)
                {
                    fpKey.HidKeyCodeSecondKeyMap = -1;
                    fpKey.InvalidInSecondKeyMap = true;
                }
                else
                {
                    fpKey.HidKeyCodeSecondKeyMap = keyFactSecondKeyMap.HidCode;
                    fpKey.InvalidInSecondKeyMap = false;
                }
              
                // Logs every key whose HID code differs between the US map and the second map,
                // including ones marked -1.
                if (fpKey.HidKeyCode != fpKey.HidKeyCodeSecondKeyMap)
                {
                    AddInfo("CHANGE HIDCode  us[" + fpKey.HidKeyCode +
                        "] non[" + fpKey.HidKeyCodeSecondKeyMap + "]");
                }
                FrontPanelKeys.Add(fpKey);
            }
        }
    }
}
