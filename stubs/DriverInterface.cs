// Stand-in for the programmer host's driver framework: the operations a driver hands to the host,
// its memory regions and the queue that orders a job.
namespace DataIO.Viper.DriverInterface.Driver
{
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.IO;
    using DataIO.Viper.DriverBase.Driver;

    public class DriverValidationError
    {
    }

    public interface IOperation
    {
        bool Optional { get; }

        bool Enabled { get; set; }

        string Name { get; }

        bool ModifiesDevice { get; }

        bool RunSerial { get; }

        bool Validate(Collection<DriverValidationError> errors);

        bool Test(Collection<DriverValidationError> errors);

        byte[] GetData(byte[] dat);

        byte[] PutData(byte[] dat);

        string Get(string msg);

        string Put(string cmd);
    }

    public interface IRun : IOperation
    {
        void Run();
    }

    /// <summary>
    /// A memory region of the device: NumberOfSlices slices of SliceSizeBytes, placed at
    /// MemoryMapOffset in the host's image, with the operations that program, read and verify it.
    /// </summary>
    public class MemoryRegionV4 : IMemoryRegion
    {
        // The blank state, erase block size, read-only flag and features are for the host's user
        // interface; the stand-in keeps none of them.
        public MemoryRegionV4(string name, long numberOfSlices, long sliceSizeBytes, long firstSliceIndex, byte blankState, long blockSizeBytes, bool readOnly, long memoryMapOffset, IDictionary<string, string> regionFeature)
        {
            this.Name = name;
            this.NumberOfSlices = numberOfSlices;
            this.SliceSizeBytes = sliceSizeBytes;
            this.MemoryMapOffset = memoryMapOffset;
        }

        public string Name { get; }

        public long NumberOfSlices { get; }

        public long SliceSizeBytes { get; }

        public long MemoryMapOffset { get; }

        public List<ISliceOperationV3> Operations { get; } = new List<ISliceOperationV3>();
    }

    public enum DriverOperationType
    {
        PreRegionOperation,
        BulkOperation,
        Program,
        SerialVerify,
        ParallelRead
    }

    public enum ExecutionFlowType
    {
        EraseProgramVerify,
        ReadOnly
    }

    /// <summary>
    /// One step of a job: an operation to run, or a region operation for the listed regions.
    /// </summary>
    public class DriverOperation
    {
        public DriverOperation(DriverOperationType type, IRun operation, int[] regions = null)
        {
            this.Type = type;
            this.Operation = operation;
            this.Regions = regions;
        }

        public DriverOperationType Type { get; }

        public IRun Operation { get; }

        public int[] Regions { get; }
    }

    public interface IDriverOperationQueue
    {
        Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions);
    }

    public interface IFileLoader
    {
        string[] GetFileExtensions();

        System.Tuple<bool, string> DetectTranslatedImage(string filePath);

        void TranslateImage(string filePath, FileStream translatedImage);
    }
}
