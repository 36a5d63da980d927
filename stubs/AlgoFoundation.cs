// Stand-in for the programmer host's driver framework: the attributes and enums that describe a
// driver and its settings to the host.
namespace AlgoFoundation
{
    using System;

    public enum ConfigurationAccess
    {
        Admin,
        SuperUser
    }

    public enum ConfigurationPresentation
    {
        Default,
        HexWithNoDelimiter,
        Spinner,
        MaskedTextBox
    }

    public enum Condition
    {
        IsEqual
    }

    public enum DriverFamilyFlag
    {
        RL78
    }

    public enum DriverReleaseStatus
    {
        QualReady
    }

    public enum ManufacturerList
    {
        Renesas
    }

    public enum VoltageLevels
    {
        Voltage_3P3
    }

    public enum JobProgVerifyProcess
    {
        BlankCheck_Program_Verify,
        Verify
    }

    public enum JobBceProcess
    {
        BceAll,
        BceBlankCheck,
        BceNone
    }

    // The attributes describe settings and regions to the host's user interface, which this
    // stand-in does not have; they carry nothing here.
    [AttributeUsage(AttributeTargets.Property)]
    public class ConfigurableAttribute : Attribute
    {
        public ConfigurableAttribute(string label, ConfigurationAccess access, string description, ConfigurationPresentation presentation = ConfigurationPresentation.Default)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class DependentConfigurableAttribute : Attribute
    {
        public DependentConfigurableAttribute(string label, Condition condition, object value)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class ProcessAttributesAttribute : Attribute
    {
        public ProcessAttributesAttribute(string label, string description, Type choices)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class MemoryRegionAttribute : Attribute
    {
        public MemoryRegionAttribute(string family)
        {
        }
    }

    public class AlgoPerformance
    {
    }
}
