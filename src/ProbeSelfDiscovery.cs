/*
 * Collects a hardware and operating-system inventory of the local machine through WMI and packs it
 * into asset data tables. DoSelfDiscoveryScan walks a fixed chain of query kinds given by
 * GetNextQueryByName. For each kind, GetQuery builds a SelectQuery and ExecQuery runs it over
 * m_WMI's scope, turning each returned object into a name-to-text dictionary. PopulateAsset then
 * reads the stored results into ComputerSystem, OperatingSystem, Battery, Processor,
 * LogicalDevice, MediaAccessDevice, VideoController and network tables through CimHelper. When no
 * query succeeds or PopulateAsset fails, a reduced inventory is built from Environment and
 * NetworkInterface instead, and an agent attribute table is appended before m_WMI is disconnected.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using com.branovik.agent.framework;
using com.branovik.agent.framework.util;
using com.branovik.agent.framework.AssetDiscovery;
using com.branovik.agent.framework.serverproxy;

namespace com.branovik.agent.ncentralassettag
{
	// Summary:
	//     Although labeled as a "Probe", this class uses direct WMI query to do the self-discovery.
	public class ProbeSelfDiscovery
	{
		/// <summary>
		/// Query kinds for the scan. The enum values do not set the run order; GetNextQueryByName
		/// defines it. WQL_END is the sentinel that ends the loop in DoSelfDiscoveryScan and has no
		/// query of its own, so GetQuery returns false for it.
		/// </summary>
		private enum WMI_QUERIES
		{
			WQL_Win32_NetworkAdapter,
			WQL_Win32_NetworkAdapterConfiguration,
			WQL_Win32_ComputerSystem,
			WQL_Win32_OperatingSystem_FULL,
			WQL_Win32_OperatingSystem,
			WQL_Win32_ComputerSystemProduct,
			WQL_Win32_DiskDrive,
			WQL_Win32_CDROMDrive,
			WQL_Win32_LogicalDisk,
			WQL_Win32_VideoController,
			WQL_Win32_Processor,
			WQL_Win32_Battery,
			WQL_Win32_PortableBattery,
			WQL_Win32_SystemEnclosure,
			WQL_Win32_PhysicalMemory,
			WQL_Win32_PhysicalMemoryArray,
			WQL_END
		}

        /// <summary>
        /// WMI connection whose Scope every searcher in ExecuteWQL uses; it is created once in the
        /// constructor and disconnected at the end of DoSelfDiscoveryScan.
        /// </summary>
        private WMI m_WMI;
		/// <summary>
		/// Shared log used for the debug trace of every step and for reporting the exceptions that
		/// the methods catch and swallow.
		/// </summary>
		private AgentLog Logger;

		public ProbeSelfDiscovery(AgentLog cLogger)
		{
			Logger = cLogger;
			// Targets the loopback address, so every query runs against this machine; the
			// remaining three arguments are passed as null.
			m_WMI = new WMI("127.0.0.1", null, null, null);
		}

		/// <summary>
		/// Gives the query kind that follows queryEnum. The chain is fixed and ignores queryOK
		/// except after the two OperatingSystem kinds. A failed full OS query is retried with the
		/// reduced property list, and if that also fails the chain ends, so no product, disk,
		/// processor, battery, enclosure or memory query runs. Trace: ComputerSystem, then
		/// OperatingSystem_FULL fails, then OperatingSystem succeeds, then ComputerSystemProduct
		/// and the rest. A failure of any other kind still moves on to the next one.
		/// </summary>
		private WMI_QUERIES GetNextQueryByName(WMI_QUERIES queryEnum, bool queryOK)
		{
			switch (queryEnum)
			{
			case WMI_QUERIES.WQL_Win32_NetworkAdapter:
				return WMI_QUERIES.WQL_Win32_NetworkAdapterConfiguration;
			case WMI_QUERIES.WQL_Win32_NetworkAdapterConfiguration:
				return WMI_QUERIES.WQL_Win32_ComputerSystem;
			case WMI_QUERIES.WQL_Win32_ComputerSystem:
				return WMI_QUERIES.WQL_Win32_OperatingSystem_FULL;
			case WMI_QUERIES.WQL_Win32_OperatingSystem_FULL:
				// Success skips the reduced OS query, so at most one of the two OS results is ever
				// stored and reaches PopulateAsset.
				return queryOK ? WMI_QUERIES.WQL_Win32_ComputerSystemProduct : WMI_QUERIES.WQL_Win32_OperatingSystem;
			case WMI_QUERIES.WQL_Win32_OperatingSystem:
				// Both OS forms failed: returning WQL_END stops the loop here.
				return queryOK ? WMI_QUERIES.WQL_Win32_ComputerSystemProduct : WMI_QUERIES.WQL_END;
			case WMI_QUERIES.WQL_Win32_ComputerSystemProduct:
				return WMI_QUERIES.WQL_Win32_DiskDrive;
			case WMI_QUERIES.WQL_Win32_DiskDrive:
				return WMI_QUERIES.WQL_Win32_CDROMDrive;
			case WMI_QUERIES.WQL_Win32_CDROMDrive:
				return WMI_QUERIES.WQL_Win32_LogicalDisk;
			case WMI_QUERIES.WQL_Win32_LogicalDisk:
				return WMI_QUERIES.WQL_Win32_VideoController;
			case WMI_QUERIES.WQL_Win32_VideoController:
				return WMI_QUERIES.WQL_Win32_Processor;
			case WMI_QUERIES.WQL_Win32_Processor:
				return WMI_QUERIES.WQL_Win32_Battery;
			case WMI_QUERIES.WQL_Win32_Battery:
				return WMI_QUERIES.WQL_Win32_PortableBattery;
			case WMI_QUERIES.WQL_Win32_PortableBattery:
				return WMI_QUERIES.WQL_Win32_SystemEnclosure;
			case WMI_QUERIES.WQL_Win32_SystemEnclosure:
				return WMI_QUERIES.WQL_Win32_PhysicalMemory;
			case WMI_QUERIES.WQL_Win32_PhysicalMemory:
				return WMI_QUERIES.WQL_Win32_PhysicalMemoryArray;
			case WMI_QUERIES.WQL_Win32_PhysicalMemoryArray:
				return WMI_QUERIES.WQL_END;
			// Values outside the chain, including WQL_END itself, end the scan.
			default:
				return WMI_QUERIES.WQL_END;
			}
		}

		/// <summary>
		/// Maps a query kind to its WMI class, optional WHERE condition and selected property
		/// names, and builds the SelectQuery from them. Returns false, with query and nameSpace
		/// left null, when the kind has no query, such as WQL_END. PopulateAsset reads rows by
		/// these exact names with the dictionary indexer, so a property it reads must stay in the
		/// matching list here.
		/// </summary>
		private bool GetQuery(WMI_QUERIES queryEnum, out string nameSpace, out SelectQuery query)
		{
			query = null;
			nameSpace = null;
			string queryClass = null;
			string queryWhere = null;
			string[] queryProperties = null;
			bool flag = true;
			switch (queryEnum)
			{
			case WMI_QUERIES.WQL_Win32_NetworkAdapter:
				nameSpace = "root\\cimv2";
				queryClass = "Win32_NetworkAdapter";
				queryProperties = new string[5] { "Description", "MACAddress", "DeviceID", "Manufacturer", "PNPDeviceID" };
				break;
			case WMI_QUERIES.WQL_Win32_NetworkAdapterConfiguration:
				nameSpace = "root\\cimv2";
				queryClass = "Win32_NetworkAdapterConfiguration";
				queryProperties = new string[3] { "Description", "MACAddress", "IPAddress" };
				break;
			case WMI_QUERIES.WQL_Win32_ComputerSystem:
				nameSpace = "root\\cimv2";
				queryClass = "Win32_ComputerSystem";
				queryProperties = new string[6] { "Name", "Domain", "Manufacturer", "Model", "SystemType", "TotalPhysicalMemory" };
				break;
			case WMI_QUERIES.WQL_Win32_ComputerSystemProduct:
				nameSpace = "root\\cimv2";
				queryClass = "Win32_ComputerSystemProduct";
				queryProperties = new string[2] { "IdentifyingNumber", "UUID" };
				break;
			case WMI_QUERIES.WQL_Win32_DiskDrive:
				nameSpace = "root\\cimv2";
				queryClass = "Win32_DiskDrive";
				queryProperties = new string[4] { "DeviceID", "Capabilities", "Size", "MediaType" };
				break;
			case WMI_QUERIES.WQL_Win32_CDROMDrive:
				nameSpace = "root\\cimv2";
				queryClass = "Win32_CDROMDrive";
				queryProperties = new string[4] { "DeviceID", "Capabilities", "Size", "MediaType" };
				break;
			case WMI_QUERIES.WQL_Win32_LogicalDisk:
				nameSpace = "root\\cimv2";
				queryClass = "Win32_LogicalDisk";
				queryProperties = new string[4] { "DeviceID", "ProviderName", "DriveType", "Size" };
				break;
			case WMI_QUERIES.WQL_Win32_VideoController:
				nameSpace = "root\\cimv2";
				queryClass = "Win32_VideoController";
				queryProperties = new string[4] { "DeviceID", "Name", "Description", "AdapterRAM" };
				break;
			case WMI_QUERIES.WQL_Win32_Processor:
				nameSpace = "root\\cimv2";
				queryClass = "Win32_Processor";
				queryProperties = new string[8] { "DeviceID", "Name", "Description", "ProcessorType", "ProcessorId", "MaxClockSpeed", "Architecture", "SocketDesignation" };
				break;
			// Full OS query. The reduced form below drops OSArchitecture, OperatingSystemSKU and
			// SuiteMask and runs only when this one fails.
			case WMI_QUERIES.WQL_Win32_OperatingSystem_FULL:
				nameSpace = "root\\cimv2";
				queryClass = "Win32_OperatingSystem";
				queryProperties = new string[15]
				{
					"OSType", "Caption", "Version", "SerialNumber", "ServicePackMajorVersion", "ServicePackMinorVersion", "CSDVersion", "LastBootUpTime", "InstallDate", "LocalDateTime",
					"OSArchitecture", "OperatingSystemSKU", "OSProductSuite", "OtherTypeDescription", "SuiteMask"
				};
				break;
			case WMI_QUERIES.WQL_Win32_OperatingSystem:
				nameSpace = "root\\cimv2";
				queryClass = "Win32_OperatingSystem";
				queryProperties = new string[12]
				{
					"OSType", "Caption", "Version", "SerialNumber", "ServicePackMajorVersion", "ServicePackMinorVersion", "CSDVersion", "LastBootUpTime", "InstallDate", "LocalDateTime",
					"OSProductSuite", "OtherTypeDescription"
				};
				break;
			case WMI_QUERIES.WQL_Win32_Battery:
				nameSpace = "root\\cimv2";
				queryClass = "Win32_Battery";
				queryProperties = new string[6] { "DeviceID", "Name", "Description", "Chemistry", "DesignVoltage", "DesignCapacity" };
				break;
			case WMI_QUERIES.WQL_Win32_PortableBattery:
				nameSpace = "root\\cimv2";
				queryClass = "Win32_PortableBattery";
				queryProperties = new string[9] { "DeviceID", "Name", "Description", "Chemistry", "DesignVoltage", "DesignCapacity", "Location", "Manufacturer", "ManufactureDate" };
				break;
			case WMI_QUERIES.WQL_Win32_SystemEnclosure:
				nameSpace = "root\\cimv2";
				queryClass = "Win32_SystemEnclosure";
				queryProperties = new string[2] { "ChassisTypes", "SerialNumber" };
				break;
			case WMI_QUERIES.WQL_Win32_PhysicalMemory:
				nameSpace = "root\\cimv2";
				queryClass = "Win32_PhysicalMemory";
				queryProperties = new string[1] { "Capacity" };
				// The only query with a WHERE condition: rows whose DeviceLocator is 'SYSTEM ROM'
				// are excluded, so they add neither capacity nor a populated slot in
				// PopulateAsset.
				queryWhere = "DeviceLocator != 'SYSTEM ROM'";
				break;
			case WMI_QUERIES.WQL_Win32_PhysicalMemoryArray:
				nameSpace = "root\\cimv2";
				queryClass = "Win32_PhysicalMemoryArray";
				queryProperties = new string[1] { "MemoryDevices" };
				break;
			default:
				flag = false;
				break;
			}
			if (flag)
			{
				// SelectQuery composes the WQL text from the class, the condition (null means
				// none) and the property list; ExecQuery later runs its QueryString.
				query = new SelectQuery(queryClass, queryWhere, queryProperties);
			}
			return flag;
		}

		/// <summary>
		/// Turns a non-null WMI property value into text. Arrays are cast according to their CIM
		/// type and joined with ', '; for example, a UInt16 array {3, 10} becomes '3, 10'. If the
		/// cast fails, the value's own ToString result is used, untrimmed. Scalar values are
		/// trimmed. ExecQuery calls this only when Value is not null, and that check has to stay
		/// because Value.ToString would throw on null.
		/// </summary>
		private string GetPropertyValueString(PropertyData property)
		{
			string valueString = "";
			if (property.IsArray)
			{
				try
				{
					switch (property.Type)
					{
					case CimType.String:
					{
						string[] values = (string[])property.Value;
						valueString = string.Join(", ", values);
						break;
					}
					case CimType.UInt16:
					{
						ushort[] values = (ushort[])property.Value;
						valueString = string.Join(", ", values);
						break;
					}
					default:
					{
						// Other element types are cast to object[]. An array of a value type such
						// as UInt32 cannot be cast this way and lands in the catch below.
						object[] values = (object[])property.Value;
						valueString = string.Join(", ", values);
						break;
					}
					}
				}
				catch (Exception)
				{
					valueString = property.Value.ToString();
				}
			}
			else
			{
				valueString = property.Value.ToString().Trim();
			}
			return valueString;
		}


		/// <summary>
		/// Runs raw WQL against m_WMI.Scope and returns the collection. ReturnImmediately makes the
		/// call semi-synchronous, so rows are fetched while the caller enumerates. A WMI error can
		/// therefore surface inside the caller's foreach rather than here; ExecQuery's try covers
		/// both places.
		/// </summary>
		private ManagementObjectCollection ExecuteWQL(string wqlQuery)
		{
			ObjectQuery query = new ObjectQuery(wqlQuery);
			ManagementObjectSearcher managementObjectSearcher = new ManagementObjectSearcher(m_WMI.Scope, query);
			EnumerationOptions options = new EnumerationOptions();
			options.ReturnImmediately = true;
			managementObjectSearcher.Options = options;
			return managementObjectSearcher.Get();
		}


		/// <summary>
		/// Runs one query and converts each returned object into a dictionary from property name to
		/// ASCII-filtered text. Returns false on any exception. In that case the partly filled list
		/// is still handed back through queryResult, but the caller discards it.
		/// </summary>
		private bool ExecQuery(string nameSpace, SelectQuery query, out ArrayList queryResult)
		{
			Logger.DebugFormat("ExecQuery start");
			// Created before the try so that the out parameter is assigned on every path,
			// including the failure path.
			queryResult = new ArrayList();
			Logger.DebugFormat("query: " + query.QueryString);
			try
			{
				ManagementObjectCollection managementObjects = ExecuteWQL(query.QueryString);
				foreach (ManagementObject managementObject in managementObjects)
				{
					Dictionary<string, string> row = new Dictionary<string, string>();
					PropertyDataCollection properties = managementObject.Properties;
					foreach (PropertyData property in properties)
					{
						// Null values are kept as entries holding null rather than left out. The
						// indexer in PopulateAsset then finds the key but gets null, which is why
						// the callers test with IsNullOrEmpty.
						if (property.Value != null)
						{
							string propertyValueString = GetPropertyValueString(property);
							row.Add(property.Name, FilterAscii(propertyValueString));
						}
						else
						{
							row.Add(property.Name, null);
						}
					}
					Logger.DebugFormat("Query Results Count: " + row.Keys.Count);
					foreach (string key in row.Keys)
					{
						Logger.DebugFormat("\t" + key + ": [{0}] ", row[key]);
					}
					queryResult.Add(row);
				}
				// An empty result set, with no matching objects, still counts as success and is
				// stored as an empty list.
				return true;
			}
			catch (Exception ex)
			{
				Logger.DebugFormat("ExecQuery Error: " + ex.ToString());
			}
			Logger.DebugFormat("ExecQuery end");
			return false;
		}

		/// <summary>
		/// Looks up the query for queryItem and runs it. A kind with no query yields false and a
		/// null queryResult, which DoSelfDiscoveryScan checks before logging the count.
		/// </summary>
		private bool ExecuteQuery(WMI_QUERIES queryItem, out ArrayList queryResult)
		{
			Logger.DebugFormat("ExecuteQuery start");
			string nameSpace;
			SelectQuery query;
			if (GetQuery(queryItem, out nameSpace, out query))
			{
				Logger.DebugFormat("ExecuteQuery end");
				return ExecQuery(nameSpace, query, out queryResult);
			}
			queryResult = null;
			Logger.DebugFormat("queryResult: null");
			Logger.DebugFormat("ExecuteQuery end");
			return false;
		}

		/// <summary>
		/// Reads a key without throwing. A missing key, or a null dictionary, is logged at error
		/// level and yields an empty string. A key that is present with a null value returns null,
		/// not the empty string.
		/// </summary>
		private string GetValue(Dictionary<string, string> dict, string key)
		{
			try
			{
				return dict[key];
			}
			catch (Exception ex)
			{
				if (Logger.IsErrorEnabled)
				{
					Logger.ErrorFormat("GetValue: exception caught getting value using key:{0} error:{1}", key, ex.Message);
				}
			}
			return string.Empty;
		}

		/// <summary>
		/// Collapses any caption that contains 'Microsoft', 'Windows', '2003' and 'Server'
		/// (case-sensitive, in any order) into one fixed name; every other caption passes through
		/// unchanged. Example: 'Microsoft Windows Server 2003 R2 Standard Edition' becomes
		/// 'Microsoft Windows 2003 Server'. A null caption throws, and the caller's per-row catch
		/// then skips the remaining OS fields.
		/// </summary>
		private string FormateOSName(string caption)
		{
			string osName = caption;
			if (-1 != osName.IndexOf("Microsoft") && -1 != osName.IndexOf("Windows") && -1 != osName.IndexOf("2003") && -1 != osName.IndexOf("Server"))
			{
				osName = "Microsoft Windows 2003 Server";
			}
			return osName;
		}

		private string FilterIPv6(string ips)
		{
			string ipv4List = "";
			string[] addresses = ips.Split(',');
			foreach (string address in addresses)
			{
				if (address.IndexOf(':') == -1)
				{
					ipv4List = ipv4List + address + ',';
				}
			}
			// Drops the trailing comma that the loop leaves after the last kept entry.
			return ipv4List.Length > 0 ? ipv4List.Substring(0, ipv4List.Length - 1) : ipv4List;
		}

		/// <summary>
		/// Rounds an integer string to the nearest multiple of unit. decimal.Round uses banker's
		/// rounding by default, so halves go to the even quotient. With unit 10, '2394' gives 2390,
		/// '2395' gives 2400 and '2385' gives 2380. A null or non-numeric input makes int.Parse
		/// throw, and the caller's per-row catch then drops that processor.
		/// </summary>
		private string RoundNumber(string input, int unit)
		{
			int d = int.Parse(input);
			return ((int)decimal.Round((decimal)d / unit, 0) * unit).ToString();
		}

		/// <summary>
		/// Returns the first verified host name among the comma-separated addresses, or null when
		/// none resolves. IPAddress.Parse throws on an entry that is not an address; that exception
		/// is not caught here but by the caller's per-row catch.
		/// </summary>
		private string ResolveIPs(string ipString)
		{
			string ipaddr = null;
			string[] ips = ipString.Split(new char[1] { ',' }, StringSplitOptions.RemoveEmptyEntries);
			foreach (string ipAddrStr in ips)
			{
				ipaddr = ResolveIP(System.Net.IPAddress.Parse(ipAddrStr.Trim()), false);
				if (!string.IsNullOrEmpty(ipaddr))
				{
					return ipaddr;
				}
			}
			return null;
		}

		/// <summary>
		/// Forward check: returns true only when strHost resolves to an address list that contains
		/// ipAddr. Any DNS failure, including an unknown name, gives false.
		/// </summary>
		private bool CheckValidHost(System.Net.IPAddress ipAddr, string strHost)
		{
			try
			{
				IPHostEntry hostEntry = Dns.GetHostEntry(strHost);
				System.Net.IPAddress[] addressList = hostEntry.AddressList;
				foreach (System.Net.IPAddress ipAddress in addressList)
				{
					if (ipAddr.Equals(ipAddress))
					{
						return true;
					}
				}
			}
			catch (Exception)
			{
			}
			return false;
		}

		/// <summary>
		/// Reverse lookup with forward confirmation. The canonical name from
		/// Dns.GetHostEntry(ipaddr) is used if it resolves back to ipaddr; otherwise the first
		/// alias that does is used. Any lookup failure yields null.
		/// </summary>
		private string ResolveIP(System.Net.IPAddress ipaddr, bool bSetIPAsDefault)
		{
			string hostName = null;
			try
			{
				IPHostEntry hostEntry = Dns.GetHostEntry(ipaddr);
				if (CheckValidHost(ipaddr, hostEntry.HostName))
				{
					hostName = hostEntry.HostName;
				}
				else
				{
					string[] aliases = hostEntry.Aliases;
					foreach (string strHost in aliases)
					{
						if (CheckValidHost(ipaddr, strHost))
						{
							hostName = strHost;
							break;
						}
					}
				}
			}
			catch (Exception)
			{
				hostName = null;
			}
			// With bSetIPAsDefault set, an unresolved address returns its own text instead.
			// ResolveIPs passes false, so a missing name stays null there.
			if (string.IsNullOrEmpty(hostName) && bSetIPAsDefault)
			{
				hostName = ipaddr.ToString();
			}
			return hostName;
		}

		/// <summary>
		/// Keeps only printable ASCII, code points 32 to 126. Control characters such as tabs and
		/// line breaks are removed, and so is every non-ASCII character; for example, 'Intel® Core'
		/// becomes 'Intel Core'. Every non-null WMI value that ExecQuery stores passes through
		/// here.
		/// </summary>
		private string FilterAscii(string strInput)
		{
			return string.Join("", strInput.Where(ch =>
				ch > 31 && ch < 127));
		}

		/// <summary>
		/// Maps one chassis code string to a display name. ChassisTypes is an array, so a row with
		/// two codes arrives as text like '3, 10'. Such text matches no case and yields 'Unknown',
		/// as do empty input and codes outside the listed ones.
		/// </summary>
		private string GetChassisName(string input)
		{
			string result = "Unknown";
			if (string.IsNullOrEmpty(input))
			{
				return result;
			}
			switch (input)
			{
			case "1":
				result = "Other";
				break;
			case "2":
				result = "Unknown";
				break;
			case "3":
				result = "Desktop";
				break;
			case "4":
				result = "Low Profile Desktop";
				break;
			case "5":
				result = "Pizza Box";
				break;
			case "6":
				result = "Mini Tower";
				break;
			case "7":
				result = "Tower";
				break;
			case "8":
				result = "Portable";
				break;
			case "9":
				result = "Laptop";
				break;
			case "10":
				result = "Notebook";
				break;
			case "11":
				result = "Handheld";
				break;
			case "12":
				result = "Docking Station";
				break;
			case "13":
				result = "All-in-One";
				break;
			case "14":
				result = "Sub-Notebook";
				break;
			case "15":
				result = "Space Saving";
				break;
			case "16":
				result = "Lunch Box";
				break;
			case "17":
				result = "Main System Chassis";
				break;
			case "18":
				result = "Expansion Chassis";
				break;
			case "19":
				result = "Sub-Chassis";
				break;
			case "20":
				result = "Bus Expansion Chassis";
				break;
			case "21":
				result = "Peripheral Chassis";
				break;
			case "22":
				result = "Storage Chassis";
				break;
			case "23":
				result = "Rack Mount Chassis";
				break;
			case "24":
				result = "Sealed-case PC";
				break;
			case "25":
				result = "Multi-system chassis";
				break;
			case "26":
				result = "Compact PCI";
				break;
			case "27":
				result = "Advanced TCA";
				break;
			case "28":
				result = "Blade";
				break;
			case "29":
				result = "Blade Enclosure";
				break;
			case "30":
				result = "Tablet";
				break;
			case "31":
				result = "Convertible";
				break;
			case "32":
				result = "Detachable";
				break;
			case "33":
				result = "IoT Gateway";
				break;
			case "34":
				result = "Embedded PC";
				break;
			case "35":
				result = "Mini PC";
				break;
			case "36":
				result = "Stick PC";
				break;
			default:
				result = "Unknown";
				break;
			}
			return result;
		}

		/// <summary>
		/// Turns the stored query results into CIM tables appended to tCims. Computer-system and OS
		/// data are gathered as single rows in two dictionaries. Batteries, processors, disks,
		/// video controllers, adapters and adapter configurations become lists of row dictionaries.
		/// Each source row is read inside its own try, so a row that lacks a key or holds a null a
		/// call needs is logged and skipped while the others go on. Returns false when a
		/// computer-system or network result is present but null, or when an exception escapes the
		/// per-row handling.
		/// </summary>
		private bool PopulateAsset(List<T_CimData> tCims, Dictionary<WMI_QUERIES, ArrayList> queryResult)
		{
			Logger.DebugFormat("PopulateAsset start");
			Dictionary<string, string> theComputerSystemData = new Dictionary<string, string>();
			Dictionary<string, string> theOSData = new Dictionary<string, string>();
			List<Dictionary<string, string>> alNetAdapters = new List<Dictionary<string, string>>();
			List<Dictionary<string, string>> alNACs = new List<Dictionary<string, string>>();
			string enclosureSerialNumber = string.Empty;
			// Row counter for the result set being read. It is reset for each set and appears in
			// one adapter error message.
			int num = 0;
			try
			{
				if (queryResult != null)
				{
					// A failed SystemEnclosure query leaves no result; the other tables are still
					// filled.
					ArrayList enclosures = queryResult.ContainsKey(WMI_QUERIES.WQL_Win32_SystemEnclosure) ? queryResult[WMI_QUERIES.WQL_Win32_SystemEnclosure] : null;
					if (enclosures != null && enclosures.Count > 0)
					{
						Logger.Debug("PopulateAsset: WQL_Win32_SystemEnclosure");
						foreach (Dictionary<string, string> enclosure in enclosures)
						{
							// ChassisType and the serial are read from every enclosure row; for
							// the serial, the last row wins.
							CimHelper.AddDataValue(theComputerSystemData, "ChassisType", GetChassisName(GetValue(enclosure, "ChassisTypes")));
							enclosureSerialNumber = GetValue(enclosure, "SerialNumber");
							// Placeholder serials ('unknown', 'None' or 'Default string', compared
							// case-insensitively) are cleared, so the product IdentifyingNumber is
							// used instead.
							if (string.Compare(enclosureSerialNumber, "unknown", true) == 0 || string.Compare(enclosureSerialNumber, "None", true) == 0 || string.Compare(enclosureSerialNumber, "Default string", true) == 0)
							{
								enclosureSerialNumber = string.Empty;
							}
							Logger.DebugFormat("PopulateAsset: WQL_Win32_SystemEnclosure: systemEnclosureSerialNumber:{0}", enclosureSerialNumber);
						}
					}
					if (queryResult.ContainsKey(WMI_QUERIES.WQL_Win32_ComputerSystem))
					{
						ArrayList computerSystems = queryResult[WMI_QUERIES.WQL_Win32_ComputerSystem];
						// A null list here ends PopulateAsset with false before any table is
						// added, which makes DoSelfDiscoveryScan build the fallback inventory.
						if (computerSystems == null)
						{
							return false;
						}
						num = 0;
						foreach (Dictionary<string, string> computerSystem in computerSystems)
						{
							num++;
							try
							{
								// A missing key makes the indexer throw, which skips the rest of
								// this row's fields; the fields read before it are already stored.
								CimHelper.AddDataValue(theComputerSystemData, "Domain", computerSystem["Domain"]);
								CimHelper.AddDataValue(theComputerSystemData, "Manufacturer", computerSystem["Manufacturer"]);
								CimHelper.AddDataValue(theComputerSystemData, "Model", computerSystem["Model"]);
								CimHelper.AddDataValue(theComputerSystemData, "NetbiosName", computerSystem["Name"]);
								CimHelper.AddDataValue(theComputerSystemData, "SystemType", computerSystem["SystemType"]);
							}
							catch (Exception ex)
							{
								Logger.DebugFormat("PopulateAsset: T_ComputerSystem Error: " + ex.ToString());
							}
						}
						// A failed PhysicalMemory or PhysicalMemoryArray query counts as no rows.
						ArrayList memoryModules = queryResult.ContainsKey(WMI_QUERIES.WQL_Win32_PhysicalMemory) ? queryResult[WMI_QUERIES.WQL_Win32_PhysicalMemory] : null;
						ulong totalMemory = 0uL;
						string capacity = "";
						ulong moduleCapacity = 0uL;
						int populatedSlots = 0;
						// Sums the capacity of each module row whose Capacity parses as ulong.
						// Example: two rows of '8589934592' give 17179869184.
						if (memoryModules != null && memoryModules.Count > 0)
						{
							foreach (Dictionary<string, string> memoryModule in memoryModules)
							{
								capacity = memoryModule["Capacity"];
								if (!string.IsNullOrEmpty(capacity) && ulong.TryParse(capacity, out moduleCapacity))
								{
									totalMemory += moduleCapacity;
								}
							}
							// Every returned module row counts as a populated slot, whether or not
							// its capacity parsed.
							populatedSlots = memoryModules.Count;
						}
						// Both values are written even when there are no module rows, as '0'. The
						// TotalPhysicalMemory reported for the computer system is this module sum.
						CimHelper.AddDataValue(theComputerSystemData, "TotalPhysicalMemory", totalMemory.ToString("g"));
						CimHelper.AddDataValue(theComputerSystemData, "PopulatedMemory_Slots", populatedSlots.ToString("g"));
						// An absent PhysicalMemoryArray result is replaced by an empty list, so
						// the loop below needs no null check.
						ArrayList memoryArrays = queryResult.ContainsKey(WMI_QUERIES.WQL_Win32_PhysicalMemoryArray) ? queryResult[WMI_QUERIES.WQL_Win32_PhysicalMemoryArray] : new ArrayList();
						uint totalSlots = 0u;
						// Only the first array row is read. If it does not parse, TryParse leaves
						// totalSlots at 0, so 0 slots are reported.
						foreach (Dictionary<string, string> memoryArray in memoryArrays)
						{
							uint.TryParse(memoryArray["MemoryDevices"], out totalSlots);
							break;
						}
						CimHelper.AddDataValue(theComputerSystemData, "TotalMemory_Slots", totalSlots.ToString("g"));
					}
					if (queryResult.ContainsKey(WMI_QUERIES.WQL_Win32_ComputerSystemProduct))
					{
						ArrayList products = queryResult[WMI_QUERIES.WQL_Win32_ComputerSystemProduct];
						if (products != null)
						{
							num = 0;
							foreach (Dictionary<string, string> product in products)
							{
								try
								{
									num++;
									// Serial choice: an enclosure serial that survived the
									// placeholder check takes precedence over the product
									// IdentifyingNumber.
									if (!string.IsNullOrEmpty(enclosureSerialNumber))
									{
										if (Logger.IsDebugEnabled)
										{
											Logger.DebugFormat("PopulateAsset: enclosureSerialNumber:{0} IdentifyingNumber:{1}", enclosureSerialNumber, GetValue(product, "IdentifyingNumber"));
										}
										CimHelper.AddDataValue(theComputerSystemData, "SerialNumber", enclosureSerialNumber);
									}
									else
									{
										CimHelper.AddDataValue(theComputerSystemData, "SerialNumber", GetValue(product, "IdentifyingNumber"));
									}
									// The UUID is stored as HostID only after
									// CimHelper.reorderVMwareUUID has processed it; a null or
									// empty UUID leaves HostID unset.
									if (!string.IsNullOrEmpty(product["UUID"]))
									{
										CimHelper.AddDataValue(theComputerSystemData, "HostID", CimHelper.reorderVMwareUUID(product["UUID"]));
									}
								}
								catch (Exception ex2)
								{
									Logger.DebugFormat("PopulateAsset: T_ComputerSystem2 Error: " + ex2.ToString());
								}
							}
						}
					}
					// Only one of this block and the next can find a result, because the reduced
					// query runs only after the full one failed. Both write the same theOSData
					// keys; the reduced one lacks the three extra properties.
					if (queryResult.ContainsKey(WMI_QUERIES.WQL_Win32_OperatingSystem_FULL))
					{
						ArrayList operatingSystems = queryResult[WMI_QUERIES.WQL_Win32_OperatingSystem_FULL];
						if (operatingSystems != null)
						{
							num = 0;
							foreach (Dictionary<string, string> os in operatingSystems)
							{
								num++;
								try
								{
									string osName = FormateOSName(os["Caption"]);
									CimHelper.AddDataValue(theOSData, "ReportedOS", osName);
									CimHelper.AddDataValue(theOSData, "CSDVersion", os["CSDVersion"]);
									CimHelper.AddDataValue(theOSData, "ServicePackMajor", os["ServicePackMajorVersion"]);
									CimHelper.AddDataValue(theOSData, "ServicePackMinor", os["ServicePackMinorVersion"]);
									CimHelper.AddDataValue(theOSData, "SerialNumber", os["SerialNumber"]);
									CimHelper.AddDataValue(theOSData, "Version", os["Version"]);
									CimHelper.AddDataValue(theOSData, "OSType", os["OSType"]);
									CimHelper.AddDataValue(theOSData, "OSArchitecture", os["OSArchitecture"]);
									CimHelper.AddDataValue(theOSData, "OperatingSystemSKU", os["OperatingSystemSKU"]);
									CimHelper.AddDataValue(theOSData, "OSProductSuite", os["OSProductSuite"]);
									CimHelper.AddDataValue(theOSData, "OtherTypeDescription", os["OtherTypeDescription"]);
									CimHelper.AddDataValue(theOSData, "SuiteMask", os["SuiteMask"]);
								}
								catch (Exception ex3)
								{
									Logger.DebugFormat("PopulateAsset: T_OperatingSystem Error: " + ex3.ToString());
								}
							}
						}
					}
					if (queryResult.ContainsKey(WMI_QUERIES.WQL_Win32_OperatingSystem))
					{
						ArrayList operatingSystems = queryResult[WMI_QUERIES.WQL_Win32_OperatingSystem];
						if (operatingSystems != null)
						{
							num = 0;
							foreach (Dictionary<string, string> os in operatingSystems)
							{
								num++;
								try
								{
									string osName = FormateOSName(os["Caption"]);
									CimHelper.AddDataValue(theOSData, "ReportedOS", osName);
									CimHelper.AddDataValue(theOSData, "CSDVersion", os["CSDVersion"]);
									CimHelper.AddDataValue(theOSData, "ServicePackMajor", os["ServicePackMajorVersion"]);
									CimHelper.AddDataValue(theOSData, "ServicePackMinor", os["ServicePackMinorVersion"]);
									CimHelper.AddDataValue(theOSData, "SerialNumber", os["SerialNumber"]);
									CimHelper.AddDataValue(theOSData, "Version", os["Version"]);
									CimHelper.AddDataValue(theOSData, "OSType", os["OSType"]);
									CimHelper.AddDataValue(theOSData, "OSProductSuite", os["OSProductSuite"]);
									CimHelper.AddDataValue(theOSData, "OtherTypeDescription", os["OtherTypeDescription"]);
								}
								catch (Exception ex4)
								{
									Logger.DebugFormat("PopulateAsset: T_OperatingSystem2 Error: " + ex4.ToString());
								}
							}
						}
					}
					// Rows from both battery classes are merged into this one list by DeviceID
					// before a single Battery table is written.
					List<Dictionary<string, string>> batteries = new List<Dictionary<string, string>>();
					if (queryResult.ContainsKey(WMI_QUERIES.WQL_Win32_Battery))
					{
						ArrayList batteryRows = queryResult[WMI_QUERIES.WQL_Win32_Battery];
						if (batteryRows != null)
						{
							foreach (Dictionary<string, string> batteryRow in batteryRows)
							{
								try
								{
									// Rows without a DeviceID or Name are skipped; the continue
									// inside the try still moves on to the next row.
									if (string.IsNullOrEmpty(batteryRow["DeviceID"]) || string.IsNullOrEmpty(batteryRow["Name"]))
									{
										continue;
									}
									Dictionary<string, string> battery = new Dictionary<string, string>();
									CimHelper.AddDataValue(battery, "BatteryDeviceID", batteryRow["DeviceID"]);
									CimHelper.AddDataValue(battery, "BatteryName", batteryRow["Name"]);
									CimHelper.AddDataValue(battery, "Description", batteryRow["Description"]);
									CimHelper.AddDataValue(battery, "Chemistry", batteryRow["Chemistry"]);
									CimHelper.AddDataValue(battery, "DesignVoltage", batteryRow["DesignVoltage"]);
									CimHelper.AddDataValue(battery, "DesignCapacity", batteryRow["DesignCapacity"]);
									batteries.Add(battery);
								}
								catch (Exception ex5)
								{
									Logger.DebugFormat("PopulateAsset: Win32_Battery Error: " + ex5.ToString());
								}
							}
						}
					}
					if (queryResult.ContainsKey(WMI_QUERIES.WQL_Win32_PortableBattery))
					{
						ArrayList portableBatteries = queryResult[WMI_QUERIES.WQL_Win32_PortableBattery];
						if (portableBatteries != null)
						{
							foreach (Dictionary<string, string> portableBattery in portableBatteries)
							{
								Dictionary<string, string> battery = null;
								try
								{
									if (string.IsNullOrEmpty(portableBattery["DeviceID"]) || string.IsNullOrEmpty(portableBattery["Name"]))
									{
										continue;
									}
									// Looks for a battery already taken from Win32_Battery with
									// the same DeviceID, using CompareTo equal to 0. A match only
									// gets the portable-only fields added; otherwise a new record
									// is built from the portable row and appended.
									foreach (Dictionary<string, string> collected in batteries)
									{
										string deviceId = CimHelper.FindDataValue(collected, "BatteryDeviceID");
										if (deviceId.CompareTo(portableBattery["DeviceID"]) == 0)
										{
											battery = collected;
											break;
										}
									}
									if (battery == null)
									{
										battery = new Dictionary<string, string>();
										CimHelper.AddDataValue(battery, "BatteryDeviceID", portableBattery["DeviceID"]);
										CimHelper.AddDataValue(battery, "BatteryName", portableBattery["Name"]);
										CimHelper.AddDataValue(battery, "Description", portableBattery["Description"]);
										CimHelper.AddDataValue(battery, "Chemistry", portableBattery["Chemistry"]);
										CimHelper.AddDataValue(battery, "DesignVoltage", portableBattery["DesignVoltage"]);
										CimHelper.AddDataValue(battery, "DesignCapacity", portableBattery["DesignCapacity"]);
										batteries.Add(battery);
									}
									// These three fields go onto either the matched record or the
									// new one, so a merged battery carries both sets of fields.
									CimHelper.AddDataValue(battery, "Location", portableBattery["Location"]);
									CimHelper.AddDataValue(battery, "Manufacturer", portableBattery["Manufacturer"]);
									CimHelper.AddDataValue(battery, "ManufacturerDate", portableBattery["ManufactureDate"]);
								}
								catch (Exception ex6)
								{
									Logger.DebugFormat("PopulateAsset: Win32_PortableBattery Error: " + ex6.ToString());
								}
							}
						}
					}
					// Written whenever queryResult is not null, even with no batteries, so this
					// table can be empty.
					CimHelper.AddCimDataTable(tCims, "Battery", BatteryKeys.FIELDS, BatteryKeys.KEYS, batteries.ToArray(), false);
					if (queryResult.ContainsKey(WMI_QUERIES.WQL_Win32_NetworkAdapter))
					{
						ArrayList netAdapters = queryResult[WMI_QUERIES.WQL_Win32_NetworkAdapter];
						// As with ComputerSystem, a null adapter list ends the method with false;
						// tables already appended to tCims, such as Battery, stay in it.
						if (netAdapters == null)
						{
							return false;
						}
						alNetAdapters.Clear();
						num = 0;
						foreach (Dictionary<string, string> netAdapter in netAdapters)
						{
							num++;
							try
							{
								// An adapter is kept only when it has both a Description and a
								// MACAddress; entries with no hardware address are dropped here.
								if (!string.IsNullOrEmpty(netAdapter["Description"]) && !string.IsNullOrEmpty(netAdapter["MACAddress"]))
								{
									Dictionary<string, string> adapter = new Dictionary<string, string>();
									CimHelper.AddDataValue(adapter, "AdapterID", netAdapter["DeviceID"]);
									CimHelper.AddDataValue(adapter, "MACAddress", netAdapter["MACAddress"]);
									CimHelper.AddDataValue(adapter, "Description", netAdapter["Description"]);
									// Nested try, so a failure while reading the optional
									// Manufacturer or PNPDeviceID still keeps the adapter with its
									// three required fields.
									try
									{
										if (!string.IsNullOrEmpty(netAdapter["Manufacturer"]))
										{
											CimHelper.AddDataValue(adapter, "Manufacturer", netAdapter["Manufacturer"]);
										}
										if (!string.IsNullOrEmpty(netAdapter["PNPDeviceID"]))
										{
											CimHelper.AddDataValue(adapter, "PNPDeviceID", netAdapter["PNPDeviceID"]);
										}
									}
									catch (Exception ex7)
									{
										Logger.ErrorFormat("PrepareData: WMI_QUERIES.WQL_Win32_NetworkAdapter record({0}), Exception {1} PNPDeviceID", num, ex7.ToString());
									}
									alNetAdapters.Add(adapter);
								}
							}
							catch (Exception ex8)
							{
								Logger.ErrorFormat("PopulateAsset: Win32_NetworkAdapter Error: " + ex8.ToString());
							}
						}
					}
					if (queryResult.ContainsKey(WMI_QUERIES.WQL_Win32_NetworkAdapterConfiguration))
					{
						ArrayList configurations = queryResult[WMI_QUERIES.WQL_Win32_NetworkAdapterConfiguration];
						if (configurations == null)
						{
							return false;
						}
						alNACs.Clear();
						num = 0;
						foreach (Dictionary<string, string> configuration in configurations)
						{
							num++;
							try
							{
								// Configurations without a MAC or a Description are skipped and
								// produce no record.
								if (string.IsNullOrEmpty(configuration["MACAddress"]) || string.IsNullOrEmpty(configuration["Description"]))
								{
									continue;
								}
								Dictionary<string, string> nac = new Dictionary<string, string>();
								// The nac created above is used only in the else branch below; the
								// address branch makes a fresh dictionary for each address.
								if (!string.IsNullOrEmpty(configuration["IPAddress"]))
								{
									// Only IPv4 entries are kept, and each address gets a record
									// of its own.
									string[] ipAddresses = FilterIPv6(configuration["IPAddress"] ?? "").Split(',');
									// If every address was IPv6, FilterIPv6 returned '' and Split
									// still yields one empty entry. One record with an empty
									// IPAddresses value and no HostName is then added.
									foreach (string ipAddress in ipAddresses)
									{
										nac = new Dictionary<string, string>();
										CimHelper.AddDataValue(nac, "Description", configuration["Description"]);
										CimHelper.AddDataValue(nac, "IPAddresses", ipAddress.Trim());
										// Each address triggers synchronous DNS lookups through
										// ResolveIP, so this loop waits on name resolution for
										// every address.
										string hostName = ResolveIPs(ipAddress);
										if (!string.IsNullOrEmpty(hostName))
										{
											CimHelper.AddDataValue(nac, "HostName", hostName);
										}
										CimHelper.AddDataValue(nac, "MACAddress", configuration["MACAddress"]);
										alNACs.Add(nac);
									}
								}
								else
								{
									// No address at all: one record holding only Description and
									// MACAddress is added.
									CimHelper.AddDataValue(nac, "Description", configuration["Description"]);
									CimHelper.AddDataValue(nac, "MACAddress", configuration["MACAddress"]);
									alNACs.Add(nac);
								}
							}
							catch (Exception ex9)
							{
								Logger.DebugFormat("PopulateAsset: Win32_NetworkAdapterConfiguration Error: " + ex9.ToString());
							}
						}
					}
					if (queryResult.ContainsKey(WMI_QUERIES.WQL_Win32_Processor))
					{
						ArrayList processorRows = queryResult[WMI_QUERIES.WQL_Win32_Processor];
						if (processorRows != null)
						{
							List<Dictionary<string, string>> processors = new List<Dictionary<string, string>>();
							num = 0;
							foreach (Dictionary<string, string> processorRow in processorRows)
							{
								num++;
								try
								{
									Dictionary<string, string> processor = new Dictionary<string, string>();
									string processorId = null;
									// When a socket is given, ProcessorID joins ProcessorId and
									// SocketDesignation with '-', so identical processors in
									// different sockets get different IDs; for example, 'P1' and
									// 'S1' give 'P1-S1'.
									processorId = (string.IsNullOrEmpty(processorRow["SocketDesignation"]) ? processorRow["ProcessorId"] : (processorRow["ProcessorId"] + "-" + processorRow["SocketDesignation"]));
									CimHelper.AddDataValue(processor, "CPUID", processorRow["DeviceID"]);
									// The clock speed is rounded to the nearest 10 by RoundNumber;
									// a null or non-numeric value drops the whole processor row.
									CimHelper.AddDataValue(processor, "MaxClockSpeed", RoundNumber(processorRow["MaxClockSpeed"], 10));
									// An empty or null Description is reported as 'Other'.
									CimHelper.AddDataValue(processor, "Description", string.IsNullOrEmpty(processorRow["Description"]) ? "Other" : processorRow["Description"]);
									CimHelper.AddDataValue(processor, "Name", processorRow["Name"]);
									CimHelper.AddDataValue(processor, "ProcessorID", processorId);
									CimHelper.AddDataValue(processor, "ProcessorType", processorRow["ProcessorType"]);
									CimHelper.AddDataValue(processor, "Architecture", processorRow["Architecture"]);
									processors.Add(processor);
								}
								catch (Exception ex10)
								{
									Logger.ErrorFormat("PopulateAsset: Win32_Processor Error: " + ex10.ToString());
								}
							}
							// Unlike Battery and MediaAccessDevice, the Processor table is written
							// only when its query succeeded.
							CimHelper.AddCimDataTable(tCims, "Processor", ProcessorKeys.FIELDS, ProcessorKeys.KEYS, processors.ToArray(), false);
						}
					}
					if (queryResult.ContainsKey(WMI_QUERIES.WQL_Win32_LogicalDisk))
					{
						ArrayList logicalDisks = queryResult[WMI_QUERIES.WQL_Win32_LogicalDisk];
						if (logicalDisks != null)
						{
							num = 0;
							List<Dictionary<string, string>> logicalDevices = new List<Dictionary<string, string>>();
							foreach (Dictionary<string, string> logicalDisk in logicalDisks)
							{
								num++;
								try
								{
									Dictionary<string, string> logicalDevice = new Dictionary<string, string>();
									CimHelper.AddDataValue(logicalDevice, "VolumeName", logicalDisk["DeviceID"]);
									// An empty or null Size is written as '0'.
									CimHelper.AddDataValue(logicalDevice, "MaxCapacity", string.IsNullOrEmpty(logicalDisk["Size"]) ? "0" : logicalDisk["Size"]);
									CimHelper.AddDataValue(logicalDevice, "ProviderName", logicalDisk["ProviderName"]);
									CimHelper.AddDataValue(logicalDevice, "DriveType", logicalDisk["DriveType"]);
									// UniqueID comes from GetVolumeInformation.GetHardDriveName,
									// given the drive's DeviceID and DriveType; an exception from
									// that call drops this volume.
									CimHelper.AddDataValue(logicalDevice, "UniqueID", GetVolumeInformation.GetHardDriveName(logicalDisk["DeviceID"], logicalDisk["DriveType"], Logger));
									logicalDevices.Add(logicalDevice);
								}
								catch (Exception ex11)
								{
									Logger.DebugFormat("PopulateAsset: Win32_LogicalDevice Error: " + ex11.ToString());
								}
							}
							CimHelper.AddCimDataTable(tCims, "LogicalDevice", LogicalDeviceKeys.FIELDS, LogicalDeviceKeys.KEYS, logicalDevices.ToArray(), false);
						}
					}
					// Fixed disks and CD-ROM drives share one MediaAccessDevice list and table
					// with the same field names, disks first.
					List<Dictionary<string, string>> mediaAccessDevices = new List<Dictionary<string, string>>();
					if (queryResult.ContainsKey(WMI_QUERIES.WQL_Win32_DiskDrive))
					{
						ArrayList diskDrives = queryResult[WMI_QUERIES.WQL_Win32_DiskDrive];
						if (diskDrives != null)
						{
							num = 0;
							foreach (Dictionary<string, string> diskDrive in diskDrives)
							{
								num++;
								try
								{
									Dictionary<string, string> mediaAccessDevice = new Dictionary<string, string>();
									CimHelper.AddDataValue(mediaAccessDevice, "UniqueID", diskDrive["DeviceID"]);
									CimHelper.AddDataValue(mediaAccessDevice, "Capabilities", diskDrive["Capabilities"]);
									CimHelper.AddDataValue(mediaAccessDevice, "Capacity", string.IsNullOrEmpty(diskDrive["Size"]) ? "0" : diskDrive["Size"]);
									CimHelper.AddDataValue(mediaAccessDevice, "MediaType", diskDrive["MediaType"]);
									mediaAccessDevices.Add(mediaAccessDevice);
								}
								catch (Exception ex12)
								{
									Logger.DebugFormat("PopulateAsset: T_MediaAccessDevice Error: " + ex12.ToString());
								}
							}
						}
					}
					if (queryResult.ContainsKey(WMI_QUERIES.WQL_Win32_CDROMDrive))
					{
						ArrayList cdromDrives = queryResult[WMI_QUERIES.WQL_Win32_CDROMDrive];
						if (cdromDrives != null)
						{
							num = 0;
							foreach (Dictionary<string, string> cdromDrive in cdromDrives)
							{
								num++;
								try
								{
									Dictionary<string, string> mediaAccessDevice = new Dictionary<string, string>();
									CimHelper.AddDataValue(mediaAccessDevice, "UniqueID", cdromDrive["DeviceID"]);
									CimHelper.AddDataValue(mediaAccessDevice, "Capabilities", cdromDrive["Capabilities"]);
									CimHelper.AddDataValue(mediaAccessDevice, "Capacity", string.IsNullOrEmpty(cdromDrive["Size"]) ? "0" : cdromDrive["Size"]);
									CimHelper.AddDataValue(mediaAccessDevice, "MediaType", cdromDrive["MediaType"]);
									mediaAccessDevices.Add(mediaAccessDevice);
								}
								catch (Exception ex13)
								{
									Logger.ErrorFormat("PopulateAsset: T_MediaAccessDevice2 Error: " + ex13.ToString());
								}
							}
						}
					}
					CimHelper.AddCimDataTable(tCims, "MediaAccessDevice", MediaAccessDeviceKeys.FIELDS, MediaAccessDeviceKeys.KEYS, mediaAccessDevices.ToArray(), false);
					if (queryResult.ContainsKey(WMI_QUERIES.WQL_Win32_VideoController))
					{
						ArrayList videoControllerRows = queryResult[WMI_QUERIES.WQL_Win32_VideoController];
						if (videoControllerRows != null)
						{
							List<Dictionary<string, string>> videoControllers = new List<Dictionary<string, string>>();
							num = 0;
							foreach (Dictionary<string, string> videoControllerRow in videoControllerRows)
							{
								num++;
								try
								{
									// A controller whose Name equals this one fixed string is left
									// out. Equals is called on Name, so a null Name throws and the
									// catch skips the row.
									if (!videoControllerRow["Name"].Equals("DesktopAuthority Mirror Driver"))
									{
										Dictionary<string, string> videoController = new Dictionary<string, string>();
										CimHelper.AddDataValue(videoController, "VideoControllerID", videoControllerRow["DeviceID"]);
										CimHelper.AddDataValue(videoController, "AdapterRAM", string.IsNullOrEmpty(videoControllerRow["AdapterRAM"]) ? "0" : videoControllerRow["AdapterRAM"]);
										CimHelper.AddDataValue(videoController, "Name", videoControllerRow["Name"]);
										CimHelper.AddDataValue(videoController, "Description", videoControllerRow["Description"]);
										videoControllers.Add(videoController);
									}
								}
								catch (Exception ex14)
								{
									Logger.ErrorFormat("PopulateAsset: T_VideoController Error: " + ex14.ToString());
								}
							}
							CimHelper.AddCimDataTable(tCims, "VideoController", VideoControllerKeys.FIELDS, VideoControllerKeys.KEYS, videoControllers.ToArray(), false);
						}
					}
				}
				// From here on, tables are written even when queryResult is null: ComputerSystem
				// and OperatingSystem as single rows, then the two adapter tables.
				CimHelper.AddCimDataTable(tCims, "ComputerSystem", ComputerSystemKeys.FIELDS, ComputerSystemKeys.KEYS, theComputerSystemData);
				string reportedOS = CimHelper.FindDataValue(theOSData, "ReportedOS");
				// No ReportedOS was recorded, because both OS queries failed or every OS row
				// threw, so the generic name and the Environment version fill theOSData.
				if (reportedOS == null)
				{
					ExecuteOSDiscoveryLocal(theOSData);
				}
				CimHelper.AddCimDataTable(tCims, "OperatingSystem", OperatingSystemKeys.FIELDS, OperatingSystemKeys.KEYS, theOSData);
				string firstAdapterMac = null;
				if (alNetAdapters.Count > 0)
				{
					firstAdapterMac = CimHelper.FindDataValue(alNetAdapters[0], "MACAddress");
				}
				// No WMI adapter was kept, so NetworkInterface data is appended to both lists;
				// configuration records that WMI already put in alNACs stay ahead of the appended
				// ones.
				if (firstAdapterMac == null)
				{
					ExecuteNetworkDiscoveryLocal(alNACs, alNetAdapters);
				}
				CimHelper.AddCimDataTable(tCims, "NetworkAdapter", NetworkAdapterKeys.FIELDS, NetworkAdapterKeys.KEYS, alNetAdapters.ToArray(), false);
				CimHelper.AddCimDataTable(tCims, "NetworkAdapterConfiguration", NetworkAdapterConfigurationKeys.FIELDS, NetworkAdapterConfigurationKeys.KEYS, alNACs.ToArray(), false);
			}
			catch (Exception ex15)
			{
				Logger.ErrorFormat("PopulateAsset Error: " + ex15.ToString());
				// Any escaped exception makes the whole WMI result count as failed, even if tables
				// were already appended.
				return false;
			}
			Logger.DebugFormat("PopulateAsset end");
			return true;
		}

		/// <summary>
		/// Entry point: runs the query chain, builds the tables and wraps them through
		/// CimHelper.CreateLocalAssetData, passing tKeyValuePairs only when it holds entries. Query
		/// results live only in a local map; the one piece of state used across calls is m_WMI,
		/// which is disconnected at the end of each call.
		/// </summary>
		public T_AssetData DoSelfDiscoveryScan(List<T_KeyValuePair> tKeyValuePairs)
		{
			Logger.DebugFormat("DoSelfDiscoveryScan start");
			if (Logger.IsDebugEnabled)
			{
				Logger.DebugFormat("NALocalAssetScanner DoSelfDiscoveryScan started");
			}
			List<T_CimData> list = new List<T_CimData>();
			bool wmiDiscoveryOK = false;
			bool queryOK = false;
			Dictionary<WMI_QUERIES, ArrayList> queryResults = new Dictionary<WMI_QUERIES, ArrayList>();
			try
			{
					// The chain always starts at the network adapter query.
					WMI_QUERIES query = WMI_QUERIES.WQL_Win32_NetworkAdapter;
					Logger.DebugFormat("Next Query: " + query);
					// Runs the queries in the order given by GetNextQueryByName. Only successful
					// queries are stored, so PopulateAsset checks ContainsKey before each lookup.
					do
					{
					ArrayList queryResult;
					// ExecuteQuery assigns queryResult on every path, possibly to null, which is
					// why it is checked before its count is logged.
					queryOK = ExecuteQuery(query, out queryResult);
						Logger.DebugFormat("queryOK: " + queryOK);
						if (queryResult != null)
						{
							Logger.DebugFormat("queryResult Count: " + queryResult.Count);
						}
						if (queryOK)
						{
							queryResults.Add(query, queryResult);
							wmiDiscoveryOK = true;
						}
						// The next kind depends on queryOK only after the two OS queries.
						query = GetNextQueryByName(query, queryOK);
					Logger.DebugFormat("Next Query: " + query);
					}
				while (query != WMI_QUERIES.WQL_END);
				// Any single successful query sets wmiDiscoveryOK. The fallback below then runs when no
				// query succeeded at all, PopulateAsset failed or an exception escaped.
				if (wmiDiscoveryOK)
				{
					// PopulateAsset's outcome replaces the flag, so a false return sends the scan
					// to the fallback below.
					wmiDiscoveryOK = PopulateAsset(list, queryResults);
				}
			}
			catch (Exception ex)
			{
				Logger.ErrorFormat("DoSelfRegistrationScan Error: " + ex.ToString());
				wmiDiscoveryOK = false;
			}
			if (!wmiDiscoveryOK)
			{
				Logger.DebugFormat("DoSelfDiscoveryScan. WMI discovery failed try to get alternative discovery");
				Dictionary<string, string> theOSData = new Dictionary<string, string>();
				ExecuteOSDiscoveryLocal(theOSData);
				// Replacing the list discards any tables PopulateAsset appended before it failed,
				// so the fallback result holds only OS and network tables.
				list = new List<T_CimData>();
				CimHelper.AddCimDataTable(list, "OperatingSystem", OperatingSystemKeys.FIELDS, OperatingSystemKeys.KEYS, theOSData);
				List<Dictionary<string, string>> alNACs = new List<Dictionary<string, string>>();
				List<Dictionary<string, string>> alNetAdapters = new List<Dictionary<string, string>>();
				// Network tables are added only when at least one interface record was produced.
				if (ExecuteNetworkDiscoveryLocal(alNACs, alNetAdapters))
				{
					CimHelper.AddCimDataTable(list, "NetworkAdapterConfiguration", NetworkAdapterConfigurationKeys.FIELDS, NetworkAdapterConfigurationKeys.KEYS, alNACs.ToArray(), false);
					CimHelper.AddCimDataTable(list, "NetworkAdapter", NetworkAdapterKeys.FIELDS, NetworkAdapterKeys.KEYS, alNetAdapters.ToArray(), false);
				}
			}
			// One agent attribute row, a heartbeat entry with the value 'true', is appended after
			// either the WMI path or the fallback path.
			List<Dictionary<string, string>> agentAttributes = new List<Dictionary<string, string>>();
			Dictionary<string, string> heartbeat = new Dictionary<string, string>();
			CimHelper.AddDataValue(heartbeat, "name", "XmppHeartbeat");
			CimHelper.AddDataValue(heartbeat, "value", true.ToString().ToLower());
			agentAttributes.Add(heartbeat);
			CimHelper.AddCimDataTable(list, "agent_attributes", AgentAttributesKeys.FIELDS, AgentAttributesKeys.KEYS, agentAttributes.ToArray(), false);
			Logger.DebugFormat("DoSelfDiscoveryScan end");
			if (tKeyValuePairs != null)
			{
				Logger.DebugFormat("DoSelfDiscoveryScan Checking for ExtraDetails count {0}", tKeyValuePairs.Count);
			}
			// Done only after every query and table is finished, so nothing above depends on the
			// connection after this point.
			if (m_WMI != null)
			{
				m_WMI.Disconnect();
			}
			// A null or empty extra-details list is passed on as null.
			if (tKeyValuePairs != null && tKeyValuePairs.Count > 0)
			{
				return CimHelper.CreateLocalAssetData(list.ToArray(), tKeyValuePairs.ToArray());
			}
			return CimHelper.CreateLocalAssetData(list.ToArray(), null);
		}

		/// <summary>
		/// Minimal OS data: a generic ReportedOS plus the Environment.OSVersion version string.
		/// Returns true when both were added; if reading the version throws, only ReportedOS is
		/// added and false is returned. Used both when WMI gives no OS row and by the full
		/// fallback.
		/// </summary>
		public bool ExecuteOSDiscoveryLocal(Dictionary<string, string> theOSData)
		{
			Logger.DebugFormat("RemoteExecutionWrapper.ExecuteOSDiscoveryLocal started");
			bool result = false;
			try
				{
					CimHelper.AddDataValue(theOSData, "ReportedOS", "Microsoft Windows");
					CimHelper.AddDataValue(theOSData, "Version", Environment.OSVersion.Version.ToString());
					result = true;
				}
			catch (Exception ex)
			{
				CimHelper.AddDataValue(theOSData, "ReportedOS", "Microsoft Windows");
				Logger.ErrorFormat("RemoteExecutionWrapper.ExecuteOSDiscoveryLocal: cannot get OS info. Exception: " + ex.Message);
			}
			Logger.DebugFormat("RemoteExecutionWrapper.ExecuteOSDiscoveryLocal finished");
			return result;
		}

		/// <summary>
		/// Builds adapter and configuration records from NetworkInterface instead of WMI and
		/// appends them to the caller's lists. Loopback, tunnel and unknown interfaces are skipped,
		/// and every other interface appends one configuration and one adapter record in the same
		/// step. Returns true when either list holds any entry afterwards, including entries the
		/// caller added earlier. An exception returns false, and the records added so far are kept.
		/// </summary>
		public bool ExecuteNetworkDiscoveryLocal(List<Dictionary<string, string>> alNACs, List<Dictionary<string, string>> alNetAdapters)
		{
			bool result = false;
			Logger.DebugFormat("RemoteExecutionWrapper.ExecuteNetworkDiscoveryLocal started");
			try
			{
				Dictionary<string, string> nac = new Dictionary<string, string>();
				Dictionary<string, string> adapter = new Dictionary<string, string>();
				NetworkInterface[] allNetworkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
				foreach (NetworkInterface networkInterface in allNetworkInterfaces)
				{
					if (networkInterface.NetworkInterfaceType != NetworkInterfaceType.Loopback && networkInterface.NetworkInterfaceType != NetworkInterfaceType.Tunnel && networkInterface.NetworkInterfaceType != NetworkInterfaceType.Unknown)
					{
						nac = new Dictionary<string, string>();
						adapter = new Dictionary<string, string>();
						// AdapterID is the interface Id with '{' and '}' removed; for example,
						// '{ABC-123}' becomes 'ABC-123'.
						CimHelper.AddDataValue(adapter, "AdapterID", Regex.Replace(networkInterface.Id, "[\\{\\}]", ""));
						// AdapterType is always recorded as an empty string on this path.
						CimHelper.AddDataValue(nac, "AdapterType", "");
						PhysicalAddress physicalAddress = networkInterface.GetPhysicalAddress();
						byte[] addressBytes = physicalAddress.GetAddressBytes();
						// Each address byte becomes two uppercase hex digits joined by ':'; for
						// example, bytes 0x00, 0x1A and 0xFF give '00:1A:FF'. An interface with no
						// hardware address gives ''.
						string macAddress = string.Join(":", addressBytes.Select(x => x.ToString("X2")));
						CimHelper.AddDataValue(nac, "MACAddress", macAddress);
						CimHelper.AddDataValue(adapter, "MACAddress", macAddress);
						CimHelper.AddDataValue(nac, "Description", networkInterface.Description);
						CimHelper.AddDataValue(adapter, "Description", networkInterface.Description);

						IPInterfaceProperties properties = networkInterface.GetIPProperties();

						var dnsServer = properties.DnsAddresses;
						// The DNS, DHCP, unicast and gateway lists drop IPv6 link-local, multicast
						// and site-local addresses, keep IPv4 and other IPv6 addresses, and are
						// joined with ', '. Unlike the WMI path, all kept addresses share one
						// record, and global IPv6 addresses remain.
						string listDnsServer = string.Join(", ", dnsServer.Where(addr => !addr.IsIPv6LinkLocal && !addr.IsIPv6Multicast && !addr.IsIPv6SiteLocal));
						CimHelper.AddDataValue(nac, "DNSServer", listDnsServer);
					
						var dhcpServer = properties.DhcpServerAddresses;
						string listDhcpServer = string.Join(", ", dhcpServer.Where(addr => !addr.IsIPv6LinkLocal && !addr.IsIPv6Multicast && !addr.IsIPv6SiteLocal));
						CimHelper.AddDataValue(nac, "DHCPServer", listDhcpServer);

						// Only the address text is joined, without prefix length; an interface
						// with no kept addresses yields ''.
						string listIP = string.Join(", ", properties.UnicastAddresses.Where(addr => !addr.Address.IsIPv6LinkLocal && !addr.Address.IsIPv6Multicast && !addr.Address.IsIPv6SiteLocal).Select(x => x.Address));
						CimHelper.AddDataValue(nac, "IPAddresses", listIP?.Trim());
						string listGateway = string.Join(", ", properties.GatewayAddresses.Where(addr => !addr.Address.IsIPv6LinkLocal && !addr.Address.IsIPv6Multicast && !addr.Address.IsIPv6SiteLocal).Select(x => x.Address));
						CimHelper.AddDataValue(nac, "Gateway", listGateway);

						alNACs.Add(nac);
						alNetAdapters.Add(adapter);
					}
				}
				// The count check covers entries already in the lists before this call, not only
				// those added here.
				if (alNACs.Count > 0 || alNetAdapters.Count > 0)
				{
					result = true;
				}
			}
			catch (Exception ex)
			{
				Logger.ErrorFormat("RemoteExecutionWrapper.ExecuteNetworkDiscoveryLocal: cannot get network info. Exception: " + ex.Message);
			}
			Logger.ErrorFormat("RemoteExecutionWrapper.ExecuteNetworkDiscoveryLocal finished");
			return result;
		}
	}
}
