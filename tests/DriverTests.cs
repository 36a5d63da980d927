/*
 * Tests the RL78 driver with no hardware attached. Each test builds a driver through NewDriver,
 * which applies optional settings before Init. The tests then check the regions, operations and
 * job queues that Init and ConstructOperationQueue produce, the RPI detection and translation, the
 * ID check and the device-info and command replies. DriverWithDevice fills RL78Data directly, so
 * ID check and CollectDeviceInfo see device values without Enter Prog Mode ever running.
 */
namespace AlgoSylavioRL78.Tests
{
    using System;
    using System.Linq;
    using System.Text;
    using AlgoFoundation;
    using DataIO.Viper.DriverInterface.Driver;
    using ProgrammerHost;
    using ViperExceptions;
    using Xunit;

    /// <summary>
    /// The driver without hardware: FpgaApi left null, as Init allows.
    /// </summary>
    public class DriverTests
    {
        /// <summary>
        /// Runs the optional settings callback before Init, so every test's driver has passed
        /// through Init with its settings already in place.
        /// </summary>
        private static AlgoRL78 NewDriver(Action<AlgoRL78> settings = null)
        {
            var driver = new AlgoRL78();
            settings?.Invoke(driver);
            driver.Init();
            return driver;
        }

        [Fact]
        public void InitBuildsTheRegionsAndOperations()
        {
            var driver = NewDriver();

            // Each region prints as name, hex offset, slice count and slice size. Code Flash is 64
            // × 1024 = 0x10000 bytes from 0. Data Flash is 4 × 1024 = 0x1000 bytes from 0xF1000.
            // Flash Options is 96 bytes from 0xF00000.
            Assert.Equal(
                new[] { "Code Flash 0 64 1024", "Data Flash F1000 4 1024", "Flash Options F00000 1 96" },
                driver.MemoryRegions.Select(r => $"{r.Name} {r.MemoryMapOffset:X} {r.NumberOfSlices} {r.SliceSizeBytes}"));
            Assert.Equal(new[] { "Enter Prog Mode", "ID Check" }, driver.PreRegionOperations.Select(o => o.Name));
            Assert.Equal("Chip Blank Check and Erase", driver.EraseOperation.Name);
        }

        /// <summary>
        /// Regions 0 and 1 (both flash areas) are handled as one group and region 2 (options) after
        /// them. Blank check and erase appears only for BceAll with a program job. A verify-only
        /// job drops programming, and ReadOnly reads all three regions in one parallel step.
        /// </summary>
        [Theory]
        [InlineData(JobProgVerifyProcess.BlankCheck_Program_Verify, JobBceProcess.BceAll, ExecutionFlowType.EraseProgramVerify, "BulkOperation Chip Blank Check and Erase|Program 0,1|SerialVerify 0,1|Program 2|SerialVerify 2")]
        [InlineData(JobProgVerifyProcess.BlankCheck_Program_Verify, JobBceProcess.BceNone, ExecutionFlowType.EraseProgramVerify, "Program 0,1|SerialVerify 0,1|Program 2|SerialVerify 2")]
        [InlineData(JobProgVerifyProcess.Verify, JobBceProcess.BceAll, ExecutionFlowType.EraseProgramVerify, "SerialVerify 0,1|SerialVerify 2")]
        [InlineData(JobProgVerifyProcess.Verify, JobBceProcess.BceAll, ExecutionFlowType.ReadOnly, "ParallelRead 0,1,2")]
        public void TheQueueOrdersAJob(JobProgVerifyProcess process, JobBceProcess bce, ExecutionFlowType flow, string expected)
        {
            var driver = NewDriver(d =>
            {
                d.JobProcessEnum = process;
                d.JobBceProcessEnum = bce;
            });

            var queue = driver.ConstructOperationQueue(flow, new[] { 0, 1, 2 });

            // A step with an operation prints that operation's name; a region step prints its
            // region indexes joined by commas.
            var steps = queue.Select(step => $"{step.Type} {step.Operation?.Name ?? string.Join(",", step.Regions)}");
            // Every queue starts with the two pre-region operations, whatever the flow.
            Assert.Equal("PreRegionOperation Enter Prog Mode|PreRegionOperation ID Check|" + expected, string.Join("|", steps));
        }

