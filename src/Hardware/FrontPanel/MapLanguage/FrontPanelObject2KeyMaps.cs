/*
 * Extends FrontPanelObject with two key maps in flash for switching the panel's keyboard language.
 * Map 1 serves the US layout; map 2 is rewritten from map 1 by FrontPanelFlashSection.Convert for
 * any other installed language. Every language operation first checks IsMultipleLanguageSupported,
 * which requires the right hardware, a nonzero active-map reading and an installed US input
 * language. It also holds the byte checksum helpers that FrontPanelFlashSection uses.
 */
using System;
using System.Text;
using System.Windows.Forms;

namespace Agilent.Cdf.Api.Hardware.FrontPanel.MapLanguage
{
    public class FrontPanelObject2KeyMaps : FrontPanelObject
    {
        /// <summary>
        /// Compared with InputLanguage.Handle values to recognize the US layout.
        /// </summary>
        private const int LanguageIdUs = 0x04090409;

        /// <summary>
        /// Sums bytes with byte arithmetic, so the total wraps modulo 256.
        /// </summary>
        public static byte CalcChecksum(byte[] section, int startAddress, int numberOfBytes)
        {
            byte checksum = 0;
            for (int i = 0; i < numberOfBytes; i++)
            {
                checksum += section[startAddress + i];
            }
            return checksum;
        }

        /// <summary>
        /// Works only when the correction address lies inside the summed range; the returned
        /// recomputed sum is then 0.
        /// </summary>
        public static byte FixSectionChecksum(byte[] section, int startAddress, int numberOfBytes, int checksumCorrectionAddress)
        {
            section[checksumCorrectionAddress] = 0;
            byte checksumBefore = FrontPanelObject2KeyMaps.CalcChecksum(section, startAddress, numberOfBytes);
            // For example, a sum of 0x37 gives 0xC9, and 0x37 + 0xC9 wraps to 0. A sum of 0 gives
            // 256, which the cast turns into 0.
            byte adjust = (byte)(256 - checksumBefore);
            section[checksumCorrectionAddress] = adjust;
            return FrontPanelObject2KeyMaps.CalcChecksum(section, startAddress, numberOfBytes);
        }

        
        /// <summary>
        /// Returns the value from ReadKeyMapInEeprom; callers compare it to the requested number
        /// and throw IOException on a mismatch.
        /// </summary>
        public int SetActiveKeyMap(int keymapNumber)
        {
            return this.ReadKeyMapInEeprom(keymapNumber);
        }

        /// <summary>
        /// Calls the same method with 3; the result is used as the active map number, and 0 means
        /// the firmware lacks support.
        /// </summary>
        public int GetActiveKeyMap()
        {
            return this.ReadKeyMapInEeprom(3);
        }
        
        /// <summary>
        /// Checks run in order: hardware, firmware, then installed US layout; the first failure
        /// decides the result.
        /// </summary>
        public MultipleLanguageSupport IsMultipleLanguageSupported()
        {
            if (!this.IsMicrochipFrontPanel)
            {
				return MultipleLanguageSupport.NotSupportedByHardware;
            }

            int keyMapNumber = this.GetActiveKeyMap();

            if (keyMapNumber == 0)
            {
				return MultipleLanguageSupport.SupportRequiresFirmware;
            }

			//Verify that the US keyboard layout is installed.
			bool foundUsKeyMap = false;

            // The loop keeps going after a match, but only whether any match exists affects the
            // result.
            foreach (InputLanguage lang1 in InputLanguage.InstalledInputLanguages)
            {
                if (lang1.Handle.ToInt32() == LanguageIdUs)
                {
					foundUsKeyMap = true;
                }
            }

			if(!foundUsKeyMap)
			{
				return MultipleLanguageSupport.NotSupportedUSKeyboardBeenRemoved;
			}

            return MultipleLanguageSupport.FullSupport;
        }

