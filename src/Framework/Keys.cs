/*
 * Lists, for each asset table of a scan, the field names in row order and the fields that identify
 * a row. The pairs fit the fields and keys parameters of CimHelper.AddCimDataTable: that method
 * builds each row by looking up every FIELDS name in a record and stores KEYS as the table's
 * KeyFields.
 */
namespace com.branovik.agent.framework.AssetDiscovery
{
    // Each table's FIELDS are the values that a scan fills for it, its KEYS the fields that
    // identify a row.

    public static class ComputerSystemKeys
    {
        /// <summary>
        /// FIELDS order is the column order of each row; a record without "Model" gives null in the
        /// fourth column.
        /// </summary>
        public static readonly string[] FIELDS = { "NetbiosName", "Domain", "Manufacturer", "Model", "SystemType", "ChassisType", "SerialNumber", "HostID", "TotalPhysicalMemory", "PopulatedMemory_Slots", "TotalMemory_Slots" };
        public static readonly string[] KEYS = { "NetbiosName" };
    }

    public static class OperatingSystemKeys
    {
        /// <summary>
        /// A row is identified by ReportedOS alone; every other field is a plain value.
        /// </summary>
        public static readonly string[] FIELDS = { "ReportedOS", "Version", "CSDVersion", "ServicePackMajor", "ServicePackMinor", "SerialNumber", "OSType", "OSArchitecture", "OperatingSystemSKU", "OSProductSuite", "OtherTypeDescription", "SuiteMask" };
        public static readonly string[] KEYS = { "ReportedOS" };
    }

    public static class BatteryKeys
    {
        public static readonly string[] FIELDS = { "BatteryDeviceID", "BatteryName", "Description", "Chemistry", "DesignVoltage", "DesignCapacity", "Location", "Manufacturer", "ManufacturerDate" };
        public static readonly string[] KEYS = { "BatteryDeviceID" };
    }

    public static class NetworkAdapterKeys
    {
        /// <summary>
        /// MACAddress is a plain field here but part of the key in NetworkAdapterConfigurationKeys.
        /// </summary>
        public static readonly string[] FIELDS = { "AdapterID", "MACAddress", "Description", "Manufacturer", "PNPDeviceID" };
        public static readonly string[] KEYS = { "AdapterID" };
    }

    public static class NetworkAdapterConfigurationKeys
    {
        public static readonly string[] FIELDS = { "MACAddress", "Description", "IPAddresses", "HostName", "AdapterType", "DNSServer", "DHCPServer", "Gateway" };
        /// <summary>
        /// The only table with two key fields: a row is identified by its MAC address together with
        /// its IP addresses.
        /// </summary>
        public static readonly string[] KEYS = { "MACAddress", "IPAddresses" };
    }

    public static class ProcessorKeys
    {
        public static readonly string[] FIELDS = { "CPUID", "Name", "Description", "ProcessorID", "ProcessorType", "Architecture", "MaxClockSpeed" };
        public static readonly string[] KEYS = { "CPUID" };
    }

    public static class LogicalDeviceKeys
    {
        /// <summary>
        /// Drives are identified by VolumeName, so two volumes with the same name share a key
        /// value.
        /// </summary>
        public static readonly string[] FIELDS = { "VolumeName", "UniqueID", "DriveType", "ProviderName", "MaxCapacity" };
        public static readonly string[] KEYS = { "VolumeName" };
    }

    public static class MediaAccessDeviceKeys
    {
        public static readonly string[] FIELDS = { "UniqueID", "Capabilities", "Capacity", "MediaType" };
        public static readonly string[] KEYS = { "UniqueID" };
    }

    public static class VideoControllerKeys
    {
        public static readonly string[] FIELDS = { "VideoControllerID", "Name", "Description", "AdapterRAM" };
        public static readonly string[] KEYS = { "VideoControllerID" };
    }

    public static class AgentAttributesKeys
    {
        /// <summary>
        /// Carries free name/value pairs as rows, one attribute per row, keyed by name.
        /// </summary>
        public static readonly string[] FIELDS = { "name", "value" };
        public static readonly string[] KEYS = { "name" };
    }
}
