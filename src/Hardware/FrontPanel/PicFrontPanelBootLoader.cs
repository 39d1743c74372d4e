/*
 * Programs a front panel's firmware over USB through a native bootloader interface. Open closes
 * any earlier pipes, opens one write pipe and one read pipe, and checks that the bootloader
 * answers with an acceptable major version. ProcessTheBinFile then loads the firmware region of a
 * bin file, checks the device again and starts a worker thread. That thread erases the flash,
 * verifies the erase, writes and reads back 16-byte chunks, checks the bootloader's checksum,
 * resets the device and waits for it to return in normal mode. Every device exchange goes through
 * SendReceivePacket, which closes both pipes on a failed write or an empty read, so later
 * exchanges fail until Open runs again. The thread and its pollers share progress fields without
 * locking.
 */
using System;
using System.Threading;
using System.IO;
using System.Security.Permissions;
using System.Windows.Forms;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.ComponentModel;

using Agilent.Cdf;
using Agilent.Cdf.Api;

namespace Agilent.Cdf.Api.Hardware.FrontPanel
{
    /// <summary>
    /// This struct is used as the return type for the GetVersion (non-underbar) pubic method
    /// which is the prefered custom users' ways to get the boot loader version 
    /// </summary>
    public struct BootloaderVersion
    {
        /// <summary>
        /// Raw values copied in by GetVersion(). The public getters return them only when
        /// m_operationSuccessful is true.
        /// </summary>
        int m_minor;
        int m_major;
        int m_checksum;
        bool m_operationSuccessful;

        // Struct Constructor for internal use
        internal BootloaderVersion( int major, int minor, int checksum, bool operationSuccessful )
        {
            m_major = major;
            m_minor = minor;
            m_checksum = checksum;
            m_operationSuccessful = operationSuccessful;
        }

        /// <summary>
        /// The getter throws InvalidOperationException after a failed read, so callers check
        /// OperationSuccessful first. The internal setter, used by GetVersion() to fill the struct,
        /// bypasses that check.
        /// </summary>
        public int Minor
        {
            get
            {
                if (!m_operationSuccessful)
                {
                    throw new InvalidOperationException("The GetVersion() operation did not succeed.  The contents of this struct are not valid: check the OperationSuccessful property first");
                }
                return m_minor;
            }
            internal set
            {
                m_minor = value;
            }
        }

        public int Major
        {
            get
            {
                if (!m_operationSuccessful)
                {
                    throw new InvalidOperationException("The GetVersion() operation did not succeed.  The contents of this struct are not valid: check the OperationSuccessful property first");
                }
                return m_major;
            }
            internal set
            {
                m_major = value;
            }
        }

        public int Checksum
        {
            get
            {
                if (!m_operationSuccessful)
                {
                    throw new InvalidOperationException("The GetVersion() operation did not succeed.  The contents of this struct are not valid: check the OperationSuccessful property first");
                }
                return m_checksum;
            }
            internal set
            {
                m_checksum = value;
            }
        }

        /// <summary>
        /// This is the only property readable whatever the outcome. GetVersion() sets it to true
        /// exactly when the ref overload returned 0.
        /// </summary>
        public bool OperationSuccessful
        {
            get
            {
                return m_operationSuccessful;
            }
            internal set
            {
                m_operationSuccessful = value;
            }
        }

        /// <summary>
        /// Delegates to operator ==, which compares major, minor and checksum but not
        /// m_operationSuccessful. So two failed reads, both holding zeros, compare equal.
        /// </summary>
        public override bool
        Equals( Object obj )
        {
            if (obj == null)
            {
                return false;
            }

            if ((Object)this == obj)
                return true;

            // Any other type returns false here, before the unboxing cast below, which would
            // otherwise throw InvalidCastException.
            if (this.GetType() != obj.GetType())
            {
                return false;
            }

            return this == (BootloaderVersion)obj;
        }

        /// <summary>
        /// Compares field by field and stops at the first difference. m_operationSuccessful takes
        /// no part.
        /// </summary>
        public static bool
        operator ==( BootloaderVersion left,
                     BootloaderVersion right )
        {
            if (left.m_major != right.m_major)
            {
                return false;
            }
            if (left.m_minor != right.m_minor)
            {
                return false;
            }
            if (left.m_checksum != right.m_checksum)
            {
                return false;
            }
            return true;
        }

        public static bool
        operator !=( BootloaderVersion left,
                     BootloaderVersion right )
        {
            return !(left == right);
        }

        /// <summary>
        /// Sums the three compared fields, so values equal under == always hash alike. For example,
        /// 1.2 with checksum 0 hashes to 3, and so does 2.1 with checksum 0.
        /// </summary>
        public override int
        GetHashCode()
        {
            return (System.Int32)
                   ( (uint)m_major +
                     (uint)m_minor +
                     (uint)m_checksum );
        }
    }

    #region PIC-based (PicFrontPanel hap) Frontpanel BootLoader
    /// <summary>
    /// This class is to handle the front panel pic-based operation
    /// </summary>
    public class PicFrontPanelBootloader
    {
        delegate void DebugStringDelegate( int level,
                                           string s );
        // Class constants
        const uint MpWrite = 0x00;
        /// <summary>
        /// MpWrite and MpRead are the direction flags passed to MPUSBOpen. The same constants also
        /// serve as receive lengths: MpRead asks SendReceivePacket for a one-byte reply, and
        /// MpWrite (0) asks for no reply.
        /// </summary>
        const uint MpRead = 0x01;

