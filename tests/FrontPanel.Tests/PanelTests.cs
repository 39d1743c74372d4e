/*
 * Exercises FrontPanelObject and DataIOInterface against the panel chosen by FP_STUB settings. It
 * covers board identification and address layout, sessions and input reports, EEPROM and
 * identification access, key-map entries, controls, and the events the panel raises. Key-map
 * entries are 3 bytes, type byte first and HID code last, at KeyMapAddress + 3 + (row × 8 + col) ×
 * 3. Reports raised by key activity carry the row, the column and that entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Agilent.Cdf.Api.Hardware.FrontPanel;
using Xunit;

namespace FrontPanel.Tests
{
    public class PanelTests
    {
        [Theory]
        [InlineData("microchip", "0", true, 32 * 1024, 32 * 1024)]
        [InlineData("microchip", "1", true, 24 * 1024, 24 * 1024)]
        [InlineData("msp430", "0", false, 8 * 1024, 2 * 1024)]
        public void OpensAndIdentifiesEachBoardType(string board, string page, bool microchip, int size, int minImage)
        {
            using (new Settings("FP_STUB_BOARD", board, "FP_STUB_MEMPAGE", page))
            {
                FrontPanelObject closed = null;
                Panel.With(fp =>
                {
                    closed = fp;
                    Assert.Equal(microchip, fp.IsMicrochipFrontPanel);
                    Assert.Equal(size, fp.EepromSize);
                    // Identification data sits 64 bytes below the top, plus a further 576 on
                    // microchip boards. That gives 32768 − 64 − 576 = 32128 on page 0 and 8192 −
                    // 64 = 8128 on msp430.
                    Assert.Equal(size - 64 - (microchip ? 576 : 0), fp.IdentificationAddress);
                    // The key map starts 13 bytes into the XML content area.
                    Assert.Equal(fp.XmlContentAddress + 13, fp.KeyMapAddress);
                    Assert.Equal(minImage, fp.MinFirmwareImageFileSize);
                    Assert.Equal(size, fp.MaxFirmwareImageFileSize);
                    Assert.True(fp.ListenThreadIsAlive);
                    Assert.True(fp.Close());
                    // Once the panel is closed, calls return false rather than throwing.
                    Assert.False(fp.DisplayOn(true));
                });
            }
        }

        [Fact]
        public void NoPanelGivesIOException()
        {
            using (new Settings("FP_STUB_PRODUCT", "0"))
            {
                Assert.Throws<IOException>(() => new FrontPanelObject());
            }
            Assert.Throws<IOException>(() => new FrontPanelObject(new[] { 0x230A }));
        }

        [Fact]
        public void DataIOInterfaceSessionDeliversReports()
        {
            List<byte[]> reports = new List<byte[]>();
            using (DataIOInterface io = new DataIOInterface())
            {
                io.DataIOInReportReceived += (s, e) => { lock (reports) reports.Add(e.GetInputReport()); };
                Assert.True(io.OpenSession(true, new[] { 0x220A, 0x210A }));
                // A 10-byte buffer is refused, while commands built by Panel.Command are sent.
                Assert.False(io.SendCommand(new byte[10]));
                Assert.True(io.SendCommand(Panel.Command(CommandSetOne.GetFirmwareInformation, 0)));
                // Waits at most 50 × 20 ms for the reply report.
                for (int i = 0; i < 50 && reports.Count == 0; i++)
                    System.Threading.Thread.Sleep(20);
                Assert.True(io.CloseSession());
                // After CloseSession, SendCommand fails until OpenSession is called again.
                Assert.False(io.SendCommand(Panel.Command(CommandSetOne.GetFirmwareInformation, 0)));

                Assert.True(io.OpenSession(true, new[] { 0x210A }));
                Assert.True(io.SendCommand(Panel.Command(CommandSetOne.GetFirmwareInformation, 0)));
                for (int i = 0; i < 50 && reports.Count < 2; i++)
                    System.Threading.Thread.Sleep(20);
                Assert.True(io.CloseSession());
            }
            Assert.Equal(2, reports.Count);
            // Event reports keep a leading byte before the reason, so the firmware version that a
            // SendCommand response holds at index 3 sits at index 4 here.
            Assert.Equal((byte)InReportReason.CommandResponseEvent, reports[0][1]);
            Assert.Equal(4, reports[0][4]);
        }

        [Fact]
        public void ReadsPanelInformation()
        {
            Panel.With(fp =>
            {
                byte[] information = new byte[63];
                Assert.True(fp.GetFirmwareInformation(information));
                Assert.True(information[3] >= 3);
                byte[] capabilities = new byte[63];
                Assert.True(fp.GetCapabilities(capabilities));
                // The EEPROM size is read little-endian from capability bytes 2 and 3.
                Assert.Equal(fp.EepromSize, capabilities[2] | capabilities[3] << 8);

                byte[] id = new byte[14];
                // The first two ID bytes hold the hardware revision little-endian, so 0x34 0x12
                // gives 0x1234. The ASCII part number follows from byte 2, and byte 13 stays 0.
                id[0] = 0x34;
                id[1] = 0x12;
                Encoding.ASCII.GetBytes("54301-66501").CopyTo(id, 2);
                Assert.True(fp.WriteIdentificationBytes(id));
                Assert.Equal(0x1234, fp.ReadHardwareRevision());
                Assert.Equal("54301-66501", fp.ReadHardwarePartNumber());
            });
        }

        [Theory]
        [InlineData("microchip")]
        [InlineData("msp430")]
        public void UnalignedEepromWriteKeepsTheBytesAroundIt(string board)
        {
            using (new Settings("FP_STUB_BOARD", board))
            {
                Panel.With(fp =>
                {
                    byte[] before = Enumerable.Range(0, 192).Select(i => (byte)i).ToArray();
                    Assert.True(fp.WriteEeprom(before, 64, before.Length));
                    // Address 100 lies 36 bytes into the block written at 64, so only bytes 36 to
                    // 38 of that block should change.
                    Assert.True(fp.WriteEeprom(new byte[] { 0xAA, 0xBB, 0xCC }, 100, 3));
                    Assert.Equal(100, fp.GetEepromOperationCompletionPercentage);
                    // the bytes around a write stay when the panel does not answer the reads
                    using (new Settings("FP_STUB_UNANSWERED_READS", "1"))
                        Assert.False(fp.WriteEeprom(new byte[] { 0xAA, 0xBB, 0xCC }, 100, 3));

                    byte[] after = new byte[192];
                    Assert.True(fp.ReadEeprom(after, 64, after.Length));
                    Assert.Equal(100, fp.GetEepromOperationCompletionPercentage);
                    before[36] = 0xAA;
                    before[37] = 0xBB;
                    before[38] = 0xCC;
                    Assert.Equal(before, after);
                });
            }
        }

        [Fact]
        public void EepromWriteIntoTheKeyMapMakesThePanelReloadIt()
        {
            Panel.With(fp =>
            {
                List<byte[]> unique = new List<byte[]>();
                fp.UniqueReport += (s, e) => unique.Add(e.GetInputReport());
                byte[] entry = { (byte)KeyType.Unique, 0x21, 0x43 };
                // Row 1, column 2 gives 3 + (1 × 8 + 2) × 3 = 33 bytes past KeyMapAddress.
                Assert.True(fp.WriteEeprom(entry, fp.KeyMapAddress + 3 + (1 * 8 + 2) * 3, 3));
                // A simulated press at row 1, column 2 raises one UniqueReport carrying the new
                // entry, with no separate reload call.
                Assert.True(fp.SimulateFrontPanelActivity(new byte[] { 1, 1, 2 }));
                byte[] report = Assert.Single(unique);
                Assert.Equal(entry, report.Skip(4).Take(3));
            });
        }

        [Fact]
        public void EepromWritePastTheEndThrows()
        {
            Panel.With(fp =>
            {
                // EepromSize − 4 plus 8 bytes runs 4 bytes past the end; a negative address is
                // refused as well.
                Assert.Throws<ArgumentException>(() => fp.WriteEeprom(new byte[8], fp.EepromSize - 4, 8));
                Assert.Throws<ArgumentException>(() => fp.WriteEeprom(new byte[8], -1, 8));
            });
        }

        [Fact]
        public void WritesAndReadsIdentificationBytes()
        {
            Panel.With(fp =>
            {
                byte[] id = Enumerable.Range(1, 40).Select(i => (byte)(i * 3)).ToArray();
                Assert.True(fp.WriteIdentificationBytes(id));
                byte[] back = new byte[40];
                Assert.True(fp.ReadIdentificationBytes(back));
                Assert.Equal(id, back);
                byte[] block = new byte[40];
                // The identification bytes are stored unchanged at IdentificationAddress.
                Assert.True(fp.ReadEeprom(block, fp.IdentificationAddress, 40));
                Assert.Equal(id, block);

                // Lengths 0 and 65 are refused, for both writes and reads.
                Assert.Throws<ArgumentException>(() => fp.WriteIdentificationBytes(new byte[0]));
                Assert.Throws<ArgumentException>(() => fp.WriteIdentificationBytes(new byte[65]));
                Assert.Throws<ArgumentException>(() => fp.ReadIdentificationBytes(new byte[65]));
            });
        }

        [Fact]
        public void SetKeyMapWritesTheEntryAndReloads()
        {
            Panel.With(fp =>
            {
                Assert.True(fp.SetKeyMap(2, 5, KeyType.Qwerty, 2, 0x1C));
                byte[] entry = new byte[3];
                // Row 2, column 5 gives 3 + 21 × 3 = 66 bytes past KeyMapAddress. The entry holds
                // type 1, value 2 and HID code 0x1C.
                Assert.True(fp.ReadEeprom(entry, fp.KeyMapAddress + 3 + (2 * 8 + 5) * 3, 3));
                Assert.Equal(new byte[] { 1, 2, 0x1C }, entry);
                Assert.True(fp.ReadKeyMapInEeprom());
                Assert.Equal(1, fp.ReadKeyMapInEeprom(3));
            });
        }

        [Fact]
        public void PanelControlsAreAnsweredAndReadBack()
        {
            Panel.With(fp =>
            {
                fp.LoggingLevel = 2;
                bool oneClick = false;
                Assert.True(fp.SetOneClickPerDetent(true));
                Assert.True(fp.GetOneClickPerDetent(ref oneClick));
                Assert.True(oneClick);
                Assert.True(fp.SetOneClickPerDetent(false));
                Assert.True(fp.GetOneClickPerDetent(ref oneClick));
                Assert.False(oneClick);

                byte[] period = new byte[63];
                Assert.True(fp.SetRpgSampleClockPeriod(42));
                Assert.True(fp.GetRpgSampleClockPeriod(period));
                // The period comes back in byte 2 of the reply.
                Assert.Equal(42, period[2]);

                byte value;
                Assert.True(fp.ExecuteWriteCycle(0xA0, IOSpace.ExternalDataSpace, 0x5A));
                Assert.True(fp.ExecuteReadCycle(0xA0, IOSpace.ExternalDataSpace, out value));
                Assert.Equal(0x5A, value);
                // The same address in another IO space reads 0, so the two spaces hold separate
                // values.
                Assert.True(fp.ExecuteReadCycle(0xA0, IOSpace.SpecialFunctionRegisterSpace, out value));
                Assert.Equal(0, value);

                Assert.True(fp.DisplayOn(false));
                Assert.True(fp.BacklightOn(false));
                Assert.True(fp.DisplayIntensity(40));
                Assert.True(fp.AudioMute(true));
                Assert.True(fp.DisplayRotationZeroDegrees(false));
                Assert.True(fp.SetKeyLockout(Lockout.AllButLocal));
                Assert.True(fp.SetMiscLedState(true));
                Assert.True(fp.SetSendRawFrontPanelInput(false));
                Assert.True(fp.PrintHistory());
                Assert.True(fp.BeginNormalOperation());
                Assert.True(fp.Reset());

                byte[] response = new byte[63];
                Assert.True(fp.SendCommand(Panel.Command(CommandSetOne.GetFirmwareInformation, 0), response));
                Assert.Equal((byte)InReportReason.CommandResponseEvent, response[0]);
                // A SendCommand response starts with the reason byte, which puts the firmware
                // version at index 3.
                Assert.Equal(4, response[3]);
            });
        }

        [Fact]
        public void PanelEventsReachTheirSubscribers()
        {
            Panel.With(fp =>
            {
                List<string> seen = new List<string>();
                List<byte[]> reports = new List<byte[]>();
                EventHandler<DataIOInReportEventArgs> record(string name) =>
                    (s, e) => { seen.Add(name); reports.Add(e.GetInputReport()); };
                fp.RpgSpin += record("rpg");
                fp.InstrumentKeyPress += record("key");
                fp.RawKeyPress += record("raw");
                fp.UniqueReport += record("unique");

                // Row 0 gets a Qwerty key at column 1 and a Unique key at column 2, so the
                // simulated presses below take different event paths.
                Assert.True(fp.SetKeyMap(0, 1, KeyType.Qwerty, 0, 0x1D));
                Assert.True(fp.SetKeyMap(0, 2, KeyType.Unique, 7, 0));
                Assert.True(fp.SimulateFrontPanelActivity(new byte[] { 2, 1, 4 }));
                Assert.True(fp.SimulateFrontPanelActivity(new byte[] { 1, 0, 1 }));
                Assert.True(fp.SimulateFrontPanelActivity(new byte[] { 1, 0, 2 }));
                // With raw input on, pressing row 0, column 1 again raises RawKeyPress instead of
                // InstrumentKeyPress.
                Assert.True(fp.SetSendRawFrontPanelInput(true));
                Assert.True(fp.SimulateFrontPanelActivity(new byte[] { 1, 0, 1 }));

                Assert.Equal(new[] { "rpg", "key", "unique", "raw" }, seen);
                // Byte 1 is the reason: 0x81 RPG, 0x80 key, 0x82 unique, 0x84 raw. Key reports
                // follow with the row and column in bytes 2 and 3, then the 3-byte entry.
                Assert.Equal(new byte[] { 0, 0x81, 1, 4 }, reports[0].Take(4));
                Assert.Equal(new byte[] { 0, 0x80, 0, 1, 1, 0, 0x1D }, reports[1].Take(7));
                Assert.Equal(new byte[] { 0, 0x82, 0, 2, 3, 7, 0 }, reports[2].Take(7));
                Assert.Equal(new byte[] { 0, 0x84, 0, 1, 0 }, reports[3].Take(5));
            });
        }
    }
}
