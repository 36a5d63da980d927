/*
 * Runs whole jobs through JobRunner and checks its log, its error codes and what it reads back.
 * Every runner writes its log into one shared StringWriter and takes its image from RpiFiles.
 * Settings are passed as strings by name before each Run. Several tests program a chip first and
 * then run a second job on the same runner. Those tests rely on the chip keeping its programmed
 * state between runs.
 */
namespace AlgoSylavioRL78.Tests
{
    using System.IO;
    using ProgrammerHost;
    using ViperExceptions;
    using Xunit;

    /// <summary>
    /// Jobs as the host runs them: the runner, the driver and the hardware stand-in.
    /// </summary>
    public class JobTests
    {
        private readonly StringWriter output = new StringWriter();

        private JobRunner NewRunner(string image = null)
        {
            // The factory gives the runner a fresh AlgoRL78. Output goes to the shared writer so
            // the log can be compared afterwards.
            return new JobRunner(() => new AlgoRL78()) { Out = this.output, ImagePath = image ?? RpiFiles.Image() };
        }

        /// <summary>
        /// Programs every region with blank check and erase, which is the state most later runs
        /// start from.
        /// </summary>
        private static void Program(JobRunner runner, string verifyMode = "Data")
        {
            runner.Set("JobProcessEnum", "BlankCheck_Program_Verify");
            runner.Set("VerifyModeSelection", verifyMode);
            runner.Run("EraseProgramVerify");
        }

        private static ErrorCodes Fails(JobRunner runner, string job)
        {
            return Assert.Throws<ViperException>(() => runner.Run(job)).ErrorCode;
        }

        [Theory]
        [InlineData("Data")]
        [InlineData("Checksum")]
        public void ProgramAndVerifyEveryRegion(string verifyMode)
        {
            Program(this.NewRunner(), verifyMode);

            // Log lines are joined with '|'. The two flash regions are programmed and then
            // verified as a pair. The options region follows, before power down.
            Assert.Equal(
                "RPI file found.|MCU Power Up|Enter Prog Mode|ID Check|Chip Blank Check and Erase|Code Flash: Program|Data Flash: Program|Code Flash: Verify|Data Flash: Verify|Flash Options: Program|Flash Options: Verify|MCU Power Down|",
                this.output.ToString().Replace(this.output.NewLine, "|"));
        }

        [Theory]
        [InlineData("Data")]
        [InlineData("Checksum")]
        public void VerifyOnlyFindsADifferentChip(string verifyMode)
        {
            var runner = this.NewRunner();
            Program(runner);
            runner.Set("JobProcessEnum", "Verify");
            runner.Set("VerifyModeSelection", verifyMode);

            // The same image verifies cleanly. Then an image with different data makes the next
            // verify fail.
            runner.Run("EraseProgramVerify");
            runner.ImagePath = RpiFiles.Image(data: 0x23);

            Assert.Equal(ErrorCodes.VerifyFlashFail, Fails(runner, "EraseProgramVerify"));
        }

        [Fact]
        public void BlankCheckOnlyRefusesAProgrammedChip()
        {
            var runner = this.NewRunner();
            Program(runner);
            // A blank check alone, without erase, must stop on the programmed data flash.
            runner.Set("JobBceProcessEnum", "BceBlankCheck");

            var error = Assert.Throws<ViperException>(() => runner.Run("EraseProgramVerify"));

            Assert.Contains("data flash is not blank", error.Message);
        }

        [Fact]
        public void WithoutBlankCheckAndEraseAProgrammedChipCannotBeWritten()
        {
            var runner = this.NewRunner();
            Program(runner);
            runner.Set("JobBceProcessEnum", "BceNone");
            // The log from the first run is cleared, so the check on Erase sees only the second
            // run.
            this.output.GetStringBuilder().Clear();

            Assert.Equal(ErrorCodes.WriteFlashFail, Fails(runner, "EraseProgramVerify"));
            Assert.DoesNotContain("Erase", this.output.ToString());
        }

        [Fact]
        public void AProgrammedBlockEraseProhibitionRefusesTheNextErase()
        {
            var runner = this.NewRunner(RpiFiles.Image(options: "FLG=0x02\r\n"));
            Program(runner);

            // The options written in the first run make the second run's erase fail.
            Assert.Equal(ErrorCodes.EraseFailed, Fails(runner, "EraseProgramVerify"));
        }

        [Fact]
        public void TheIdCheckRefusesAnotherFirmware()
        {
            var runner = this.NewRunner();
            runner.Set("FwVersionCheckSelect", "true");
            // The device reports firmware 1.03, so 104 cannot match.
            runner.Set("FwVersion", "104");

            Assert.Equal(ErrorCodes.DeviceMismatch, Fails(runner, "EraseProgramVerify"));
        }

        [Fact]
        public void TheOptionsReadBackButTheCodeFlashDoesNot()
        {
            var runner = this.NewRunner(RpiFiles.Image(options: "FLG=0x10\r\nBOT=0x05\r\nSS=0x0102\r\nSE=0x0304\r\n"));
            Program(runner);
            runner.Set("Regions", "2");

            // Reading region 2 alone succeeds. Its bytes are stored in ReadData under the region's
            // name.
            runner.Run("ReadOnly");
            runner.Set("Regions", "0");

            Assert.Equal(RpiFiles.OptionsArea(0x10, 0x05, 0x0102, 0x0304), runner.ReadData["Flash Options"]);
            // Reading code flash on the same chip fails with ReadFlashFail.
            Assert.Equal(ErrorCodes.ReadFlashFail, Fails(runner, "ReadOnly"));
        }

        [Theory]
        [InlineData("inserted", false)]
        [InlineData("none", true)]
        public void TheEmptySocketTestFindsTheChip(string device, bool empty)
        {
            var runner = this.NewRunner();
            // The Device setting decides whether a chip answers in the socket.
            runner.Set("Device", device);

            runner.Run("EmptySocket");

            Assert.Equal(empty, runner.SocketEmpty);
        }

        [Fact]
        public void WithoutAChipProgrammingModeIsNotEntered()
        {
            var runner = this.NewRunner();
            runner.Set("Device", "none");

            Assert.Equal(ErrorCodes.UnknownPart, Fails(runner, "EraseProgramVerify"));
        }

        [Fact]
        public void AnUnsupportedBaudRateIsRefused()
        {
            var runner = this.NewRunner();
            runner.Set("BaudRate", "At9600");

            // A baud rate the driver does not accept stops the job with RequestInvalid before any
            // flash step.
            Assert.Equal(ErrorCodes.RequestInvalid, Fails(runner, "EraseProgramVerify"));
        }

        [Fact]
        public void TheDeviceInfoFollowsARun()
        {
            var runner = this.NewRunner();

            Program(runner);

            // After a successful run, DeviceInfo holds the same report that CollectDeviceInfo
            // gives for the R5F10ABE data.
            Assert.Equal("{\"version\":2,\"device\":{\"DeviceName\":\"52354631304142452020\",\"DevFw\":\"1.03\"},\"extended\":null}", runner.DeviceInfo);
        }
    }
}
