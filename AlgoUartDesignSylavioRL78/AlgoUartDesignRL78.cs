/*
 * Drives byte code running behind the VhdlMB3_V03Api object through a mailbox of 32-bit words at
 * fixed addresses 0x1FD0 to 0x1FFC. Each command writes its inputs into the PARAM, DATA_LENGTH,
 * ADDRESS or CHECKSUM words and writes the command code into the command word last. It then polls:
 * the command word reading 0 means the firmware took the command, and the status word leaving
 * STATUS_INVALID carries the result. Payloads pass through a word buffer at 0x20, packed and
 * unpacked little-endian, while the non-DMA flash write and verify stage their data in DRAM. The
 * Start...Dma methods only wait for the command to be taken, and their outcome can be read later
 * through MbWaitDma or MbWait4ChecksumCommandExecution.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using AlgoBase;
using AlgoFoundation;
using AlgoPhy;
using DataIO.Logger;
using ViperExceptions;

namespace AlgoUartDesignSylavioRL78
{
    public class AlgoUartDesignRL78 : IMicroBlaze
    {
        /// <summary>
        /// Byte address of the shared word buffer; data moves there in 4-byte steps, so word n
        /// lives at 0x20 + 4*n.
        /// </summary>
        public const uint MB_DATA_BUFFER_START_ADDRESS = 0x20;
        /// <summary>
        /// Added to MB_DATA_BUFFER_START_ADDRESS to put the ID words of
        /// GetSignatureWithIdAuthentication at 0x120, which is also the address passed in
        /// MB_PARAM_A.
        /// </summary>
        public const uint MB_DATA_BUFFER_ID4AUTH_OFFSET = 0x100;
        public const uint MB_DATA_BUFFER_MAX_SIZE_1KB = 1024;
        public const uint MB_DATA_BUFFER_SIZE_256B = 256;
        /// <summary>
        /// DRAM offset where the non-DMA write and verify stage flash data; the firmware is given
        /// MBDramStartAddress() plus this offset as the absolute address.
        /// </summary>
        public const uint MB_DRAM_BUFFER_OFFSET = 0x100000;

        /// <summary>
        /// These timeouts are used as poll counts with a 1 ms sleep per poll, so they are
        /// milliseconds only approximately; TIMEOUT_DMA_OPERATION allows 10000 status polls.
        /// </summary>
        public const uint TIMEOUT_DMA_OPERATION = 10000;
        public const uint TIMEOUT_100_MSEC = 100     ;
        public const uint TIMEOUT_1_SEC    = 1000    ;
        public const uint TIMEOUT_5_SEC    = 5000    ;
        public const uint TIMEOUT_10_SEC   = 10000   ;
        public const uint TIMEOUT_15_SEC   = 15000   ;
        public const uint TIMEOUT_100_SEC  = 100000  ;

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Access object given to the constructor; every mailbox read and write goes through it.
        /// </summary>
        private readonly VhdlMB3_V03Api _api;

        /// <summary>
        /// Mailbox word addresses, spaced 4 bytes apart downward from the status word at 0x1FFC,
        /// plus the codes the firmware posts in the status word during the handshake.
        /// </summary>
        public class MbRegister
        {
            public const uint MB_STATUS_WORD = 0x1FFC;
            public const uint MB_COMMAND_WORD = 0x1FF8;
            public const uint MB_DATA_LENGTH = 0x1FF4;
            public const uint MB_ADDRESS = 0x1FF0;
            public const uint MB_DATA = 0x1FEC;
            public const uint MB_CHECKSUM = 0x1FE8;
            public const uint MB_PARAM_A = 0x1FE4;
            public const uint MB_PARAM_B = 0x1FE0;
            public const uint MB_PARAM_C = 0x1FDC;
            public const uint MB_PARAM_D = 0x1FD8;
            public const uint MB_PARAM_E = 0x1FD4;
            public const uint MB_PARAM_F = 0x1FD0;

            /// <summary>
            /// Status word values checked by HandshakeWithMbCodeAtStartup: HS_CODE1 after the byte
            /// code starts, HS_CODE2 after the GET_DEBUG_LOG command is written.
            /// </summary>
            public const uint HS_CODE1 = 0x120055AA;
            public const uint HS_CODE2 = 0x6700AA55;
            public const uint DEAD_CODE = 0xDEADC0DE;
        }

        /// <summary>
        /// Command codes written into MB_COMMAND_WORD; the wait loops treat the firmware setting
        /// that word back to 0 as acceptance of the command.
        /// </summary>
        private class MbCommands
        {
            public const uint GET_DEBUG_LOG = 15;
            public const uint ENTER_PROG_MODE = 16;
            public const uint GET_SIGNATURE = 21;
            public const uint BLOCK_ERASE = 32;
            public const uint BLOCK_BLANKCHECK = 33;
            public const uint SECURITY_GET = 34;
            public const uint SECURITY_SET = 35;
            public const uint SECURITY_RELEASE = 36;
            public const uint GET_CHECKSUM = 37;
            public const uint WRITE_FLASH = 40;
            public const uint VERIFY_FLASH = 41;
            public const uint WRITE_FLASH_DMA = 42;
            public const uint VERIFY_FLASH_DMA = 43;
            public const uint CALC_CHKSUM_DMA = 44;
            public const uint WRITE_CF_AFTER_ERASE_DMA = 48;
            public const uint WRITE_DF_AFTER_ERASE_DMA = 49;
            public const uint CALC_CRC_DMA = 50;
            public const uint GET_CF_CRC = 51;
            public const uint GET_DF_CRC = 52;
            public const uint GET_SIGNATURE_WITH_IDAUTH = 64;
            public const uint G2X_SECURITY_SET = 65;
            public const uint G2X_EXTRA_OPTION_SET = 66;
            public const uint G2X_READ_PROT_SET = 67;
            public const uint G2X_FSW_SET = 68;
            public const uint G2X_FSW_GET = 69;

        }

        /// <summary>
        /// Values read from the status word. STATUS_INVALID means no result yet, which
        /// WaitCommandExecution keeps polling through; STATUS_BUFFER_SIZE_ERROR is also returned
        /// locally by the non-DMA flash methods without contacting the firmware.
        /// </summary>
        public enum MbStatusCodes : uint
        {
            STATUS_OK = 0x00000000,
            STATUS_INVALID = 0xEE000000,
            STATUS_BUFFER_SIZE_ERROR = 0xEF000000,
            STATUS_INIT_ERROR = 0xFF000000,
            STATUS_UNKNOWN_CMD_ERROR = 0xDEADBEEF,
        }

        public AlgoUartDesignRL78(VhdlMB3_V03Api api)
        {
            _api = api;
        }

        /// <summary>
        /// Returns the embedded VUartRL78 resource as the byte code for this design.
        /// </summary>
        public byte[] GetByteCode()
        {
            return Properties.Resources.VUartRL78;
        }

        /// <summary>
        /// Confirms the byte code is running: up to 20 back-to-back status reads with no sleep must
        /// see HS_CODE1, then GET_DEBUG_LOG is written and up to 10 reads must see HS_CODE2, and
        /// finally the command word is set to 0 so later commands start from an idle mailbox. Each
        /// missed code throws a ViperException with ErrorCodes.Timeout.
        /// </summary>
        public void HandshakeWithMbCodeAtStartup()
        {
            var readData = _api.MBReadMemory(MbRegister.MB_DATA);
            for (var i = 0; i < 20; i++)
            {
                readData = _api.MBReadMemory(MbRegister.MB_STATUS_WORD);
                if (readData == MbRegister.HS_CODE1)
                {
                    break;
                }
            }
            // Checked after the loop because the loop also ends when the 20 reads run out;
            // readData then holds the last status read.
            if (readData != MbRegister.HS_CODE1)
            {
                throw new ViperException(ErrorCodes.Timeout, "MB - ByteCode did not start up. Missed 1st HS. ");
            }

            _api.MBWriteMemory(MbCommands.GET_DEBUG_LOG, MbRegister.MB_COMMAND_WORD);  // Trigger 2nd HS
            for (var i = 0; i < 10; i++)
            {
                readData = _api.MBReadMemory(MbRegister.MB_STATUS_WORD);
                if (readData == MbRegister.HS_CODE2)
                {
                    break;
                }
            }

            if (readData != MbRegister.HS_CODE2)
            {
                throw new ViperException(ErrorCodes.Timeout, "MB - ByteCode did not react to 2nd HS. ");
            }

            _api.MBWriteMemory(0, MbRegister.MB_COMMAND_WORD);  // Clear command
            readData = _api.MBReadMemory(MbRegister.MB_STATUS_WORD);
        }

        /// <summary>
        /// Waits for the firmware to take a command by polling the command word until it reads 0,
        /// sleeping 1 ms between reads; the default 100 gives 100/1 + 1 = 101 reads. It throws a
        /// ViperException instead of returning a status, so the Start...Dma methods that call it
        /// either return with the command taken or throw.
        /// </summary>
        public void MbGetControlWord(long timeoutMs = TIMEOUT_100_MSEC)
        {
            uint readData = 1;
            var sleepTime = 1;
            var loopCount = (timeoutMs / sleepTime) + 1;

            for (var i = 0; i < loopCount; i++)
            {
                readData = _api.MBReadMemory(MbRegister.MB_COMMAND_WORD);
                if (readData == 0)
                {
                    break;
                }
                Thread.Sleep(sleepTime);
            }

            if (readData != 0)
            {
                throw new ViperException(ErrorCodes.Timeout, "MB - DMA initialization failed. ");
            }
        }

        /// <summary>
        /// Shared completion wait for every command. Phase one polls the command word until the
        /// firmware clears it, for at most TIMEOUT_100_MSEC polls whatever timeoutMs is, and a
        /// value still nonzero is returned as the error code. Phase two polls the status word up to
        /// timeoutMs times until it leaves STATUS_INVALID. Example: with timeoutMs 1000 the caller
        /// waits at most about 100 + 1000 polls and gets the nonzero command word, the first
        /// non-INVALID status, or STATUS_INVALID itself when the polls run out.
        /// </summary>
        private uint WaitCommandExecution(long timeoutMs = TIMEOUT_100_MSEC)
        {
            uint readData = 1;
            var sleepTime = 1;
            var loopCount = TIMEOUT_100_MSEC;

            for (var i = 0; i < loopCount; i++)
            {
                readData = _api.MBReadMemory(MbRegister.MB_COMMAND_WORD);
                if (readData == 0)
                {
                    break;
                }
                Thread.Sleep(sleepTime);
            }

            if (readData != 0)
            {
                return readData;       // Command execution error occurs during this polling, return error code.
            }


            // A timeoutMs of 0 skips this loop, so the 0 left by phase one is returned as
            // STATUS_OK.
            for (var i = 0; i < timeoutMs; i++)
            {
                readData = _api.MBReadMemory(MbRegister.MB_STATUS_WORD);
                if (readData != (uint)MbStatusCodes.STATUS_INVALID)
                {
                    break;
                }
                Thread.Sleep(sleepTime);
            }

            return readData;
        }

        /// <summary>
        /// Waits up to TIMEOUT_DMA_OPERATION status polls for the result of a command started by
        /// one of the Start...Dma methods.
        /// </summary>
        public uint MbWaitDma()
        {
            return WaitCommandExecution(TIMEOUT_DMA_OPERATION);
        }


        /// <summary>
        /// MB_CHECKSUM is read only on STATUS_OK; on any other result areaChecksum keeps the
        /// caller's value. This is the same register that StartChecksumCalcDma and
        /// StartCrc16CalcDma load with the initial value.
        /// </summary>
        public uint MbWait4ChecksumCommandExecution(ref uint areaChecksum)  // areaChecksum can be ready only after checksum command has been completed
        {
            var result = WaitCommandExecution(TIMEOUT_DMA_OPERATION);

            if (result == (uint)MbStatusCodes.STATUS_OK)
            {
                areaChecksum = _api.MBReadMemory(MbRegister.MB_CHECKSUM);
            }

            return result;
        }

        /// <summary>
        /// Unpacks dataCount bytes from the word buffer at 0x20, low byte first. Whole words are
        /// copied first, and a remainder of 1 to 3 bytes takes the low bytes of one more word.
        /// Example: dataCount 10 gives copyCount 8, the words at 0x20 and 0x24 fill bytes 0 to 7,
        /// and the word at 0x28 supplies bytes 8 and 9 from bits 0-7 and 8-15. dataBuffer must hold
        /// at least dataCount bytes; dataCount 0 reads nothing.
        /// </summary>
        public void MbGetDataBuffer(byte[] dataBuffer, uint dataCount)
        {
            var copyCount = dataCount / 4 * 4;

            for (uint i = 0; i < copyCount; i += 4)
            {
                var  readData = _api.MBReadMemory((MB_DATA_BUFFER_START_ADDRESS + i));
                dataBuffer[i]     = (byte)(readData);
                dataBuffer[i + 1] = (byte)(readData >> 8);
                dataBuffer[i + 2] = (byte)(readData >> 16);
                dataBuffer[i + 3] = (byte)(readData >> 24);
            }

            if (dataCount - copyCount != 0)
            {
                var  readData = _api.MBReadMemory(MB_DATA_BUFFER_START_ADDRESS + copyCount);
                    for (var i = 0; i < (dataCount - copyCount); i++)
                    {
                        dataBuffer[copyCount + i] = (byte)(readData >> (i * 8));
                    }
            }
        }

        /// <summary>
        /// Sends the baud rate and voltage settings in PARAM_A and PARAM_B, runs ENTER_PROG_MODE
        /// with up to TIMEOUT_1_SEC status polls, and on STATUS_OK copies dataCount reply bytes
        /// into dataBuffer.
        /// </summary>
        public uint EnterProgMode(byte baudRateSetting, byte voltageSetting, byte[] dataBuffer, uint dataCount)
        {
            // RLx78 code sends signature right after ProgMode. // We do not need to add dummy read for uart protocol.

            if (dataBuffer != null)
            {
                // A null dataBuffer skips this check, and MbGetDataBuffer then touches no element
                // only when dataCount is 0.
                if (dataBuffer.Length < dataCount)
                {
                    throw new ViperException(ErrorCodes.Timeout,
                        " dataBuffer size is smaller than dataCount !");
                }
            }

            // Set Baud rate setting
            _api.MBWriteMemory(baudRateSetting, MbRegister.MB_PARAM_A);
            // Set Voltage setting
            _api.MBWriteMemory(voltageSetting, MbRegister.MB_PARAM_B);

            _api.MBWriteMemory(dataCount, MbRegister.MB_DATA_LENGTH);
            _api.MBWriteMemory(MB_DATA_BUFFER_START_ADDRESS, MbRegister.MB_ADDRESS);
            _api.MBWriteMemory(MbCommands.ENTER_PROG_MODE, MbRegister.MB_COMMAND_WORD);

            var readData = WaitCommandExecution(TIMEOUT_1_SEC);
            if (readData == (uint)MbStatusCodes.STATUS_OK)
            {
                MbGetDataBuffer(dataBuffer, dataCount);
            }

            return readData;
        }

        /// <summary>
        /// Same request pattern as EnterProgMode without the settings: length and buffer address,
        /// then the command, then the wait; the reply is copied out only on STATUS_OK, so
        /// dataBuffer is left unchanged on any other result.
        /// </summary>
        public uint GetSignature(byte[] dataBuffer, uint dataCount)
        {
            _api.MBWriteMemory(dataCount, MbRegister.MB_DATA_LENGTH);
            _api.MBWriteMemory(MB_DATA_BUFFER_START_ADDRESS, MbRegister.MB_ADDRESS);
            _api.MBWriteMemory(MbCommands.GET_SIGNATURE, MbRegister.MB_COMMAND_WORD);

            var readData = WaitCommandExecution(TIMEOUT_1_SEC);
            if (readData == (uint)MbStatusCodes.STATUS_OK)
            {
                MbGetDataBuffer(dataBuffer, dataCount);
            }

            return readData;
        }

        /// <summary>
        /// Packs the ID bytes into words at 0x120 before the command, then tells the firmware where
        /// they are in PARAM_A and how many bytes in PARAM_B; the signature reply comes back
        /// through the buffer at 0x20 as in GetSignature.
        /// </summary>
        public uint GetSignatureWithIdAuthentication(byte[] idBuffer, uint idCount, byte[] dataBuffer, uint dataCount)
        {

            // store RL78 ID from idBuffer to the ID authentication area of the data buffer
            var idTempBuffer = new byte[(idCount / 4) * 4 + 4];

            // The temporary buffer rounds idCount down to a whole word and adds one word, so the
            // zero-padded tail is always covered: idCount 7 gives 8 bytes, idCount 8 gives 12 and
            // writes one extra zero word. Array.Copy throws if idBuffer has fewer than idCount
            // bytes.
            Array.Copy(idBuffer, idTempBuffer, idCount);

            for (uint i = 0; i < idTempBuffer.Length; i += 4)
            {
                // Little-endian packing: byte i lands in bits 0-7 and byte i+3 in bits 24-31, the
                // same layout MbGetDataBuffer unpacks.
                var id = (uint)(idTempBuffer[i] | (idTempBuffer[i + 1] << 8) | (idTempBuffer[i + 2]) << 16 | (idTempBuffer[i + 3] << 24));
                _api.MBWriteMemory(id, (MB_DATA_BUFFER_START_ADDRESS + MB_DATA_BUFFER_ID4AUTH_OFFSET) + i);
            }

            _api.MBWriteMemory(idCount, MbRegister.MB_PARAM_B);
            _api.MBWriteMemory(MB_DATA_BUFFER_START_ADDRESS + MB_DATA_BUFFER_ID4AUTH_OFFSET, MbRegister.MB_PARAM_A);
            _api.MBWriteMemory(dataCount, MbRegister.MB_DATA_LENGTH);
            _api.MBWriteMemory(MB_DATA_BUFFER_START_ADDRESS, MbRegister.MB_ADDRESS);

            _api.MBWriteMemory(MbCommands.GET_SIGNATURE_WITH_IDAUTH, MbRegister.MB_COMMAND_WORD);

            var readData = WaitCommandExecution(TIMEOUT_1_SEC);
            if (readData == (uint)MbStatusCodes.STATUS_OK)
            {
                MbGetDataBuffer(dataBuffer, dataCount);
            }

            return readData;
        }

        /// <summary>
        /// Runs SECURITY_GET and returns the security bytes in dataBuffer on STATUS_OK.
        /// </summary>
        public uint GetSecurityData(byte[] dataBuffer, uint dataCount)
        {
            _api.MBWriteMemory(dataCount, MbRegister.MB_DATA_LENGTH);
            _api.MBWriteMemory(MB_DATA_BUFFER_START_ADDRESS, MbRegister.MB_ADDRESS);
            _api.MBWriteMemory(MbCommands.SECURITY_GET, MbRegister.MB_COMMAND_WORD);

            var readData = WaitCommandExecution(TIMEOUT_1_SEC);
            if (readData == (uint)MbStatusCodes.STATUS_OK)
            {
                MbGetDataBuffer(dataBuffer, dataCount);
            }

            return readData;
        }

        /// <summary>
        /// Writes the whole of secDataBuffer as words from 0x20, while secDataCount alone tells the
        /// firmware how many bytes to use. The buffer length must be a multiple of 4, because each
        /// step reads four bytes and a shorter tail throws IndexOutOfRangeException.
        /// </summary>
        public uint SetSecurityData(byte[] secDataBuffer, uint secDataCount)
        {
            for (uint i = 0; i < secDataBuffer.Length; i += 4)
            {
                var word = (uint)(secDataBuffer[i] | (secDataBuffer[i + 1] << 8) | (secDataBuffer[i + 2]) << 16 | (secDataBuffer[i + 3] << 24));
                _api.MBWriteMemory(word, (MB_DATA_BUFFER_START_ADDRESS + i));
            }

            _api.MBWriteMemory(secDataCount, MbRegister.MB_DATA_LENGTH);
            _api.MBWriteMemory(MB_DATA_BUFFER_START_ADDRESS, MbRegister.MB_ADDRESS);
            _api.MBWriteMemory(MbCommands.SECURITY_SET, MbRegister.MB_COMMAND_WORD);

            return WaitCommandExecution(TIMEOUT_1_SEC);
        }

        /// <summary>
        /// Passes the range and the method byte in PARAM_A to PARAM_C and waits with TIMEOUT_5_SEC
        /// status polls, the longer limit that BlockErase and SecurityRelease also use.
        /// </summary>
        public uint BlockBlankCheck(uint startAddress, uint endAddress, byte method)
        {
            _api.MBWriteMemory(startAddress, MbRegister.MB_PARAM_A);
            _api.MBWriteMemory(endAddress, MbRegister.MB_PARAM_B);
            _api.MBWriteMemory(method, MbRegister.MB_PARAM_C);
            _api.MBWriteMemory(MbCommands.BLOCK_BLANKCHECK, MbRegister.MB_COMMAND_WORD);

            return WaitCommandExecution(TIMEOUT_5_SEC);
        }

        public uint BlockErase(uint blockStartAddress)
        {
            _api.MBWriteMemory(blockStartAddress, MbRegister.MB_PARAM_A);
            _api.MBWriteMemory(MbCommands.BLOCK_ERASE, MbRegister.MB_COMMAND_WORD);

            return WaitCommandExecution(TIMEOUT_5_SEC);
        }

        public uint SecurityRelease()
        {
            // Takes no parameters; only the command word is written.
            _api.MBWriteMemory(MbCommands.SECURITY_RELEASE, MbRegister.MB_COMMAND_WORD);
            return WaitCommandExecution(TIMEOUT_5_SEC);
        }

        /// <summary>
        /// Returns STATUS_BUFFER_SIZE_ERROR before any hardware access when data is shorter than
        /// areaLength. Otherwise the data is handed to MBWriteDRAM at MB_DRAM_BUFFER_OFFSET, and
        /// the firmware receives the target flash address in PARAM_A and the absolute DRAM address,
        /// MBDramStartAddress() plus that offset, in MB_ADDRESS.
        /// </summary>
        public uint ProgramCodeFlashNoDma(uint areaStartAddress, uint areaLength, byte[] data)
        {

            if (areaLength > data.Length)
            {
                return (uint)MbStatusCodes.STATUS_BUFFER_SIZE_ERROR;
            }

            // The (int) cast of areaLength cannot overflow here, since the check above caps it at
            // data.Length, which is an int.
            _api.MBWriteDRAM(data, 0, (int)MB_DRAM_BUFFER_OFFSET, (int)areaLength);

            _api.MBWriteMemory(areaStartAddress, MbRegister.MB_PARAM_A);
            _api.MBWriteMemory(areaLength, MbRegister.MB_DATA_LENGTH);
            _api.MBWriteMemory((uint)_api.MBDramStartAddress() + MB_DRAM_BUFFER_OFFSET, MbRegister.MB_ADDRESS);
            _api.MBWriteMemory(MbCommands.WRITE_FLASH, MbRegister.MB_COMMAND_WORD);

            return WaitCommandExecution(TIMEOUT_1_SEC);
        }

        /// <summary>
        /// Stages data exactly as ProgramCodeFlashNoDma does and differs only in the VERIFY_FLASH
        /// command code.
        /// </summary>
        public uint VerifyCodeFlashNoDma(uint areaStartAddress, uint areaLength, byte[] data)
        {

            if (areaLength > data.Length)
            {
                return (uint)MbStatusCodes.STATUS_BUFFER_SIZE_ERROR;
            }

            _api.MBWriteDRAM(data, 0, (int)MB_DRAM_BUFFER_OFFSET, (int)areaLength);

            _api.MBWriteMemory(areaStartAddress, MbRegister.MB_PARAM_A);
            _api.MBWriteMemory(areaLength, MbRegister.MB_DATA_LENGTH);
            _api.MBWriteMemory((uint)_api.MBDramStartAddress() + MB_DRAM_BUFFER_OFFSET, MbRegister.MB_ADDRESS);
            _api.MBWriteMemory(MbCommands.VERIFY_FLASH, MbRegister.MB_COMMAND_WORD);

            return WaitCommandExecution(TIMEOUT_1_SEC);


        }

        /// <summary>
        /// Unlike the non-DMA methods, no data or buffer address is written here, only the flash
        /// start address and length. The method returns once the firmware takes the command, and
        /// the outcome can be read afterwards through MbWaitDma.
        /// </summary>
        public void StartWriteFlashDma(uint areaStartAddress, uint areaLength)
        {

            _api.MBWriteMemory(areaStartAddress, MbRegister.MB_PARAM_A);
            _api.MBWriteMemory(areaLength, MbRegister.MB_DATA_LENGTH);
            _api.MBWriteMemory(MbCommands.WRITE_FLASH_DMA, MbRegister.MB_COMMAND_WORD);
            MbGetControlWord();

        }

        public void StartVerifyFlashDma(uint areaStartAddress, uint areaLength)
        {

            _api.MBWriteMemory(areaStartAddress, MbRegister.MB_PARAM_A);
            _api.MBWriteMemory(areaLength, MbRegister.MB_DATA_LENGTH);
            _api.MBWriteMemory(MbCommands.VERIFY_FLASH_DMA, MbRegister.MB_COMMAND_WORD);
            MbGetControlWord();

        }

        /// <summary>
        /// The initial value goes into MB_CHECKSUM, the register MbWait4ChecksumCommandExecution
        /// reads the result from.
        /// </summary>
        public void StartChecksumCalcDma(uint initialChecksumValue, uint areaLength)
        {
            _api.MBWriteMemory(initialChecksumValue, MbRegister.MB_CHECKSUM);
            _api.MBWriteMemory(areaLength, MbRegister.MB_DATA_LENGTH);
            _api.MBWriteMemory(MbCommands.CALC_CHKSUM_DMA, MbRegister.MB_COMMAND_WORD);
            MbGetControlWord();
        }

        /// <summary>
        /// Start and end address go in PARAM_A and PARAM_B, and a reply of dataCount bytes is
        /// copied from the buffer at 0x20 only on STATUS_OK.
        /// </summary>
        public uint ChecksumCommand(uint startAddress, uint endAddress, byte[] dataBuffer, uint dataCount)
        {
            // Check with minium checksum area size (to prevent from ENDR instruction)
            _api.MBWriteMemory(startAddress, MbRegister.MB_PARAM_A);
            _api.MBWriteMemory(endAddress, MbRegister.MB_PARAM_B);
            _api.MBWriteMemory(dataCount  , MbRegister.MB_DATA_LENGTH);
            _api.MBWriteMemory(MB_DATA_BUFFER_START_ADDRESS  , MbRegister.MB_ADDRESS);
            _api.MBWriteMemory(MbCommands.GET_CHECKSUM, MbRegister.MB_COMMAND_WORD);

            var readData = WaitCommandExecution(TIMEOUT_1_SEC);
            if (readData == (uint)MbStatusCodes.STATUS_OK)
            {
                MbGetDataBuffer(dataBuffer, dataCount);
            }

            return readData;
        }

        /// <summary>
        /// Identical to StartChecksumCalcDma apart from the CALC_CRC_DMA code, so MB_CHECKSUM
        /// carries the starting value in and is read back by MbWait4ChecksumCommandExecution.
        /// </summary>
        public void StartCrc16CalcDma(uint initialChecksumValue, uint areaLength)
        {
            _api.MBWriteMemory(initialChecksumValue, MbRegister.MB_CHECKSUM);
            _api.MBWriteMemory(areaLength, MbRegister.MB_DATA_LENGTH);
            _api.MBWriteMemory(MbCommands.CALC_CRC_DMA, MbRegister.MB_COMMAND_WORD);
            MbGetControlWord();
        }

        /// <summary>
        /// addressHigh is a single byte passed alone in PARAM_A; the code-flash and data-flash
        /// versions differ only in the command code.
        /// </summary>
        public void StartEraseWriteCodeFlashDma(byte addressHigh, uint areaLength)
        {
            _api.MBWriteMemory(addressHigh, MbRegister.MB_PARAM_A);
            _api.MBWriteMemory(areaLength, MbRegister.MB_DATA_LENGTH);
            _api.MBWriteMemory(MbCommands.WRITE_CF_AFTER_ERASE_DMA, MbRegister.MB_COMMAND_WORD);
            MbGetControlWord();
        }

        public void StartEraseWriteDataFlashDma(byte addressHigh, uint areaLength)
        {
            _api.MBWriteMemory(addressHigh, MbRegister.MB_PARAM_A);
            _api.MBWriteMemory(areaLength, MbRegister.MB_DATA_LENGTH);
            _api.MBWriteMemory(MbCommands.WRITE_DF_AFTER_ERASE_DMA, MbRegister.MB_COMMAND_WORD);
            MbGetControlWord();
        }

        /// <summary>
        /// Reads a CRC reply for the area chosen by addressHigh into dataBuffer on STATUS_OK;
        /// GetCrc16ForDataFlash does the same with GET_DF_CRC.
        /// </summary>
        public uint GetCrc16ForCodeFlash(byte addressHigh, byte[] dataBuffer, uint dataCount)
        {
            _api.MBWriteMemory(addressHigh  , MbRegister.MB_PARAM_A);
            _api.MBWriteMemory(dataCount    , MbRegister.MB_DATA_LENGTH);
            _api.MBWriteMemory(MB_DATA_BUFFER_START_ADDRESS, MbRegister.MB_ADDRESS);
            _api.MBWriteMemory(MbCommands.GET_CF_CRC, MbRegister.MB_COMMAND_WORD);

            var readData = WaitCommandExecution(TIMEOUT_1_SEC);
            if (readData == (uint)MbStatusCodes.STATUS_OK)
            {
                MbGetDataBuffer(dataBuffer, dataCount);
            }

            return readData;
        }

        public uint GetCrc16ForDataFlash(byte addressHigh, byte[] dataBuffer, uint dataCount)
        {
            _api.MBWriteMemory(addressHigh , MbRegister.MB_PARAM_A);
            _api.MBWriteMemory(dataCount   , MbRegister.MB_DATA_LENGTH);
            _api.MBWriteMemory(MB_DATA_BUFFER_START_ADDRESS, MbRegister.MB_ADDRESS);
            _api.MBWriteMemory(MbCommands.GET_DF_CRC, MbRegister.MB_COMMAND_WORD);

            var readData = WaitCommandExecution(TIMEOUT_1_SEC);
            if (readData == (uint)MbStatusCodes.STATUS_OK)
            {
                MbGetDataBuffer(dataBuffer, dataCount);
            }

            return readData;
        }

        /// <summary>
        /// Same packing and multiple-of-4 length rule as SetSecurityData, for the G2X security
        /// command; the three set methods below follow it and change only the command code.
        /// </summary>
        public uint G2xSetSecurityData(byte[] secDataBuffer, uint secDataCount)
        {
            for (uint i = 0; i < secDataBuffer.Length; i += 4)
            {
                var word = (uint)(secDataBuffer[i] | (secDataBuffer[i + 1] << 8) | (secDataBuffer[i + 2]) << 16 | (secDataBuffer[i + 3] << 24));
                _api.MBWriteMemory(word, MB_DATA_BUFFER_START_ADDRESS + i);
            }

            _api.MBWriteMemory(secDataCount, MbRegister.MB_DATA_LENGTH);
            _api.MBWriteMemory(MB_DATA_BUFFER_START_ADDRESS, MbRegister.MB_ADDRESS);

            _api.MBWriteMemory(MbCommands.G2X_SECURITY_SET, MbRegister.MB_COMMAND_WORD); // 0x41

            return WaitCommandExecution(TIMEOUT_1_SEC);
        }

        public uint G2xSetExtraOptionData(byte[] dataBuffer, uint dataCount)
        {
            for (uint i = 0; i < dataBuffer.Length; i += 4)
            {
                var word = (uint)(dataBuffer[i] | (dataBuffer[i + 1] << 8) | (dataBuffer[i + 2]) << 16 | (dataBuffer[i + 3] << 24));
                _api.MBWriteMemory(word, MB_DATA_BUFFER_START_ADDRESS + i);
            }

            _api.MBWriteMemory(dataCount, MbRegister.MB_DATA_LENGTH);
            _api.MBWriteMemory(MB_DATA_BUFFER_START_ADDRESS, MbRegister.MB_ADDRESS);

            _api.MBWriteMemory(MbCommands.G2X_EXTRA_OPTION_SET, MbRegister.MB_COMMAND_WORD); // 0x42

            return WaitCommandExecution(TIMEOUT_1_SEC);
        }

        public uint G2xSetReadProtData(byte[] dataBuffer, uint dataCount)
        {
            for (uint i = 0; i < dataBuffer.Length; i += 4)
            {
                var word = (uint)(dataBuffer[i] | (dataBuffer[i + 1] << 8) | (dataBuffer[i + 2]) << 16 | (dataBuffer[i + 3] << 24));
                _api.MBWriteMemory(word, MB_DATA_BUFFER_START_ADDRESS + i);
            }

            _api.MBWriteMemory(dataCount, MbRegister.MB_DATA_LENGTH);
            _api.MBWriteMemory(MB_DATA_BUFFER_START_ADDRESS, MbRegister.MB_ADDRESS);

            _api.MBWriteMemory(MbCommands.G2X_READ_PROT_SET, MbRegister.MB_COMMAND_WORD); // 0x43

            return WaitCommandExecution(TIMEOUT_1_SEC);
        }

        public uint G2xSetFswData(byte[] dataBuffer, uint dataCount)
        {
            for (uint i = 0; i < dataBuffer.Length; i += 4)
            {
                var word = (uint)(dataBuffer[i] | (dataBuffer[i + 1] << 8) | (dataBuffer[i + 2]) << 16 | (dataBuffer[i + 3] << 24));
                _api.MBWriteMemory(word, MB_DATA_BUFFER_START_ADDRESS + i);
            }

            _api.MBWriteMemory(dataCount, MbRegister.MB_DATA_LENGTH);
            _api.MBWriteMemory(MB_DATA_BUFFER_START_ADDRESS, MbRegister.MB_ADDRESS);

            _api.MBWriteMemory(MbCommands.G2X_FSW_SET, MbRegister.MB_COMMAND_WORD); // 0x44

            return WaitCommandExecution(TIMEOUT_1_SEC);
        }

        /// <summary>
        /// Reading counterpart of G2xSetFswData, filling dataBuffer only on STATUS_OK.
        /// </summary>
        public uint G2xGetFswData(byte[] dataBuffer, uint dataCount)
        {
            _api.MBWriteMemory(dataCount, MbRegister.MB_DATA_LENGTH);
            _api.MBWriteMemory(MB_DATA_BUFFER_START_ADDRESS, MbRegister.MB_ADDRESS);
            _api.MBWriteMemory(MbCommands.G2X_FSW_GET, MbRegister.MB_COMMAND_WORD); // 0x45

            var readData = WaitCommandExecution(TIMEOUT_1_SEC);
            if (readData == (uint)MbStatusCodes.STATUS_OK)
            {
                MbGetDataBuffer(dataBuffer, dataCount);
            }

            return readData;
        }
    }
}