        /// <summary>
        /// Progress state written by the download thread and read through Erasing, Writing and the
        /// percentage properties from other threads, with no locking.
        /// </summary>
        bool m_EraseInProgress;
        bool m_WriteInProgress;
        int m_ErasePercentageComplete;
        int m_WritePercentageComplete;
        string m_binFileName;
        /// <summary>
        /// Firmware bytes that follow the 0x900-byte header of the bin file. Index 0 is written to
        /// device address m_firmwareStartAddr.
        /// </summary>
        byte[] m_newFirmwareImage;
        /// <summary>
        /// Checked by the erase, read and write loops, each of which clears it on entry, so setting
        /// it can only stop a loop that is already running.
        /// </summary>
        bool m_AbortOperation;

        /// <summary>
        /// Receives MPUSBClose results, which nothing acts upon.
        /// </summary>
        UInt32 _ignored_status;
        /// <summary>
        /// Write and read pipe handles. INVALID_HANDLE_VALUE marks a closed pipe, and Open, Close
        /// and SendReceivePacket always reset both handles together.
        /// </summary>
        System.IntPtr myBulkOut = NativeMethods.INVALID_HANDLE_VALUE;
        System.IntPtr myBulkIn = NativeMethods.INVALID_HANDLE_VALUE;
        /// <summary>
        /// Worker created by ProcessTheBinFile. m_threadIsAlive is cleared by the thread on each
        /// exit path and refreshed by DownloadThreadIsAlive.
        /// </summary>
        Thread m_WriteFlashThread;
        Boolean m_threadIsAlive;

        /// <summary>
        /// Device address where the application firmware starts, and also the number of header
        /// bytes skipped in the bin file. So file offset 0x900 + i is written to device address
        /// 0x900 + i.
        /// </summary>
        int m_firmwareStartAddr = 0x0900;
        /// <summary>
        /// Set in ProcessTheBinFile to 24576 - 0x900 - 576 = 21696 bytes.
        /// </summary>
        int m_firmwareLength;

        public static readonly IntPtr InvalidHandleValue = new IntPtr( -1 );
        bool m_downloadSuccessful = false;

        /// <summary>
        /// Leaves both pipes closed, so Open must succeed before any device exchange.
        /// </summary>
        public PicFrontPanelBootloader()
        {
            if (_ignored_status != 0) { };
        }

        /// <summary>
        /// ProcessTheBinFile sets this to false when it starts a download. The thread sets it to
        /// true only when it reaches its end and no erased byte read back as anything other than
        /// 0xFF.
        /// </summary>
        public bool DownloadSuccessful
        {
            get
            {
                return m_downloadSuccessful;
            }
        }

