/*
 * Runs one pass over a connected front panel: it opens the panel by product ID, prints its board
 * kind, its EEPROM size and part of its firmware information, then writes an ASCII identification
 * string and reads it back. Last, it simulates a knob spin and waits for the RpgSpin event that
 * the spin raises. The exit code tells whether that event arrived.
 */
using System;
using System.Text;
using System.Threading;
using Agilent.Cdf.Api.Hardware.FrontPanel;

namespace FrontPanelExample
{
    /// <summary>
    /// Opens the front panel, shows what it is, writes and reads back its identification bytes,
    /// and prints a knob event it causes.
    /// </summary>
    static class Program
    {
        static int Main()
        {
            int[] productIds = { 0x210A, 0x220A };
            using (FrontPanelObject panel = new FrontPanelObject(productIds, true))
            {
                try
                {
                    Console.WriteLine("Board: {0}, EEPROM {1} bytes",
                                      panel.IsMicrochipFrontPanel ? "microchip" : "MSP430", panel.EepromSize);

                    byte[] information = new byte[63];
                    panel.GetFirmwareInformation(information);
                    // Only bytes 1 to 9 of the 63-byte reply are printed.
                    Console.WriteLine("Firmware information: {0}", BitConverter.ToString(information, 1, 9));

                    byte[] id = Encoding.ASCII.GetBytes("example panel 0001");
                    byte[] readBack = new byte[id.Length];
                    panel.WriteIdentificationBytes(id);
                    panel.ReadIdentificationBytes(readBack);
                    Console.WriteLine("Identification: {0}", Encoding.ASCII.GetString(readBack));

                    ManualResetEvent spun = new ManualResetEvent(false);
                    // The handler is attached before the simulated spin is sent, so the event that
                    // the spin raises cannot arrive before anyone listens for it.
                    panel.RpgSpin += (sender, e) =>
                    {
                        Console.WriteLine("RPG spin: {0}", BitConverter.ToString(e.GetInputReport(), 1, 4));
                        spun.Set();
                    };
                    // Simulated activity 2 is a knob spin: here clockwise, 4 clicks.
                    panel.SimulateFrontPanelActivity(new byte[] { 2, 1, 4 });
                    // Exit code 0 when the spin event was seen within 5000 ms, 1 otherwise.
                    return spun.WaitOne(5000) ? 0 : 1;
                }
                finally
                {
                    panel.Close();
                }
            }
        }
    }
}
