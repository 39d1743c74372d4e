/*
 * Drives the panel's bootloader. A normal panel object switches the panel into download mode, and
 * a PicFrontPanelBootloader then reads the version and checksum, writes generated images and
 * resets the panel. Each test that enters the bootloader leaves it through a good download or
 * SendReset, so later tests find an ordinary panel again. Images are random but seeded, written to
 * temp files and deleted once they are accepted.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Agilent.Cdf.Api.Hardware.FrontPanel;
using Xunit;

namespace FrontPanel.Tests
{
    public class BootloaderTests
    {
        /// <summary>
        /// 0x900 (2304) plus the 21376 written bytes plus the 896 erased bytes gives 24576, exactly
        /// the 24 KB image file.
        /// </summary>
        const int FirmwareStart = 0x900;
        const int WrittenLength = 21376;

        static void EnterBootloader()
        {
            // Until this succeeds, the bootloader's Open returns 1. Afterwards a FrontPanelObject
            // no longer opens, so it must come before opening the loader.
            Panel.With(fp => Assert.True(fp.ExecuteFirmwareDownloadCode()));
        }

        /// <summary>
        /// A 24 KB image file: the part below the firmware start is skipped, the rest is written.
        /// The panel's checksum is the byte sum of its firmware area, whose top 896 bytes stay
        /// erased (0xFF each, 0x80 in all); a good image brings the sum to 0.
        /// </summary>
        static string Image(byte checksum)
        {
            byte[] file = new byte[24 * 1024];
            // The fixed seed gives the same image bytes, and so the same computed last byte, on
            // every run.
            new Random(7).NextBytes(file);
            int sum = 0x80 + file.Skip(FirmwareStart).Take(WrittenLength - 1).Sum(b => b);
            // The last written byte absorbs the remainder. With checksum 0 and a running sum whose
            // low byte is 0x34, it becomes 0xCC, and 0x34 + 0xCC = 0x100 leaves a byte sum of 0.
            file[FirmwareStart + WrittenLength - 1] = (byte)(checksum - sum);
            string name = Path.GetTempFileName();
            File.WriteAllBytes(name, file);
            return name;
        }

        static void RunDownload(PicFrontPanelBootloader loader, string image, ref bool sawWriting)
        {
            Assert.Equal(0, loader.ProcessTheBinFile(image));
            File.Delete(image);
            // Polls for at most 600 × 100 ms, about a minute. Writing is ORed in, so a write phase
            // seen on any pass counts.
            for (int i = 0; i < 600 && loader.DownloadThreadIsAlive; i++)
            {
                sawWriting |= loader.Writing;
                Thread.Sleep(100);
            }
            Assert.False(loader.DownloadThreadIsAlive);
        }

        [Fact]
        public void OpensGetsTheVersionAndResetsOnlyWithTheBootloaderPresent()
        {
            PicFrontPanelBootloader loader = new PicFrontPanelBootloader();
            Assert.Equal(1, loader.Open());
            BootloaderVersion absent = loader.GetVersion();
            Assert.False(absent.OperationSuccessful);
            Assert.Throws<InvalidOperationException>(() => absent.Major);

            EnterBootloader();
            Assert.Throws<IOException>(() => new FrontPanelObject());
            Assert.Equal(0, loader.Open());
            BootloaderVersion version = loader.GetVersion();
            Assert.True(version.OperationSuccessful);
            Assert.Equal(1, version.Major);
            int major = 0, minor = 0, checksum = -1;
            Assert.Equal(0, loader.GetVersion(ref major, ref minor, ref checksum));
            // The ref overload returns 0 on success and gives the same major and minor as the
            // object form, with checksum 0 at this point.
            Assert.Equal(new[] { 1, version.Minor, 0 }, new[] { major, minor, checksum });

            Assert.True(loader.SendReset());
            loader.Close();
            Assert.False(loader.SendReset());
            Panel.With(fp => Assert.True(fp.IsMicrochipFrontPanel));
        }

        [Fact]
        public void DownloadsAFirmwareImage()
        {
            EnterBootloader();
            PicFrontPanelBootloader loader = new PicFrontPanelBootloader();
            Assert.Equal(0, loader.Open());
            bool sawWriting = false;

            // an image whose checksum is not 0 is written, but the panel is not reset
            RunDownload(loader, Image(0x5A), ref sawWriting);
            Assert.False(loader.DownloadSuccessful);
            // The image with a non-zero sum is still written, and the bootloader reports its sum,
            // 0x5A. The loader stays open, so the next image goes in without re-entering the
            // bootloader.
            Assert.Equal(0x5A, loader.GetVersion().Checksum);

            sawWriting = false;
            RunDownload(loader, Image(0), ref sawWriting);
            Assert.True(sawWriting);
            Assert.True(loader.DownloadSuccessful);
            Assert.Equal(100, loader.ErasePercentageComplete);
            Assert.Equal(100, loader.WritePercentageComplete);
            loader.Close();
            Panel.With(fp => Assert.True(fp.IsMicrochipFrontPanel));

            EnterBootloader();
            Assert.Equal(0, loader.Open());
            // Re-entering shows that the stored image kept its zero checksum. SendReset then
            // returns the panel to normal operation.
            Assert.Equal(0, loader.GetVersion().Checksum);
            Assert.True(loader.SendReset());
            loader.Close();
        }

        [Fact]
        public void RejectsBadImageFiles()
        {
            PicFrontPanelBootloader loader = new PicFrontPanelBootloader();
            // The loader is never opened here. ProcessTheBinFile refuses null, a missing path, a
            // file only 100 bytes past the firmware start, and an image with these five bytes at
            // the firmware start.
            Assert.Throws<ArgumentNullException>(() => loader.ProcessTheBinFile(null));
            Assert.Throws<ArgumentException>(() => loader.ProcessTheBinFile(Path.Combine(Path.GetTempPath(), "no such image.bin")));
            string small = Path.GetTempFileName();
            File.WriteAllBytes(small, new byte[FirmwareStart + 100]);
            Assert.Throws<ArgumentException>(() => loader.ProcessTheBinFile(small));
            string cypress = Image(0);
            byte[] file = File.ReadAllBytes(cypress);
            new byte[] { 0xB2, 0x47, 0x05, 0x31, 0x21 }.CopyTo(file, FirmwareStart);
            File.WriteAllBytes(cypress, file);
            Assert.Throws<ArgumentException>(() => loader.ProcessTheBinFile(cypress));
        }
    }
}
