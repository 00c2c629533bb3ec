/*
 * Tests the self-discovery scan against the WMI repository file: each test starts with no file,
 * usually copies machine.xml in, and may cut a class or property out before scanning. A query that
 * names a removed definition fails, so these tests check that the scan recovers and still fills
 * the other tables, and that with no file at all it gives only its local fallback tables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using com.branovik.agent.framework;
using com.branovik.agent.framework.serverproxy;
using com.branovik.agent.ncentralassettag;
using Xunit;

namespace NcentralAssetTagTests
{
    public class ScanTests : Sandbox
    {
        private T_AssetData Scan(List<T_KeyValuePair> extraDetails = null)
        {
            return new ProbeSelfDiscovery(log).DoSelfDiscoveryScan(extraDetails);
        }

        private static T_CimData Table(T_AssetData data, string name)
        {
            // Single throws unless exactly one table has this name, so a missing or repeated table
            // fails the test.
            return data.Tables.Single(t => t.Name == name);
        }

        private static string[] Column(T_AssetData data, string table, string field)
        {
            T_CimData t = Table(data, table);
            // Takes each row's cell at the field's position in Fields; for Fields {"Name","Model"}
            // and field "Model" that is element 1. A field the table lacks gives index -1, and
            // indexing with it throws.
            return t.Rows.Select(row => row[Array.IndexOf(t.Fields, field)]).ToArray();
        }

        [Fact]
        public void WmiScanFillsTheTablesFromTheMachine()
        {
            UseMachine();
            T_KeyValuePair detail = new T_KeyValuePair("ApplianceID", "42");

            T_AssetData data = Scan(new List<T_KeyValuePair> { detail });

            // The extra details handed to the scan come back unchanged.
            Assert.Equal(new[] { detail }, data.ExtraDetails);
            Assert.Equal(new[] { "Notebook" }, Column(data, "ComputerSystem", "ChassisType"));
            Assert.Equal(new[] { "17179869184" }, Column(data, "ComputerSystem", "TotalPhysicalMemory"));
            Assert.Equal(new[] { "2" }, Column(data, "ComputerSystem", "PopulatedMemory_Slots"));
            Assert.Equal(new[] { "4" }, Column(data, "ComputerSystem", "TotalMemory_Slots"));
            Assert.Equal(new[] { "CZC1234XYZ" }, Column(data, "ComputerSystem", "SerialNumber"));
            Assert.Equal(new[] { "44454C4C-4200-1035-8052-B4C04F4A4E31" }, Column(data, "ComputerSystem", "HostID"));
            Assert.Equal(new[] { "Microsoft Windows 2003 Server" }, Column(data, "OperatingSystem", "ReportedOS"));
            Assert.Equal(new[] { "64-bit" }, Column(data, "OperatingSystem", "OSArchitecture"));
            Assert.Equal(new[] { "2600" }, Column(data, "Processor", "MaxClockSpeed"));
            Assert.Equal(new[] { "BFEBFBFF000806C1-U3E1" }, Column(data, "Processor", "ProcessorID"));
            Assert.Equal(new[] { "1", "2" }, Column(data, "NetworkAdapter", "AdapterID"));
            // Two rows share a MAC address but hold different IP addresses and the third has a
            // null address, so addresses are spread over rows rather than joined into one cell as
            // Capabilities are.
            Assert.Equal(new[] { "127.0.0.1", "127.0.0.2", null }, Column(data, "NetworkAdapterConfiguration", "IPAddresses"));
            Assert.Equal(new[] { "00:15:5D:01:02:03", "00:15:5D:01:02:03", "00:15:5D:0A:0B:0C" }, Column(data, "NetworkAdapterConfiguration", "MACAddress"));
            Assert.Equal(new[] { "1234SMPDELL" }, Column(data, "Battery", "BatteryDeviceID"));
            Assert.Equal(new[] { "11400" }, Column(data, "Battery", "DesignVoltage"));
            Assert.Equal(new[] { "Primary" }, Column(data, "Battery", "Location"));
            Assert.Equal(new[] { "512105932800", "0" }, Column(data, "MediaAccessDevice", "Capacity"));
            Assert.Equal(new[] { "3, 4", "3, 7" }, Column(data, "MediaAccessDevice", "Capabilities"));
            Assert.Equal(new[] { "C:" }, Column(data, "LogicalDevice", "VolumeName"));
            Assert.Equal(new[] { "1073741824" }, Column(data, "VideoController", "AdapterRAM"));
            Assert.Equal(new[] { "true" }, Column(data, "agent_attributes", "value"));
        }

        [Fact]
        public void OperatingSystemWithoutOSArchitectureTakesTheReducedQuery()
        {
            UseMachine();
            XDocument repository = XDocument.Load(RepositoryFile);
            // Without this property in the class definition, a query selecting OSArchitecture is
            // invalid, so the scan has to retry without it.
            repository.Descendants("property").Single(p => (string)p.Attribute("name") == "OSArchitecture").Remove();
            repository.Save(RepositoryFile);

            T_AssetData data = Scan();

            Assert.Equal(new[] { "Microsoft Windows 2003 Server" }, Column(data, "OperatingSystem", "ReportedOS"));
            // The column remains but holds null, and the Processor table is still filled.
            Assert.Equal(new string[] { null }, Column(data, "OperatingSystem", "OSArchitecture"));
            Assert.Equal(new[] { "2600" }, Column(data, "Processor", "MaxClockSpeed"));
        }

        [Theory]
        [InlineData("Win32_SystemEnclosure", "ChassisType", null)]
        [InlineData("Win32_PhysicalMemory", "TotalPhysicalMemory", "0")]
        [InlineData("Win32_PhysicalMemoryArray", "TotalMemory_Slots", "0")]
        public void FailedHardwareQueryLeavesTheOtherTablesFromWmi(string className, string field, string expected)
        {
            UseMachine();
            XDocument repository = XDocument.Load(RepositoryFile);
            // With the class gone every query on it fails as an invalid class; the expected value
            // is null for ChassisType but "0" for the memory fields.
            repository.Descendants("class").Single(c => (string)c.Attribute("name") == className).Remove();
            repository.Save(RepositoryFile);

            T_AssetData data = Scan();

            Assert.Equal(new[] { expected }, Column(data, "ComputerSystem", field));
            Assert.Equal(new[] { "Latitude 7420" }, Column(data, "ComputerSystem", "Model"));
            Assert.Equal(new[] { "1", "2" }, Column(data, "NetworkAdapter", "AdapterID"));
        }

        [Fact]
        public void EmptyRepositoryGivesTheLocalFallback()
        {
            // Without UseMachine no repository file exists, so the repository starts empty with no
            // classes defined, leaving the scan to its fallback.
            T_AssetData data = Scan(new List<T_KeyValuePair>());

            Assert.Equal(new[] { "OperatingSystem", "NetworkAdapterConfiguration", "NetworkAdapter", "agent_attributes" }, data.Tables.Select(t => t.Name));
            Assert.Equal(new[] { "Microsoft Windows" }, Column(data, "OperatingSystem", "ReportedOS"));
            Assert.Equal(new[] { Environment.OSVersion.Version.ToString() }, Column(data, "OperatingSystem", "Version"));
            // An empty list of extra details comes back as null, while the one-item list in the
            // first test comes back unchanged.
            Assert.Null(data.ExtraDetails);
        }
    }
}
