using System;
using System.Diagnostics;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using System.ServiceProcess;
using System.IO;
using Agilent.Cdf.Api.Portability;

namespace Agilent.Cdf.Api.Hardware.FrontPanel
{
    public class FrontPanelObject : IDisposable
    {
        #region public members
        /// <summary>
        /// Open the front panel, looking for any of the given USB product ids.
        /// </summary>
        /// <param name="possibleIdProductValues">possible product id values</param>
        /// <param name="doResetHubPortIfFrontPanelNotFound">reset the hub port if the
        /// front panel isn't found</param>
        public FrontPanelObject(int[] possibleIdProductValues, bool doResetHubPortIfFrontPanelNotFound)
        {
            initObject(possibleIdProductValues, doResetHubPortIfFrontPanelNotFound);
        }
        /// <summary>
        /// Open the front panel, looking for any of the given USB product ids.
        /// </summary>
        /// <param name="possibleIdProductValues">possible product id values</param>
        public FrontPanelObject(int[] possibleIdProductValues)
        {
            initObject(possibleIdProductValues, false);
        }
        /// <summary>
        /// Open the front panel with the default USB product ids.
        /// </summary>
        public FrontPanelObject()
        {
            int[] defaultIdProductValues = new int[2];
            defaultIdProductValues[0] = 0x210A;
            defaultIdProductValues[1] = 0x220A;
            initObject(defaultIdProductValues, false);
        }
        /// <summary>
        /// A user of FrontPanelObject may need to create a file that contains a
        /// firmware image, in Intel Hex File Format.  This type may be needed to
        /// get the appropriate smallest eeprom read/write size.
        /// </summary>
        public int MinFirmwareImageFileSize
        {
            // MSP430 images may be as small as a quarter of the EEPROM. Example: 8192 >> 2 = 2048
            // bytes.
            get
            { if (m_isMicrochipFrontPanel) return m_EepromSize;
              else return (m_EepromSize >> 2);
            }
        }
        /// <summary>
        /// A user of FrontPanelObject may need to create a file that contains a
        /// firmware image, in Intel Hex File Format.  This type may be needed
        /// to get the appropriate largest eeprom read/write size.
        /// </summary>
        public int MaxFirmwareImageFileSize
        {
            get
            { return m_EepromSize; }
        }
        /// <summary>
        /// Hand the window handle, app set name and RPG mode to the Agilent Front Panel
        /// Service through a change file, then send the service the given custom command.
        /// </summary>
        private bool CommunicateToAgilentFrontPanelService(IntPtr windowHandle, string appSetName, bool rpgActsAsMouseWheel, int command)
        {
            ServiceController controller;
            FileStream changeFile = null;
            string changeFileName = "C:\\TEMP\\AgilentFrontPanelServiceChange.txt";
            int retryCount;
            StreamWriter writer;
            bool tryOtherServiceName = false;
            // Two service names are tried, with and without the space in "Front Panel". A Status
            // query throws InvalidOperationException when no service of that name exists, and that
            // is what switches to the second name.
            controller = new ServiceController("Agilent FrontPanel Service");
            if (controller == null)
            {
                Log(1, "CommunicateToAgilentFrontPanelService,can't create controller for Agilent FP service");
                return false;
            }
            try
            {
                if (controller.Status != ServiceControllerStatus.Running)
                {
                    controller.Close();
                    return false;
                }
            }
            catch (InvalidOperationException e)
            {
                Log(2, e.Message);
                tryOtherServiceName = true;
            }
            if (tryOtherServiceName)
            {
                controller.Close();
                controller = new ServiceController("Agilent Front Panel Service");
                if (controller == null)
                {
                    Log(1, "CommunicateToAgilentFrontPanelService,can't create controller for Agilent FP service");
                    return false;
                }
                try
                {
                    if (controller.Status != ServiceControllerStatus.Running)
                    {
                        controller.Close();
                        return false;
                    }
                }
                catch (InvalidOperationException e)
                {
                    Log(2, e.Message);
                    controller.Close();
                    return false;
                }
            }
            // The status is checked once more here, so a service that stopped after the first
            // check is not sent a command.
            using (controller)
            {
                try
                {
                    if (controller.Status != ServiceControllerStatus.Running)
                    {
                        return false;
                    }
                }
                catch (InvalidOperationException e)
                {
                    Log(2, e.Message);
                    return false;
                }
                // FileMode.CreateNew fails while an earlier change file still exists. The create
                // is tried up to 10 times, 100 ms apart, which is about one second in all.
                for (retryCount = 0; retryCount < 10; retryCount++)
                {
                    try
                    {
                        changeFile = new FileStream(changeFileName, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
                    }
                    catch (IOException e)
                    {
                        Log(1, e.Message);
                        System.Threading.Thread.Sleep(100);
                    }
                    if (changeFile != null)
                    {
                        break;
                    }
                }
                if (changeFile == null)
                {
                    Log(1, "CommunicateToAgilentFrontPanelService, can not create:" + changeFileName);
                    return false;
                }
                writer = new StreamWriter(changeFile);
                // The file holds three lines: the handle in decimal, the app set name, then "True"
                // or "False" for the mouse-wheel flag. The file is flushed and closed before the
                // command is sent, so the service finds it complete.
                writer.WriteLine("{0:D}", windowHandle);
                writer.WriteLine("{0}", appSetName);
                writer.WriteLine("{0}", rpgActsAsMouseWheel.ToString());
                writer.Flush();
                writer.Close();
                changeFile.Close();
                // ExecuteCommand carries only an integer. The data for the command travels in the
                // change file written above.
                controller.ExecuteCommand(command);
            }
            return true;
        }
        /// <summary>
        /// Tell the Agilent Front Panel Service that the given window handle is
        /// to receive windows messages when the RPG has a quad/dual cycle.
        /// </summary>
        public bool RegisterWindowsHandle(IntPtr windowHandle, string appSetName, bool rpgActsAsMouseWheel)
        {
            // 201 registers and 202 unregisters. Windows accepts custom service commands only in
            // the range 128 to 255.
            return CommunicateToAgilentFrontPanelService(windowHandle, appSetName, rpgActsAsMouseWheel, 201);
        }
        /// <summary>
        /// Tell the Agilent Front Panel Service that the given window handle is
        /// no longer to receive windows messages when the RPG has a quad/dual cycle.
        /// </summary>
        public bool UnregisterWindowsHandle(IntPtr windowHandle)
        {
            // Unregistering sends the fixed app set name "unregistering".
            return CommunicateToAgilentFrontPanelService(windowHandle, "unregistering", false, 202); 
        }
        /// <summary>
        /// Size of EEPROM on front panel.
        /// </summary>
        public int EepromSize
        {
            get { return m_EepromSize; }
        }
        /// <summary>
        /// Get the absolute memory address where the identification 
        /// may be found.
        /// </summary>
        public int IdentificationAddress
        {
            get { return m_identificationAddress; }
        }
        /// <summary>
        /// absolute memory address where the key map starts
        /// </summary>
        public int KeyMapAddress
        {
            get { return m_keyMapAddress; }
        }
        /// <summary>
        /// lossless instrument apps are stored in xml in the eeprom, 
        /// with xmlContentAddress being the address where the xml content
        /// file is located.
        /// </summary>
        public int XmlContentAddress
        {
            get { return m_xmlContentAddress; }
        }
        /// <summary>
        /// Associate a row / column of one of the 8 membrane keys with a
        /// key map entry.  we have to write the key map contents to EEPROM,
        /// then tell the front panel to load those contents from EEPROM
        /// and use them.
        /// </summary>
        /// <param name="row">rows are 0-m_DataIOInterface.MaxKeyMapRowSupported</param>
        /// <param name="col">columns are 0 to 7</param>
        /// <param name="keyType">the enum type of this key map entry</param>
        /// <param name="modifier">what modifier is pressed while keyCode is pressed</param>
        /// <param name="keyCode">the keyCode to apply when keyType=FpFunctionKey</param>
        /// <returns>true is successful</returns>
        public bool SetKeyMap(int row, int col, KeyType keyType, byte modifier, byte keyCode)
        {
            bool ret = false;
            int writeAddress;
            byte[] dataBytes = new byte[3];
            
            // The row bound is 268435455, which is 0x0FFFFFFF. col is not range-checked here.
            if (row >= 268435455)
            {   
                throw new ArgumentOutOfRangeException("row",
                                                      "must be less than " + 268435455);
            }
            
            // there are 8 cols per row
            int offset = row * 8 + col;
            writeAddress = KeyMapAddress;
            writeAddress += 3;        // write after the 3 byte header
            writeAddress += offset * 3;  // 3 bytes per key map entry

            dataBytes[0] = (byte)keyType;
            dataBytes[1] = modifier;
            dataBytes[2] = keyCode;
            Log(2, "SetKeyMap,calling WriteEeprom");
            // WriteEeprom already reloads the key map when the write starts inside it. The
            // explicit load that follows issues the load command again.
            ret = WriteEeprom(dataBytes, writeAddress, 3);
            Log(2, "SetKeyMap,WriteEeprom returned");
            if (ret == false)
            { return ret; }
            Log(2, "SetKeyMap,calling ReadKeyMapInEeprom");
            ret = ReadKeyMapInEeprom();
            Log(2, "SetKeyMap,ReadKeyMapInEeprom returned");
            return ret;
        }
        /// <summary>
        /// Get the key map contents from eeprom, put those key map contents
        /// to use.
        /// </summary>
        /// <returns>true if successful</returns>
        public bool ReadKeyMapInEeprom()
        {
            bool b = false;
            Log(2, "FrontPanelObject,ReadKeyMapInEeprom()");
            try
            {
                GetExclusiveAccess();
                b = ExecuteSimpleCommand((byte)BusCommand.cmdLoadKeyMap, 0x0, m_cmdResponseBuf);
            }
            finally
            {
                ReleaseExclusiveAccess();
            }
            return b;
        }
        /// <summary>
        /// Note to self: there are two keymaps:
        /// The key map contents to use when the front panel is in NormalInstrument mode
        /// and the key map contents to use when the front panel is in NonInstrument mode.
        /// One or the other of these determines the behavior of the keys.
        /// </summary>
        /// <param name="keyMapIndex">the 8x8 key map array can be considered a two dim
        /// array, or an array of 64 items.  The caller orders them from left to right,
        /// top to bottom from 0 to 63.</param>
        /// <returns>the hardware code (0-0x3f) of the membrane key that was mapped to
        /// this keymap entry.  -1 if trouble</returns>
        public int ReadKeyMapInEeprom(int keyMapIndex)
        {
            int theKeyCode = -1;
            byte[] cmd = new byte[63];
            byte[] response = new byte[63];
            // A raw command: CoID 1, command 0x16, one parameter byte holding the index. The index
            // is truncated to a byte.
            cmd[0] = 1;
            cmd[1] = 0x16;
            cmd[2] = 1;
            cmd[3] = 0;
            cmd[4] = (byte)keyMapIndex;
            if (SendCommand(cmd, response))
            {
                // Byte 2 of the response is the hardware key code.
                theKeyCode = response[2];
            }
            return theKeyCode;
        }
        /// <summary>
        /// Client side logging level; this controls what is logged to the Windows Event Log.
        /// Level 0;  Nothing is logged.
        /// Level 1;   Common case major error information is logged. 
        /// Level 2;   Fairly detailed information about the processing is logged.
        /// </summary>
        public int LoggingLevel
        {
            set { m_LoggingLevel = value; }
            get { return m_LoggingLevel; }
        }
        /// <summary>
        /// write the message to the event log if the logging level is at least 'level'
        /// </summary>
        private void Log(int level, string message)
        {
            if (m_LoggingLevel >= level)
            {
                EventLogHelper.WriteEntry(message, EventLogEntryType.Information, 4);
            }
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);          
        }
        /// <summary>
        /// close the object; includes closing the communication interface
        /// </summary>
        /// <returns></returns>
        public bool Close()
        {
            Log(2, "FrontPanelObject,Close()");
            if (m_DataIOInterface != null)
            {
                return m_DataIOInterface.CloseSession();
            }
            else return true;
        }
        /// <summary>
        /// Some front panels were built by Agilent on an MSP430 microcontroller.
        /// Others are built on a microchip pic18f2455 microcontroller, for
        /// supply chain reasons.  Users of the Agilent Front Panel API might
        /// ask if their front panel is one of these variants.
        /// </summary>
        public bool IsMicrochipFrontPanel
        {
            get { return m_isMicrochipFrontPanel; }
        }
        /// <summary>
        /// The caller must provide a buffer at least 4 bytes large, copy bytes from
        /// the front panel.
        /// The 4 bytes tell things like: command response version number;
        /// firmware image version number; firmware revision; firmware patch
        /// </summary>
        /// <param name="information"></param>
        /// <returns></returns>
        public bool GetFirmwareInformation(byte[] information)
        {
            bool ret = false;
            // information.Length may be at most 63, the size of m_cmdResponseBuf. A larger buffer
            // makes the Array.Copy below throw.
            Array.Clear(information, 0, information.Length);
            Log(2, "FrontPanelObject,GetFirmwareInformation()");
            try
            {
                GetExclusiveAccess();
                ret = ExecuteSimpleCommand((byte)BusCommand.cmdGetVersion, 0, m_cmdResponseBuf);
                Array.Copy(m_cmdResponseBuf, information, information.Length);
            }
            finally
            {
                ReleaseExclusiveAccess();
            }
            return ret;
        }
        /// <summary>
        /// Manage the library backend removal or addition thread, in case the
        /// instrument (say) is suspending and then resuming.
        /// </summary>
        public bool ListenThreadIsAlive
        {   // do not take out exclusive access here! - recursion
            // This property does not take the mutex.
            get { return m_DataIOInterface.ListenThreadIsAlive; }
        }
        /// <summary>
        /// get capabilities - this includes the eeprom size, displayable characters,
        /// user eeprom address start, how many key map entries, display width and height.
        /// </summary>
        /// <param name="capabilities">a buffer to fill with capabilities, must be at least
        /// 13 bytes</param>
        /// <returns></returns>
        public bool GetCapabilities(byte[] capabilities)
        {
            bool ret = false;
            Log(2, "FrontPanelObject,GetCapabilities()");
            try
            {
                GetExclusiveAccess();
                // The capabilities buffer receives at most 63 bytes of the response. Its first
                // byte is the report's reason code, as with every response.
                ret = ExecuteSimpleCommand((byte)BusCommand.cmdGetCapabilities, 0, capabilities);
            }
            finally
            {
                ReleaseExclusiveAccess();
            }
            return ret;
        }
        public bool BeginNormalOperation()
        {
            bool ret = false;
            Log(2, "FrontPanelObject,BeginNormalOperation()");
            try
            {
                GetExclusiveAccess();            
                ret = ExecuteSimpleCommand((byte)BusCommand.cmdBeginNormalOperation,
                0, null);
            }
            finally
            {
                ReleaseExclusiveAccess();
            }
            return ret;
        }
        public bool ExecuteFirmwareDownloadCode()
        {
            bool ret = false;
            byte[] CmdResponseBuf = new byte[63];
            Log(2, "FrontPanelObject,ExecuteFirmwareDownloadCode()");
            try
            {
                GetExclusiveAccess();            
                ret = ExecuteSimpleCommand((byte)BusCommand.cmdExecuteDownloadCode, 
                                           0, CmdResponseBuf);
            }
            finally
            {
                ReleaseExclusiveAccess();
            }
            return ret;
        }
        /// <summary>
        /// On a newly revised board, the 64 byte eeprom id sector is blank; after
        /// programming, the 64 byte block will be "hardware version/part 
        /// number/board serial number".
        /// Since EEPROM written sector-at-a-time, it is possible to write some users
        /// identification information here (even before or without flashing firmware)
        /// </summary>
        /// <param name="id">bytes to write to eeprom</param>
        /// <returns>true if OK</returns>
        public bool WriteIdentificationBytes(byte[] id)
        {
            Log(2, "FrontPanelObject,WriteIdentificationBytes()");
            // Ids of 1 to 64 bytes are accepted, and they are always written from offset 0 of the
            // identification block.
            if (id.Length <= 0 || id.Length > IdentificationSize)
            {
                throw new ArgumentException("Identification length error, must be 0 < len < 64");
            }
            return WriteId(id, 0, id.Length);
        }
        /// <summary>
        /// On a newly revised board, the 64 byte eeprom id sector is blank; after
        /// programming, the 64 byte block will be "hardware version/part 
        /// number/board serial number".
        /// Since EEPROM written sector-at-a-time, it is possible to read back some 
        /// users identification information here (even before or without flashing firmware)
        /// </summary>
        /// <param name="id">place to put id read from eeprom, must allocate at least 64
        /// bytes and supply that. </param>
        /// <returns>true if OK</returns>
        public bool ReadIdentificationBytes(byte[] id)
        {
            Log(2, "FrontPanelObject,ReadIdentificationBytes()");
            if (id.Length <= 0 || id.Length > IdentificationSize)
            {
                throw new ArgumentException("Identification length error, must be 0 < len < 64");
            }
            return ReadId(id, 0, id.Length);
        }
        /// <summary>
        /// something that would normally come from something like key presses, passed through the
        /// instrument to the library, and then out to the front panel.
        /// </summary>
        /// <param name="info">is there extra stuff - if so pad the rest of the buffer with blank</param>
        /// <returns></returns>
        public bool SimulateFrontPanelActivity(byte[] info)
        {
            int ndx;
            bool ret = false;
            byte[] response = new byte[63];
            try
            {
                GetExclusiveAccess();
                Array.Clear(m_command, 0, m_command.Length);
                ndx = 0;
                m_command[ndx++] = 1;
                m_command[ndx++] = (byte)BusCommand.cmdSimulateFrontPanelActivity;
                // The payload length is sent as a little-endian 16-bit value. Payload and header
                // share the 63-byte m_command, so info can hold at most 59 bytes.
                m_command[ndx++] = (byte)(info.Length & 0xff);
                m_command[ndx++] = (byte)((info.Length & 0xff00) >> 8);
                Array.Copy(info, 0, m_command, ndx, info.Length);
                ret = SendCommandPrivate(m_command, response);
            }
            finally
            {
                ReleaseExclusiveAccess();
            }
            return ret;
        }
        /// <summary>
        /// Write bytes to the front panel eeprom.  On microchip front panels the write
        /// is widened to 64-byte boundaries, keeping the bytes around it.  A write that
        /// touches the key map makes the front panel reload its key map.
        /// </summary>
        public bool WriteEeprom(byte[] buffer, int address, int length)
        {
            bool ret = false;
            bool bKeyMapWritten = false;
            bool bIsKeyMapWrite = false;
            int keyMapStart = KeyMapAddress;
            int alignmentSize = IdentificationSize;
            // Sized for the widest case on a microchip panel: fewer than 64 preserved bytes
            // before, the caller's bytes, then fewer than 64 preserved bytes after. Example:
            // length 10 needs at most 63 + 10 + 63 = 136 bytes, and the array has 64 + 10 + 64 =
            // 138.
            byte[] fullCommand = new byte[alignmentSize + length + alignmentSize];
            Log(2, "FrontPanelObject,WriteEeprom()");
            // just in case...
            if (length == 0 || buffer.Length == 0)
            {
                return true;
            }
            // The range check covers only the bounds of the EEPROM, whatever the message says.
            // Alignment is handled by the widening below.
            if (address < 0 || address + length > EepromSize)
            {
                throw new ArgumentException("writes must be 64-byte aligned");
            }
            // Any write that overlaps the key map triggers the reload. The 243 bytes are the
            // 3-byte header plus the 3-byte entries that SetKeyMap addresses.
            if (address + length > keyMapStart && address < keyMapStart + 243)
            {
                bIsKeyMapWrite = true;
            }
            // Some front panels were built on an MSP 430 microcontroller.
            // 
            // Others are built on a microchip pic18f2455 microcontroller, for
            // supply chain purposes.  
            // The microchip pic18f2455 can only has 32 byte alignment writes.
            // so if the caller calls this with a start address or length that would
            // be a problem, let's just deal with it...
            int persistedPreAddressBytesCount = 0,
                persistedPostAddressBytesCount = 0,
                amendedStartAddress = address,
                writeStart = 0;
            byte[] persistedPreAddressBytes = null;
            byte[] persistedPostAddressBytes = null;
            if (m_isMicrochipFrontPanel)
            {
                // in case we need to write before start of data,
                // we won't want to erase what came before in EEPROM
                persistedPreAddressBytesCount = address & (alignmentSize - 1);
                if (persistedPreAddressBytesCount != 0)
                {
                    amendedStartAddress = address - persistedPreAddressBytesCount;
                    persistedPreAddressBytes = new byte[persistedPreAddressBytesCount];
                    if (!ReadEeprom(persistedPreAddressBytes, amendedStartAddress,
                                    persistedPreAddressBytes.Length))
                    {
                        return false;
                    }
                }
                // in case we need to write after end of data,
                // we won't want to erase what came after in EEPROM.
                persistedPostAddressBytesCount = (address + length) & (alignmentSize - 1);
                if (persistedPostAddressBytesCount != 0)
                {
                    persistedPostAddressBytesCount = alignmentSize - persistedPostAddressBytesCount;
                    persistedPostAddressBytes = new byte[persistedPostAddressBytesCount];
                    if (!ReadEeprom(persistedPostAddressBytes, address + length,
                                    persistedPostAddressBytes.Length))
                    {
                        return false;
                    }
                }
            }
            // ok, we've read the persisted before address and persisted after address;
            // let's copy those in and build up the command.
            if (persistedPreAddressBytes != null)
            {
                Array.Copy(persistedPreAddressBytes, 0, fullCommand, 0,
                           persistedPreAddressBytes.Length);
                writeStart += persistedPreAddressBytes.Length;
                Array.Copy(buffer, 0, fullCommand, persistedPreAddressBytes.Length, length);
                writeStart += length;
            }
            else
            {   // or just the new bytes to write
                Array.Copy(buffer, 0, fullCommand, 0, length);
                writeStart += length;
            }
            if (persistedPostAddressBytes != null)
            {
                Array.Copy(persistedPostAddressBytes, 0, fullCommand, writeStart,
                           persistedPostAddressBytes.Length);
                writeStart += persistedPostAddressBytes.Length;
            }
            try
            {
                GetExclusiveAccess();
                // writeStart now holds the total byte count of fullCommand: the preserved leading
                // bytes, plus length, plus the preserved trailing bytes. On MSP430 panels it is
                // just length, written at the caller's address.
                ret = WriteEepromPrivate(fullCommand, amendedStartAddress, writeStart);
                if (bIsKeyMapWrite)
                {
                    // The panel keeps using the key map it loaded last, so after a write into that
                    // area it is told to reload the map from EEPROM. The call succeeds only if
                    // both the write and the reload succeed.
                    bKeyMapWritten = ExecuteSimpleCommand((byte)BusCommand.cmdLoadKeyMap, 0, m_cmdResponseBuf);
                    ret = (ret && bKeyMapWritten);
                }
            }
            finally
            {
                ReleaseExclusiveAccess();
            }
            return ret;
        }
        private bool WriteId(byte[] buffer, int address, int length)
        {
            bool ret = true;
            int sourceIndex = 0;
            int finalLength = length;
            // The same chunking as WriteEepromPrivate: 55 bytes per command, or 32 on microchip
            // panels. Each chunk takes and releases the mutex on its own, so other commands can
            // run between chunks.
            int alignmentSize = 55;
            int totalBytesToWrite = 0;
            int i;
            bool bContinue;
            int verifyErrs = 0;
            byte[] dummyResult = new byte[alignmentSize];

            Log(2, "FrontPanelObject,WriteId()");
            // Identification addresses are offsets within the 64-byte identification block, not
            // absolute EEPROM addresses. Every chunk must stay inside that block.
            if (address > IdentificationSize)
            { throw new ArgumentException("address > 64"); }
            if ((address + length) > IdentificationSize)
            { throw new ArgumentException("address + length > 64"); }
            if (length == 0)
            { return true; }
            if (length < 0)
            { throw new ArgumentException("length < 0"); }
            if (address < 0)
            { throw new ArgumentException("address < 0"); }
            if (m_isMicrochipFrontPanel)
            {
                if ((address & (64 - 1)) != 0)
                {
                    throw new ArgumentException("address not 64-byte aligned");
                }
                alignmentSize = 32;
            }
            // update an outside process that might be interested
            m_eepromOpPercentComplete = 0;
            // Keeps ReadId's verify reads from resetting the progress value while the write is
            // running.
            m_writingEeprom = true;     // so our read will know we are in a write op
            while (finalLength > 0)
            {
                try
                {
                    GetExclusiveAccess();
                    Array.Clear(m_command, 0, m_command.Length);
                    m_command[0] = 1;
                    m_command[1] = (byte)BusCommand.cmdWriteId;
                    if (finalLength <= alignmentSize)
                    {
                        totalBytesToWrite = finalLength;
                    }
                    else
                    {
                        totalBytesToWrite = alignmentSize;
                    }
                    m_command[2] = (byte)(4 + totalBytesToWrite);
                    m_command[3] = 0;
                    m_command[4] = (byte)(address & 0xff);
                    m_command[5] = (byte)((address >> 8) & 0xff);
                    m_command[6] = (byte)((address >> 16) & 0xff);
                    m_command[7] = (byte)((address >> 24) & 0xff);
                    Array.Copy(buffer, sourceIndex, m_command, 8, totalBytesToWrite);
                    ret = SendCommandPrivate(m_command, m_cmdResponseBuf);
                }
                finally
                {
                    ReleaseExclusiveAccess();
                }
                if (!ret)
                {
                    m_writingEeprom = false;
                    return ret;
                }
                bContinue = false;
                // ReadId takes the mutex on its own, so it is called after the write chunk's lock
                // has been released.
                ret = ReadId(dummyResult, address, totalBytesToWrite);
                if (!ret)
                {
                    m_writingEeprom = false;
                    return ret;
                }
                for (i = 0; i < totalBytesToWrite; i++)
                {
                    if (dummyResult[i] != buffer[sourceIndex + i])
                    {
                        bContinue = true;
                        break;
                    }
                }
                if (bContinue)
                {
                    verifyErrs++;
                    // As in WriteEepromPrivate, this retry budget is shared by all chunks. When it
                    // runs out, IOException is thrown.
                    if (verifyErrs <= 10)
                    {
                        continue;
                    }
                    else
                    {
                        m_writingEeprom = false;
                        throw new IOException("can't verify EEPROM write");
                    }
                }
                finalLength -= totalBytesToWrite;
                sourceIndex += totalBytesToWrite;
                address += totalBytesToWrite;
                // update an outside process that might be interested
                m_eepromOpPercentComplete = ((length - finalLength) / (double)length) * 100.0;
            }
            m_writingEeprom = false;
            return ret;
        }
        private bool WriteEepromPrivate(byte[] buffer, int address, int length)
        {
            bool ret = true;
            int sourceIndex = 0;
            int finalLength = length;
            // 55 data bytes plus the 8-byte header (CoID, command, 2 length bytes, 4 address
            // bytes) fill the 63-byte command report. Microchip panels take 32 bytes per write
            // command instead.
            int alignmentSize = 55;
            int totalBytesToWrite = 0;
            int i;
            bool bContinue;
            int verifyErrs = 0;
            byte[] dummyResult = new byte[alignmentSize];
            Log(2, "FrontPanelObject,WriteEepromPrivate(),top");
            // update an outside process that might be interested
            m_eepromOpPercentComplete = 0;
            // Set before the verify reads below, so ReadEepromPrivate does not reset the progress
            // this loop reports.
            m_writingEeprom = true;     // so our read will know we are in a write op
            // Some front panels were built on an MSP 430 microcontroller.
            // Other are built on a microchip pic18f2455 microcontroller, for
            // supply chain reasons.  
            // The microchip pic18f2455 can only has 32 byte alignment writes.
            if (m_isMicrochipFrontPanel)
            {
                // This is a 64-byte check even though chunks are 32 bytes. WriteEeprom already
                // passes a 64-aligned start address on microchip panels.
                if ((address & (64 - 1)) != 0)
                {
                    throw new ArgumentException("address not 64-byte aligned");
                }
                alignmentSize = 32;
            }
            while (finalLength > 0)
            {
                Array.Clear(m_command, 0, m_command.Length);
                m_command[0] = 1;
                m_command[1] = (byte)BusCommand.cmdWriteEeprom;
                if (finalLength <= alignmentSize)
                {
                    totalBytesToWrite = finalLength;
                }
                else
                {
                    totalBytesToWrite = alignmentSize;
                }
                Log(2, string.Format(System.Globalization.CultureInfo.InvariantCulture,
                              "FrontPanelObject,WriteEepromPrivate(),addr:0x{0:x},#imageBytes:0x{1:x}",
                              address, totalBytesToWrite));
                // The length field counts the 4 address bytes plus the data bytes. The address is
                // sent little-endian.
                m_command[2] = (byte)(4 + totalBytesToWrite);
                m_command[3] = 0;
                m_command[4] = (byte)(address & 0xff);
                m_command[5] = (byte)((address >> 8) & 0xff);
                m_command[6] = (byte)((address >> 16) & 0xff);
                m_command[7] = (byte)((address >> 24) & 0xff);
                Array.Copy(buffer, sourceIndex, m_command, 8, totalBytesToWrite);
                ret = SendCommandPrivate(m_command, m_cmdResponseBuf);
                if (!ret)
                {
                    m_writingEeprom = false;
                    return ret;
                }
                bContinue = false;
                // Every chunk is read back and compared. On a mismatch the same chunk is sent
                // again, because address and sourceIndex are not advanced.
                ret = ReadEepromPrivate(dummyResult, address, totalBytesToWrite);
                if (!ret)
                {
                    m_writingEeprom = false;
                    return ret;
                }
                for (i = 0; i < totalBytesToWrite; i++)
                {
                    if (dummyResult[i] != buffer[sourceIndex + i])
                    {
                        bContinue = true;
                        break;
                    }
                }
                if (bContinue)
                {
                    // verifyErrs is never reset between chunks, so the limit of 10 retries applies
                    // to the whole write, not to each chunk. An eleventh mismatch throws
                    // IOException, after clearing the write flag.
                    verifyErrs++;
                    if (verifyErrs <= 10)
                    {
                        continue;
                    }
                    else
                    {
                        m_writingEeprom = false;
                        throw new IOException("can't verify EEPROM write");
                    }
                }
                finalLength -= totalBytesToWrite;
                sourceIndex += totalBytesToWrite;
                address += totalBytesToWrite;
                // update an outside process that might be interested
                m_eepromOpPercentComplete = ((length - finalLength) / (double)length) * 100.0;
            }
            // old versions of microchip pic 18f2455 front panel firmware
            // need a write of zero bytes when writing a complete 32-byte block
            // to make sure the last page gets written
            if ((byte)alignmentSize == totalBytesToWrite)
            {
                Log(2, "FrontPanelObject,WriteEepromPrivate(),wr pad bytes");
                Array.Clear(m_command, 0, m_command.Length);
                m_command[0] = 1;
                m_command[1] = (byte)BusCommand.cmdWriteEeprom;
                m_command[2] = 4;
                m_command[3] = 0;
                m_command[4] = (byte)(address & 0xff);
                m_command[5] = (byte)((address >> 8) & 0xff);
                m_command[6] = (byte)((address >> 16) & 0xff);
                m_command[7] = (byte)((address >> 24) & 0xff);
                ret = SendCommandPrivate(m_command, m_cmdResponseBuf);
            }
            m_writingEeprom = false;
            return ret;
        }
        /// <summary>
        /// Read the Agilent front panel eeprom memory.
        /// </summary>
        /// <param name="buffer">a caller-supplied buffer to read the eeprom data in to.
        /// must be at least 'length' bytes</param>
        /// <param name="startingAddress">the eeprom address to read from</param>
        /// <param name="length">the number of bytes to read</param>
        /// <returns>true if OK</returns>
        public bool ReadEeprom(byte[] buffer, int startingAddress, int length)
        {
            bool ret = false;
            Log(2, "FrontPanelObject,ReadEeprom()");
            try
            {
                GetExclusiveAccess();
                ret = ReadEepromPrivate(buffer, startingAddress, length);
            }
            finally
            {
                ReleaseExclusiveAccess();
            }
            return ret;
        }
        private bool ReadEepromPrivate(byte[] buffer, int startingAddress, int length)
        {
            bool ret = true;
            int bytesLeftToRead = length;
            bool bDone = false;
            int nextEepromAddress = startingAddress;
            int blockSizeToRead, localBufferIndex = 0;
            Log(2, "FrontPanelObject,ReadEepromPrivate()");
            // The whole caller buffer is cleared, not only the first length bytes.
            Array.Clear(buffer, 0, buffer.Length);
            // During a write, the verify reads must leave the write's progress value alone.
            if (!m_writingEeprom)
            {
                // update an outside process that might be interested
                m_eepromOpPercentComplete = 0;
            }
            while (bytesLeftToRead > 0 && !bDone)
            {
                Array.Clear(m_command, 0, m_command.Length);
                int ndx = 0;
                m_command[ndx++] = 1;       // CoID
                m_command[ndx++] = (byte)BusCommand.cmdReadEeprom;
                m_command[ndx++] = 4;       // parm len lsb
                m_command[ndx++] = 0;       // parm len msb
                m_command[ndx++] = (byte)(nextEepromAddress & 0xff);
                m_command[ndx++] = (byte)((nextEepromAddress >> 8) & 0xff);
                m_command[ndx++] = (byte)((nextEepromAddress >> 16) & 0xff);
                m_command[ndx++] = (byte)((nextEepromAddress >> 24) & 0xff);
                ret = SendCommandPrivate(m_command, m_cmdResponseBuf);
                if (!ret)
                {
                    return ret;
                }
                // Byte 2 of the response is the number of data bytes the panel returned, and the
                // data starts at byte 3. The panel may return fewer bytes than asked for, so the
                // loop keeps reading from the next address.
                blockSizeToRead = m_cmdResponseBuf[2];
                // A zero-length block ends the read early, yet it still returns true. Bytes not
                // yet read stay zero because the whole buffer was cleared first.
                if (blockSizeToRead == 0)
                {
                    return ret;
                }
                if (blockSizeToRead > bytesLeftToRead)
                {
                    blockSizeToRead = bytesLeftToRead;
                }
                Array.Copy(m_cmdResponseBuf, 3, buffer, localBufferIndex, blockSizeToRead);
                bytesLeftToRead -= blockSizeToRead;
                nextEepromAddress += blockSizeToRead;
                localBufferIndex += blockSizeToRead;
                if (!m_writingEeprom)
                {
                    // update an outside process that might be interested
                    m_eepromOpPercentComplete = ((length - bytesLeftToRead) / (double)length) * 100.0;
                }
            }
            return ret;
        }
        private bool ReadId(byte[] buffer, int startingAddress, int length)
        {
            bool ret = true;
            int bytesLeftToRead = length;
            bool bDone = false;
            int nextEepromAddress = startingAddress;
            int blockSizeToRead, localBufferIndex = 0;
            Log(2, "FrontPanelObject,ReadId()");
            // Same bounds as WriteId: the range must lie inside the 64-byte identification block.
            if (startingAddress > IdentificationSize)
            { throw new ArgumentException("address > 64"); }
            if ((startingAddress + length) > IdentificationSize)
            { throw new ArgumentException("address + length > 64"); }
            if (length == 0)
            { return true; }
            if (length < 0)
            { throw new ArgumentException("length < 0"); }
            if (startingAddress < 0)
            { throw new ArgumentException("address < 0"); }
            try
            {
                GetExclusiveAccess();
                Array.Clear(buffer, 0, buffer.Length);
                if (!m_writingEeprom)
                {
                    // update an outside process that might be interested
                    m_eepromOpPercentComplete = 0;
                }
                while (bytesLeftToRead > 0 && !bDone)
                {
                    Array.Clear(m_command, 0, m_command.Length);
                    int ndx = 0;
                    m_command[ndx++] = 1;       // CoID
                    m_command[ndx++] = (byte)BusCommand.cmdReadId;
                    m_command[ndx++] = 4;       // parm len lsb
                    m_command[ndx++] = 0;       // parm len msb
                    m_command[ndx++] = (byte)(nextEepromAddress & 0xff);
                    m_command[ndx++] = (byte)((nextEepromAddress >> 8) & 0xff);
                    m_command[ndx++] = (byte)((nextEepromAddress >> 16) & 0xff);
                    m_command[ndx++] = (byte)((nextEepromAddress >> 24) & 0xff);
                    ret = SendCommandPrivate(m_command, m_cmdResponseBuf);
                    if (!ret)
                    {
                        // The finally block also calls ReleaseExclusiveAccess. It finds m_locked
                        // false by then, so the mutex is released only once.
                        ReleaseExclusiveAccess();
                        return ret;
                    }
                    blockSizeToRead = m_cmdResponseBuf[2];
                    if (blockSizeToRead == 0)
                    {
                        ReleaseExclusiveAccess();
                        return ret;
                    }
                    if (blockSizeToRead > bytesLeftToRead)
                    {
                        blockSizeToRead = bytesLeftToRead;
                    }
                    Array.Copy(m_cmdResponseBuf, 3, buffer, localBufferIndex, blockSizeToRead);
                    bytesLeftToRead -= blockSizeToRead;
                    nextEepromAddress += blockSizeToRead;
                    localBufferIndex += blockSizeToRead;
                    if (!m_writingEeprom)
                    {
                        // update an outside process that might be interested
                        m_eepromOpPercentComplete = ((length - bytesLeftToRead) / (double)length) * 100.0;
                    }
                }
            }
            finally
            {
               ReleaseExclusiveAccess();
            }
            return ret;
        }
        /// <summary>
        /// The front panel provides the ability to turn the LED during an
        /// instrument reset on or off.  This function provides
        /// that functionality.
        /// </summary>
        /// <param name="turnLedOn">true to request RESET LED to be on</param>
        /// <returns></returns>
        public bool SetMiscLedState(bool turnLedOn)
        {
            bool ret = true;
            int ndx;
            byte val = (byte)(turnLedOn ? 0x1 : 0x0);
            Log(2, "FrontPanelObject,SetMiscLedState()");
            try
            {
                GetExclusiveAccess();
                Array.Clear(m_command, 0, m_command.Length);
                ndx = 0;
                m_command[ndx++] = 1;       // CoID
                m_command[ndx++] = (byte)BusCommand.cmdExecuteIO;       // executeIO cmd
                m_command[ndx++] = 4;       // parm len lsb
                m_command[ndx++] = 0;
                // The two board types encode the reset lamp differently. The microchip form names
                // pin 5 directly. The MSP430 form sends a write to the misc bits at ADDR8 with
                // mask 0x80.
                if (m_isMicrochipFrontPanel)
                {
                    byte REET_LED_PIN = 5;
                    m_command[ndx++] = REET_LED_PIN;       // reset LED is on/off
                    m_command[ndx++] = 0;                // write cycle
                    m_command[ndx++] = 1;                // one byte value to write
                    m_command[ndx++] = val;              // on/off data
                }
                else
                {
                    byte ADD8_MISC_LED_PIN = 0x80;
                    m_command[ndx++] = 6;       // ADDR8 misc bits pin
                    m_command[ndx++] = ADD8_MISC_LED_PIN;       // reset LED is on/off
                    m_command[ndx++] = 1;                // one byte value to write
                    m_command[ndx++] = val;              // our data
                }
                ret = SendCommandPrivate(m_command, m_cmdResponseBuf);
            }
            finally
            {
                ReleaseExclusiveAccess();           
            }
            return ret;
        }
        /// <summary>
        /// (the MSP 430 model of front panel only)
        /// Execute a front panel i/o write cycle
        /// </summary>
        /// <param name="address">(must under current circumstances not be zero)
        /// limitations: under current FP microcontroller firmware,
        /// the valid addresses are 0xA0 for ADDR 2b xfer 
        /// and 0xB0 for ADDR 2c xfer.
        /// Address 0x1000 is valid for the 8455 exposed jtag jig cpld.</param>
        /// <param name="whichSpace">0 or 1; tells whether write cycle should be
        /// in either ADDR2b space or ADDR2c space. should be IOSPACE_ADDR2b (0) or
        /// IOSPACE_ADDR2c (1)</param>
        /// <param name="dataValue">the byte that is to be written</param>
        /// <returns>true if OK</returns>
        public bool ExecuteWriteCycle(short address, IOSpace whichSpace, byte dataValue)
        {
            bool ret = true;
            int ndx;
            Log(2, "FrontPanelObject,ExecuteWriteCycle()");
            try
            {
                GetExclusiveAccess();    
                Array.Clear(m_command, 0, m_command.Length);
                ndx = 0;
                m_command[ndx++] = 1;       // CoID
                m_command[ndx++] = (byte)BusCommand.cmdExecuteIO;       // executeIO cmd
                m_command[ndx++] = 4;       // parm len lsb
                m_command[ndx++] = 0;
                // The 16-bit I/O address is sent little-endian, followed by the address space and
                // the data byte.
                m_command[ndx++] = (byte)(address & 0xff);
                m_command[ndx++] = (byte)((address & 0xff00) >> 8);
                m_command[ndx++] = (byte)whichSpace;       // address space
                m_command[ndx++] = dataValue;
                ret = SendCommandPrivate(m_command, m_cmdResponseBuf);
            }
            finally
            {
		       ReleaseExclusiveAccess();
            }
            return ret;
        }
        /// <summary>
        /// (the MSP 430 model of front panel only)
        /// Execute a front panel i/o read cycle
        /// </summary>
        /// <param name="address">must under current circumstances not be zero.
        /// limitations: under current FP microcontroller firmware,
        /// the valid addresses are 0xA0 for ADDR 2b xfer 
        /// and 0xB0 for ADDR 2c xfer</param>
        /// <param name="whichSpace">0 or 1; tells whether the read cycle should
        /// be in either ADDR2b space or ADDR2c space. should be IOSPACE_ADDR2b (0)
        /// or IOSPACE_ADDR2c (1)</param>
        /// <param name="dataValue">the byte that is to be read. zero on error</param>
        /// <returns>true if OK</returns>
        public bool ExecuteReadCycle(short address, IOSpace whichSpace, out byte dataValue)
        {
            bool ret = true;
            int ndx;
            Log(2, "FrontPanelObject,ExecuteReadCycle()");
            dataValue = 0;
            try
            {
                GetExclusiveAccess();
                Array.Clear(m_command, 0, m_command.Length);
                ndx = 0;
                m_command[ndx++] = 1;       // CoID
                m_command[ndx++] = (byte)BusCommand.cmdExecuteReadIO;       // read IO cmd
                // A read cycle carries only 3 parameter bytes, since no data value is sent.
                m_command[ndx++] = 3;       // parm len lsb
                m_command[ndx++] = 0;
                m_command[ndx++] = (byte)(address & 0xff);
                m_command[ndx++] = (byte)((address & 0xff00) >> 8);
                m_command[ndx++] = (byte)whichSpace;       // address space
                ret = SendCommandPrivate(m_command, m_cmdResponseBuf);
                if (!ret)
                {
                    ReleaseExclusiveAccess();
                    return ret;
                }
                // Response byte 2 holds the byte that was read. dataValue stays 0 if the send
                // fails.
                dataValue = m_cmdResponseBuf[2];
            }
            finally
            {
                ReleaseExclusiveAccess();
            }
            return ret;
        }
        /// <summary>
        /// execute a simple (non-I/O) type command with a simple 1-byte parm
        /// </summary>
        /// <param name="cmd">one of the BusCommand enum constants</param>
        /// <param name="parm1"></param>
        /// <param name="response">a buffer to copy back the front panels response to
        /// one of these simple commands.  Generally speaking, these are not needed,
        /// but for those rare ones where they are, there it is!</param>
        /// <returns></returns>
        private bool ExecuteSimpleCommand(byte cmd, byte parm1, byte[] response)
        {
            bool ret = false;
            byte[] myResponse = response;
            Log(1, "FrontPanelObject,ExecuteSimpleCommand()");
            Array.Clear(this.m_command, 0, m_command.Length);
            m_command[0] = 1;
            m_command[1] = cmd;
            // Simple commands always carry exactly one parameter byte, at index 4.
            m_command[2] = 1;
            m_command[3] = 0;
            m_command[4] = parm1;
            // A null response buffer is replaced with the shared m_cmdResponseBuf, so the reply is
            // still received, just not returned to the caller.
            if (myResponse == null)
            {
                myResponse = m_cmdResponseBuf;
            }
            Array.Clear(myResponse, 0, myResponse.Length);
            ret = SendCommandPrivate(m_command, myResponse);
            if (ret)
            {
                Log(1, "ExecuteSimpleCommand(),sent");
            }
            else
            {
                Log(1, "ExecuteSimpleCommand(),error sending command");
            }
            return ret;
        }
        private bool SendCommandPrivate(byte[] cmd, byte[] response)
        {
            bool ret = false;
            byte[] myResponse = response;
            Log(1, "FrontPanelObject,SendCommandPrivate()");
            System.Array.Clear(this.m_dataIoInRxBuf, 0, m_dataIoInRxBuf.Length);
            if (myResponse == null)
            {
                myResponse = this.m_cmdResponseBuf;
            }
            Array.Clear(myResponse, 0, myResponse.Length);
            Log(1, "SendCommandPrivate(),m_responseReceivedEvent.Reset");
            // Cleared before the command goes out, so a signal left from an earlier response
            // cannot be mistaken for this command's reply.
            this.m_responseReceivedEvent.Reset();
            ret = m_DataIOInterface.SendCommand(cmd);
            Log(1, "SendCommandPrivate(),sent cmd");
            if (ret == false)
            {
                return ret;
            }
            ret = ReadCommandResponse(myResponse);
            if (ret)
            {
                Log(1, "SendCommandPrivate(),got response");
            }
            else
            {
                Log(1, "SendCommandPrivate(), no response received");
            }
            return ret;
        }
        public bool SendCommand(byte[] cmd, byte[] response)
        {
            bool ret = false;
            Log(2, "FrontPanelObject,SendCommand()");
            try
            {
                GetExclusiveAccess();
                ret = SendCommandPrivate(cmd, response);
            }
            finally
            {
                ReleaseExclusiveAccess();
            }
            return ret;
        }
        /// <summary>
        /// read a command response report
        /// </summary>
        /// <param name="response">
        /// [0] = whatever the command will be.  lets say 0x0f
        /// [1] = 2 = response version number
        /// [2] = 0x03 = datastream version number
        /// [3] = 4 = datastream firmware image revision -- this has to match the PC S/W build rev
        /// [4] = 1 = datastream firmware patch
        /// [5] = 17 = the return value
        /// </param>
        /// <returns></returns>
        private bool ReadCommandResponse(byte[] response)
        {
            bool ret = false;
            int amountToCopy = response.Length;
            Log(1, "FrontPanelObject,ReadCommandResponse()");
            // At most 63 bytes are copied, however large the caller's buffer is.
            if (amountToCopy > this.m_dataIoInRxBuf.Length) amountToCopy = m_dataIoInRxBuf.Length;
            // Waits up to 5 seconds for DataIOInReportReceived to signal. A timeout returns false
            // and leaves the response buffer cleared.
            ret = m_responseReceivedEvent.WaitOne(5000, false);
            if (ret)
            {
                Log(1, "ReadCommandResponse(),signalled");
                m_responseReceivedEvent.Reset();
                if (response != null)
                {
                    Array.Copy(this.m_dataIoInRxBuf, response, amountToCopy);
                }
            }
            else
            {
                Log(1, "ReadCommandResponse(), timeout, not signalled");
            }
            return ret;
        }
        /// <summary>
        /// how far (0-100) the current eeprom read or write operation has come
        /// </summary>
        public int GetEepromOperationCompletionPercentage
        {
            get { return (int)m_eepromOpPercentComplete; }
        }
        /// <summary>
        /// Get whether or not the front panel will send a one-clkick per detent state
        /// or a four-clicks per detent state.  By default, the panel is configured to
        /// send four clicks per rpg cw or ccw detent as they are set up this way to
        /// play nice with the lossless instrument.
        /// </summary>
        /// <param name="oneClickPerDetentState">true if one click per detent state</param>
        /// <returns>true if successful</returns>
        public bool GetOneClickPerDetent(ref bool oneClickPerDetentState)
        {
            bool ret = false;
            // Parameter 3 asks for the current setting rather than changing it. The 3-byte
            // response gets a success flag in byte 1 and the state in byte 2.
            byte parameter = 3;
            byte[] response = new byte[3];
            Log(2, "FrontPanelObject,GetOneClickPerDetent()");

            try
            {
                GetExclusiveAccess();
                ret = ExecuteSimpleCommand((byte)BusCommand.cmdClicksPerDetent, parameter, response);
                // This response check replaces the send result, so a panel that does not answer
                // with 1 in byte 1 gives false even if the command was sent.
                if (response[1] == 1)
                {
                    oneClickPerDetentState = (response[2] == 1) ? true : false;
                    ret = true;
                }
                else
                    ret = false;
            }
            finally { ReleaseExclusiveAccess(); }
            return ret;
        }
        /// <summary>
        /// Set whether or not the front panel will send a one-clkick per detent state
        /// or a four-clicks per detent state.  By default, the panel is configured to
        /// send four clicks per rpg cw or ccw detent as they are set up this way to
        /// play nice with the lossless instrument.
        /// </summary>
        /// <param name="oneClickPerDetent">one click per detent state</param>
        /// <returns>true if successful</returns>
        public bool SetOneClickPerDetent(bool oneClickPerDetent)
        {
            bool ret = false;
            byte parameter = (byte)(oneClickPerDetent ? 1 : 0);
            byte[] response = new byte[3];
            Log(2, "FrontPanelObject,SetOneClickPerDetent()");
            try
            {
                GetExclusiveAccess();
                ret = ExecuteSimpleCommand((byte)BusCommand.cmdClicksPerDetent, parameter, response);
                if (response[1] == 1)
                    ret = true;
                else
                    ret = false;
            }
            finally { ReleaseExclusiveAccess(); }
            return ret;
        }
        /// <summary>
        /// When in non-instrument mode (see KeyboardMaps.KeybdToNonInstrument),
        /// the keys can be configured to send the raw row, column numbers of
        /// the key pressed.  This behavior is off by default.
        /// A caller might have a hard keyboard, or other means of getting input,
        /// and have a need like to create an instrument front panel
        /// simulator program, a test program, or something.
        /// </summary>
        /// <param name="sendRaw">true to send row, col numbers rather than
        /// key map contents translations</param>
        /// <returns>true if successful</returns>
        public bool SetSendRawFrontPanelInput(bool sendRaw)
        {
            bool ret = false;
            byte parameter = (byte)(sendRaw ? 1 : 0);
            Log(2, "FrontPanelObject,SetSendRawFrontPanelInput()");
            try
            {
                GetExclusiveAccess();
                ret = ExecuteSimpleCommand((byte)BusCommand.cmdSendRawFrontPanelInput, parameter, null);
            }
            finally { ReleaseExclusiveAccess(); }
            return ret;
        }
        /// <summary>
        /// Change the way the display appears; either portrait or landscape.
        /// </summary>
        /// <param name="zeroDegrees">true for landscape 480x320; false for
        /// a "portrait" orientation 320x480</param>
        /// <returns>true if OK</returns>
        public bool DisplayRotationZeroDegrees(bool zeroDegrees)
        {
            bool ret = false;
            byte parameter = (byte)(zeroDegrees ? 1 : 0);
            Log(2, "FrontPanelObject,DisplayRotationZeroDegrees()");
            try
            {
                GetExclusiveAccess();
                ret = ExecuteSimpleCommand((byte)BusCommand.cmdDisplayRotationZeroDegrees, parameter, null);
            }
            finally { ReleaseExclusiveAccess(); }
            return ret;
        }
        /// <summary>
        /// Harsher than BacklightOn which only turns the backlight off; this
        /// method turns the LCD and the backlight on or off.
        /// </summary>
        /// <param name="turnDisplayOn">true to turn the screen power on</param>
        /// <returns>true if OK</returns>
        public bool DisplayOn(bool turnDisplayOn)
        {
            bool ret = false;
            byte parameter = (byte)(turnDisplayOn ? 1 : 0);
            Log(2, "FrontPanelObject,DisplayOn()");
            try
            {
                GetExclusiveAccess();
                ret = ExecuteSimpleCommand((byte)BusCommand.cmdScreenOn, parameter, null);
            }
            finally { ReleaseExclusiveAccess(); }
            return ret;
        }
        /// <summary>
        /// Ask the front panel to print its history of key presses and other activity.
        /// this is for debugging purposes only
        /// </summary>
        /// <returns>true if OK</returns>
        public bool PrintHistory()
        {
            bool ret = false;
            Log(2, "FrontPanelObject,PrintHistory()");
            try
            {
                GetExclusiveAccess();
                ret = ExecuteSimpleCommand((byte)BusCommand.cmdPrintHistory, 0, null);
            }
            finally { ReleaseExclusiveAccess(); }
            return ret;
        }
        /// <summary>
        /// get the RPG sample clock period in microseconds (0-255)
        /// </summary>
        public bool GetRpgSampleClockPeriod(byte[] response)
        {
            bool ret = false;
            Log(2, "FrontPanelObject,GetRpgSampleClockPeriod()");
            try
            {
                GetExclusiveAccess();
                ret = ExecuteSimpleCommand((byte)BusCommand.cmdGetSampleClockPeriod, 0, response);
            }
            finally { ReleaseExclusiveAccess(); }
            return ret;
        }
        /// <summary>
        /// Controls the RPG detent sampling interval in microseconds.
        /// The RPG output stream, as originally defined outputs from zero to four cw or
        /// ccw report lines per RPG knob detent.  At any speed of the knob
        /// spin, the knob should report 4 cw or ccw clicks per detent, up to about
        /// eight detents per second.
        /// By default, the front panel communicates with the lossless instrument at
        /// the max speed possible as defined by the communcation interface.  However,
        /// the user can arbitrarily reduce the sampling rate in microseconds, such that
        /// the effect is an artificial delay inserted into the RPG's sampler's schedule.
        /// </summary>
        /// <param name="newRpgSampleClockPeriod">the artifical delay in microseconds</param>
        /// <returns>true if OK</returns>
        public bool SetRpgSampleClockPeriod(byte newRpgSampleClockPeriod)
        {
            bool ret = false;
            Log(2, "FrontPanelObject,SetRpgSampleClockPeriod()");
            try
            {
                GetExclusiveAccess();
                ret = ExecuteSimpleCommand((byte)BusCommand.cmdSetSampleClockPeriod, newRpgSampleClockPeriod, null);
            }
            finally { ReleaseExclusiveAccess(); }
            return ret;
        }
        /// <summary>
        /// Mute the speaker on the front panel, or enable it.
        /// </summary>
        /// <param name="muteTheAudio">true to mute the audio</param>
        /// <returns>true if OK</returns>
        public bool AudioMute(bool muteTheAudio)
        {
            bool ret = false;
            byte[] response = new byte[63];
            Log(2, "FrontPanelObject,AudioMute()");
            try
            {
                GetExclusiveAccess();
                ret = ExecuteSimpleCommand((byte)BusCommand.cmdAudioMute, (muteTheAudio) ? (byte)1 : (byte)0, response);
            }
            finally { ReleaseExclusiveAccess(); }
            return ret;
        }
        /// <summary>
        /// Turn the LCD backlight on or off; this method does not actually turn
        /// the display power on or off; use DisplayOn for that.
        /// </summary>
        /// <param name="turnBacklightOn">true to have the display backlight on</param>
        /// <returns>true if OK</returns>
        public bool BacklightOn(bool turnBacklightOn)
        {
            bool ret = false;
            byte parameter = (byte)(turnBacklightOn ? 1 : 0);
            Log(2, "FrontPanelObject,BacklightOn()");
            try
            {
                GetExclusiveAccess();
                ret = ExecuteSimpleCommand((byte)BusCommand.cmdBacklightOn, parameter, null);
            }
            finally { ReleaseExclusiveAccess(); }
            return ret;
        }
        /// <summary>
        /// Change the brightness of the LCD backlight.
        /// </summary>
        /// <param name="percent">0-100% the LCD backlight percent that should
        /// be on</param>
        /// <returns></returns>
        public bool DisplayIntensity(byte percent)
        {
            bool ret = false;
            Log(2, "FrontPanelObject,DisplayIntensity()");
            try
            {
                GetExclusiveAccess();
                ret = ExecuteSimpleCommand((byte)BusCommand.cmdDisplayIntensity, percent, null);
            }
            finally { ReleaseExclusiveAccess(); }
            return ret;
        }
        /// <summary>
        /// Reset the front panel back to its default behaviors, functions,
        /// appearance.
        /// </summary>
        /// <returns>true if OK</returns>
        public bool Reset()
        {
            bool ret = false;
            Log(1, "FrontPanelObject,Reset()");
            try
            {
                GetExclusiveAccess();
                ret = ExecuteSimpleCommand((byte)BusCommand.cmdReset, (byte)0, null);
            }
            finally { ReleaseExclusiveAccess(); }
            return ret;
        }
        /// <summary>
        /// Key lockout is used to prevent lockout of the front panel controls when
        /// executing actions that may require extended processing time.  This helps
        /// prevent the user from changing instrument state in the middle of 
        /// non-interruptible actions such as autoscale, make measurements, etc.
        /// </summary>
        /// <param name="lockoutValue">one of the constants; KeysEnabled,
        /// KeysDisabledWithException, KeysCompletelyDisabled</param>
        /// <returns>true if success, </returns>
        public bool SetKeyLockout(Lockout lockoutValue)
        {
            bool ret = false;
            Log(2, "FrontPanelObject,SetKeyLockout()");
            try
            {
                GetExclusiveAccess();
                ret = ExecuteSimpleCommand((byte)BusCommand.cmdKeyLockout, (byte)lockoutValue, null);
            }
            finally { ReleaseExclusiveAccess(); }
            return ret;
        }
        /// <summary>
        /// the front panel will report backed the hardware versioning
        /// block
        /// </summary>
        /// <returns>the numeric hardware identification number.</returns>
        public int ReadHardwareRevision()
        {
            int ret;
            byte[] revPart = new byte[2];
            int readAddress = m_identificationAddress; 
            Log(2, "FrontPanelObject,ReadHardwareRevision()");
            try
            {
                GetExclusiveAccess();
                // The revision is the first two bytes of the identification block, little-endian.
                // Example: 0x34, 0x12 give 0x1234. A failed read is not reported, and then the
                // value comes back as 0.
                ReadEepromPrivate(revPart, readAddress, 2);
                ret = revPart[0];
                ret += revPart[1] << 8;
            }
            finally { ReleaseExclusiveAccess(); }
            return ret;
        }
        /// <summary>
        /// Get the hardware part number from an Agilent FrontPanel eeprom.
        /// This is not burned into every eeprom, it is just a special feature in addition
        /// to the more general hardware identification, to allow for future versioning.
        /// </summary>
        /// <returns>a string containing a possibly null-terminated hardware part number</returns>
        public string ReadHardwarePartNumber()
        {
            StringBuilder responseString = new StringBuilder(IdentificationSize);
            byte[] partNumberString = new byte[IdentificationSize];
            // The part number follows the 2 revision bytes. It is at most 12 characters and ends
            // early at a zero byte. Each byte is taken as one character.
            int readAddress = m_identificationAddress + 2;
            Log(2, "FrontPanelObject,ReadHardwarePartNumber()");
            try
            {
                GetExclusiveAccess();
                ReadEepromPrivate(partNumberString, readAddress, 12);
                for (int i = 0; i < 12; i++)
                {
                    if (partNumberString[i] == 0)
                    { break; }
                    responseString.Append((char)(partNumberString[i]));
                    Log(2, string.Format(
                                  System.Globalization.CultureInfo.InvariantCulture,
                                  "ReadHardwarePartNumber, appending:{0:x}", (char)partNumberString[i]));
                }
            }
            finally { ReleaseExclusiveAccess(); }
            Log(2, string.Format(
                         System.Globalization.CultureInfo.InvariantCulture,
                         "ReadHardwarePartNumber(),part#:{0}", responseString.ToString()));
            return responseString.ToString();
        }
        #region inner workings and private parts
        /// <summary>
        /// a system-wide named mutex gives mutual exclusion on the front panel
        /// </summary>
        static class ProcessLock
        {
            /// <summary>
            /// AgilentMutex.Create opens a Global\ mutex, so this lock is shared by every process
            /// and session on the machine that talks to the panel.
            /// </summary>
            internal static void WaitOne()
            {
                try
                {
                    s_agilentMutex.WaitOne();
                }
                catch (AbandonedMutexException)
                {
                    // the abandoned mutex is now ours; release it and wait again
                    s_agilentMutex.ReleaseMutex();
                    s_agilentMutex.WaitOne();
                }
                catch (IOException)
                {
                    EventLogHelper.WriteEntry("Unexpected IOException thrown from named WaitOne() on named mutex",
                                               EventLogEntryType.Information, EventId.Diagnostic);
                    throw;
                }
            }
            internal static void ReleaseMutex()
            {
                s_agilentMutex.ReleaseMutex();
            }
            static Mutex s_agilentMutex = AgilentMutex.Create(false, "Global\\AgilentFrontPanelMutex");
        }
        /// <summary>
        /// take the front panel mutex before talking to the front panel.
        /// </summary>
        private void GetExclusiveAccess()
        {
            Log(2, "FrontPanelObject,GetExclusiveAccess()");
            try
            {
                ProcessLock.WaitOne();              
            }
            catch (AbandonedMutexException e)
            {
                Log(1, "FrontPanel,GetExclusiveAccess(),ignoring exception:" + e.Message);
            }
            // DataIOInReportReceived uses this flag to decide whether a command response belongs
            // to this object. It must be set before any command is sent.
            m_locked = true;
            Log(2, "FrontPanelObject,GetExclusiveAccess(),now locked");
        }
        /// <summary>
        /// release exclusive access (release the mutex) when you are
        /// done using it.  If you don't do this, your client side
        /// state could get deadlocked while the
        /// Mutex remained lock, esp. if the server dies or your program dies.
        /// </summary>
        private void ReleaseExclusiveAccess()
        {
            Log(2, "FrontPanelObject,ReleaseExclusiveAccess");
            // Because of this check, calling the method twice is harmless. It also covers the case
            // where the lock was never taken.
            if (m_locked)
            {
                Log(2, "FrontPanelObject,ReleaseExclusiveAccess(), releasing lock");
                m_locked = false;
                ProcessLock.ReleaseMutex();
            }
            // Yields the rest of the time slice so a thread waiting on the mutex can run.
            System.Threading.Thread.Sleep(0);
        }
        /// <summary>
        /// release the mutex if held, the response event and the communication interface
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Releases a mutex still held at dispose time. Otherwise other users of the front
                // panel would wait until it was abandoned.
                if (m_locked)
                    ProcessLock.ReleaseMutex();
                if (m_responseReceivedEvent != null) {
                    m_responseReceivedEvent.Close();
                    m_responseReceivedEvent = null;
                }
                if ((m_DataIOInterface != null))
                {
                    m_DataIOInterface.Dispose();
                    m_DataIOInterface = null;
                }
            }
        }
        /// <summary>
        /// object initialization, used by the constructors
        /// </summary>
        /// <param name="possibleIdProductValues">int array of possible product id values</param>
        /// <param name="doResetFrontPanelHubPortIfNotFound">hard reset of the hub port if the
        /// front panel isn't found</param>
        /// <returns></returns>
        private void initObject(int[] possibleIdProductValues, bool doResetFrontPanelHubPortIfNotFound)
        {
            bool ok = false;
            byte[] information = new byte[63];
            Log(2, "FrontPanelObject(),top");
            m_DataIOInterface = new DataIOInterface();
            ok = m_DataIOInterface.OpenSession(true, possibleIdProductValues, doResetFrontPanelHubPortIfNotFound);
            if (!ok)
            {
                Log(1, "FP can not open DataIOInterface");
                throw new IOException("Can not open Agilent Front Panel DataIo interface - is front panel connected?");
            }
            // The handler is attached before the first command. Without it, the first response
            // would never arrive and every request would time out.
            m_DataIOInterface.DataIOInReportReceived += new EventHandler<DataIOInReportEventArgs>(this.DataIOInReportReceived);
            // All three buffers are 63 bytes, the size of one command or response report.
            m_command = new byte[63];
            m_dataIoInRxBuf = new byte[63];
            m_cmdResponseBuf = new byte[63];
            int retryCount;
            int MaxRetries = 5;
            ok = false;
            // The first version request is retried up to 5 times, 100 ms apart, before the panel
            // is treated as absent. retryCount counts the attempts made, so a value above 1 means
            // at least one retry happened.
            for (retryCount = 0; retryCount < MaxRetries && !ok; retryCount++)
            {
                ok = GetFirmwareInformation(information);
                if (!ok)
                {
                    System.Threading.Thread.Sleep(100);
                }
            }
            if (ok)
            {
                if (retryCount > 1)
                {
                    Log(1, string.Format(System.Globalization.CultureInfo.InvariantCulture,
                                        "initObject(), GetFirmwareInformation() OK after {0:d} tries",
                                        retryCount));
                }
            }
            else
            {
                Log(1, "initObject(), GetFirmwareInformation() failed");
                Close();
                throw new IOException("Can not open Agilent Front Panel DataIo interface - is front panel connected?");
            }
            // Byte 3 of the version response selects the board type. A value of 3 or above means a
            // microchip panel, 2 means an MSP430 panel, and any other value fails construction.
            if (information[3] >= 3)
            {
                m_isMicrochipFrontPanel = true;
                // Microchip front panels can have memories of different sizes
                // store the page setting in bits 5, 6, 7 of the image revision
                byte MemPageSetting = (byte)((information[9] & 0xe0) >> 5);

                switch (MemPageSetting)
                {
                    case 0:
                    case 2:
                        // 32kbyte eeprom
                        m_EepromSize = 32 * 1024;
                        break;
                    case 1:
                    default:
                        m_EepromSize = 24 * 1024;
                        break;
                }
                // the identification block sits below the top 576 bytes
                m_identificationAddress = m_EepromSize - 576 - IdentificationSize;
                // bytes 7, 8 hold the EEPROM absolute address of the xml content start;
                // the key map array starts 13 bytes after it
                m_xmlContentAddress = information[7] + (information[8] << 8);
                m_keyMapAddress = m_xmlContentAddress + 13;
            }
            else if (information[3] == 2)
            {
                m_isMicrochipFrontPanel = false;
                m_EepromSize = 8 * 1024;
                // The MSP430 identification block is the last 64 bytes: 8192 - 64 = 8128.
                m_identificationAddress = m_EepromSize - IdentificationSize;
                // bytes 7, 8 hold the absolute EEPROM key map array address;
                // the xml content starts 13 bytes before it
                m_keyMapAddress = information[7] + (information[8] << 8);
                m_xmlContentAddress = m_keyMapAddress - 13;
            }
            else
            {
                Log(1, "GetFirmwareInformation(), unexpected major version #");
                Close();
                throw new IOException("Can not open Agilent Front Panel DataIo interface - is front panel connected?");
            }
        }
        // set by DataIOInReportReceived when a command response arrives,
        // waited on in ReadCommandResponse.
        private ManualResetEvent m_responseReceivedEvent = new ManualResetEvent(false);
        #endregion
        #region events and event handler
        #region an RPG window event handler
        private event EventHandler<DataIOInReportEventArgs> m_RpgSpin;
        /// <summary>
        /// Raised when the front panel reports an RPG knob spin.
        /// </summary>
        public event EventHandler<DataIOInReportEventArgs> RpgSpin
        {
            add { m_RpgSpin += value; }
            remove { m_RpgSpin -= value; }
        }
        protected virtual void OnRpgSpin(DataIOInReportEventArgs e)
        {
            // Unlike the other events, a spin with no subscriber is logged at level 1.
            if (m_RpgSpin != null)
            {
                m_RpgSpin(this, e);
                return;
            }
            Log(1, "OnRpgSpin,top,RpgSpin null");
            return;
        }
        #endregion

        #region an raw key press event handler
        private event EventHandler<DataIOInReportEventArgs> m_RawKeyPress;

        public event EventHandler<DataIOInReportEventArgs> RawKeyPress
        {
            add { m_RawKeyPress += value; }
            remove { m_RawKeyPress -= value; }
        }
        protected virtual void OnRawKeyPress(DataIOInReportEventArgs e)
        {
            if (m_RawKeyPress != null)
            {
                m_RawKeyPress(this, e);
            }
        }
        #endregion
        #region an instrument event handler
        private event EventHandler<DataIOInReportEventArgs> m_InstrumentKeyPress;

        public event EventHandler<DataIOInReportEventArgs> InstrumentKeyPress
        {
            add { m_InstrumentKeyPress += value; }
            remove { m_InstrumentKeyPress -= value; }
        }
        protected virtual void OnInstrumentKeyPress(DataIOInReportEventArgs e)
        {
            if (m_InstrumentKeyPress != null)
            {
                m_InstrumentKeyPress(this, e);
            }        
        }
        #endregion
        #region a catch-all event handler
        private event EventHandler<DataIOInReportEventArgs> m_UniqueReport;

        public event EventHandler<DataIOInReportEventArgs> UniqueReport
        {
            add { m_UniqueReport += value; }
            remove { m_UniqueReport -= value; }
        }
        protected virtual void OnUniqueReport(DataIOInReportEventArgs e)
        {
            if (m_UniqueReport != null)
            {
                m_UniqueReport(this, e);
            }
        }
        #endregion
        DataIOInterface m_DataIOInterface;
        byte[] m_command;
        double m_eepromOpPercentComplete;
        bool m_writingEeprom;
        int m_LoggingLevel;
        int m_xmlContentAddress;
        int m_keyMapAddress;
        int m_identificationAddress;
        bool m_isMicrochipFrontPanel = false;
        int m_EepromSize;
        byte[] m_dataIoInRxBuf;
        byte[] m_cmdResponseBuf;
        bool m_locked = false;
        const int IdentificationSize = 64;

        /// <summary>
        /// generic event handler method that determines what kind of
        /// DirectIO Input Report event we got.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DataIOInReportReceived(object sender, DataIOInReportEventArgs e)
        {
            byte[] buf = e.GetInputReport();
            // Byte 1 of every input report tells what kind of report it is. Command responses and
            // unsolicited panel events share this one handler.
            InReportReason reason = (InReportReason)buf[1];
            switch (reason)
            {
                case InReportReason.RowColumnKeyPressEvent:
                    Log(1, "FrontPanelObject,DataIOInReportReceived,RowColumnKeyPressEvent");
                    OnInstrumentKeyPress(e);
                    break;
                case InReportReason.RpgSpinEvent:
                    Log(1, "FrontPanelObject,DataIOInReportReceived,RpgSpinEvent");
                    OnRpgSpin(e);
                    break;
                case InReportReason.UniqueEvent:
                    Log(1, "FrontPanelObject,DataIOInReportReceived,UniqueEvent");
                    OnUniqueReport(e);
                    break;
                case InReportReason.RawKeyPressEvent:
                    Log(1, "FrontPanelObject,DataIOInReportReceived,RawKeyPressEvent");
                    OnRawKeyPress(e);
                    break;
                case InReportReason.CommandResponseEvent:
                    if (m_locked)
                    {       // this DataIo command response belongs to us
                        // The copy starts at report byte 1, so response[0] is the reason code, and
                        // what the code calls response byte n is report byte n + 1. This copy and
                        // the Set happen only while this object holds the mutex. Responses that
                        // arrive while it does not are dropped.
                        Array.Copy(buf, 1, m_dataIoInRxBuf, 0, m_dataIoInRxBuf.Length);
                        m_responseReceivedEvent.Set();
                        System.Threading.Thread.Sleep(0);
                    }
                    else
                    {
                        Log(1, "this DataIo command response is not ours");
                    }
                    break;
                default:
                    Log(1, "FrontPanelObject,DataIOInReportReceived,?");
                    break;
            }
        }
        #endregion
        #endregion
    }
}
