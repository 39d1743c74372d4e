/*
 * Talks to a USB HID front panel through a native library. OpenSession finds the device by vendor
 * id and a list of product ids, optionally resetting the hub port it hangs on, and can start a
 * background listener that reads 65-byte input reports and raises DataIOInReportReceived for each.
 * SendCommand writes output reports from the caller's thread. The listener and the caller share
 * the device handle and the abort and disconnecting flags. After a failed read the listener closes
 * and reopens the device, unless a reset command was just sent. CloseSession stops the listener
 * and releases both handles, and a later OpenSession can start a new listener.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using System.IO;

using Agilent.Cdf.Api;
using System.Diagnostics;

namespace Agilent.Cdf.Api.Hardware.FrontPanel
{
    public class DataIOInterface : IDisposable
    {
        #region NativeMethods (library imports)
        /// <summary>
        /// Entry points in the native front panel library. As the callers use them, a zero return
        /// means failure and nonzero means success, and handles come back as ulong values where
        /// zero means nothing was opened.
        /// </summary>
        static class NativeMethods
        {
            const string DllLibName = "AgilentFrontPanelUsb.dll";

            [DllImport(DllLibName)]
            internal static extern int OpenHidDevice(int idVendor, int idProduct, int hidInterfaceNumber, out ulong handle);

            [DllImport(DllLibName)]
            internal static extern int CloseHidDevice(ulong handle);

            [DllImport(DllLibName)]
            internal static extern int OpenHubDevice(int idVendor, int idProduct, out ulong handle);

            [DllImport(DllLibName)]
            internal static extern int GetHubConnectionInformation(ulong Handle, int portNumber, out int idVendor, out int idProduct);

            [DllImport(DllLibName)]
            internal static extern int CloseHubDevice(ulong handle);

            [DllImport(DllLibName)]
            internal static extern int GetInputReport(ulong handle, byte[] buffer, int length);

            [DllImport(DllLibName)]
            internal static extern int SetOutputReport(ulong handle, byte[] buffer, int length);

            [DllImport(DllLibName)]
            internal static extern int GetLastFpWinError(out int errCode, out int lineNumber);

            [DllImport(DllLibName)]
            internal static extern int ResetFrontPanelHubPort(ulong handle);
        }
        #endregion

        /// <summary>
        /// Raised on the listener thread, not the caller's, once per successful input report. Each
        /// event gets its own copy of the report bytes.
        /// </summary>
        public event EventHandler<DataIOInReportEventArgs> DataIOInReportReceived;

        // Constructor
        public DataIOInterface()
        {
            // Both buffers are BufferSize bytes and are reused for every read and write. Received
            // bytes reach handlers only through the copy that DataIOInReportEventArgs makes.
            m_dataIoRxBuf = new byte[BufferSize];
            m_outReport = new byte[BufferSize];

            // Starts unsignalled; StartThread waits on it until the listener has begun.
            m_threadEvent = new ManualResetEvent(false);
            _ = _ignore_status; // to remove compiler warning
        }

        // Properties
        public bool ListenThreadIsAlive
        {
            // Set true by the listener as it starts and false when its loop ends, so it reports
            // whether the read loop is running rather than whether a Thread object exists.
            get { return m_ListenForDataRxRunning; }
        }

        static string GetExecutablePath()
        {
            string path= Application.ExecutablePath;
            return path;
        }

        static string GetExecutableDirectory()
        {
            string path = GetExecutablePath();
            // The directory is the path up to its last separator: a backslash on Windows, a slash
            // on Mono.
            int lastBackSlash = path.LastIndexOfAny(new char[] { '\\', '/' });
            // Takes everything before the last separator, e.g. C:\Apps\Fp\Panel.exe gives
            // C:\Apps\Fp with no trailing separator, so callers prepend a backslash to the file
            // names.
            string dir = path.Substring(0, lastBackSlash);
            return dir;
        }

        static void Log(int level, string s)
        {
            // Both levels map to Information. Event id 4 lies outside the 11–7999 band that
            // EventLogHelper.CheckEventId rejects, so the write is accepted.
            EventLogEntryType entry_type = EventLogEntryType.Information;
            if (level == LevelVerbose) entry_type = EventLogEntryType.Information;

            EventLogHelper.WriteEntry(s, entry_type, 4);
        }

        /// <summary>
        /// Picks the hub whose front panel port holds the panel and stores its ids in m_hubVendorId
        /// and m_hubProductId for GetFrontPanelHubHandle. The defaults below remain whenever the
        /// XML files are missing, fail to load or fail validation, or when no listed hub matches.
        /// It reads m_possibleProductIdValues, so it must run after OpenAgilentFrontPanelDevice has
        /// copied the product ids.
        /// </summary>
        void GetHubVendorIdProductIdFromXmlFromXml()
        {
            // defaults
            m_hubVendorId = 0x0409; // 1033
            m_hubProductId = 0x0059; // 89

            // The reader is made once and cached; later calls skip the file checks and only
            // validate again.
            if (m_fpXmlReader == null)
            {
                string pathToXmlTranslationFile = GetExecutableDirectory() + @"\FrontPanelTranslationFile1.xml";
                string pathToXmlSchemaFile = GetExecutableDirectory() + @"\XMLFrontPanelSchema1.xsd";
                if ((!File.Exists(pathToXmlTranslationFile)) || (!File.Exists(pathToXmlSchemaFile)))
                {
                    Log(LevelVerbose, "Warning: Keymap File [" + pathToXmlTranslationFile + "] or Schema file [" + pathToXmlSchemaFile + "] Does not Exist. Possible missing functionality.");
                    return;
                }

                try
                {
                    m_fpXmlReader = new FrontPanelXmlReader(pathToXmlTranslationFile, pathToXmlSchemaFile);
                }
                catch (System.Xml.XmlException xmlException)
                {
                    Log(LevelVerbose, xmlException.Message);
                    return;
                }
            }

            try
            {
                bool result = m_fpXmlReader.ValidateXmlFile();
                if (!result)
                {
                    Log(LevelVerbose, "ValidateXmlFile() failed, invalid");
                    return;
                }
            }
            catch (System.Xml.XmlException xmlException)
            {
                Log(LevelVerbose, xmlException.Message);
                return;
            }

            // Each hub spec names a hub by vendor and product id and gives the port number where
            // the front panel processor attaches.
            System.Collections.Generic.IList<HubSpec> hubs = m_fpXmlReader.GetHubSpecs();

            for (int i = 0; i < hubs.Count; ++i)
            {
                HubSpec hub = hubs[i];
                ulong hHub;
                int status = NativeMethods.OpenHubDevice(hub.IdVendor, hub.IdProduct, out hHub);
                // A hub that fails to open, or that yields a zero handle, is skipped.
                if ((status == 0) || (hHub == 0))
                    continue;

                int portIdVendor, portIdProduct;
                // Asks which device sits on the panel's port. Every path after a successful open
                // closes the hub handle before it moves on or returns.
                status = NativeMethods.GetHubConnectionInformation(hHub, hub.PortNumberAttachedToFrontPanelProcessor, out portIdVendor, out portIdProduct);
                if (status == 0)
                {
                    _ignore_status = NativeMethods.CloseHubDevice(hHub);
                    continue;
                }

                // The hub is accepted only if that port holds a device with the front panel vendor
                // id and one of the product ids being searched for. The first accepted hub wins.
                if (portIdVendor == FrontPanelUsbVendorId)
                {
                    for (int j = 0; j < m_possibleProductIdValues.Length; ++j)
                    {
                        if (portIdProduct == m_possibleProductIdValues[j])
                        {
                            m_hubVendorId = hub.IdVendor;
                            m_hubProductId = hub.IdProduct;
                            _ignore_status = NativeMethods.CloseHubDevice(hHub);
                            return;
                        }
                    }
                }

                _ignore_status = NativeMethods.CloseHubDevice(hHub);
            }
        }

        static void Log(string s)
        {
            EventLogHelper.WriteEntry(s, EventLogEntryType.Information, 4);
        }
        /// <summary>
        /// Opens the hub only while m_hFpHub is zero, so CloseSession must zero it before a fresh
        /// lookup can happen. Callers test m_hFpHub for zero afterwards rather than the returned
        /// status.
        /// </summary>
        void GetFrontPanelHubHandle()
        {
            if (m_hFpHub == 0)
            {
                GetHubVendorIdProductIdFromXmlFromXml();
                _ignore_status = NativeMethods.OpenHubDevice(m_hubVendorId, m_hubProductId, out m_hFpHub);
                Log(string.Format("OpenHubDevice() returned handle:0x{0:x}", m_hFpHub));
            }
        }

        /// <returns>int: the error code, 0 means success</returns>
        /// <param name="nInterface">int: the HID interface number to open</param>
        /// <param name="possibleIdProductValues">int[]: the possible front panel Product Ids</param>
        int OpenAgilentFrontPanelDevice(int nInterface, int[] possibleIdProductValues)
        {
            // Returns the status of the open that succeeded, or 0 when no product id matched, the
            // list was empty or the native library is missing.
            int status = 0;
            int idVendor = FrontPanelUsbVendorId;
            bool bestMatchFound = false;

            if (possibleIdProductValues.Length == 0)
            {
                return 0;
            }
            // Kept so that RestoreFrontPanelCommunication can reopen with the same ids and the hub
            // lookup can recognise the panel.
            m_possibleProductIdValues = new int[possibleIdProductValues.Length];
            Array.Copy(possibleIdProductValues, m_possibleProductIdValues, possibleIdProductValues.Length);

            // Runs at most twice. A second pass happens only in the front panel service, when no
            // product id matched on the first pass, a hub handle was found and its port was reset.
            // On the second pass m_hFpHub is nonzero, so the else branch ends the loop.
            while (true)
            {
                // Tries the product ids in order and stops at the first that yields a nonzero
                // status and a nonzero handle, e.g. with ids {A, B} and only B present, A fails
                // and B sets bestMatchFound.
                for (int i = 0; i < possibleIdProductValues.Length && !bestMatchFound; ++i)
                {
                    // Cleared before each try so that a failed attempt cannot leave an earlier
                    // value in the handle.
                    m_hDataIo = 0;
                    try
                    {
                        status = NativeMethods.OpenHidDevice(idVendor, possibleIdProductValues[i], nInterface, out m_hDataIo);
                    }
                    catch (DllNotFoundException dllException)
                    {
                        EventLogHelper.WriteEntry("OpenHidDevice failed,DllNotFoundException: " + dllException.Message, EventLogEntryType.Information, 4);
                        return 0;
                    }
                    // Both must be nonzero. When nothing matches, m_hDataIo is left as the last
                    // attempt set it, and the method still returns 0.
                    if ((0 != status) && (m_hDataIo != 0))
                    {
                        bestMatchFound = true;
                    }
                }
                // The hub reset retry applies only when the executable path contains
                // FRONTPANELSERVICE; upper-casing the path makes the test case-insensitive.
                string executableName= Application.ExecutablePath.ToUpper();
                if ((executableName.IndexOf("FRONTPANELSERVICE", StringComparison.Ordinal) >= 0) && (m_hFpHub == 0))
                {
                    GetFrontPanelHubHandle();
                    // Without a hub handle no reset is possible, and after a match none is needed.
                    if ((m_hFpHub == 0) || bestMatchFound)
                        break;

                    Log("Resetting the front panel hub port");
                    _ignore_status = NativeMethods.ResetFrontPanelHubPort(m_hFpHub);

                    Log("Wait 5 seconds for enumeration");
                    // Gives the operating system time to enumerate the device again before the
                    // second pass.
                    Thread.Sleep(5000);

                    Log("Trying again to open front panel");
                }
                else
                    break;
            }
            if (!bestMatchFound)
                return 0;

            return status;
        }

        /// <returns>bool: true if successful</returns>
        /// <param name="startListenThread">bool: if true, a thread is started that constantly listens for input report</param>
        /// <param name="possibleIdProductValues">int[]: the possible front panel Product Ids</param>
        public bool OpenSession(bool startListenThread, int[] possibleIdProductValues)
        {
            int status = 0;

            // Opens HID interface 2. A zero status or a zero handle means no panel was found, and
            // then no listener is started.
            status = OpenAgilentFrontPanelDevice(2, possibleIdProductValues);

            if ((status == 0) || ((m_hDataIo == 0)))
                return false;

            // StartThread blocks until the listener is running, so ListenThreadIsAlive is already
            // true when this returns true with the flag set.
            if (startListenThread) { StartThread(); }

            return true;
        }

        /// <summary>
        /// Like the overload above, but when the first open fails and doHubPortResetIfNotFound is
        /// true, it resets the hub port, waits five seconds and tries exactly once more. In the
        /// front panel service, OpenAgilentFrontPanelDevice may already have reset the port;
        /// m_hFpHub is then nonzero, and a second reset follows here.
        /// </summary>
        public bool OpenSession(bool startListenThread, int[] possibleIdProductValues, bool doHubPortResetIfNotFound)
        {
            int status = 0;

            status = OpenAgilentFrontPanelDevice(2, possibleIdProductValues);

            if ((status == 0) || ((m_hDataIo == 0)))
            {
                if (doHubPortResetIfNotFound)
                {
                    // With no hub found no reset can be done, so the open fails.
                    if (m_hFpHub == 0)
                    {
                        GetFrontPanelHubHandle();
                        if (m_hFpHub == 0)
                            return false;                        
                    }
                    Log("Resetting the front panel hub port");
                    _ignore_status = NativeMethods.ResetFrontPanelHubPort(m_hFpHub);

                    Log("Wait 5 seconds for enumeration");
                    Thread.Sleep(5000);

                    Log("Retry to open front panel");
                    status = OpenAgilentFrontPanelDevice(2, possibleIdProductValues);
                    if ((status == 0) || ((m_hDataIo == 0)))
                        return false;                    
                }
                else
                    return false;
            } 

            if (startListenThread) { StartThread(); }

            return true;
        }

        /// <returns>bool: true if successful</returns>
        public bool CloseSession()
        {
            // indicate to the front panel connection thread that we're going away.
            // this tells the thread to abort. 
            m_abortThread = true;

            // Because m_abortThread is already set, a read that fails after this close is not
            // followed by RestoreFrontPanelCommunication reopening the device.
            if (m_hDataIo != 0)
            {
                _ignore_status = NativeMethods.CloseHidDevice(m_hDataIo);
                // Pauses before zeroing the handle, which the listener may still be passing to
                // GetInputReport.
                Thread.Sleep(1000);
                m_hDataIo = 0;

                // Sleeps one second on each of five checks while the listener is alive, giving it
                // up to five more seconds to leave its loop. Once the thread has ended, each check
                // returns at once.
                for (int retry = 0; retry < 5; retry++)
                {
                    if (m_threadObject != null && m_threadObject.IsAlive)
                    {
                        Thread.Sleep(1000);
                    }
                }
            }

            // Zeroed so that GetFrontPanelHubHandle opens the hub again in a later session.
            if (m_hFpHub != 0)
            {
                _ignore_status = NativeMethods.CloseHubDevice(m_hFpHub);
                m_hFpHub = 0;
            }

            if (m_threadObject != null)
            {
                // ok, it didn't abort, we'll have to force the issue here.
                m_threadObject.Abort();
                m_threadObject = null;
            }

            // Closed and nulled here; StartThread makes a new event if a later session starts a
            // listener.
            if (m_threadEvent != null)
            {
                m_threadEvent.Close();
                m_threadEvent = null;
            }
            // Returns true on every path.
            return true;
        }

        /// <returns>bool: true if successful</returns>
        /// <param name="buffer">byte[]: this is the report to be written to the device</param>
        public bool SendCommand(byte[] buffer)
        {
            if (m_hDataIo == 0)
                return false;

            // Commands must be exactly 63 bytes (BufferSize - 2); any other length is refused
            // before anything is written.
            if (buffer.Length != BufferSize - 2)
                return false;

            // copy result to the second byte in the packet
            Array.Copy(buffer, 0, m_outReport, 1, buffer.Length);
            
            // the first byte in the packet is the report id, which is zero
            m_outReport[0] = 0;

            // these z units are about to be reset, don't try and read inports or reset if error
            if ((buffer[1] == RequestResetIO) || (buffer[1] == RequestZUnitReset))
            {
                // Set for a reset or z unit reset request, value 5 or 23 in the command's second
                // byte. While it is set, read failures on the listener do not trigger
                // RestoreFrontPanelCommunication.
                m_frontPanelDisconnecting = true;
            }
            else
            {
                // Any other command clears the flag, so recovery after read errors resumes.
                m_frontPanelDisconnecting = false;
            }

            // Sends 64 bytes: the zero report id followed by the 63 command bytes. The last byte
            // of the 65-byte m_outReport is not sent.
            int status = NativeMethods.SetOutputReport(m_hDataIo, m_outReport, BufferSize - 1);
            if (status == 0)
                return false;

            return true;
        }

        /// <summary>
        /// Handlers run synchronously on the listener thread, so a slow handler delays the next
        /// read.
        /// </summary>
        protected virtual void OnDataIOInReportReceived(DataIOInReportEventArgs e)
        {
            if (DataIOInReportReceived != null)
                DataIOInReportReceived(this, e);
        }

        /// <summary>
        /// Runs on the listener thread after a failed read or when the handle is zero. It closes
        /// the current handle, resets the hub port only in the front panel service with a hub
        /// handle open, waits ten seconds, then reopens with the saved product ids. It returns the
        /// open's status, nonzero on success; together with a nonzero handle, that status clears
        /// the listener's error count.
        /// </summary>
        int RestoreFrontPanelCommunication()
        {
            if (m_hDataIo != 0)
            {
                EventLogHelper.WriteEntry("RestoreFrontPanelCommunication, CloseHidDevice()", EventLogEntryType.Information, 4);
                _ignore_status = NativeMethods.CloseHidDevice(m_hDataIo);
                m_hDataIo = 0;
            }

            int status;

            // Reset the port if this is the Frontpanel service.
            string executableName = Application.ExecutablePath.ToUpper();
            if ((executableName.IndexOf("FRONTPANELSERVICE", StringComparison.Ordinal) >= 0) && (m_hFpHub != 0))
            {
                EventLogHelper.WriteEntry("RestoreFrontPanelCommunication, calling ResetFrontPanelHubPort", EventLogEntryType.Information, 4);
                status = NativeMethods.ResetFrontPanelHubPort(m_hFpHub);
                EventLogHelper.WriteEntry(string.Format("RestoreFrontPanelCommunication, ResetFrontPanelHubPort ret:{0:x}", status), EventLogEntryType.Information, 4);
            }
            Thread.Sleep(10000);            // give OS added time
            EventLogHelper.WriteEntry("RestoreFrontPanelCommunication, calling OpenHidDevice()", EventLogEntryType.Information, 4);

            // If m_hFpHub is nonzero this open makes a single pass. If it is zero in the service,
            // the open may look up the hub and reset its port itself.
            status = OpenAgilentFrontPanelDevice(2, m_possibleProductIdValues);
            EventLogHelper.WriteEntry(String.Format("RestoreFrontPanelCommunication, OpenHidDevice, ret {0:d}", status), EventLogEntryType.Information, 4);

            return status;
        }

        /// <summary>
        /// Returns the count plus one and logs the native library's last error. The abort test uses
        /// the count passed in: starting from 0, the call that receives 11, on the twelfth
        /// consecutive failure, sets m_abortThread and ends the listener.
        /// </summary>
        int IncrementGetInputReportErrors(int nGetInputReportErrors)
        {
            int nErrors = nGetInputReportErrors + 1;
            int errCode,lineNumber;
            _ignore_status = NativeMethods.GetLastFpWinError(out errCode, out lineNumber);
            EventLogHelper.WriteEntry(string.Format("Error reading HID input report from front panel, err:0x{0:x}, line:0x{1:x}", errCode, lineNumber), EventLogEntryType.Information, 4);
            if (nGetInputReportErrors > 10)
            {
                EventLogHelper.WriteEntry("Too many errors reading HID input reports from front panel, exiting", EventLogEntryType.Information, 4);
                m_abortThread = true;
            }
            return nErrors;
        }

        // this method runs in a seperate thread
        void ListenForDataIoRx()
        {
            // Loops until m_abortThread is set, either by CloseSession or after too many errors.
            // Each pass either reads one report and raises the event, or counts a failure and,
            // unless a reset command was just sent, tries to restore the connection. A successful
            // restore resets the failure count to zero.
            DataIOInReportEventArgs e;

            // number of errors reading HID messages through GetInputReport()
            int nGetInputReportErrors= 0;
            int status;
            // Set before signalling so that StartThread returns only after this flag reads true.
            m_ListenForDataRxRunning = true;
            m_threadEvent.Set();

            // The abort flag is tested again after each blocking step, so a session that is
            // closing neither raises events nor reopens the device.
            while (!m_abortThread)
            {
                if (m_hDataIo != 0)
                {
                    // clear the buffer
                    Array.Clear(m_dataIoRxBuf, 0, m_dataIoRxBuf.Length);

                    // Reads up to 65 bytes into the shared buffer; a zero status is a failure.
                    status = NativeMethods.GetInputReport(m_hDataIo, m_dataIoRxBuf, m_dataIoRxBuf.Length);
                    if (status == 0)
                    {
                        if (false == m_abortThread)
                        {
                            nGetInputReportErrors = IncrementGetInputReportErrors(nGetInputReportErrors);
                            if (false == m_abortThread)
                            {
                                // After a reset command the failure is expected, so no restore is
                                // attempted. Status stays 0 and the count is not cleared, so
                                // twelve such failures in a row stop the listener.
                                if (m_frontPanelDisconnecting)
                                {
                                    status = 0; // try again
                                }
                                else
                                {
                                    status = RestoreFrontPanelCommunication();
                                }
                                // Only a restore that returned nonzero and left a handle open
                                // clears the count.
                                if (status != 0 && m_hDataIo != 0)
                                    nGetInputReportErrors = 0;
                            }
                        }
                    }
                    else if (false == m_abortThread)
                    {
                        // The arguments copy the buffer, so the next clear and read do not change
                        // what handlers received.
                        e = new DataIOInReportEventArgs(m_dataIoRxBuf);
                        OnDataIOInReportReceived(e);
                    }
                }
                else if (false == m_abortThread)
                {
                    // With no open handle, e.g. after a failed restore, each pass counts as an
                    // error and tries to restore again, at least ten seconds apart outside a
                    // disconnect.
                    nGetInputReportErrors=IncrementGetInputReportErrors(nGetInputReportErrors);
                    if (false == m_abortThread)
                    {
                        if (m_frontPanelDisconnecting)
                        {
                            status = 0; // if it reset for a reason threreafter the error is normal
                        }
                        else
                        {
                            status = RestoreFrontPanelCommunication();
                        }
                        if (status != 0 && m_hDataIo != 0)
                             nGetInputReportErrors = 0;
                    }
                }
            }
            // ListenThreadIsAlive reports false from here on.
            m_ListenForDataRxRunning = false;
        }

        void StartThread()
        {
            // The event is reset before the thread starts so that WaitOne cannot return because of
            // a signal from an earlier thread. After CloseSession it is made anew, and the abort
            // flag is cleared so the new thread runs.
            if (m_threadEvent == null)
                m_threadEvent = new ManualResetEvent(false);
            m_abortThread = false;
            m_threadEvent.Reset();

            m_threadObject = new Thread(new ThreadStart(ListenForDataIoRx));
            m_threadObject.Priority = ThreadPriority.Normal;
            // A background thread does not keep the process running after the foreground threads
            // end.
            m_threadObject.IsBackground = true;
            m_threadObject.Start();

            // Blocks until ListenForDataIoRx has set m_ListenForDataRxRunning and signalled the
            // event.
            m_threadEvent.WaitOne();
        }

        /// <summary>
        /// Releases only the managed event; device and hub handles and the listener are released by
        /// CloseSession.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!m_disposed)
            {
                if (disposing)
                {
                    if (m_threadEvent != null)
                    {
                        m_threadEvent.Close();
                    }
                }
            }

            m_disposed = true;
        }      

        #region IDispoable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    
        #region Private Data
        bool m_disposed;
        /// <summary>
        /// Zero means no HID device is open. It is shared by the caller's thread and the listener.
        /// </summary>
        ulong m_hDataIo; // handle to object
        /// <summary>
        /// Zero means no hub is open; GetFrontPanelHubHandle opens one only while this is zero.
        /// </summary>
        ulong m_hFpHub; // handle for the front panel hub
        int m_hubVendorId;
        int m_hubProductId;
        FrontPanelXmlReader m_fpXmlReader;
        /// <summary>
        /// Set by CloseSession or IncrementGetInputReportErrors and cleared by StartThread. It is
        /// volatile so the listener sees changes made on other threads.
        /// </summary>
        volatile bool m_abortThread; // used to terminate thread
        Thread m_threadObject; // reference to thread object used to listen for device
        byte[] m_dataIoRxBuf;
        byte[] m_outReport;
        /// <summary>
        /// Null until OpenAgilentFrontPanelDevice receives a non-empty list. The hub lookup and
        /// RestoreFrontPanelCommunication read it.
        /// </summary>
        int[] m_possibleProductIdValues;
        ManualResetEvent m_threadEvent;
        volatile bool m_ListenForDataRxRunning;
        /// <summary>
        /// True between a reset command and the next other command; while true, the listener does
        /// not restore communication after read errors.
        /// </summary>
        volatile bool m_frontPanelDisconnecting; // indicates if the front panel has disconnected, threading
        /// <summary>
        /// Size of both report buffers. Outgoing commands are 63 bytes (BufferSize - 2), placed
        /// after a zero report id, and 64 bytes (BufferSize - 1) are sent.
        /// </summary>
        const int BufferSize = 65;
        const int LevelVerbose = 1;
        const int FrontPanelUsbVendorId = 2391;
        /// <summary>
        /// Values of a command's second byte that mark a reset request; SendCommand sets
        /// m_frontPanelDisconnecting for either.
        /// </summary>
        const byte RequestResetIO = 5;
        const byte RequestZUnitReset = 23;
        /// <summary>
        /// Receives native return codes that no code path inspects.
        /// </summary>
        int _ignore_status;
        #endregion
    }
}