        [Fact]
        public void AReadWithNoRegionIsRefused()
        {
            // An empty region list is refused while the queue is built, with RequestInvalid as the
            // code.
            var error = Assert.Throws<ViperException>(() => NewDriver().ConstructOperationQueue(ExecutionFlowType.ReadOnly, new int[0]));

            Assert.Equal(ErrorCodes.RequestInvalid, error.ErrorCode);
        }

        [Fact]
        public void DetectTranslatedImageChecksTheFileAndItsCrc()
        {
            var driver = NewDriver();
            // The body is an RPI header, one FlashData section and one record. Only the trailing
            // file checksum changes between the first three calls.
            var body = RpiFiles.Header + "[FlashData0]\r\n" + RpiFiles.Record("S1", 0, 1, 2);

            Assert.Equal(Tuple.Create(true, "RPI file found."), driver.DetectTranslatedImage(RpiFiles.Write(body)));
            Assert.Equal(Tuple.Create(true, "RPI file found, missing file CRC."), driver.DetectTranslatedImage(RpiFiles.Write(body, withChecksum: false)));
            Assert.Equal(Tuple.Create(false, "Wrong CRC! Corrupted RPI file found!"), driver.DetectTranslatedImage(RpiFiles.Write(body, "0x12345678")));
            // A bare S-record file without the RPI header is not recognised, and no message comes
            // back.
            Assert.Equal(Tuple.Create(false, (string)null), driver.DetectTranslatedImage(RpiFiles.Write("S1050000010200F7\r\n", withChecksum: false)));
        }

        [Fact]
        public void TranslateImagePlacesFlashAndOptionBytes()
        {
            var image = JobRunner.Translate(NewDriver(), RpiFiles.Image(options: "FLG=0x13\r\nBOT=0x07\r\nSS=0x0102\r\nSE=0x0304\r\nOTHER=0x55\r\n[Lockbit]\r\nS1050200AAAA00\r\n"));

            // The image runs to the end of the options area: 0xF00000 + 96 = 0xF00060 bytes.
            Assert.Equal(0xF00060, image.Length);
            // The slice covers 0xFF to 0x104, so the four record bytes at 0x100 to 0x103 are
            // checked together with the blank 0xFF on each side.
            Assert.Equal(new byte[] { 0xFF, 0x11, 0x01, 0x02, 0x03, 0xFF }, image[0xFF..0x105]);
            // Likewise, two data-flash bytes at 0xF1010 and 0xF1011 sit between blank neighbours.
            Assert.Equal(new byte[] { 0xFF, 0x22, 0x05, 0xFF }, image[0xF100F..0xF1013]);
            // Everything between the two written spots must stay erased at 0xFF.
            Assert.True(image[0x105..0xF100F].All(b => b == 0xFF));
            // Only FLG, BOT, SS and SE shape the options area; the OTHER key and the Lockbit
            // section leave no trace in it.
            Assert.Equal(RpiFiles.OptionsArea(0x13, 0x07, 0x0102, 0x0304), image[0xF00000..]);
        }

        [Fact]
        public void TranslateImageLeavesTheOptionsBlankWhenTheFileGivesNone()
        {
            var image = JobRunner.Translate(NewDriver(), RpiFiles.Image(options: string.Empty));

            // With no option keys, the whole 96-byte options area stays at 0xFF.
            Assert.True(image[0xF00000..].All(b => b == 0xFF));
        }

