/*
 * Calls UART design library functions directly on a chip that the constructor has already put in
 * programming mode. Each call returns a status in which 0 means success; the nonzero values are
 * only compared. The tests pair a write with a read-back: program then verify, DMA CRC against
 * chip CRC, erase-write then verify, FSW set then get.
 */
namespace AlgoSylavioRL78.Tests
{
    using System.Linq;
    using AlgoPhy;
    using AlgoUartDesignSylavioRL78;
    using Xunit;

    /// <summary>
    /// The calls of the UART design library that the driver does not use, on the hardware
    /// stand-in with its chip in programming mode.
    /// </summary>
    public class UartDesignTests
    {
        private readonly VhdlMB3_V03Api fpga = new VhdlMB3_V03Api();
        private readonly AlgoUartDesignRL78 design;

        public UartDesignTests()
        {
            // Order matters: power, byte-code load, handshake and UART setup all come before
            // EnterProgMode. A nonzero result from EnterProgMode fails every test in the class.
            this.design = new AlgoUartDesignRL78(this.fpga);
            this.fpga.VioPowerUp(3.3f);
            MicroBlazeHandler.LoadByteCode(this.design, this.fpga);
            this.design.HandshakeWithMbCodeAtStartup();
            this.fpga.UART_Setup(115200, 3, "EX7", "EX7");
            Assert.Equal(0u, this.design.EnterProgMode(RL78Constants.BAUD_SETTING_1, RL78Constants.DEVICE_VDD_3P3, new byte[3], 3));
        }

        private static byte[] Bytes(int count, int seed)
        {
            // Gives count bytes of (i × 7) truncated to a byte, starting at i = seed. For example,
            // Bytes(3, 1) is 7, 14, 21.
            return Enumerable.Range(seed, count).Select(i => (byte)(i * 7)).ToArray();
        }

        [Fact]
        public void IdAuthenticationAnswersTheSignatureOnlyToTheRightId()
        {
            var signature = new byte[22];
            var id = Enumerable.Repeat((byte)0xFF, 16).ToArray();

            Assert.Equal(0u, this.design.GetSignatureWithIdAuthentication(id, 16, signature, 22));
            // The signature begins with the same three-byte device code used in the driver tests.
            Assert.Equal(new byte[] { 0x10, 0x00, 0x06 }, signature[..3]);
            id[15] = 0xFE;
            // Changing only the last ID byte is enough to get status 0x10 instead of 0.
            Assert.Equal(0x10u, this.design.GetSignatureWithIdAuthentication(id, 16, signature, 22));
        }

        [Fact]
        public void ProgramThenVerifyWithoutDma()
        {
            var data = Bytes(100, 1);

            Assert.Equal(0u, this.design.ProgramCodeFlashNoDma(0x400, 100, data));
            Assert.Equal(0u, this.design.VerifyCodeFlashNoDma(0x400, 100, data));
            data[99]++;
            // Changing the last of the 100 bytes makes the same verify return 0x0F.
            Assert.Equal(0x0Fu, this.design.VerifyCodeFlashNoDma(0x400, 100, data));
        }

        [Fact]
        public void ACrcByDmaEqualsTheChipsCrcOfTheSameBytes()
        {
            var data = Bytes(256, 3);
            Assert.Equal(0u, this.design.ProgramCodeFlashNoDma(0xFF00, 256, data));
            uint crc = 0;

            // The CRC command starts first, and the bytes then go in over DMA.
            // MbWait4ChecksumCommandExecution returns the computed value in crc.
            this.design.StartCrc16CalcDma(0xFFFF, 256);
            this.fpga.DmaWrite(data, 0, data.Length);
            Assert.Equal(0u, this.design.MbWait4ChecksumCommandExecution(ref crc));

            var chipCrc = new byte[2];
            Assert.Equal(0u, this.design.GetCrc16ForCodeFlash(0xFF, chipCrc, 2));
            // The chip sends its CRC low byte first.
            Assert.Equal(crc, (uint)(chipCrc[0] | (chipCrc[1] << 8)));
        }

        [Theory]
        [InlineData(0x0400u, false)]
        [InlineData(0xF1400u, true)]
        public void EraseThenWriteReplacesProgrammedBytes(uint address, bool dataFlash)
        {
            // Sixteen bytes at address + 0x10 make the area non-blank. The erase-write then has to
            // clear them before writing.
            Assert.Equal(0u, this.design.ProgramCodeFlashNoDma(address + 0x10, 16, Bytes(16, 5)));
            var data = Bytes(512, 9);

            if (dataFlash)
            {
                this.design.StartEraseWriteDataFlashDma(0x04, 512);
            }
            else
            {
                this.design.StartEraseWriteCodeFlashDma(0x04, 512);
            }

            this.fpga.DmaWrite(data, 0, data.Length);
            Assert.Equal(0u, this.design.MbWaitDma());
            // VerifyCodeFlashNoDma also reads the data-flash address back here.
            Assert.Equal(0u, this.design.VerifyCodeFlashNoDma(address, 512, data));
        }

        [Fact]
        public void FswDataSetThenGet()
        {
            var fsw = new byte[8];
            Assert.Equal(0u, this.design.G2xGetFswData(fsw, 8));
            // Before any set, all eight FSW bytes read as 0xFF.
            Assert.All(fsw, value => Assert.Equal(0xFF, value));

            Assert.Equal(0u, this.design.G2xSetFswData(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, 8));

            Assert.Equal(0u, this.design.G2xGetFswData(fsw, 8));
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, fsw);
        }
    }
}
