// Stand-in for the programmer host: runs one job on a driver as the host would, against the
// hardware stand-in, which keeps its chip from job to job. The example and the tests use it.
namespace ProgrammerHost
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.IO;
    using System.Linq;
    using AlgoBase;
    using AlgoPhy;
    using DataIO.Viper.DriverBase.Driver;
    using DataIO.Viper.DriverInterface.Driver;
    using ViperExceptions;

    public class JobRunner
    {
        /// <summary>
        /// The most slices that the host hands an operation in one batch.
        /// </summary>
        private const long SlicesPerBatch = 16;

        private readonly Func<BaseAlgo> createDriver;
        private readonly Dictionary<string, string> settings = new Dictionary<string, string>();

        public JobRunner(Func<BaseAlgo> createDriver)
        {
            this.createDriver = createDriver;
        }

        public VhdlMB3_V03Api Fpga { get; } = new VhdlMB3_V03Api();

        /// <summary>
        /// The enabled regions; all when null.
        /// </summary>
        public int[] Regions { get; set; }

        public string ImagePath { get; set; }

        /// <summary>
        /// Where the operations are named as they run.
        /// </summary>
        public TextWriter Out { get; set; } = TextWriter.Null;

        /// <summary>
        /// The bytes of each region that the last ReadOnly job read, by region name.
        /// </summary>
        public Dictionary<string, byte[]> ReadData { get; } = new Dictionary<string, byte[]>();

        /// <summary>
        /// The device info collected after the last job; null after an EmptySocket job.
        /// </summary>
        public string DeviceInfo { get; private set; }

        public bool SocketEmpty { get; private set; }

        /// <summary>
        /// A setting for the jobs that follow: the host's own Regions (a comma-separated list) and
        /// Device (none or inserted), or a public property of the driver or of a pre-region
        /// operation.
        /// </summary>
        public void Set(string name, string value)
        {
            if (name == "Regions")
            {
                this.Regions = value.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray();
            }
            else if (name == "Device")
            {
                this.Fpga.DeviceInserted = value == "inserted";
            }
            else
            {
                this.settings[name] = value;
            }
        }

        /// <summary>
        /// Runs a job: EraseProgramVerify, ReadOnly or EmptySocket. A failure is thrown.
        /// </summary>
        public void Run(string job)
        {
            this.DeviceInfo = null;
            this.ReadData.Clear();
            var driver = this.createDriver();
            var unused = this.Apply(driver, this.settings.Keys);
            driver.FpgaApi = this.Fpga;
            driver.Init();
            foreach (var operation in driver.PreRegionOperations)
            {
                unused = this.Apply(operation, unused);
            }

            if (unused.Any())
            {
                throw new ArgumentException($"No such setting: {string.Join(", ", unused)}");
            }

            if (job == "EmptySocket")
            {
                this.SocketEmpty = driver.DoEmptySocketTest();
                return;
            }

            var flow = Enum.Parse<ExecutionFlowType>(job);
            var image = flow == ExecutionFlowType.EraseProgramVerify ? this.LoadImage((IFileLoader)driver) : null;
            var errors = new Collection<DriverValidationError>();
            if (!driver.Validate(ref errors))
            {
                throw new ViperException(ErrorCodes.RequestInvalid, $"The driver found {errors.Count} errors in its settings.");
            }

            this.Run(driver.PowerUp);
            try
            {
                var regions = this.Regions ?? Enumerable.Range(0, driver.MemoryRegions.Count).ToArray();
                foreach (var step in ((IDriverOperationQueue)driver).ConstructOperationQueue(flow, regions))
                {
                    if (step.Operation != null)
                    {
                        this.Run(step.Operation);
                        continue;
                    }

                    foreach (var region in step.Regions.Select(index => driver.MemoryRegions[index]))
                    {
                        if (step.Type == DriverOperationType.ParallelRead)
                        {
                            this.Read(region);
                        }
                        else
                        {
                            this.Consume(region, step.Type == DriverOperationType.Program ? "Program" : "Verify", image);
                        }
                    }
                }
            }
            finally
            {
                this.Run(driver.PowerDown);
                this.DeviceInfo = driver.CollectDeviceInfo();
            }
        }

        /// <summary>
        /// Sets the settings that the target has as public properties, and gives back the rest.
        /// </summary>
        private IEnumerable<string> Apply(object target, IEnumerable<string> names)
        {
            var rest = new List<string>();
            foreach (var name in names)
            {
                var property = target.GetType().GetProperty(name);
                if (property == null)
                {
                    rest.Add(name);
                    continue;
                }

                property.SetValue(target, Parse(this.settings[name], property.PropertyType));
            }

            return rest;
        }

        /// <summary>
        /// An enum member's name, a number (decimal or 0x hex), true or false, or hex bytes.
        /// </summary>
        private static object Parse(string value, Type type)
        {
            if (type.IsEnum)
            {
                return Enum.Parse(type, value);
            }

            if (type == typeof(bool))
            {
                return bool.Parse(value);
            }

            if (type == typeof(byte[]))
            {
                return Convert.FromHexString(value);
            }

            if (type == typeof(string))
            {
                return value;
            }

            var hex = value.StartsWith("0x", StringComparison.OrdinalIgnoreCase);
            return Convert.ChangeType(hex ? Convert.ToInt64(value, 16) : long.Parse(value), type);
        }

        /// <summary>
        /// The image through the driver's file loader: a file type it lists, that it detects and
        /// translates.
        /// </summary>
        private byte[] LoadImage(IFileLoader loader)
        {
            if (this.ImagePath == null)
            {
                throw new ArgumentException("This job needs an image file.");
            }

            var extension = Path.GetExtension(this.ImagePath);
            if (!loader.GetFileExtensions().Any(pattern => pattern.TrimStart('*').Equals(extension, StringComparison.OrdinalIgnoreCase)))
            {
                throw new ArgumentException($"The driver does not load {extension} files.");
            }

            var detected = loader.DetectTranslatedImage(this.ImagePath);
            if (detected.Item2 != null)
            {
                this.Out.WriteLine(detected.Item2);
            }

            if (!detected.Item1)
            {
                throw new ArgumentException($"The driver refused {this.ImagePath}.");
            }

            return Translate(loader, this.ImagePath);
        }

        /// <summary>
        /// The image that the loader's TranslateImage writes to the host's stream.
        /// </summary>
        public static byte[] Translate(IFileLoader loader, string path)
        {
            using var stream = new FileStream(Path.GetTempFileName(), FileMode.Create, FileAccess.ReadWrite, FileShare.None, 4096, FileOptions.DeleteOnClose);
            loader.TranslateImage(path, stream);
            var image = new byte[stream.Length];
            stream.Position = 0;
            stream.ReadExactly(image);
            return image;
        }

        private void Run(IRun operation)
        {
            this.Out.WriteLine(operation.Name);
            operation.Run();
        }

        private ISliceOperationV3 Operation(IMemoryRegion region, string name)
        {
            this.Out.WriteLine($"{region.Name}: {name}");
            return region.Operations.First(operation => operation.Name == name);
        }

        /// <summary>
        /// Hands the region's bytes of the image to its Program or Verify operation in batches of at
        /// most SlicesPerBatch slices, streaming each to the hardware between BeginWrite and EndWrite.
        /// </summary>
        private void Consume(IMemoryRegion region, string name, byte[] image)
        {
            var operation = (IConsumeDataV3)this.Operation(region, name);
            operation.BeginRange(region, region.MemoryMapOffset / region.SliceSizeBytes);
            for (long first = 0; first < region.NumberOfSlices; first += SlicesPerBatch)
            {
                var slice = new Slice(region, image, first, Math.Min(SlicesPerBatch, region.NumberOfSlices - first));
                operation.BeginWrite(slice);
                this.Fpga.DmaWrite(slice.Data, 0, slice.Data.Length);
                operation.EndWrite(slice);
            }

            operation.EndRange(new int[0]);
        }

        private void Read(IMemoryRegion region)
        {
            var operation = (IProduceDataV3)this.Operation(region, "Read");
            var slice = new Slice(region, null, 0, region.NumberOfSlices);
            operation.BeginRange(region, slice.SliceOffset);
            operation.Read(slice);
            operation.EndRange(new int[0]);
            this.ReadData[region.Name] = slice.Data;
        }

        /// <summary>
        /// The count slices of a region from its slice first on, with their bytes of the image, or a
        /// new buffer for a read; SliceOffset counts from address 0 of the memory map.
        /// </summary>
        private class Slice : IMultiSlice
        {
            public Slice(IMemoryRegion region, byte[] image, long first, long count)
            {
                this.NumberOfSlices = count;
                this.SliceOffset = region.MemoryMapOffset / region.SliceSizeBytes + first;
                this.Length = count * region.SliceSizeBytes;
                var start = (int)(this.SliceOffset * region.SliceSizeBytes);
                this.Data = image?[start..(start + (int)this.Length)] ?? new byte[this.Length];
            }

            public byte[] Data { get; }

            public long NumberOfSlices { get; }

            public long SliceOffset { get; }

            public long Length { get; }
        }
    }
}
