/*
 * Drives a firmware update through the device's bootloader over UDP, one step per call to Next:
 * connect and read the bootloader version, erase, program, verify by CRC, then restart. OpenFile
 * must succeed first; it counts the lines of an Intel HEX file and rejects the file when its start
 * address or length does not fit the chosen UpdaterType. Each command is built in the shared Buff,
 * given a CRC-16 and handed to PrepAndSendPacket, which frames it, sends it and decodes the reply
 * into the version or fwCRC fields. The expected CRC comes from VirtualFlash, a local copy of
 * program memory built from the file.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;



namespace AsyncRFIDReader
{
    /// <summary>
    /// Buff and BuffLen are scratch space reused by every command builder and by both hex parsers,
    /// so a packet must be fully built and sent before a hex pass starts, or the pass overwrites
    /// it.
    /// </summary>
    public class CodeUpdater
    {
        /// <summary>
        /// Count of payload bytes in Buff; each builder resets it to 0, and PrepAndSendPacket
        /// frames exactly this many bytes.
        /// </summary>
        private ushort BuffLen;
        /// <summary>
        /// Length of the framed packet in TxPacket, counting SOH, every DLE escape and EOT.
        /// </summary>
        private ushort TxPacketLen;

        private byte[] Buff;
        private byte[] TxPacket;
        /// <summary>
        /// De-escaped reply with an SOH placed at index 0; its 100 bytes cap how much of a reply is
        /// kept.
        /// </summary>
        private byte[] returnedResult;

        private UdpClient BLclient;
        /// <summary>
        /// Remote end point of the current client; Receive takes it by ref and overwrites it with
        /// the sender's address.
        /// </summary>
        private IPEndPoint ep;

        /// <summary>
        /// Used as the send attempt count in PrepAndSendPacket and as the connect limit in Next,
        /// where the &lt;= test allows six attempts.
        /// </summary>
        private const byte NumberOfRetries = 5;
        /// <summary>
        /// Milliseconds, set as the socket ReceiveTimeout before each wait for a reply.
        /// </summary>
        private const ushort udpReceiveTimeout = 1500; // 1.5 s

        /// <summary>
        /// A packet starts with SOH and ends with EOT, and any payload byte equal to one of these
        /// three is sent with a DLE in front of it.
        /// </summary>
        private const byte SOH = 0x01;
        private const byte EOT = 0x04;
        private const byte DLE = 0x10;

        /// <summary>
        /// Number of hex lines packed into one PROGRAM_FLASH packet.
        /// </summary>
        private const byte MaxLinesInSendGroup = 10;

        private const int KB = 1024;
        private const int MB = 1048576;
        /// <summary>
        /// Both bases have bit 31 set, the form PA_TO_KVA0 produces; PA_TO_VFA subtracts one of
        /// them to index VirtualFlash.
        /// </summary>
        private const uint BOOT_SECTOR_PROG_MEM_START = 0x9FC00000;
        private const uint APPLICATION_PROG_MEM_START = 0x9D000000;

        /// <summary>
        /// Selects which exact application length CalcHexFileAddressesAndCRC accepts, so it must be
        /// set before OpenFile is called.
        /// </summary>
        public bool bReaderIsEnterprise;
        /// <summary>
        /// Step that the next call to Next performs; the step cases move it forward with state++,
        /// so the enum order below is the order of the update.
        /// </summary>
        public UpdaterStates state;
        public UpdaterType Type { get; set; }
        public ushort port;

        /// <summary>
        /// Filled from a READ_BL_VERSION reply with returnedResult[2] and returnedResult[3].
        /// </summary>
        public byte BLMajorNumber;
        public byte BLMinorNumber;
        /// <summary>
        /// Set from a READ_CRC reply; VerifyProgram zeroes it first so a value from an earlier run
        /// is not compared.
        /// </summary>
        private ushort fwCRC;

        private StreamReader hexFileReader;

        /// <summary>
        /// Static, so all instances share it; CalcHexFileAddressesAndCRC refills it with 0xFF
        /// before each pass, so bytes no record writes read as 0xFF.
        /// </summary>
        private static byte[] VirtualFlash = new byte[5242880]; // Emulated program memory to use in calculating CRC

        /// <summary>
        /// Set by OpenFile and used by ProgramFlash as the divisor for the progress percentage.
        /// </summary>
        public int hexFileLineCount;
        public int currentProgramLine;

        public String macAddress = "";
        public String sIPAddress = "";
        public String hexFilename = "";
        public String ErrorMessage = "";

        public delegate void ProgressPercentageHandler(int iProgressPercentage);
        /// <summary>
        /// Raised once per packet during ProgramFlash, with a percentage derived from
        /// currentProgramLine.
        /// </summary>
        public event ProgressPercentageHandler OnProgressPercentage = null;

        /// <summary>
        /// Each code is the first payload byte of a request, and PrepAndSendPacket compares
        /// returnedResult[1] with them to decide which fields to fill.
        /// </summary>
        private enum UpdaterCommands
        {
            READ_BL_VERSION = 1,
            ERASE_FLASH = 2,
            PROGRAM_FLASH = 3,
            READ_CRC = 4,
            START_APPLICATION = 5,
        }

        /// <summary>
        /// Order matters: Next advances with state++ from READY_TO_CONNECT through CONNECTED,
        /// ERASED and PROGRAMMED to VERIFIED.
        /// </summary>
        public enum UpdaterStates
        {
            IDLE, READY_TO_CONNECT, CONNECTED, ERASED, PROGRAMMED, VERIFIED, WAIT_FOR_RESTART, ERROR
        }

        public enum UpdaterType
        {
            APPLICATION,
            BOOTLOADER,
            BOOTSTRAP
        }

        /// <summary>
        /// Record types the parsers act on; any other type clears both extended address parts.
        /// </summary>
        public enum HEX_REC_TYPE
        {
            DATA_RECORD = 0,
            END_OF_FILE_RECORD = 1,
            EXT_SEG_ADRS_RECORD = 2,
            EXT_LIN_ADRS_RECORD = 4
        };
        /// <summary>
        /// Working state of one pass over the hex file: the current record, the extended address
        /// parts in force and the lowest and highest addresses seen so far.
        /// </summary>
        private class T_HEX_RECORD
        {
            public byte[] Data = new byte[256];
            public byte RecDataLen;
            public uint Address;
            /// <summary>
            /// Starts at the highest value so the first data record always lowers it.
            /// </summary>
            public uint MinAddress = 0xFFFFFFFF;
            public uint MaxAddress;
            public HEX_REC_TYPE RecType;
            public byte CheckSum;
            public uint ExtSegAddress;
            public uint ExtLinAddress;
        };

        /// <summary>
        /// State starts at IDLE, where Next does nothing; no method here sets READY_TO_CONNECT, so
        /// the caller sets state to begin an update.
        /// </summary>
        public CodeUpdater(UpdaterType theType)
        {
            Type = theType;

            BLclient = null;
            ep = null;

            // Fixed sizes; the builders and PrepAndSendPacket index into these arrays without
            // resizing them.
            Buff = new byte[1000];
            TxPacket = new byte[1000];
            returnedResult = new byte[100];

            state = UpdaterStates.IDLE;
        }

        /// <summary>
        /// Text describing the step the next call to Next performs, so CONNECTED reads "Erasing
        /// ..." because erasing is what Next does in that state; ERROR falls to the default text.
        /// </summary>
        public String StateString()
        {
            switch (state)
            {
                case UpdaterStates.IDLE:
                    if (Type == UpdaterType.APPLICATION) 
                    {
                        return "Click \"Update Firmware\" Button to Update Reader Firmware.";
                    }
                    else if (Type == UpdaterType.BOOTLOADER)
                    {
                        return "Click \"Update Bootloader\" Button to Update Bootloader.";
                    }
                    else if (Type == UpdaterType.BOOTSTRAP)
                    {
                        return "Click \"Update Bootstrap\" Button to Update BOOTSTRAP.";
                    }
                    return "Program error";
                    
                case UpdaterStates.READY_TO_CONNECT:
                    return "Connecting ...";

                case UpdaterStates.CONNECTED:
                    return "Erasing ...";

                case UpdaterStates.ERASED:
                    return "Programming ...";

                case UpdaterStates.PROGRAMMED:
                    return "Verifying ...";

                case UpdaterStates.VERIFIED:
                case UpdaterStates.WAIT_FOR_RESTART:
                    return "Restarting ...";



                default:
                    return "Program error";
            }
        }


        /// <summary>
        /// Counts the lines for progress reporting and keeps the reader open, because ProgramFlash
        /// and VerifyProgram later rewind and reread the same stream. The file is closed whenever
        /// a line cannot be decoded or the range or size check fails.
        /// </summary>
        public bool OpenFile(String hexFilename)
        {
            bool bSuccess = false;

            try
            {
                // Counting reads the stream to its end; the reader is left there, and every later
                // pass calls ResetHexStream before reading.
                hexFileLineCount = 0;
                this.hexFilename = hexFilename;
                hexFileReader = new StreamReader(this.hexFilename);
                while (hexFileReader.ReadLine() != null)
                {
                    hexFileLineCount++;
                }
                bSuccess = true;
            }
            catch (Exception err)
            {
                ErrorMessage = err.Message;
                bSuccess = false;
            }

            if (bSuccess)
            {
                uint StartAddress = 0;
                uint ProgLen = 0;
                UInt16 CRC = 0;

                bool bRangeValid = false;
                try
                {
                    // Parses every line, fills VirtualFlash and returns false when the start
                    // address or the length does not suit Type; a decoding exception is reported
                    // through the message below.
                    bRangeValid = CalcHexFileAddressesAndCRC(out StartAddress, out ProgLen, out CRC);
                }
                catch (Exception err)
                {
                    // A blank line or a pair that is not hex cannot be decoded.
                    ErrorMessage = "Hex file is not valid: " + err.Message;
                    bSuccess = false;
                }

                // The branches differ only in their message; bSuccess becomes false in each of
                // them.
                if (bSuccess && !bRangeValid)
                {
                    if (Type == UpdaterType.APPLICATION)
                    {
                        bSuccess = false;
                        ErrorMessage = "Address range of hex file is not valid for the Application firmware.";
                    }
                    else if (Type == UpdaterType.BOOTLOADER )
                    {
                        bSuccess = false;
                        ErrorMessage = "Address range of hex file is not valid for the Bootloader firmware.";
                    }
                    else if (Type == UpdaterType.BOOTSTRAP)
                    {
                        bSuccess = false;
                        ErrorMessage = "Address range of hex file is not valid for the BOOTSTRAP firmware.";
                    }
                    else
                    {
                        bSuccess = false;
                        ErrorMessage = "Program error: Unknown or no updater type specified.";
                    }
                }

            }

            if (!bSuccess)
            {
                CloseFile();
            }

            return (bSuccess);
        }

        public void CloseFile()
        {
            if (hexFileReader != null)
            {
                hexFileReader.Close();
                hexFileReader = null;
            }
        }

        /// <summary>
        /// DiscardBufferedData must come before the seek, or ReadLine would keep returning text
        /// already buffered from the old position.
        /// </summary>
        private void ResetHexStream()
        {
            hexFileReader.DiscardBufferedData();
            hexFileReader.BaseStream.Seek(0, SeekOrigin.Begin);
        }
        
        /// <summary>
        /// A failed step leaves state unchanged, so calling Next again repeats that step. Returns
        /// false with ErrorMessage set on failure, and also in IDLE, WAIT_FOR_RESTART and ERROR,
        /// which have no step.
        /// </summary>
        public bool Next()
        {
            int iTriesNextButton;
            bool retVal = false;

            ErrorMessage = "";

            switch (state)
            {
                case UpdaterStates.READY_TO_CONNECT:

                    // Configure socket for PIC32
                    iTriesNextButton = 0;
                    
                    // Connect only fails when parsing the address or creating or connecting the
                    // client throws, so these tries rarely differ from one another.
                    while (!retVal && ((iTriesNextButton++ <= NumberOfRetries)) )
                    {
                        retVal =  Connect();
                    }

                    if (retVal)
                    {
                        // The version request also shows whether the bootloader answers; if every
                        // try times out, state stays at READY_TO_CONNECT.
                        retVal = GetBootloaderVersion();
                    }
                    else
                    {
                        ErrorMessage = "Unable to connect to selected sensor.";
                        // Leaves without sending the version request; retVal is still false.
                        break;
                    }

                    if (retVal)
                    {
                        state++;
                    }
                    else 
                    {
                        ErrorMessage = "Unable to read bootloader version number.";
                    }
                    
                    break;
                
                case UpdaterStates.CONNECTED:
                    
                    retVal = SendEraseCommand();
                    if (retVal)
                    {
                        state++;
                    }
                    else
                    {
                        ErrorMessage = "Erase command failed.";
                    }

                    break;
                
                case UpdaterStates.ERASED:

                    retVal = ProgramFlash();
                    if (retVal)
                    {
                        state++;
                    }
                    else
                    {
                        ErrorMessage = "Failed writing program to flash.";
                    }

                    break;
                
                case UpdaterStates.PROGRAMMED:

                    retVal = VerifyProgram();
                    if (retVal)
                    {
                        state++;
                    }
                    else
                    {
                        // VerifyProgram has already written the detail into ErrorMessage, so it is
                        // kept behind this prefix.
                        ErrorMessage = "Flash not verified: " + ErrorMessage;
                    }

                    break;

                case UpdaterStates.VERIFIED:
                    
                    // The file and the socket are closed and state becomes WAIT_FOR_RESTART
                    // whatever RestartApplication returns; PrepAndSendPacket returns true after
                    // the first send of this command, since no reply is read for it.
                    CloseFile();
                    retVal = RestartApplication();
                    Close();
                    state = UpdaterStates.WAIT_FOR_RESTART;
                    break;

                case UpdaterStates.IDLE: // Do nothing
                    break; // Do Nothing
            }

            return (retVal);
        }

        /// <summary>
        /// An existing client is reused while the reader's address and port stay the same. UdpClient.Connect fixes the default remote end
        /// point, which lets Send be called without one. A malformed sIPAddress makes
        /// IPAddress.Parse throw, and the method returns false.
        /// </summary>
        public bool Connect()
        {
            bool bSuccess = false;


            try
            {               
                if (BLclient != null && !ep.Equals(new IPEndPoint(IPAddress.Parse(sIPAddress), port)))
                    Close();
                if (BLclient == null)
                {
                    BLclient = new UdpClient();

                    ep = new IPEndPoint(IPAddress.Parse(sIPAddress), port);
                    Console.WriteLine("IPAddress: " + sIPAddress + "; Port: " + port.ToString());
                    BLclient.Connect(ep);
                    bSuccess = true;

                }
                else
                {
                    bSuccess = true;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Connecting: " + e.ToString());
                bSuccess = false;
            }

            return (bSuccess);
        }

        /// <summary>
        /// Drops the client and the end point so the next Connect builds both again.
        /// </summary>
        private void Close()
        {
            BLclient?.Close();
            BLclient = null;
            ep = null;
        }

        /// <summary>
        /// The payload is the command byte followed by its CRC-16, low byte first. For the single
        /// byte 0x01 CalculateCrc gives 0x1021, so Buff holds 01 21 10; PrepAndSendPacket escapes
        /// both 0x01 and 0x10 and sends 01 10 01 21 10 10 04.
        /// </summary>
        public bool GetBootloaderVersion()
        {
            BuffLen = 0;
            TxPacketLen = 0;

            Array.Clear(Buff, 0, Buff.Length);
            Buff[BuffLen++] = (byte)UpdaterCommands.READ_BL_VERSION;

            ushort CRC = CalculateCrc(Buff, 0, BuffLen);
            Buff[BuffLen++] = (byte)(CRC & 0xFF);
            Buff[BuffLen++] = (byte)((CRC >> 8) & 0xFF);

            return (PrepAndSendPacket());
        }

        /// <summary>
        /// Same layout as GetBootloaderVersion, but PrepAndSendPacket returns after the first send
        /// of this command without waiting for a reply.
        /// </summary>
        public bool RestartApplication()
        {
            BuffLen = 0;
            TxPacketLen = 0;

            Array.Clear(Buff, 0, Buff.Length);
            Buff[BuffLen++] = (byte)UpdaterCommands.START_APPLICATION;

            ushort CRC = CalculateCrc(Buff, 0, BuffLen);
            Buff[BuffLen++] = (byte)(CRC & 0xFF);
            Buff[BuffLen++] = (byte)((CRC >> 8) & 0xFF);

            return (PrepAndSendPacket());
        }

        /// <summary>
        /// The request carries no address range, only the command byte and its CRC.
        /// </summary>
        public bool SendEraseCommand() 
        {
            BuffLen = 0;

            Array.Clear(Buff, 0, Buff.Length);
            Buff[BuffLen++] = (byte)UpdaterCommands.ERASE_FLASH;

            ushort CRC = CalculateCrc(Buff, 0, BuffLen);
            Buff[BuffLen++] = (byte)(CRC & 0xFF);
            Buff[BuffLen++] = (byte)((CRC >> 8) & 0xFF);

            return (PrepAndSendPacket());
        }

        /// <summary>
        /// Each packet is the PROGRAM_FLASH byte, the binary form of up to ten lines (colon
        /// removed, record checksums kept) and a CRC. The loop ends with the packet in which
        /// ReadLine returned null: 25 lines go out as 10, 10 and 5 lines, while 20 lines give a
        /// third packet holding only the command. A failed send stops the pass and returns false.
        /// </summary>
        public bool ProgramFlash()
        {
            bool bSuccess = false;
            ushort CRC;
            string hexLine = "";

            try
            {
                //Position to beginning of file
                ResetHexStream();
                currentProgramLine = 0;

                do
                {
                    BuffLen = 0;
                    TxPacketLen = 0;

                    Buff[BuffLen++] = (byte)UpdaterCommands.PROGRAM_FLASH;

                    // Load MaxLinesInSendGroup lines from the hex file at a time in to the transmit packet
                    for (byte iRecCount = 0; iRecCount < MaxLinesInSendGroup; iRecCount++)
                    {
                        hexLine = hexFileReader.ReadLine();
                        if (hexLine == null)
                        {
                            break; // End of file termination
                        }

                        // Capped one below the line count, so the reported progress stays under
                        // 100%; with 1000 lines it stops at 999, and 100 * 999 / 1000 = 99.
                        if (currentProgramLine < hexFileLineCount - 1)
                        {
                            currentProgramLine++;
                        }

                        // An empty line makes Substring(1) throw, which the catch below turns into
                        // a false result; an odd trailing character is dropped by the Length / 2
                        // loop.
                        hexLine = hexLine.Substring(1); //Discard ':'
                        for (int iHexByteIdx = 0; iHexByteIdx < (hexLine.Length / 2); iHexByteIdx++)
                        {
                            
                            String hexByte = hexLine.Substring(iHexByteIdx * 2, 2);
                            Buff[BuffLen++] = Convert.ToByte(hexByte, 16);
                        }
                    }

                    // Integer division: 37 of 120 lines gives 3700 / 120 = 30.
                    int CurrentPercentage = (100 * currentProgramLine) / hexFileLineCount;

                    if (OnProgressPercentage != null) // Call the delegate to inform to the main window of our current progress
                    {
                        OnProgressPercentage(CurrentPercentage); 
                    }

                    // The CRC covers the command byte and all decoded lines, and its low byte goes
                    // first.
                    CRC = CalculateCrc(Buff, 0, BuffLen);
                    Buff[BuffLen++] = (byte)CRC;	       // CRC - LSB
                    Buff[BuffLen++] = (byte)((CRC >> 8)); // CRC - MSB
                        
                    // Prep and send the packet
                    if (!PrepAndSendPacket())
                    {
                        bSuccess = false;
                        return (bSuccess);
                    }

                }while (hexLine != null); // Keep sending until end of file

                bSuccess = true;
            }
            catch (Exception e)
            {
                ErrorMessage = e.Message;
                Console.WriteLine("ProgramFlash Error: " + e.Message);
                bSuccess = false;
            }

            return (bSuccess);
        }

        /// <summary>
        /// Recomputes start, length and expected CRC from the file before building the request,
        /// because that pass reuses Buff and BuffLen as scratch. The request carries the start
        /// address, length and CRC, each little-endian, and the device's CRC reaches fwCRC through
        /// PrepAndSendPacket.
        /// </summary>
        public bool VerifyProgram()
        {
            bool bSuccess = false;
            ushort CRC = 0;
            ushort PacketCRC = 0;

            uint StartAddress = 0;
            uint ProgLen = 0;

            fwCRC = 0;

            CalcHexFileAddressesAndCRC(out StartAddress, out ProgLen, out CRC);

            BuffLen = 0;

            Array.Clear(Buff, 0, Buff.Length);
            Buff[BuffLen++] = (byte)UpdaterCommands.READ_CRC;
            // Low byte first: a start of 0x9D050000 goes out as 00 00 05 9D.
            Buff[BuffLen++] = (byte)(StartAddress & 0xFF);
            Buff[BuffLen++] = (byte)((StartAddress >> 8) & 0xFF);
            Buff[BuffLen++] = (byte)((StartAddress >> 16) & 0xFF);
            Buff[BuffLen++] = (byte)((StartAddress >> 24) & 0xFF);

            Buff[BuffLen++] = (byte)(ProgLen & 0xFF);
            Buff[BuffLen++] = (byte)((ProgLen >> 8) & 0xFF);
            Buff[BuffLen++] = (byte)((ProgLen >> 16) & 0xFF);
            Buff[BuffLen++] = (byte)((ProgLen >> 24) & 0xFF);
            
            Buff[BuffLen++] = (byte)(CRC & 0xFF);
            Buff[BuffLen++] = (byte)((CRC >> 8) & 0xFF);

            PacketCRC = CalculateCrc(Buff, 0, BuffLen);
            Buff[BuffLen++] = (byte)(PacketCRC);
            Buff[BuffLen++] = (byte)((PacketCRC >> 8));

            Console.WriteLine(String.Format("CRC Check -- Start Address: {0:X}, Length: {1:X}, Virtual CRC: {2:X}", StartAddress, ProgLen, CRC));

            if ( PrepAndSendPacket() )
            {
                // For BOOTSTRAP a reply value of 1 is accepted as well as a matching CRC, and the
                // message below reports 1 as the expected value.
                if ((Type == UpdaterType.BOOTSTRAP) && (fwCRC == 1))
                {
                    bSuccess = true;
                }
                else if (fwCRC == CRC)
                {
                    bSuccess = true;
                }
                else
                { 
                    if (Type == UpdaterType.BOOTSTRAP)
                    {
                        ErrorMessage = String.Format("Bootstrap CRC incorrect: expected {0}, got {1}", 1, fwCRC);
                    }
                    else
                    {
                        ErrorMessage = String.Format ("Firmware CRC incorrect: expected {0:X}, got {1:X}", CRC, fwCRC );
                    }
                    Console.WriteLine(ErrorMessage);
                    bSuccess = false;
                }
            }
            else
            {
                ErrorMessage = "Unable to obtain firmware CRC from bootloader.";
                Console.WriteLine(ErrorMessage);
                bSuccess = false;
            }

            return (bSuccess);
        }

        /// <summary>
        /// Sends Buff as SOH, escaped payload, EOT, then waits for a reply, repeating up to
        /// NumberOfRetries times. The first reply received is de-escaped into returnedResult, its
        /// data is stored according to its command byte, and the method returns true.
        /// </summary>
        private bool PrepAndSendPacket()
        {
            bool retVal = false;
            byte[] recBuf;

            Array.Clear(TxPacket, 0, TxPacket.Length);

            TxPacketLen = 0;
            TxPacket[TxPacketLen++] = SOH;
            
            for (int i = 0; i < BuffLen; i++)
            {
                // Each framing byte inside the payload gets a DLE in front of it, so a receiver
                // can tell it from a real SOH or EOT.
                if ((Buff[i] == SOH) || (Buff[i] == EOT) || (Buff[i] == DLE))
                {
                    TxPacket[TxPacketLen++] = DLE;
                }
                TxPacket[TxPacketLen++] = Buff[i];
            }

            TxPacket[TxPacketLen++] = EOT;

            for (byte Tries = 0; Tries < NumberOfRetries; Tries++)
            {
                try
                {                    
                    // A send failure is only logged, and the attempt carries on to the receive.
                    BLclient.Send(TxPacket, TxPacketLen);
                }
                catch (Exception e)
                {
                    Console.WriteLine("UDP Client Send Packet threw an exception: " + e.Message );
                }

                if (Buff[0] == (byte)UpdaterCommands.START_APPLICATION) // If this is a "restart Application" command there is nothing to receive back
                {
                    return (true);
                }

                try
                {
                    BLclient.Client.ReceiveTimeout = udpReceiveTimeout;
                    // Receive blocks for up to udpReceiveTimeout and then throws a SocketException
                    // with the TimedOut code.
                    recBuf = BLclient.Receive(ref ep);

                    int iRetBufIdx = 0;
                    int iRecIdx = 0;
                    // Index 0 holds SOH, so the bytes taken from the reply start at index 1.
                    returnedResult[iRetBufIdx++] = SOH;
                    while (iRecIdx < recBuf.Length && recBuf[iRecIdx++] == SOH && (iRecIdx < 1000)) ; // Skip leading SOH bytes, with a limit of 1000
                    while (iRecIdx < recBuf.Length && iRetBufIdx < returnedResult.Length)
                    {
                        // DLE marks the byte after it as data even when it equals SOH, EOT or DLE;
                        // a DLE as the last byte ends decoding.
                        if (recBuf[iRecIdx] == DLE)
                        {
                            iRecIdx++;
                            if (iRecIdx >= recBuf.Length)
                            {
                                break;
                            }
                        }
                        returnedResult[iRetBufIdx++] = recBuf[iRecIdx];
                        iRecIdx++;
                    }
                    
                    ///Verify the data
                    int responseType = returnedResult[1];
                    // returnedResult[1] is taken as the command being answered and [2] and [3] as
                    // its data; a reply with any other command byte still counts as success.
                    if (responseType == (byte)UpdaterCommands.READ_BL_VERSION)
                    {
                        BLMajorNumber = returnedResult[2];
                        BLMinorNumber = returnedResult[3];
                    }
                    else if (responseType == (byte)UpdaterCommands.READ_CRC)
                    {
                        // The CRC arrives low byte first: bytes 0x34, 0x12 give 0x1234.
                        fwCRC = (UInt16)(((returnedResult[3] << 8) & 0xFF00) | returnedResult[2]);
                    }
                    retVal = true;
                    break;
                }
                catch (InvalidOperationException e)
                {
                    // The client is dropped and state is set to ERROR, a state Next has no step
                    // for, while the loop goes on to its remaining tries.
                    Console.WriteLine("UDP Client threw exception: " + e.ToString());
                    ErrorMessage = "Socket not connected.";
                    BLclient.Close();
                    BLclient = null;
                    state = UpdaterStates.ERROR;
                }
                catch (SocketException e)
                {
                    Console.WriteLine("UDP Client Receive threw an exception: " + e.SocketErrorCode.ToString());
                    // After a timeout the socket is rebuilt through Connect before the next try;
                    // other socket errors retry with the same client.
                    if (e.SocketErrorCode == SocketError.TimedOut)
                    {
                        BLclient.Close();
                        BLclient = null;
                        Connect();
                    }
                    // Try again
                }
            }

            return (retVal);
        }

        /// <summary>
        /// APPLICATION and BOOTLOADER count from 0x9D000000, so 0x9D050000 maps to 0x50000, and
        /// BOOTSTRAP counts from 0x9FC00000. An address below the base, or an unknown Type, gives
        /// 0xFFFFFFFF.
        /// </summary>
        private uint PA_TO_VFA(uint adr) // Convert Physical address to Virtual Flash Address
        {
            switch (Type)
            {
                case UpdaterType.APPLICATION:
                case UpdaterType.BOOTLOADER:
                    if (adr >= APPLICATION_PROG_MEM_START)
                    {
                        return adr - APPLICATION_PROG_MEM_START;
                    }
                    else
                    {
                        return (0xFFFFFFFF);
                    }


                case UpdaterType.BOOTSTRAP:
                    if (adr >= BOOT_SECTOR_PROG_MEM_START)
                    {
                        return adr - BOOT_SECTOR_PROG_MEM_START;
                    }
                    else
                    {
                        return (0xFFFFFFFF);
                    }

                default:
                    return (0xFFFFFFFF);
            }
        }

        /// <summary>
        /// Sets bit 31: 0x1D050000 becomes 0x9D050000, and an address that already has bit 31 set
        /// is unchanged.
        /// </summary>
        private uint PA_TO_KVA0(uint adr) // Convert Physical address to Kernal Virtual Address 0
        {
            return (adr | 0x80000000);
        }

   
        /// <summary>
        /// First pass over the file, with no filtering and no data stored: it finds the lowest and
        /// highest addresses of all data records, with bit 31 set. After a type 4 record with data
        /// 1D 00, a data record at offset 0x0010 sits at 0x1D000010 and is counted as 0x9D000010.
        /// </summary>
        private void GetHexFileAddressRange(out uint StartAddress, out uint EndAddress) // Returns the memory range used by the hex file
        {
            T_HEX_RECORD thr = new T_HEX_RECORD();
            String hexLine;

            ResetHexStream();


            thr.MaxAddress = 0x00000000;
            thr.MinAddress = 0xFFFFFFFF;

            while ((hexLine = hexFileReader.ReadLine()) != null)
            {
                BuffLen = 0;

                hexLine = hexLine.Substring(1); //Discard ':'
                for (int iHexByteIdx = 0; iHexByteIdx < (hexLine.Length / 2); iHexByteIdx++)
                {

                    String hexByte = hexLine.Substring(iHexByteIdx * 2, 2);
                    Buff[BuffLen++] = Convert.ToByte(hexByte, 16);
                }

                // Decoded layout: [0] data length, [1..2] address offset high byte first, [3]
                // record type, [4..] data, followed by the record checksum.
                thr.RecDataLen = Buff[0];
                thr.RecType = (HEX_REC_TYPE)Buff[3];
                Array.Copy(Buff, 4, thr.Data, 0, Buff[0]);

                switch (thr.RecType)
                {
                    case HEX_REC_TYPE.DATA_RECORD:

                        thr.Address = (((uint)Buff[1] << 8) & 0xFF00) | ((uint)Buff[2] & 0x0FF);
                        thr.Address &= 0xFFFF;
                        thr.Address += thr.ExtLinAddress + thr.ExtSegAddress;

                        uint HexFileAddress = PA_TO_KVA0(thr.Address);

                        if (thr.MaxAddress < (HexFileAddress + thr.RecDataLen))
                        {
                            thr.MaxAddress = HexFileAddress + thr.RecDataLen;
                        }

                        if (thr.MinAddress > HexFileAddress)
                        {
                            thr.MinAddress = HexFileAddress;
                        }

                        break;

                    case HEX_REC_TYPE.EXT_SEG_ADRS_RECORD:
                        // Type 2 fills bits 8 to 23, so data 12 34 gives 0x123400, and it clears
                        // the linear part so only one part is added; type 4 below fills bits 16 to
                        // 31 and clears the segment part.
                        thr.ExtSegAddress = ((((uint)thr.Data[0] & 0xFF) << 16) & 0xFF0000) | (((uint)thr.Data[1]<<8) & 0xFF00);
                        thr.ExtLinAddress = 0;
                        break;
                    case HEX_REC_TYPE.EXT_LIN_ADRS_RECORD:
                        thr.ExtLinAddress = ((((uint)thr.Data[0] & 0xFF) << 24) & 0xFF000000) | (((uint)thr.Data[1] << 16) & 0xFF0000);
                        thr.ExtSegAddress = 0;
                        break;
                    default:
                        thr.ExtSegAddress = 0;
                        thr.ExtLinAddress = 0;
                        break;
                }
            }

            // The start is rounded down to a multiple of 4, so 0x9D050002 becomes 0x9D050000; the
            // end has MaxAddress % 4 added to it.
            StartAddress = thr.MinAddress - (thr.MinAddress % 4);
            EndAddress = thr.MaxAddress + (thr.MaxAddress % 4);
        }

        /// <summary>
        /// Second pass, which stores data: it checks the first-pass start address against Type,
        /// places each accepted data record in VirtualFlash, recomputes the range from those
        /// records alone, checks the length and returns the CRC-16 of that span. A failed check
        /// returns false with CRC left at 0; decoding errors propagate as exceptions.
        /// </summary>
        private bool CalcHexFileAddressesAndCRC(out uint StartAddress, out uint ProgLen, out UInt16 CRC) // Returns the memory range used by the hex file
        {
            T_HEX_RECORD thr = new T_HEX_RECORD();
            uint virtualFlashAddress, HexFileAddress;
            String hexLine;
    
            GetHexFileAddressRange(out StartAddress, out HexFileAddress);
            ProgLen = HexFileAddress - StartAddress;
            CRC = 0;

            switch (Type)
            {
                case UpdaterType.APPLICATION:
                    // An application image must start at exactly 0x9D050000, a bootloader at the
                    // start of program memory and a bootstrap at the boot sector start.
                    if (StartAddress != 0x9D050000)
                    {
                        return false;
                    }
                    break;

                case UpdaterType.BOOTLOADER:
                    if (StartAddress != APPLICATION_PROG_MEM_START)
                    {
                        return false;
                    }
                    
                    break;

                case UpdaterType.BOOTSTRAP:
                    if (StartAddress != BOOT_SECTOR_PROG_MEM_START)
                    {
                        return false;
                    }
                    break;

                default:
                    return false;
            }

            for (int i = 0; i < VirtualFlash.Length; i++) // Clear out Virtual Flash
            {
                VirtualFlash[i] = 0xFF;
            }

            ResetHexStream();

            thr.MaxAddress = 0x00000000;
            thr.MinAddress = 0xFFFFFFFF;

            while ((hexLine = hexFileReader.ReadLine()) != null)
            {
                BuffLen = 0;

                hexLine = hexLine.Substring(1); //Discard ':'
                for (int iHexByteIdx = 0; iHexByteIdx < (hexLine.Length / 2); iHexByteIdx++)
                {

                    String hexByte = hexLine.Substring(iHexByteIdx * 2, 2);
                    Buff[BuffLen++] = Convert.ToByte(hexByte, 16);
                }

                thr.RecDataLen = Buff[0];
                thr.RecType = (HEX_REC_TYPE)Buff[3];
                Array.Copy(Buff, 4, thr.Data, 0, Buff[0]);

                switch (thr.RecType)
                {
                    case HEX_REC_TYPE.DATA_RECORD:

                        thr.Address = (((uint)Buff[1] << 8) & 0xFF00) | ((uint)Buff[2] & 0x0FF);
                        thr.Address &= 0xFFFF;
                        thr.Address += thr.ExtLinAddress + thr.ExtSegAddress;

                        HexFileAddress = PA_TO_KVA0(thr.Address);

                        // Except for BOOTSTRAP, records at or above the boot sector start are
                        // skipped, so only the program-memory part of such a file is placed,
                        // measured and checked.
                        if ( ((Type != UpdaterType.BOOTSTRAP) && (HexFileAddress < BOOT_SECTOR_PROG_MEM_START)) || (Type == UpdaterType.BOOTSTRAP))
                        {
                            if (thr.MaxAddress < (HexFileAddress + thr.RecDataLen))
                            {
                                thr.MaxAddress = HexFileAddress + thr.RecDataLen;
                            }

                            if (thr.MinAddress > HexFileAddress)
                            {
                                thr.MinAddress = HexFileAddress;
                            }

                            virtualFlashAddress = PA_TO_VFA(HexFileAddress); // Virtual Flash Address

                            for (int i = 0; i < thr.RecDataLen; i++) // Copy Data in to Virtual Flash useful for CRC check. 
                            {
                                if (VirtualFlash[virtualFlashAddress + i] == 0xFF) // Normally an edit directly to hex file only changes data not address, but if data was maually prepended to hex file there may be overlapping with earlier section
                                {
                                    VirtualFlash[virtualFlashAddress + i] = thr.Data[i];
                                }
                            }
                        }

                        break;

                    case HEX_REC_TYPE.EXT_SEG_ADRS_RECORD:
                        thr.ExtSegAddress = ((((uint)thr.Data[0] & 0xFF) << 16) & 0xFF0000) | (((uint)thr.Data[1]<<8) & 0xFF00);
                        thr.ExtLinAddress = 0;
                        break;
                    case HEX_REC_TYPE.EXT_LIN_ADRS_RECORD:
                        thr.ExtLinAddress = ((((uint)thr.Data[0] & 0xFF) << 24) & 0xFF000000) | (((uint)thr.Data[1] << 16) & 0xFF0000);
                        thr.ExtSegAddress = 0;
                        break;
                    default:
                        thr.ExtSegAddress = 0;
                        thr.ExtLinAddress = 0;
                        break;
                }
            }

            thr.MinAddress -= thr.MinAddress % 4;
            thr.MaxAddress += thr.MaxAddress % 4;

            StartAddress = thr.MinAddress;
            ProgLen = thr.MaxAddress - thr.MinAddress;


            Console.WriteLine(String.Format("Program Info -- Start Address: {0:X}, End Address: {1:X}, Length: {2:X}",
                thr.MinAddress, thr.MaxAddress, ProgLen));



            switch (Type)
            {
                case UpdaterType.APPLICATION: 
                    // The application length must match exactly: 0x1A8000 when bReaderIsEnterprise
                    // is set, 0xA8000 otherwise. A bootloader must be shorter than 0x50000, and a
                    // bootstrap at most 0x14000.
                    if (bReaderIsEnterprise && ProgLen != 0x1A8000)
                    { 
                        return false; 
                    }
                    if (bReaderIsEnterprise == false && ProgLen != 0xA8000)
                    { 
                        return false; 
                    }
                    
                    break; // End APPLICATION

                case UpdaterType.BOOTLOADER:
                    if (ProgLen >= 0x50000)
                    {
                        return false;
                    }
                    break;

                case UpdaterType.BOOTSTRAP:
                    if (ProgLen >  0x14000)
                    {
                        return false;
                    }
                    break;

                default:
                    return false;
            }

            // The CRC runs from the rounded start for ProgLen bytes, so gaps between records count
            // as 0xFF.
            virtualFlashAddress = PA_TO_VFA(thr.MinAddress);

            CRC = CalculateCrc(VirtualFlash, virtualFlashAddress, ProgLen);

            return (true);
        }

        /// <summary>
        /// CRC-16 with polynomial 0x1021 and initial value 0, worked one nibble at a time through a
        /// 16-entry table, high nibble first. For the single byte 0x01, the first step leaves crc
        /// at 0 and the second gives table[1], which is 0x1021. Reading past the end of data throws
        /// IndexOutOfRangeException.
        /// </summary>
        private static UInt16 CalculateCrc (byte[] data, uint startLoc, uint len) // Calculate CRC
        {
            UInt16 tmp;
            UInt16 crc = 0;

            UInt16[] crcTable = 
              { 0x0000, 0x1021, 0x2042, 0x3063,
                0x4084, 0x50a5, 0x60c6, 0x70e7,
                0x8108, 0x9129, 0xa14a, 0xb16b,
                0xc18c, 0xd1ad, 0xe1ce, 0xf1ef};

            uint iData = startLoc;
            while (len-- > 0)
            {
                tmp = (UInt16)((crc >> 12) ^ (data[iData] >> 4));
                crc = (UInt16)(crcTable[tmp & 0xf] ^ (crc << 4));
                // Shifting by 0 keeps the whole byte; the & 0xf on the next line selects its low
                // nibble.
                tmp = (UInt16)((crc >> 12) ^ (data[iData] >> 0));
                crc = (UInt16)(crcTable[tmp & 0xf] ^ (crc << 4));
                iData++;
            }

            return (UInt16)(crc&0xFFFF);
        }
    }

}
