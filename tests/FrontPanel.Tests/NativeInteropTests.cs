/*
 * Acts as a native caller of the panel library. It registers the managed callbacks, has
 * CreateFPanelObject fill a table of cdecl function pointers, and calls through those pointers
 * with pinned buffers. Calls return int status codes, with error text available from
 * GetLastFPanelUsbError. RPG events that reach the native side are read back through
 * GetLastRPGEvent, together with the handle they were delivered for.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using Agilent.Cdf.Api.Hardware.FrontPanel;
using Xunit;

namespace FrontPanel.Tests
{
    /// <summary>
    /// Does a native client's part: asks the driver for a panel object, then drives the panel
    /// through the function pointers of the table the library fills.
    /// </summary>
    public unsafe class NativeInteropTests
    {
        const int S_OK = 0, E_HANDLE = -2, E_INVALIDARG = 0x57;

        /// <summary>
        /// Field order must match the table the library fills, Hash first and then the entries in
        /// this order; moving a field would call the wrong function.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct Callbacks
        {
            public int Hash;
            public IntPtr Open, Close, IsMicrochipFrontPanel, GetCapabilities, GetFirmwareInformation,
                          BeginNormalOperation, DisplayOn, AudioMute, DisplayIntensity, BacklightOn,
                          SetMiscLedState, SendCommand, SetOneClickPerDetent, GetOneClickPerDetent,
                          DisplayRotationZeroDegrees, GetRpgSampleClockPeriod, SetRpgSampleClockPeriod,
                          SendRPGEvent;
        }

        [DllImport("AgilentFrontPanelUsb.dll")]
        static extern int CreateFPanelObject(ref Callbacks callbacks);

        [DllImport("AgilentFrontPanelUsb.dll")]
        static extern int GetLastRPGEvent(out int handle, byte[] data, int length);

        [DllImport("AgilentFrontPanelUsb.dll")]
        static extern int GetLastFPanelUsbError(out IntPtr message, out IntPtr stackTrace);

        static string LastErrorMessage()
        {
            IntPtr message, stackTrace;
            GetLastFPanelUsbError(out message, out stackTrace);
            return Marshal.PtrToStringUni(message);
        }

        static byte[] LastRpgEvent(out int handle)
        {
            byte[] data = new byte[64];
            // GetLastRPGEvent returns how many bytes it copied, and the array is cut to that
            // length.
            Array.Resize(ref data, GetLastRPGEvent(out handle, data, data.Length));
            return data;
        }

        [Fact]
        public void NativeClientDrivesThePanelThroughTheCallbackTable()
        {
            FrontPanelNativeInterop.RegisterNativeCallbacks();
            Callbacks table = new Callbacks();
            Assert.Equal(S_OK, CreateFPanelObject(ref table));
            var open = (delegate* unmanaged[Cdecl]<int, int*, int>)table.Open;
            var close = (delegate* unmanaged[Cdecl]<int>)table.Close;
            var isMicrochip = (delegate* unmanaged[Cdecl]<int*, int>)table.IsMicrochipFrontPanel;
            var getCapabilities = (delegate* unmanaged[Cdecl]<int, byte*, int>)table.GetCapabilities;
            var getInformation = (delegate* unmanaged[Cdecl]<int, byte*, int>)table.GetFirmwareInformation;
            var displayOn = (delegate* unmanaged[Cdecl]<int, int>)table.DisplayOn;
            var sendCommand = (delegate* unmanaged[Cdecl]<int, byte*, int, byte*, int>)table.SendCommand;
            var sendRpgEvent = (delegate* unmanaged[Cdecl]<int, byte*, int>)table.SendRPGEvent;

            int microchip = 0;
            Assert.Equal(E_HANDLE, isMicrochip(&microchip));
            Assert.Equal("No Open FrontPanel", LastErrorMessage());

            byte[] buffer = new byte[63];
            byte[] response = new byte[63];
            byte[] simulateSpin = Panel.Command(CommandSetOne.SimulateFrontPanelActivity, 2, 1, 4);
            int[] ids = { 0x210A };
            int handle;
            // fixed pins the arrays, so their addresses stay valid for every native call in the
            // block.
            fixed (byte* data = buffer, reply = response, spin = simulateSpin)
            fixed (int* productIds = ids)
            {
                // open(0, null) opens with no product ID list. The later open(1, productIds)
                // passes one ID and returns S_OK even though a panel is already open.
                Assert.Equal(S_OK, open(0, null));
                Assert.Equal(S_OK, isMicrochip(&microchip));
                Assert.Equal(1, microchip);
                Assert.Equal(S_OK, getInformation(10, data));
                Assert.Equal(4, buffer[3]);
                Assert.Equal(S_OK, getCapabilities(63, data));
                // Capability bytes 2 and 3 hold the EEPROM size little-endian, 32 KB here; a
                // length of 0 is refused with E_INVALIDARG.
                Assert.Equal(32 * 1024, buffer[2] | buffer[3] << 8);
                Assert.Equal(E_INVALIDARG, getCapabilities(0, data));
                Assert.Equal(S_OK, displayOn(1));
                // A simulate-spin command makes the panel raise an RPG event, which
                // GetLastRPGEvent returns starting 0, 0x81, 1, 4.
                Assert.Equal(S_OK, sendCommand(63, spin, 63, reply));
                Assert.Equal(new byte[] { 0, 0x81, 1, 4 }, LastRpgEvent(out handle).Take(4));

                Assert.Equal(S_OK, open(1, productIds));
                buffer[0] = 0x81;
                buffer[1] = 2;
                // An RPG event sent from the native side comes back as exactly its two bytes,
                // under the handle equal to the table's Hash.
                Assert.Equal(S_OK, sendRpgEvent(2, data));
                Assert.Equal(new byte[] { 0x81, 2 }, LastRpgEvent(out handle));
                Assert.Equal(table.Hash, handle);

                Assert.Equal(S_OK, sendCommand(63, spin, 63, reply));
                Assert.Equal((byte)InReportReason.CommandResponseEvent, response[0]);
                byte[] report = LastRpgEvent(out handle);
                Assert.Equal(new byte[] { 0, 0x81, 1, 4 }, new[] { report[0], report[1], report[2], report[3] });
                Assert.Equal(table.Hash, handle);

                Assert.Equal(S_OK, close());
                // After close, the table's pointers answer E_HANDLE again.
                Assert.Equal(E_HANDLE, displayOn(1));
            }
        }
    }
}