        /// <summary>
        /// A driver whose device data are those Enter Prog Mode reads from an R5F10ABE.
        /// </summary>
        private static AlgoRL78 DriverWithDevice()
        {
            var driver = NewDriver();
            driver.RL78Data.DeviceCode = new byte[] { 0x10, 0x00, 0x06 };
            driver.RL78Data.DeviceName = Encoding.ASCII.GetBytes("R5F10ABE  ");
            // Code flash ends at 0xFFFF, a size of 0x10000, which matches region 0.
            driver.RL78Data.LastAddressOfCodeFlash = 0xFFFF;
            // Data flash ends at 0xF1FFF, so 0xF1FFF − 0xF1000 + 1 = 0x1000 bytes, which matches
            // region 1.
            driver.RL78Data.LastAddressOfDataFlash = 0xF1FFF;
            driver.RL78Data.FwVersion = new[] { 1, 0, 3 };
            return driver;
        }

        [Fact]
        public void TheIdCheckPassesOnTheRightDevice()
        {
            var driver = DriverWithDevice();
            var idCheck = (AlgoRL78IdCheck)driver.PreRegionOperations[1];
            idCheck.FwVersionCheckSelect = true;
            // 103 is compared digit by digit with FwVersion {1, 0, 3}, so this value passes.
            idCheck.FwVersion = 103;

            // Passing means Run returns without throwing.
            idCheck.Run();
        }

        [Theory]
        [InlineData("name", "Device name mismatch at position 3. Expected: 0x31, Actual: 0x32")]
        [InlineData("code flash", "Code flash size mismatch. Expected: 0x010000, Actual: 0x008000")]
        [InlineData("data flash", "Data flash size mismatch. Expected: 0x001000, Actual: 0x000800")]
        [InlineData("firmware", "Device Fw version mismatch at digit 2. Expected: 1, Actual: 0")]
        public void TheIdCheckFindsAMismatch(string field, string message)
        {
            var driver = DriverWithDevice();
            var idCheck = (AlgoRL78IdCheck)driver.PreRegionOperations[1];
            idCheck.FwVersionCheckSelect = true;
            idCheck.FwVersion = 103;
            switch (field)
            {
                // Index 3 of the name holds '1' (0x31); changing it to '2' gives the 0x32 in the
                // message.
                case "name": driver.RL78Data.DeviceName[3] = (byte)'2'; break;
                // 0x7FFF + 1 = 0x8000 bytes against the expected 0x10000.
                case "code flash": driver.RL78Data.LastAddressOfCodeFlash = 0x7FFF; break;
                // 0xF17FF − 0xF1000 + 1 = 0x800 bytes against the expected 0x1000.
                case "data flash": driver.RL78Data.LastAddressOfDataFlash = 0xF17FF; break;
                // 113 splits into 1, 1, 3; the second digit, counted from 1, meets the device's 0.
                case "firmware": idCheck.FwVersion = 113; break;
            }

            var error = Assert.Throws<ViperException>(idCheck.Run);

            Assert.Equal(ErrorCodes.DeviceMismatch, error.ErrorCode);
            Assert.EndsWith(message, error.Message);
        }

        [Fact]
        public void CollectDeviceInfoReportsAndThenResetsTheDevice()
        {
            var driver = DriverWithDevice();

            // DeviceName is reported as the hex of all ten name bytes, trailing spaces included,
            // and the firmware as major.minor digits.
            Assert.Equal("{\"version\":2,\"device\":{\"DeviceName\":\"52354631304142452020\",\"DevFw\":\"1.03\"},\"extended\":null}", driver.CollectDeviceInfo());
            // The first report resets the device data, so a second call gives the empty defaults.
            Assert.Equal("{\"version\":2,\"device\":{\"DeviceName\":\"00\",\"DevFw\":\"-\"},\"extended\":null}", driver.CollectDeviceInfo());
        }

        [Theory]
        [InlineData("algo_read", "ok")]
        [InlineData("algo_erase", "unknown command")]
        public void PutAnswersItsCommands(string command, string answer)
        {
            // Only algo_read is answered with ok; any other command gets unknown command.
            Assert.Equal(answer, NewDriver().Put(command));
        }
    }
}
