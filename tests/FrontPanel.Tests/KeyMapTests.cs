/*
 * Checks the layout-dependent key data: KeyFacts tables for the US and German layouts, and
 * KeyMapManager's shared tables. It also checks how the XML key map loads into a US map plus a
 * second map for the current language, and the 256-byte flash sections that hold each map on a
 * two-key-map panel. The current language is chosen through FP_STUB_KEYBOARD_LAYOUT inside using
 * blocks, so it holds only for the asserts within them. Expected maps always come from the shipped
 * XML through DesiredKeyMap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Agilent.Cdf.Api.Hardware.FrontPanel;
using Agilent.Cdf.Api.Hardware.FrontPanel.MapLanguage;
using Xunit;

namespace FrontPanel.Tests
{
    /// <summary>
    /// Key maps per keyboard language. Mono's only input language has handle 0, so it stands for
    /// the stand-in's current layout, which FP_STUB_KEYBOARD_LAYOUT chooses.
    /// </summary>
    public class KeyMapTests
    {
        /// <summary>
        /// In a flash section the German handle is stored little-endian as the bytes 07 04 07 04,
        /// as the offset test shows.
        /// </summary>
        const int Us = 0x04090409, German = 0x04070407;
        /// <summary>
        /// 0x1C is also the 28 that the changed XML replaces further down.
        /// </summary>
        const int HidY = 0x1C, HidZ = 0x1D, HidMinus = 0x2D, HidSlash = 0x38;

        static Settings GermanLayout()
        {
            return new Settings("FP_STUB_KEYBOARD_LAYOUT", "00000407");
        }

        static byte[] DesiredKeyMap()
        {
            FrontPanelXmlReader reader = XmlConfigurationTests.Shipped();
            return reader.ConstructDesiredKeyMap(reader.GetKeys());
        }

        [Fact]
        public void KeyFactsDifferWhereTheLayoutsDo()
        {
            using (GermanLayout())
            {
                KeyFacts us = new KeyFacts(new IntPtr(Us));
                KeyFacts german = new KeyFacts(new IntPtr(German));
                Assert.Equal("04070407", german.KeyboardLanguageId);
                Assert.Equal(100, german.Keys.Count);
                // The HID codes for Y and Z give swapped virtual keys on the two layouts, while
                // HID 4 gives A on both.
                Assert.Equal(new[] { 'Y', 'Z', 'A' }, new[] { HidY, HidZ, 4 }.Select(h => (char)us.FromHidCode(h).VirtualKey));
                Assert.Equal(new[] { 'Z', 'Y', 'A' }, new[] { HidY, HidZ, 4 }.Select(h => (char)german.FromHidCode(h).VirtualKey));
                Assert.Equal(0xBD, us.FromHidCode(HidMinus).VirtualKey);
                Assert.Equal(0xDB, german.FromHidCode(HidMinus).VirtualKey);
                // The lookup also runs backwards: on the German layout, 0xBD, the virtual key of
                // US minus, comes from the HID slash key.
                Assert.Equal(HidSlash, german.FromVirtualKey(0xBD).HidCode);
                // names come from the current layout, as the comments of KeyFacts say
                Assert.Equal("ß", us.FromHidCode(HidMinus).KeyName);
                Assert.Equal("NULL", german.FromHidCode(1).KeyName);
                Assert.Equal("y Y", german.FromHidCode(HidY).GetIBMComment);
            }
        }

        [Fact]
        public void KeyMapManagerServesTheTablesAndPreloads()
        {
            Dictionary<int, HidData> hids = KeyMapManager.HIDs;
            // HID codes are numbered from 1 without gaps, so the dictionary keys equal 1..Count.
            Assert.Equal(Enumerable.Range(1, hids.Count), hids.Keys);
            Assert.Equal(0x15, hids[HidY].ScanCode);
            Assert.Equal(0xE048, hids[0x52].ScanCode);
            KeyFacts us = KeyMapManager.USKeys;
            Assert.Equal("04090409", us.KeyboardLanguageId);
            Assert.Equal(0x26, us.FromHidCode(0x52).VirtualKey);
            using (GermanLayout())
            {
                KeyMapManager.PreloadInitialize();
            }
            Assert.Equal(string.Empty, KeyMapManager.LanguageAndKeyboardName(0));
        }

        [Fact]
        public void LoadsTheKeyMapForTheCurrentLanguage()
        {
            using (GermanLayout())
            {
                KeyMapManager manager = new KeyMapManager();
                manager.LoadKeyMap(XmlConfigurationTests.ConfigFile, XmlConfigurationTests.SchemaFile, InputLanguage.CurrentInputLanguage);
                // KeyMapEN stays the US map whatever the current language, equal to what
                // ConstructDesiredKeyMap builds from the same XML.
                Assert.Equal(DesiredKeyMap(), manager.KeyMapEN);
                Dictionary<string, FrontPanelKey> keys = manager.FrontPanelKeys.ToDictionary(k => k.Label);
                Assert.Equal(new[] { "Y", "Z", "-", "Enter", "Launch" }, keys.Keys);
                // The second map holds each key's HID code on the current layout. German swaps Y
                // and Z and moves minus to the HID slash key, which is marked DIFF; Enter keeps
                // its code.
                Assert.Equal(HidZ, keys["Y"].HidKeyCodeSecondKeyMap);
                Assert.Equal(HidY, keys["Z"].HidKeyCodeSecondKeyMap);
                Assert.Equal(HidSlash, keys["-"].HidKeyCodeSecondKeyMap);
                Assert.Equal("DIFF", keys["-"].Different);
                Assert.Equal(keys["Enter"].HidKeyCode, keys["Enter"].HidKeyCodeSecondKeyMap);
                Assert.Equal(26, keys["Launch"].Index);

                // a HID code the US layout lacks has no counterpart
                manager.LoadKeyMap(XmlConfigurationTests.ChangedFile("<hidKeycode>28</hidKeycode>", "<hidKeycode>135</hidKeycode>"),
                                   XmlConfigurationTests.SchemaFile, InputLanguage.CurrentInputLanguage);
                Assert.True(manager.FrontPanelKeys.Single(k => k.Label == "Y").InvalidInSecondKeyMap);
                // With the SendRpgViaMouse element removed, LoadKeyMap throws ArgumentException.
                Assert.Throws<ArgumentException>(() => manager.LoadKeyMap(
                    XmlConfigurationTests.ChangedFile("<SendRpgViaMouse>true</SendRpgViaMouse>", ""),
                    XmlConfigurationTests.SchemaFile, InputLanguage.CurrentInputLanguage));
            }
        }

        [Fact]
        public void FlashSectionsAreWrittenAndReadOnThePanel()
        {
            Panel.With(() => new FrontPanelObject2KeyMaps(), fp =>
            {
                FrontPanelFlashSection two = new FrontPanelFlashSection();
                two.KeyMap = DesiredKeyMap();
                two.LanguageId = German;
                two.FlashDirect[2] = 0;
                // Section 2 occupies the 256 bytes just below XmlContentAddress and is written so
                // that its byte sum is zero.
                Assert.True(KeyMapManager.SetFlashSection(fp, 2, two));
                byte[] eeprom = new byte[256];
                Assert.True(fp.ReadEeprom(eeprom, fp.XmlContentAddress - 256, 256));
                Assert.Equal(two.Flash, eeprom);
                Assert.Equal(0, FrontPanelObject2KeyMaps.CalcChecksum(eeprom, 0, 256));

                Assert.Equal(two.Flash, KeyMapManager.GetFlashSection(fp, 2).Flash);
                // Section 1 starts at XmlContentAddress, so two raw bytes written there become its
                // boot modifier and boot HID key code.
                Assert.True(fp.WriteEeprom(new byte[] { 5, 0x45 }, fp.XmlContentAddress, 2));
                Assert.Equal(0x45, KeyMapManager.GetFlashSection(fp, 1).BootHidKeyCode);
                // Only section numbers 1 and 2 are accepted.
                Assert.Throws<ArgumentOutOfRangeException>(() => KeyMapManager.GetFlashSection(fp, 3));
                Assert.Throws<ArgumentOutOfRangeException>(() => KeyMapManager.SetFlashSection(fp, 0, two));
                Assert.Throws<ArgumentNullException>(() => KeyMapManager.GetFlashSection(null, 1));
            });
        }

        [Fact]
        public void FlashSectionFieldsLandAtTheirOffsetsAndKeepTheChecksum()
        {
            FrontPanelFlashSection section = new FrontPanelFlashSection();
            section.BootHidModifier = 5;
            section.BootHidKeyCode = 0x45;
            section.LanguageId = German;
            section.Reserved = new byte[] { 1, 2, 3, 4, 5, 6 };
            section.KeyMap = DesiredKeyMap();
            byte[] flash = section.Flash;
            // Bytes 0 and 1 hold the modifier and key code, and byte 2 is not compared. Bytes 3 to
            // 6 hold the language and 7 to 12 the reserved bytes, with the key map from 13 on,
            // which matches KeyMapAddress being XmlContentAddress + 13.
            Assert.Equal(new byte[] { 5, 0x45 }, flash.Take(2));
            Assert.Equal(new byte[] { 7, 4, 7, 4, 1, 2, 3, 4, 5, 6 }, flash.Skip(3).Take(10));
            Assert.Equal(DesiredKeyMap(), flash.Skip(13));
            Assert.Equal(0, FrontPanelObject2KeyMaps.CalcChecksum(flash, 0, 256));

            byte[] block = { 0, 0x37, 0x99, 0 };
            // The range is bytes 0 to 2 with slot 2 as the checksum byte. The old 0x99 is
            // replaced, and 0x00 + 0x37 + 0xC9 = 0x100, whose low byte is 0.
            Assert.Equal(0, FrontPanelObject2KeyMaps.FixSectionChecksum(block, 0, 3, 2));
            Assert.Equal(0xC9, block[2]);

            string dump = section.DumpToString();
            // The dump labels entry 0 as reserved and lists the other entries by row and column
            // with their three bytes.
            Assert.Contains("keyMap[0] (reserved): 16 02 00,", dump);
            Assert.Contains("r,c:[3,1] 81 05 45,", dump);
        }

        [Fact]
        public void ConvertTranslatesTheFirstMapIntoTheCurrentLayout()
        {
            FrontPanelFlashSection one = new FrontPanelFlashSection();
            one.KeyMap = DesiredKeyMap();
            FrontPanelFlashSection two = new FrontPanelFlashSection();
            List<string> log = new List<string>();
            using (GermanLayout())
            {
                Assert.True(FrontPanelFlashSection.Convert((level, msg) => log.Add(msg), one, two, InputLanguage.CurrentInputLanguage));
            }
            byte[] map = two.KeyMap;
            byte[] expected = one.KeyMap;
            // Entries are 3 bytes each after the 3-byte reserved entry, so [row, col] starts at 3
            // + (row × 8 + col) × 3. The HID bytes of [0,0], [0,1] and [0,2] are at 5, 8 and 11
            // and become Z, Y and slash.
            expected[3 + 2] = HidZ;
            expected[3 + 3 + 2] = HidY;
            expected[3 + 6 + 2] = HidSlash;
            Assert.Equal(expected, map);
            // Convert reports through the callback; this German conversion produces three
            // messages.
            Assert.Equal(3, log.Count);
            Assert.Equal(0, FrontPanelObject2KeyMaps.CalcChecksum(two.Flash, 0, 256));

            // a layout with no counterpart for the keys
            using (new Settings("FP_STUB_KEYBOARD_LAYOUT", "00000411"))
            {
                Assert.False(FrontPanelFlashSection.Convert((level, msg) => log.Add(msg), one, new FrontPanelFlashSection(), InputLanguage.CurrentInputLanguage));
            }
            // The failure message names the key position and its HID code in lower-case hex.
            Assert.Contains("[0,0]: 1c FAILED to convert", log);
        }

        [Fact]
        public void TwoKeyMapPanelsSwitchMapsAndTellTheirSupport()
        {
            Panel.With(() => new FrontPanelObject2KeyMaps(), fp =>
            {
                // SetActiveKeyMap returns the number of the map now active.
                Assert.Equal(2, fp.SetActiveKeyMap(2));
                Assert.Equal(2, fp.GetActiveKeyMap());
                Assert.Equal(1, fp.SetActiveKeyMap(1));
                Assert.Equal(MultipleLanguageSupport.NotSupportedUSKeyboardBeenRemoved, fp.IsMultipleLanguageSupported());
                Assert.Throws<NotSupportedException>(() => fp.GetCurrentLanguageHandleValue());
            });
            // FP_STUB_KEYMAPS and FP_STUB_BOARD change the support answer: one key map means
            // firmware is needed, and an msp430 board means no hardware support.
            using (new Settings("FP_STUB_KEYMAPS", "1"))
            {
                Panel.With(() => new FrontPanelObject2KeyMaps(), fp =>
                    Assert.Equal(MultipleLanguageSupport.SupportRequiresFirmware, fp.IsMultipleLanguageSupported()));
            }
            using (new Settings("FP_STUB_BOARD", "msp430"))
            {
                Panel.With(() => new FrontPanelObject2KeyMaps(), fp =>
                    Assert.Equal(MultipleLanguageSupport.NotSupportedByHardware, fp.IsMultipleLanguageSupported()));
            }
        }
    }
}