        /// <summary>
        /// Throws NotSupportedException unless support is full; IOException from reading the
        /// section propagates.
        /// </summary>
        public int GetCurrentLanguageHandleValue()
        {
            MultipleLanguageSupport isMultipleLanguageSupported = this.IsMultipleLanguageSupported();
            if (isMultipleLanguageSupported != MultipleLanguageSupport.FullSupport)
            {
                throw new NotSupportedException(string.Format("FrontPanel does not support multiple lanuages [{0}]", isMultipleLanguageSupported));
            }

            int keyMapNumber = this.GetActiveKeyMap();
            FrontPanelFlashSection flashSection;

            try
            {
                flashSection = KeyMapManager.GetFlashSection(this, keyMapNumber);
            }
            catch (System.IO.IOException)
            {
                throw;
            }

            // Applies only when map 1 is active and its stored id is zero.
            if (keyMapNumber == 1 && flashSection.LanguageId == 0x0000)
            {
                // Ensure the default key map has the correct language Id for US
                flashSection.LanguageId = LanguageIdUs;                   
                // Ignore the return value because we do not care if want to write this section but fail. Because it is our best efforts.
                // This is to ensure that all future query of set language will not fail by comparing the first key map.
                KeyMapManager.SetFlashSection(this, keyMapNumber, flashSection);                    
            }

            return flashSection.LanguageId;
        }

        /// <summary>
        /// US selects map 1; a language already stored in map 2 selects map 2; any other language
        /// rewrites map 2 from map 1 and selects it. Unsupported panels and failed activations
        /// throw.
        /// </summary>
        public void SetLanguage(InputLanguage lang)
        {
            MultipleLanguageSupport isMultipleLanguageSupported = this.IsMultipleLanguageSupported();
            if (isMultipleLanguageSupported != MultipleLanguageSupport.FullSupport)
            {
                throw new NotSupportedException(string.Format("FrontPanel does not support multiple lanuages [{0}]", isMultipleLanguageSupported));
            }

            IntPtr inputLanguageHandle = lang.Handle;

            if (inputLanguageHandle.ToInt32() == LanguageIdUs)
            {
                int activeKeyMap1 = this.SetActiveKeyMap(1);
                if (activeKeyMap1 != 1)
                {
                    throw new System.IO.IOException("Failed to set Active Key Map to 1");
                }
                return;
            }

            FrontPanelFlashSection secondFlashSection;

            try
            {
                secondFlashSection = KeyMapManager.GetFlashSection(this, 2);
            }
            catch (System.IO.IOException)
            {
                throw;
            }

            // Reusing a matching map 2 avoids rewriting flash when the language is already
            // present.
            if (inputLanguageHandle.ToInt32() == secondFlashSection.LanguageId)
            {
                int activeKeyMap2 = this.SetActiveKeyMap(2);
                if (activeKeyMap2 != 2)
                {
                    throw new System.IO.IOException("Failed to set Active Key Map to 2");
                }
                return;
            }

            FrontPanelFlashSection firstFlashSection = KeyMapManager.GetFlashSection(this, 1);

            bool conversionResult = FrontPanelFlashSection.Convert(null, firstFlashSection, secondFlashSection, lang);

            // If conversion fails, map 2 is not written to the panel and map 1 becomes active
            // instead, so the panel falls back to US.
            if (!conversionResult)
            {
                int activeKeyMap1 = this.SetActiveKeyMap(1);
                if (activeKeyMap1 != 1)
                {
                    throw new System.IO.IOException("Failed to set Active Key Map to 1");
                }
            }
            else
            {
                // Setting the id again and recalculating keeps the checksum correct before the
                // section is written.
                secondFlashSection.LanguageId = lang.Handle.ToInt32();
                secondFlashSection.RecalculateChecksum();

                KeyMapManager.SetFlashSection(this, 2, secondFlashSection);

                int activeKeyMap2 = this.SetActiveKeyMap(2);
                if (activeKeyMap2 != 2)
                {
                    throw new System.IO.IOException("Failed to set Active Key Map to 2");
                }
            }
        }
    }
}
