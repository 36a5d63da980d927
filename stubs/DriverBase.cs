// Stand-in for the programmer host's driver framework: the region side, through which the host
// hands slices of its image to a region's operations.
namespace DataIO.Viper.DriverBase.Driver
{
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using DataIO.Viper.DriverInterface.Driver;

    public interface IOperationV3
    {
        bool Optional { get; }

        bool Enabled { get; set; }

        string Name { get; }

        bool ModifiesDevice { get; }

        bool Validate(Collection<DriverValidationError> errors);

        bool Test(Collection<DriverValidationError> errors);

        string Get(string msg);

        string Put(string cmd);
    }

    /// <summary>
    /// An operation on a range of a region's slices: BeginRange with the index of its first slice,
    /// counted from address 0 of the memory map, then the slices, then EndRange.
    /// </summary>
    public interface ISliceOperationV3 : IOperationV3
    {
        long SliceSize { get; set; }

        void BeginRange(IMemoryRegion region, long startSliceIndex);

        void EndRange(int[] rangeCrc);

        void EndRange();
    }

    public interface IConsumeDataV3 : ISliceOperationV3
    {
        void BeginWrite(IMultiSlice slice);

        void EndWrite(IMultiSlice slice);
    }

    public interface IProduceDataV3 : ISliceOperationV3
    {
        void Read(IMultiSlice slice);
    }

    /// <summary>
    /// NumberOfSlices slices from slice SliceOffset on, Length bytes in Data.
    /// </summary>
    public interface IMultiSlice
    {
        byte[] Data { get; }

        long NumberOfSlices { get; }

        long SliceOffset { get; }

        long Length { get; }
    }

    public interface IMemoryRegion
    {
        string Name { get; }

        long NumberOfSlices { get; }

        long SliceSizeBytes { get; }

        long MemoryMapOffset { get; }

        List<ISliceOperationV3> Operations { get; }
    }
}
