/*
 * Holds one 256-byte flash section of a front-panel key map and keeps it self-checksummed: every
 * setter except ChecksumAdjustment recomputes byte 2, so all 256 bytes sum to zero modulo 256.
 * Typed properties map onto fixed offsets: boot modifier, boot key code, checksum byte, a 4-byte
 * language id, 6 reserved bytes and a 243-byte key map. Convert rebuilds a second section's key
 * map for another input language by mapping each key's HID code through virtual keys.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using Agilent.Cdf.Api.Hardware.FrontPanel;

namespace Agilent.Cdf.Api.Hardware.FrontPanel.MapLanguage
{
    /// <summary>
    /// Getters for array fields return copies; only FlashDirect exposes the live buffer.
    /// </summary>
    public class FrontPanelFlashSection
    {
        /// <summary>
        /// Layout: [0] boot modifier, [1] boot key code, [2] checksum adjustment, [3..6] language
        /// id, [7..12] reserved, [13..255] key map.
        /// </summary>
        private byte[] flashData = new byte[256];

        public byte BootHidModifier
        {
            get
            {
                return this.flashData[0];
            }
            set
            {
                this.flashData[0] = value;
                RecalculateChecksum();
            }
        }

        public byte BootHidKeyCode
        {
            get
            {
                return this.flashData[1];
            }
            set
            {
                this.flashData[1] = value;
                RecalculateChecksum();
            }
        }

        /// <summary>
        /// The setter does not recompute the checksum, so a value written here can leave the
        /// section sum nonzero until RecalculateChecksum runs.
        /// </summary>
        public byte ChecksumAdjustment
        {
            get
            {
                return this.flashData[2];
            }
            set
            {
                this.flashData[2] = value;
            }
        }

        /// <summary>
        /// Stored in BitConverter's byte order at offsets 3 to 6.
        /// </summary>
        public Int32 LanguageId
        {
            get
            {
				Int32 langID = BitConverter.ToInt32(this.flashData, 3);
                return langID;
            }
            set
            {
                Array.Copy(BitConverter.GetBytes(value), 0, flashData, 3, 4);
                RecalculateChecksum();
            }
        }

        /// <summary>
        /// The setter reads exactly 6 bytes from value; a shorter array throws, and extra bytes are
        /// ignored.
        /// </summary>
        public byte[] Reserved
        {
            get
            {
                byte[] data = new byte[6];
                Array.Copy(this.flashData, 7, data, 0, data.Length); 
                return data;
            }
            set
            {
                Array.Copy(value, 0, this.flashData, 7, 6);
                RecalculateChecksum();
            }
        }

        /// <summary>
        /// 243 bytes are 3 leading bytes plus 80 entries of 3 bytes (10 rows by 8 columns), the
        /// layout Convert and DumpToString walk.
        /// </summary>
        public byte[] KeyMap
        {
            get
            {
                byte[] data = new byte[243];
                Array.Copy(this.flashData, 13, data, 0, data.Length); 
                return data;
            }
            set
            {
                Array.Copy(value, 0, this.flashData, 13, 243);
                RecalculateChecksum();
            }
        }

        /// <summary>
        /// The setter needs at least 256 bytes and recomputes the checksum afterwards, so any
        /// checksum byte in value is overwritten.
        /// </summary>
        public byte[] Flash
        {
            get
            {
                byte[] data = new byte[256];
                Array.Copy(this.flashData, 0, data, 0, data.Length); 
                return data;
            }
            set
            {
                Array.Copy(value, 0, this.flashData, 0, 256);
                RecalculateChecksum();
            }
        }

        /// <summary>
        /// Returns the live buffer: writes through it change this section without updating the
        /// checksum.
        /// </summary>
        public byte[] FlashDirect
        {
            get
            {
                return this.flashData;
            }
        }

        /// <summary>
        /// Linear search returning the first match, or null when no key has that virtual key.
        /// </summary>
        public static KeyFact FindKeyInfoVirtualKey(List<KeyFact> keys, int virtualKey)
        {
            foreach (KeyFact key in keys)
            {
                if (key.VirtualKey == virtualKey)
                {
                    return key;
                }
            }

            return null;
        }

        /// <summary>
        /// Copies the boot key fields and the key map from section one into section two, stamps
        /// section two with lang's handle, then remaps each key entry. Returns false, without
        /// writing the remapped map, if any key has no counterpart in lang; section two then
        /// already holds section one's map and the new language id.
        /// </summary>
        public static bool Convert(LogCallback logDelegate, FrontPanelFlashSection flashSectionOne, FrontPanelFlashSection flashSectionTwo, InputLanguage lang)
        {
            flashSectionTwo.BootHidModifier = flashSectionOne.BootHidModifier;
            flashSectionTwo.BootHidKeyCode = flashSectionOne.BootHidKeyCode;
            flashSectionTwo.LanguageId = lang.Handle.ToInt32();

            //Copy key map content
            flashSectionTwo.KeyMap = flashSectionOne.KeyMap;

            // Both arrays are copies, so edits to destination reach flashSectionTwo only when it
            // is assigned back at the end.
            byte[] source = flashSectionOne.KeyMap;
            byte[] destination = flashSectionTwo.KeyMap;
            source.CopyTo(destination, 0);

            // Source codes are read as US HID codes and resolved to virtual keys, which are then
            // looked up in the target layout.
            KeyFacts keysetFrom = NativeMethods.UsKeys();
            KeyFacts keysetTo = new KeyFacts(lang.Handle);

            flashSectionTwo.LanguageId = lang.Handle.ToInt32();

            //assume first three bytes to be don't care and will be either copied or auto corrected here
            int index = 3;

            int row, column;
            byte type = 0;
            int keyCodeSource = 0;
            byte keyCodeDestination = 0;
            bool destinationFound;
            bool invalidKeyFound = false;
            
            KeyFact keyFactFrom, keyFactTo, keyFactUs;
            
            for (row = 0; row < 10; row++)
            {
                for (column = 0; column < 8; column++)
                {
                    // Entry k starts at 3 + 3k; for example, row 2, column 5 is entry 21 at index
                    // 66, with its key code at index 68.
                    type = destination[index];

                    destinationFound = false;
                    // Only types 0x01 and 0x81 are remapped; other entries are left untouched.
                    if (type == 0x01 || type == 0x81)
                    {
                        // Key is normal or first press is skipped.
                        keyCodeSource = destination[index + 2];

                        // The lookup goes HID code to virtual key in the US set, then virtual key
                        // to HID code in the target set.
                        keyFactFrom = keysetFrom.FromHidCode(keyCodeSource);
                        keyFactTo = FindKeyInfoVirtualKey(keysetTo.Keys, keyFactFrom.VirtualKey);

                        if (keyFactTo == null)
                        {
                            // look for Us equivalent key
                            if (keyCodeSource == 0x2D) // [ minus ] -> US [ numpad minus ] key
                            {
                                // Fallback for source code 0x2D only: the virtual key of US HID
                                // code 0x56 is tried in the target layout instead.
                                keyFactUs = keysetFrom.FromHidCode(0x56);
                                keyFactTo = FindKeyInfoVirtualKey(keysetTo.Keys, keyFactUs.VirtualKey);
                            }
                        }
                        // An unmatched key sets invalidKeyFound but does not stop the loop, so
                        // every failing key is logged before false is returned.
                        if (keyFactTo == null)
                        {
                            //key has been deleted in new language or is no longer supported in this layout.
                            keyCodeDestination = 0xFF;
                            destinationFound = false;
                            invalidKeyFound = true;
                        }
                        else
                        {
                            keyCodeDestination = (byte)keyFactTo.HidCode;
                            destinationFound = true;
                        }

                        if (destinationFound)
                        {
                            // Only changed codes are written and logged; for example, 0x14 mapped
                            // to 0x04 logs "[2,5]: 14 -> 04".
                            if (keyCodeSource != (byte)keyCodeDestination)
                            {
                                //Key size is the same across language, instead of reordering the key rely on the automatic checksum mechanism
                                destination[index + 2] = (byte)keyCodeDestination;

                                if (logDelegate != null)
                                {
                                    logDelegate.Invoke(0, string.Format("[{0},{1}]: {2:x2} -> {3:x2}", row, column, keyCodeSource, keyCodeDestination));
                                }
                            }
                        }
                        else
                        {
                            if (logDelegate != null)
                            {
                                logDelegate.Invoke(0, string.Format("[{0},{1}]: {2:x2} FAILED to convert", row, column, keyCodeSource));
                            }
                        }
                    }
                    index += 3;
                }
            }

            if (invalidKeyFound)
            {
                if (logDelegate != null)
                {
                    logDelegate.Invoke(0, "InvalidInSecondKeyMap Conversion");
                }
                return false;
            }

            // Assigning through the property recomputes the checksum for the remapped map.
            flashSectionTwo.KeyMap = destination;

            return true;
        }
        
        /// <summary>
        /// Prints the three leading key map bytes, then one line per entry with its row and column
        /// and three bytes in hex.
        /// </summary>
        public string DumpToString()
        {
            StringBuilder sb = new StringBuilder();

            int index = 0;
            sb.AppendFormat("keyMap[0] (reserved): {0:x2} {1:x2} {2:x2}," + Environment.NewLine, this.KeyMap[index], this.KeyMap[index + 1], this.KeyMap[index + 2]);
            index += 3;

            //reconstruct a more human readable section for debugging
            for (int row = 0; row < 10; row++)
            {
                for (int column = 0; column < 8; column++)
                {
                    sb.AppendFormat("r,c:[{0:d},{1:d}] {2:x2} {3:x2} {4:x2}," + Environment.NewLine, row, column, this.KeyMap[index], this.KeyMap[index + 1], this.KeyMap[index + 2]);
                    index += 3;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Zeros byte 2 and sets it so that all 256 bytes sum to zero modulo 256.
        /// </summary>
        public void RecalculateChecksum()
        {
            FrontPanelObject2KeyMaps.FixSectionChecksum(flashData, 0, 256, 2);
        }

    }
}
