/*
 * Carries one device input report to event handlers. The constructor copies the bytes, and
 * GetInputReport returns that stored array itself, not a fresh copy.
 */
using System;

namespace Agilent.Cdf.Api.Hardware.FrontPanel
{
    public class DataIOInReportEventArgs : EventArgs
    {
        public byte[] GetInputReport()
        {
            return m_inputReport;
        }

        public DataIOInReportEventArgs(byte[] report)
        {
            m_inputReport = new byte[report.Length];
            Array.Copy(report, m_inputReport, report.Length);
        }

        // Data members.
        private byte[] m_inputReport; // report from device
    }
}