        /// <summary>
        /// Compares the first five image bytes, file offsets 0x900 to 0x904, with a fixed
        /// signature. ProcessTheBinFile rejects the file on a match, and calls this only after the
        /// size check has ensured those bytes exist.
        /// </summary>
        bool IsCypressBinaryFile()
        {
            if (m_newFirmwareImage[ 0x00 ] == 0xB2 &&
                m_newFirmwareImage[ 0x01 ] == 0x47 &&
                m_newFirmwareImage[ 0x02 ] == 0x05 &&
                m_newFirmwareImage[ 0x03 ] == 0x31 &&
                m_newFirmwareImage[ 0x04 ] == 0x21 )
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Returns 0 when both pipes are open and the bootloader reports a major version from 0x01
        /// to 0x32. Otherwise it returns 1 with both pipes closed. Handles left from an earlier
        /// call are closed first, so Open can be repeated.
        /// </summary>
        public int Open()
        {
            uint Num_Devices;
            // The same device filter is used for the count and for both opens, and both pipes use
            // one endpoint name.
            string myVIDandPID = "vid_04d8&pid_000b";
            string myOutPipeName = "\\MCHP_EP1";
            string myInPipeName = "\\MCHP_EP1";
            uint myInstance = 0;

            if (myBulkOut != NativeMethods.INVALID_HANDLE_VALUE)
            {
                _ignored_status = NativeMethods.MPUSBClose( myBulkOut );
            }

            if (myBulkIn != NativeMethods.INVALID_HANDLE_VALUE)
            {
                _ignored_status = NativeMethods.MPUSBClose( myBulkIn );
            }
            myBulkOut = myBulkIn = NativeMethods.INVALID_HANDLE_VALUE;
            // Only instance 0 is opened, however many devices are counted.
            Num_Devices = NativeMethods.MPUSBGetDeviceCount( myVIDandPID );

            // If it's not there, just return
            if (Num_Devices == 0)
            {
                return 1;
            }
            // The read pipe is opened only when the write pipe opened. The check below treats a
            // failure of either alike.
            myBulkOut = NativeMethods.MPUSBOpen( myInstance, myVIDandPID, myOutPipeName, MpWrite, 0 );
            if (myBulkOut != NativeMethods.INVALID_HANDLE_VALUE)
            {
                myBulkIn = NativeMethods.MPUSBOpen( myInstance, myVIDandPID, myInPipeName, MpRead, 0 );
            }

            if ((myBulkOut == NativeMethods.INVALID_HANDLE_VALUE) ||
                (myBulkIn == NativeMethods.INVALID_HANDLE_VALUE))
            {
                DebugString( 1, "Open failing, failed to open device driver." );
                Close();
                return 1;
            }

            int result;
            int major = 0, minor = 0, checksum = 0;

            // Confirms the device answers the version command before the pipes are kept open.
            result = GetVersion( ref major, ref minor, ref checksum );
            if (result != 0)
            {
                DebugString( 1, "Open failing, can not get version information" );
                Close();
                return 1;
            }
            // in the future for important compatibility change, a major # change might be made..
            if ((major < 0x01) || (major > 0x32))
            {
                // Major values outside 0x01 to 0x32 are refused; a reply of 0x00 or 0x33, for
                // example, closes the pipes and returns 1.
                DebugString( 1, String.Format( "Open failing, major version:0x{0:x}", major ) );
                Close();
                return 1;
            }
            return 0;
        }

        public bool Erasing
        {
            get
            {
                return m_EraseInProgress;
            }
        }

        public int ErasePercentageComplete
        {
            get
            {
                return m_ErasePercentageComplete;
            }
        }

        public bool Writing
        {
            get
            {
                return m_WriteInProgress;
            }
        }

        public int WritePercentageComplete
        {
            get
            {
                return m_WritePercentageComplete;
            }
        }

        /// <summary>
        /// Returns false before any download has started. After that it asks the thread directly
        /// and stores the answer in m_threadIsAlive, a field the thread also writes.
        /// </summary>
        public bool DownloadThreadIsAlive
        {
            get
            {
                if (m_WriteFlashThread == null)
                {
                    return false;
                }
                else
                {
                    m_threadIsAlive = m_WriteFlashThread.IsAlive;
                    return m_threadIsAlive;
                }
            }
        }

        /* /////////////////////////////////////////////////////////////////////
         * Function: SendReset
         * Input:    None
         * Output:   TRUE if sent ok, FALSE if not.
         *
         * This function Resets the PIC.
         * /////////////////////////////////////////////////////////////////// */
        public Boolean SendReset()
        {
            byte[] sendbfr4 = new byte[ 260 ];
            byte[] sendbfr = new byte[ 64 ];
            DebugString( 1, "Sending RESET" );
            sendbfr[ 0 ] = 0xFF;         /* RESET Command */
            // A receive length of 0 makes SendReceivePacket skip the read, so success only means
            // the one-byte command was fully written.
            UInt32 ReceiveLength = 0;
            if (SendReceivePacket( sendbfr, 1, sendbfr4, ref ReceiveLength, 500, 1000 ) == 1)
            {
                DebugString( 1, "RESET sent OK" );
                return true;
            }
            else
            {
                DebugString( 1, "Error sending RESET" );
                return false;
            }
        }

        /* /////////////////////////////////////////////////////////////////////
         * Function: Close
         * Input:    None
         * Output:   None
         *
         * This function releases the device so that another application can use the port.
         * /////////////////////////////////////////////////////////////////// */
        public void Close()
        {
            // A second call does nothing, because both handles are already marked invalid.
            if (myBulkOut != NativeMethods.INVALID_HANDLE_VALUE)
            {
                _ignored_status = NativeMethods.MPUSBClose( myBulkOut );
            }

            if (myBulkIn != NativeMethods.INVALID_HANDLE_VALUE)
            {
                _ignored_status = NativeMethods.MPUSBClose( myBulkIn );
            }
            myBulkOut = myBulkIn = NativeMethods.INVALID_HANDLE_VALUE;
        }

        /* /////////////////////////////////////////////////////////////////////
         * Function: SendReceivePacket
         * Input:    SendData - byte buffer to send.
         *           SendLength - number of bytes in SendData to send.
         *           ReceiveData - byte buffer where data read from the PIC is stored.
         *           ReceiveLength - the length of data to receive from the PIC.
         * Output:   1 if succesfull communication, 2 for a short read, 0 for failure.
         *           ReceiveLength is updated with the number of bytes actually received.
         *
         * This function sends and receives buffers via the MPUSBOpen functions.
         * /////////////////////////////////////////////////////////////////// */
        private int SendReceivePacket( byte[] SendData, uint SendLength, byte[] ReceiveData, ref uint ReceiveLength, uint SendDelay, uint ReceiveDelay )
        {
            // Returns 1 when the full write succeeds and either no reply was requested or the full
            // reply arrived, 2 for a short reply, and 0 otherwise.
            UInt32 SendResult;           // output from calling the MPUSBWrite function.
            UInt32 lenreceive;

            // If either pipe is closed, nothing is sent and 0 is returned. After one failure,
            // every later exchange fails until Open runs again.
            if ((myBulkOut != NativeMethods.INVALID_HANDLE_VALUE) && (myBulkIn != NativeMethods.INVALID_HANDLE_VALUE))
            {
                SendResult = NativeMethods.MPUSBWrite( myBulkOut, SendData, SendLength, SendDelay );
                if (SendResult == SendLength)
                {
                    // lenreceive keeps the requested size, because ReceiveLength is overwritten
                    // with the count actually read. For example, a request for 5 bytes that gets 3
                    // returns 2 with ReceiveLength set to 3.
                    lenreceive = ReceiveLength;
                    if (lenreceive > 0)
                    {
                        ReceiveLength = NativeMethods.MPUSBRead( myBulkIn, ReceiveData, lenreceive, ReceiveDelay );
                        if (ReceiveLength > 0)
                        {
                            if (ReceiveLength == lenreceive)
                            {
                                return ( 1 );
                            }
                            else if (ReceiveLength < lenreceive)
                            {
                                return ( 2 );
                            }
                        }
                        else
                        {
                            // A read of zero bytes is treated as a lost device: both pipes are
                            // closed and 0 is returned.
                            if (myBulkOut != NativeMethods.INVALID_HANDLE_VALUE)
                            {
                                _ignored_status = NativeMethods.MPUSBClose( myBulkOut );
                            }
                            if (myBulkIn != NativeMethods.INVALID_HANDLE_VALUE)
                            {
                                _ignored_status = NativeMethods.MPUSBClose( myBulkIn );
                            }

                            myBulkOut = myBulkIn = NativeMethods.INVALID_HANDLE_VALUE;
                        }
                    }
                    else
                    {
                        // No reply was requested, so a complete write counts as success.
                        return ( 1 );
                    }
                }
                else
                {
                    // A partial or failed write also closes both pipes.
                    if (myBulkOut != NativeMethods.INVALID_HANDLE_VALUE)
                    {
                        _ignored_status = NativeMethods.MPUSBClose( myBulkOut );
                    }
                    if (myBulkIn != NativeMethods.INVALID_HANDLE_VALUE)
                    {
                        _ignored_status = NativeMethods.MPUSBClose( myBulkIn );
                    }

                    myBulkOut = myBulkIn = NativeMethods.INVALID_HANDLE_VALUE;
                }
            }
            return ( 0 );
        }
        /* /////////////////////////////////////////////////////////////////
        // Function: EraseFLASH
        // Input:    int Len - Length to erase
        //           int Addr
        // Output:   int 0 success; 1 failure, 2 not acknowledged, 100 Aborted
        // This function performs a Row erase of the FLASH.
        /////////////////////////////////////////////////////////////////// */

        private int EraseFLASH( int Len, int Addr )
        {
            // Erases one 64-byte row per command, starting at Addr, until Offset reaches Len. Len
            // 21376 takes 334 commands. Returns 0 when done, 1 for a failed exchange, 2 for a
            // wrong reply and 100 if aborted.
            byte[] sendbfr = new byte[ 64 ];
            byte[] readbfr = new byte[ 260 ];
            UInt32 Readlen;
            UInt32 Offset = 0;
            UInt32 ErasePERROW = 64;
            // MpRead is 1 here, used as a one-byte reply length: the device must echo the erase
            // command byte.
            Readlen = MpRead;

            m_EraseInProgress = true;
            m_ErasePercentageComplete = 0;
            m_AbortOperation = false;

            while (!m_AbortOperation)
            {
                sendbfr[ 0 ] = 0x03;    /* Erase Flash Command */
                // Len - Offset mixes int and uint, so it is evaluated as long and can go negative.
                // The loop therefore stops once Offset reaches or passes Len, and a Len that is
                // not a multiple of 64 still erases the whole last row.
                if (Len - Offset <= 0)
                {
                    break;              // erase length done.
                }
                sendbfr[ 1 ] = 0x01;    // Number of rows to erase
                // The 24-bit address is sent low byte first in bytes 2 to 4; for example, 0x0940
                // is sent as 40 09 00.
                sendbfr[ 2 ] = (byte)( ( Addr + Offset ) & 0x000000FF );
                sendbfr[ 3 ] = (byte)( ( ( Addr + Offset ) & 0x0000FF00 ) >> 8 );
                sendbfr[ 4 ] = (byte)( ( ( Addr + Offset ) & 0x00FF0000 ) >> 16 );
                if (SendReceivePacket( sendbfr, 5, readbfr, ref Readlen, 1000, 5000 ) == 1)
                {
                    // A reply whose first byte is not the erase command counts as not acknowledged
                    // (2), while a failed exchange returns 1. Both clear m_EraseInProgress.
                    if (readbfr[ 0 ] != 0x03)
                    {
                        m_EraseInProgress = false;
                        return ( 2 );
                    }
                }
                else
                {
                    m_EraseInProgress = false;
                    return ( 1 );
                }
                Offset += ErasePERROW;
                // Progress uses the already advanced offset. For Len 21376, after 167 rows Offset
                // is 10688, and 1068800 / 21376 gives 50.
                m_ErasePercentageComplete = (int)( ( Offset * 100 ) / Len );
            }
            // Set to 100 even when an abort ended the loop.
            m_ErasePercentageComplete = 100;
            m_EraseInProgress = false;

            if (m_AbortOperation)
            {
                return ( 100 );
            }

            return ( 0 );
        }
        /* /////////////////////////////////////////////////////////////////
        * Function: memcmp
        //ba1 base [idx1] is the data to be compared
        //ba2 base [idx2] is the data to compare against
        //nbytes # of bytes to be compared
        //
        // Output:   int 0 equal; 1 buffer1 higher; -1 buffer2 higher
         * /////////////////////////////////////////////////////////////////// */
        static int memcmp( byte[] ba1, int idx1, byte[] ba2, int idx2, int nbytes )
        {
            // Compares nbytes from each array at the given offsets and returns at the first
            // differing byte. Bytes compare as unsigned, so 0xFF ranks above 0x01, and an nbytes
            // of 0 returns 0. An index past either array throws.
            for (int cnt = 0; cnt < nbytes; cnt++)
            {
                byte a, b;
                a = ba1[ idx1 + cnt ];
                b = ba2[ idx2 + cnt ];
                if (a != b)
                {
                    if (a > b)
                    {
                        return 1;
                    }
                    else
                    {
                        return ( -1 );
                    }
                }
            }
            return ( 0 );
        }

        /* /////////////////////////////////////////////////////////////////
         * Function: ReadFLASH
         * Input:    Len, Addr, Data buffer to fill
         * Output:   0 success; 1 failure, 2 unexpected reply, 100 Aborted
         * This function reads the FLASH one packet at a time.
         * /////////////////////////////////////////////////////////////////// */

        private int ReadFLASH( uint Len, uint Addr, byte[] Data )
        {
            // Reads Len bytes from Addr into Data, starting at Data[0], with at most 59 data bytes
            // per request. For example, Len 21376 takes 362 requests of 59 bytes and a last one of
            // 18. Returns 0 when done, 1 for a failed exchange, 2 for a mismatched reply and 100
            // if aborted.
            byte[] sendbfr = new byte[ 64 ];
            byte[] readbfr = new byte[ 260 ];
            UInt32 Readlen;
            UInt32 Offset = 0;
            m_AbortOperation = false;
            while (!m_AbortOperation)
            {
                sendbfr[ 0 ] = 0x01;    //Read Program Memory Command
                if (Len - Offset <= 0)
                {
                    break;          // read length done.
                }
                // Here Len - Offset is uint, so the test only ends the loop at zero. That works
                // because Offset advances by exactly the count requested and lands on Len.
                if ((( Len - Offset ) < 59))
                {
                    Readlen = sendbfr[ 1 ] = (byte)( Len - Offset );
                }
                else
                {
                    Readlen = sendbfr[ 1 ] = 59;
                }
                // The reply repeats the 5-byte request header before the data, so a request for 59
                // data bytes expects 64 reply bytes.
                Readlen += 5;      // for the header bytes
                sendbfr[ 2 ] = (byte)( ( Addr + Offset ) & 0x000000FF );
                sendbfr[ 3 ] = (byte)( ( ( Addr + Offset ) & 0x0000FF00 ) >> 8 );
                sendbfr[ 4 ] = (byte)( ( ( Addr + Offset ) & 0x00FF0000 ) >> 16 );
                int rc = SendReceivePacket( sendbfr, 5, readbfr, ref Readlen, 1000, 3000 );
                // A short reply (2) is accepted, and only the Readlen - 5 data bytes actually
                // received are copied. Readlen is set afresh for each chunk above.
                if ((rc == 1) || (rc == 2))
                {
                    // Accepts the reply only when its command byte and length byte match the
                    // request.
                    if (memcmp( readbfr, 0, sendbfr, 0, 2 ) == 0)      // same # nbytes? ..
                    {
                        int idx;
                        for (idx = 0; idx < ( Readlen - 5 ); idx++)
                        {
                            Data[ Offset + idx ] = readbfr[ 5 + idx ];
                        }
                    }
                    else
                    {
                        return 2;
                    }
                }
                else
                {
                    return ( 1 );
                }
                // Offset advances by the requested count, the same value that bounds the loop.
                Offset += sendbfr[ 1 ];
            }             // do the next chunk?

            if (m_AbortOperation)
            {
                return ( 100 );
            }

            return ( 0 );
        }

        static void DebugString( int level,
                                 string s )
        {
            // Every message is logged as Information, whatever level is passed. The third argument
            // is handed to EventLogHelper.WriteEntry unchanged.
            EventLogEntryType type = EventLogEntryType.Information;

            if (0 != level)
            {
                type = EventLogEntryType.Information;
            }

            EventLogHelper.WriteEntry( s, type, 4 );
        }

        /// <summary>
        /// Public for PnP testing.
        /// </summary>
        [EditorBrowsable( EditorBrowsableState.Never )]
        public int
        GetVersion( ref int major,
                    ref int minor,
                    ref int checksum )
        {
            // Sends the one-byte version command and needs exactly 5 reply bytes. Returns 0 on
            // success and -1 on any failure, in which case all three outputs stay 0.
            byte[] sendbfr = new byte[ 64 ];
            byte[] readbfr = new byte[ 260 ];
            // The outputs are zeroed first, so a failed call never leaves a caller's earlier
            // values in place.
            major = minor = checksum = 0;

            sendbfr[ 0 ] = 0;   // Get Firmware Version command.

            UInt32 Readlen = 5;    // five bytes expected
            int result = SendReceivePacket( sendbfr, 1, readbfr, ref Readlen, 500, 1000 );
            if (result != 1)
            {
                DebugString( 1, String.Format( "GetVersion:SendReceivePacket() error:0x{0:x}", result ) );
                return -1;
            }
            if (Readlen != 5)
            {
                DebugString( 1, String.Format( "RecvLength: {0:d}, expected {1:d}", Readlen, 4 ) );
                return -1;
            }
            else
            {
                // Reply byte 3 holds the major version, byte 2 the minor version and byte 4 the
                // checksum. Bytes 0 and 1 are not used.
                major = readbfr[ 0 + 3 ];
                minor = readbfr[ 0 + 2 ];
                checksum = readbfr[ 4 ];
                DebugString( 2, String.Format( "PicFrontPanelBootloader, Version(0x{0:X2}.0x{1:X2}), Checksum:0x{2:X2}", readbfr[ 0 + 3 ], readbfr[ 0 + 2 ], readbfr[ 4 ] ) );
            }
            return 0;
        }

        public BootloaderVersion
        GetVersion()
        {
            // Wraps the ref overload. On failure the struct still carries zeros, but its getters
            // throw until OperationSuccessful is checked.
            int major = 0;
            int minor = 0;
            int checksum = 0;
            int status = 0;

            status = GetVersion( ref major, ref minor, ref checksum );

            // Built with the default constructor and filled through the internal setters, so the
            // validity check in the getters does not apply while filling.
            BootloaderVersion result = new BootloaderVersion();
            result.Major = major;
            result.Minor = minor;
            result.Checksum = checksum;
            result.OperationSuccessful = status == 0;

            return result;
        }
                                                                                         
        static bool
        WaitForWindowsEnumeration()
        {
            // Waits 15 s, then polls once a second for a device with either product ID until one
            // opens or 120 s have passed since before the first sleep, so polling gets about 105
            // s. A last attempt passes true as a third OpenSession argument. Returns whether the
            // device was found.
            const int maxWaitTimeSec = 120;
            const int initialDelaySec = 15;
            DateTime now = System.DateTime.Now;
            TimeSpan elapsed;
            bool foundFrontPanel = false;
            bool found = false;

            DataIOInterface dataIO = null;
            int[] vidPids =
            {
                (int)(0x210A),  //AKA 8458
                (int)(0x230A)	//AKA 8714
            };

            DebugString( 1,
                         String.Format( "Waiting a maximum of {0:D} seconds for Windows to enumerate",
                                        maxWaitTimeSec ) );
            Thread.Sleep( initialDelaySec * 1000 );

            using ( dataIO = new DataIOInterface() )
            {
                do
                {
                    // Each successful open is closed at once, since only presence matters.
                    found = dataIO.OpenSession( false, vidPids );
                    if (found)
                    {
                        dataIO.CloseSession();
                        foundFrontPanel = true;
                        DebugString( 1,
                                     "Found front panel running normal code" );
                    }
                    elapsed = System.DateTime.Now.Subtract( now );
                    Thread.Sleep( 1000 );
                }while ( elapsed.TotalSeconds < maxWaitTimeSec && !foundFrontPanel );

                if (foundFrontPanel)
                {
                    DebugString( 1,
                                 "Wait finished, found front panel" );
                }
                else
                {
                    // One final attempt, with a hub port reset, after the poll loop times out.
                    found = dataIO.OpenSession( false, vidPids, true );
                    if ( true == found )
                    {
                        dataIO.CloseSession();
                        foundFrontPanel = true;
                        DebugString( 1,
                                     "Found front panel running normal code" );
                    }
                    else
                    {
                        DebugString( 1,
                                     "timed out waiting to find front panel" );
                    }
                }
            }
            return foundFrontPanel; //finished.
        }

        /* /////////////////////////////////////////////////////////////////
         * Function: EraseWriteAndCheckFlash
         * Input:    None
         * Output:   None
         *
         * Erases, then writes and verifies the firmware image, then resets the PIC.
         * /////////////////////////////////////////////////////////////////// */
        void EraseWriteAndCheckFlash()
        {
            // Room for the erase check's read of Length bytes: Length after the adjustments below
            // is 24576 - 0x900 - 576 - 64 - 256 = 21376, rounded up to whole rows.
            byte[] Data = new byte[ 0x8000 ];   // 0x8000 bytes
            byte[] sendbfr = new byte[ 64 ];
            byte[] readbfr = new byte[ 260 ];
            byte[] senddata = new byte[ 64 ];
            UInt32 sendrecvlen;
            Int32 rc;
            bool failed = false;

            // Runs on the thread started by ProcessTheBinFile. Every exit path clears
            // m_threadIsAlive.
            m_threadIsAlive = true;

            // minimum receives the major version and maximum the minor version, because they are
            // passed in that order to GetVersion.
            int minimum = 0, maximum = 0, Checksum = minimum;

            // With the 21696-byte image from ProcessTheBinFile, Length becomes 21376, which is
            // already a whole number of rows. Image bytes from index 21376 on are therefore
            // neither erased nor written.
            int Length = m_newFirmwareImage.Length;      // upgrade file length
            Length -= 64;     // adjust sizes, indices
            Length -= 256;         // for lower override area above bootloader
            int remainder = Length % 64;
            if (remainder != 0)
            {
                Length += ( 64 - remainder );  // whole rows
            }

            // Checks the version again from this thread; a failed read or a major version outside
            // 0x01 to 0x32 stops before the flash is touched.
            rc = GetVersion( ref minimum, ref maximum, ref Checksum );
            if (rc != 0)
            {
                DebugString( 1, "Failed to get version information, aborting" );
                m_threadIsAlive = false;
                return;
            }
            // second security check, range of versions
            if ((minimum < 0x01) || (minimum > 0x32))
            {
                DebugString( 1, "Failed to get accurate version information, aborting" );
                m_threadIsAlive = false;
                return;
            }

            DebugString( 1, "Calling EraseFlash()" );
            // An erase failure ends the thread with DownloadSuccessful still false.
            rc = EraseFLASH( Length, m_firmwareStartAddr );
            if (rc != 0)
            {
                DebugString( 1, "Failed to erase." );
                m_threadIsAlive = false;
                return;
            }

            DebugString( 2, String.Format( "Verifying Erase from 0x{0:X4} to 0x{1:X4}", m_firmwareStartAddr, m_firmwareStartAddr + Length ) );
            // Reads back the erased range. Any byte other than 0xFF sets failed, which only
            // withholds DownloadSuccessful at the end: writing still goes ahead. A failed read
            // leaves failed unset.
            rc = ReadFLASH( (uint)Length, (uint)m_firmwareStartAddr, Data );
            if (rc == 0)
            {
                int idx;
                for (idx = 0; idx < Length; idx++)
                {
                    if (Data[ idx ] != 0xFF)
                    {
                        DebugString( 1, String.Format( "Expected Value at Address 0x{0:X4} : 0xFF), actual: 0x{1:X2}", idx, Data[ idx ] ) );
                        failed = true;
                        break;
                    }
                }
                // Successful loop above.
                if (idx == Length)
                {
                    DebugString( 2, "Erase Completed." );
                }
            }
            else
            {
                DebugString( 1, "Failed to read for verification after Erase." );
            }

            DebugString( 1, "Doing Write's" );
            m_AbortOperation = false;
            // chunk length is hard coded at 16 here
            uint address;
            uint lastAddress;
            m_WriteInProgress = true;
            // Writes 16 bytes per command from address 0x900 up to 0x900 + Length, reading each
            // chunk back before the next. With Length 21376 that is 1336 chunks.
            for (address = (uint)m_firmwareStartAddr, lastAddress = (uint)( m_firmwareStartAddr + Length ); address < lastAddress && !m_AbortOperation; )
            {
                sendbfr[ 0 ] = 0x02;    // Write Program Memory Command
                sendbfr[ 1 ] = 0x10;    // 16 bytes: HARD CODED HERE
                byte[] str = sendbfr;
                // MpRead (1) again serves as a one-byte reply length for the write
                // acknowledgement.
                UInt32 strlen = MpRead;
                str[ 2 ] = (byte)( ( address ) & 0x000000FF );
                str[ 3 ] = (byte)( ( ( address ) & 0x0000FF00 ) >> 8 );
                str[ 4 ] = (byte)( ( ( address ) & 0x00FF0000 ) >> 16 );
                int i;
                // Bytes at or past lastAddress are padded with 0xFF. Length is a multiple of 64,
                // so no padding actually occurs.
                for (i = 0; i < 0x10; i++)
                {
                    if ((( address ) + i) >= lastAddress)
                    {
                        str[ 5 + i ] = (byte)0xFF;
                    }
                    else
                    {
                        // The image index is the address minus the start address; for example,
                        // address 0x0910 takes image bytes 0x10 to 0x1F.
                        str[ 5 + i ] = (byte)m_newFirmwareImage[ ( ( address ) + i ) - m_firmwareStartAddr ];
                    }
                }
                // The packet is 21 bytes: command, count, three address bytes and 16 data bytes. A
                // failed exchange or a wrong acknowledgement ends the thread with
                // DownloadSuccessful false.
                if (SendReceivePacket( str, 21, readbfr, ref strlen, 500, 1000 ) == 1)
                {
                    if (readbfr[ 0 ] != 0x02)
                    {
                        m_WriteInProgress = false;
                        m_threadIsAlive = false;
                        return;
                    }
                }
                else
                {
                    m_WriteInProgress = false;
                    m_threadIsAlive = false;
                    return;
                }

                // Read back the value just written to verify it: 21 bytes, command, length, address, 16 data bytes
                senddata[ 0 ] = 0x01;    // Read Program Memory Command
                senddata[ 1 ] = 0x10;    // 16 bytes: HARD CODED HERE
                strlen = 21;
                senddata[ 2 ] = (byte)( ( address ) & 0x000000FF );
                senddata[ 3 ] = (byte)( ( ( address ) & 0x0000FF00 ) >> 8 );
                senddata[ 4 ] = (byte)( ( ( address ) & 0x00FF0000 ) >> 16 );
                if (SendReceivePacket( senddata, 5, readbfr, ref strlen, 500, 1000 ) == 1)
                {
                    if (readbfr[ 0 ] != 0x01)
                    {
                        m_WriteInProgress = false;
                        m_threadIsAlive = false;
                        return;
                    }
                }
                else
                {
                    m_WriteInProgress = false;
                    m_threadIsAlive = false;
                    return;
                }

                // Compares the 16 data bytes after the 5-byte header of the sent and received
                // packets. A mismatch logs each byte pair and ends the thread.
                if (memcmp( str, 5, readbfr, 5, 16 ) != 0)
                {
                    m_WriteInProgress = false;    // it's done;
                    for (i = 0;i < 16;i++)
                    {
                        DebugString( 1, String.Format( "Addr({0:x} wrote: {1:x}, read: {2:x}", ( address ) + i, str[ 5 + i ], readbfr[ 5 + i ] ) );
                    }
                    m_threadIsAlive = false;
                    return;
                }

                address += 0x10;
                if (address >= lastAddress)
                {
                    m_WritePercentageComplete = 100;
                }
                else
                {
                    // For example, halfway through, address is 0x0900 + 10688, and 1068800 / 21376
                    // gives 50.
                    m_WritePercentageComplete = (int)( ( 100 * ( address - m_firmwareStartAddr ) ) / Length );
                }

            } // DOING WRITE's, we know this is good, now, if we get this far!
            DebugString( 1, "After Write, doing GetVersion" );
            // After programming, the bootloader's reported checksum byte must be 0. Any other
            // value ends the thread without a reset.
            rc = GetVersion( ref minimum, ref maximum, ref Checksum );
            if (rc != 0)
            {
                DebugString( 1, "Failed to get version information, aborting" );
                m_threadIsAlive = false;
                return;
            }

            if (Checksum != 0)
            {
                DebugString( 1, "After programming, checksum != 0, aborting " );
                m_threadIsAlive = false;
                return;
            }

            DebugString( 1, "Sending RESET" );
            sendbfr[ 0 ] = 0xFF;         // RESET Command
            // MpWrite (0) as the receive length means no reply is read after the reset command.
            sendrecvlen = MpWrite;
            bool foundFrontPanel = false;
            if (SendReceivePacket( sendbfr, 1, readbfr, ref sendrecvlen, 500, 1000 ) == 1)
            {
                DebugString( 1, "RESET sent OK" );
                // If the device does not return in normal mode, a message box is shown from this
                // worker thread, which blocks the thread until the box is dismissed.
                foundFrontPanel = WaitForWindowsEnumeration();
                if ( false == foundFrontPanel )
                {
                    MessageBox.Show( "Front panel programming completed. You must now reboot the instrument.");
                }
            }
            else
            {
                DebugString( 1, "Error sending RESET" );
            }
            // Reached whether or not the reset was sent. DownloadSuccessful here depends only on
            // the erase check.
            m_WritePercentageComplete = 100;
            m_WriteInProgress = false;
            m_threadIsAlive = false;
            if (!failed)
            {
                m_downloadSuccessful = true;
            }
        }

        /* /////////////////////////////////////////////////////////////////
        *
         * Function: ProcessTheBinFile
        *
         * Input:    Name of the Bin file to process.
         * Output:   0 if the download was started, else -1.
        *
        * This function opens the specified Bin file, reads the firmware
        * image, checks it and starts the erase/write thread.
         * /////////////////////////////////////////////////////////////////// */
        public int ProcessTheBinFile( string binFileName )
        {
            // Throws for a null, missing, too-short or rejected file. Returns -1 when the device
            // version cannot be read or is out of range, and 0 once the thread has started. Open
            // must have succeeded first, because GetVersion needs the pipes.
            if (binFileName == null)
            {
                throw new System.ArgumentNullException( "binFileName" );
            }

            int minimum, maximum, Checksum; // for version

            m_binFileName = binFileName;
            DebugString( 2, "Proceeding with bin file: " + m_binFileName );
            if (false == System.IO.File.Exists( m_binFileName ))
            {
                throw new System.ArgumentException( "File:" + m_binFileName + " does not exist" );
            }
            // Resets the file's attributes to Normal, which changes the file on disk, for example
            // clearing read-only.
            File.SetAttributes( m_binFileName, System.IO.FileAttributes.Normal );

            using ( BinaryReader f = new BinaryReader( File.Open( m_binFileName, FileMode.Open, FileAccess.Read )) )
            {
                // The first 0x900 bytes are read and discarded. Fewer than that means the file is
                // too short.
                byte[] has = f.ReadBytes( m_firmwareStartAddr );    // skip the header
                if (has.Length != m_firmwareStartAddr)
                {
                    throw new System.ArgumentException( "Binary file " + m_binFileName + " is wrong size" );
                }
                m_firmwareLength = 24576;                    // region of the bin file we care about...
                m_firmwareLength -=  m_firmwareStartAddr;               // overrides;
                m_firmwareLength -= 576;

                // Reads the next 21696 bytes. ReadBytes returns fewer at end of file, which the
                // length check below catches.
                m_newFirmwareImage = f.ReadBytes( m_firmwareLength );
            }

            if (m_newFirmwareImage.Length != m_firmwareLength)
            {
                throw new System.ArgumentException( "Binary file " + m_binFileName + " is wrong size" );
            }
            if (IsCypressBinaryFile())
            {
                throw new System.ArgumentException( "This image is for a Cypress-based front panel design" );
            }

            minimum = 0;
            maximum = 0;
            Checksum = minimum;
            int rc = GetVersion( ref minimum, ref maximum, ref Checksum );
            if (rc != 0)
            {
                DebugString( 1, "Failed to get version information, aborting" );
                return -1;
            }
            // second security check of the version downloaded from the pic head unit, should be in range..
            if ((minimum < 0x01) || (minimum > 0x32))
            {
                DebugString( 1, "Failed to get accurate version information, aborting" );
                return -1;
            }

            // Progress and result are reset before the thread starts, so pollers see fresh values
            // rather than those of an earlier download.
            m_downloadSuccessful = false;
            m_ErasePercentageComplete = 0;
            m_WritePercentageComplete = 0;
            // The thread runs EraseWriteAndCheckFlash on the image and fields set above. Callers
            // follow it through Erasing, Writing, the percentages, DownloadThreadIsAlive and
            // DownloadSuccessful.
            m_WriteFlashThread = new Thread( new ThreadStart( EraseWriteAndCheckFlash ) );  // Erase writes & checks
            m_WriteFlashThread.Priority = ThreadPriority.Normal;
            m_WriteFlashThread.Start();
            Thread.Sleep( 1 );
            return 0;
        }
        #region Native Methods
        /// <summary>
        /// Declarations of the native USB library entry points. Throughout the class, handles are
        /// compared against INVALID_HANDLE_VALUE (-1).
        /// </summary>
        internal static class NativeMethods
        {
            private const string DllLibName = "AgilentFrontPanelUsb.dll";

            // Class constant
            internal static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr( -1 );

            /// <summary>
            /// dwDir receives MpWrite or MpRead from Open, which treats a returned
            /// INVALID_HANDLE_VALUE as failure.
            /// </summary>
            [DllImport( DllLibName,EntryPoint = "MPUSBOpen" )]
            internal static extern System.IntPtr
            MPUSBOpen( UInt32 instance,
                       string pVID_PID,
                       string pEP,
                       UInt32 dwDir,
                       UInt32 dwReserved );

            /// <summary>
            /// SendReceivePacket treats the results of MPUSBRead and MPUSBWrite as byte counts and
            /// compares them with the requested length. The last argument receives the delay values
            /// SendReceivePacket is given.
            /// </summary>
            [DllImport( DllLibName, EntryPoint = "MPUSBRead" )]
            internal static extern UInt32
            MPUSBRead( System.IntPtr handle,
                       byte[] pData,
                       UInt32 dwLen,
                       UInt32 dwMilliseconds );

            [DllImport( DllLibName, EntryPoint = "MPUSBWrite" )]
            internal static extern UInt32
            MPUSBWrite( System.IntPtr handle,
                        byte[] pData,
                        UInt32 dwLen,
                        UInt32 dwMilliseconds );

            [DllImport( DllLibName, EntryPoint = "MPUSBClose" )]
            internal static extern UInt32
            MPUSBClose( System.IntPtr handle );

            /// <summary>
            /// Open treats a result of 0 as no device attached and returns 1.
            /// </summary>
            [DllImport( DllLibName, EntryPoint = "MPUSBGetDeviceCount" )]
            internal static extern UInt32
            MPUSBGetDeviceCount( string pVID_PID );
        }
        #endregion  // Native methods
    }     // End class PicFrontPanelBootloader
 
    #endregion
}
