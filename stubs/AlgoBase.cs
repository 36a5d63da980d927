// Stand-in for the programmer host's driver framework: the base class that a driver derives from
// and that the host loads, describes, sets up and runs.
namespace AlgoBase
{
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using AlgoFoundation;
    using AlgoPhy;
    using AlgoPhy.FpgaDesign;
    using DataIO.Logger;
    using DataIO.Viper.DriverBase.Driver;
    using DataIO.Viper.DriverInterface.Driver;

    public abstract class BaseAlgo
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        public DriverFamilyFlag FamilyFlag { get; set; }

        public DriverReleaseStatus ReleaseStatus { get; set; }

        public ManufacturerList Manufacturer { get; set; }

        public string Name { get; set; }

        public string DriverFeature { get; set; }

        public string Keywords { get; set; }

        public int DeviceId { get; set; }

        public string MemorySize { get; set; }

        public string DevicePackage { get; set; }

        public string AdapterListString { get; set; }

        public string DeviceMenuName { get; set; }

        public string PartNamesString { get; set; }

        public int PageSize { get; set; }

        public int AlgoTypeVersion { get; set; }

        public int Version { get; set; }

        public int AlgoFlavor { get; set; }

        public long DriverId { get; set; }

        public string[] PinResourceFilter { get; set; }

        public VoltageLevels IoVoltageLevels { get; set; }

        public JobProgVerifyProcess JobProcessEnum { get; set; }

        public JobBceProcess JobBceProcessEnum { get; set; }

        public AlgoVersioning AlgoVersioning { get; set; }

        public AlgoPerformance AlgoPerformance { get; set; }

        public string FootNotes { get; set; }

        public List<int> AdapterIds { get; set; }

        public List<string> PartNames { get; set; }

        /// <summary>
        /// Set by the host before Init: the programmer's FPGA and the socket the driver serves.
        /// </summary>
        public IAlgoFpgaApi FpgaApi { get; set; }

        public int DutId { get; set; }

        public IRun PowerUp { get; set; }

        public IRun PowerDown { get; set; }

        public IRun EraseOperation { get; set; }

        public List<IRun> PreRegionOperations { get; } = new List<IRun>();

        public List<IRun> PostRegionOperations { get; } = new List<IRun>();

        public List<IRun> PreRegionOperationsSet2 { get; } = new List<IRun>();

        public List<IRun> PostRegionOperationsSet2 { get; } = new List<IRun>();

        public List<IMemoryRegion> MemoryRegions { get; } = new List<IMemoryRegion>();

        /// <summary>
        /// One id from the device id (bits 24 up), version (16 to 23), type version (8 to 15) and
        /// flavor (0 to 7).
        /// </summary>
        public long CalculateDriverId(int deviceId, int version, int algoTypeVersion, int algoFlavor)
        {
            return ((long)deviceId << 24) | ((long)(version & 0xFF) << 16) | ((long)(algoTypeVersion & 0xFF) << 8) | (long)(algoFlavor & 0xFF);
        }

        public List<int> CreateAdapterListFromAdapterString(string adapters)
        {
            return adapters.Split(',').Select(adapter => int.Parse(adapter.Trim())).ToList();
        }

        public List<string> CreatePartNamesListFromPartNamesString(string partNames)
        {
            return partNames.Split(',').Select(name => name.Trim()).ToList();
        }

        /// <summary>
        /// Asks every operation of the lists to validate itself; true when none added an error.
        /// </summary>
        public bool ValidateOperations(ref Collection<DriverValidationError> errors, params List<IRun>[] operationLists)
        {
            var errorCount = errors.Count;
            foreach (var operation in operationLists.SelectMany(operations => operations))
            {
                operation.Validate(errors);
            }

            return errors.Count == errorCount;
        }

        public abstract void Init();

        public abstract bool DoEmptySocketTest();

        public abstract bool DoContinuityTest();

        public abstract bool Validate(ref Collection<DriverValidationError> errors);

        public abstract string Put(string cmd);

        public abstract string CollectDeviceInfo();
    }
}
