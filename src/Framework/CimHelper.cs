using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using com.branovik.agent.framework.serverproxy;

namespace com.branovik.agent.framework.AssetDiscovery
{
    /// <summary>
    /// Builds the asset tables of a scan from records keyed by field name.
    /// </summary>
    public static class CimHelper
    {
        private static readonly Regex SmbiosUuid = new Regex(
            "^([0-9A-Fa-f]{2})([0-9A-Fa-f]{2})([0-9A-Fa-f]{2})([0-9A-Fa-f]{2})-([0-9A-Fa-f]{2})([0-9A-Fa-f]{2})-([0-9A-Fa-f]{2})([0-9A-Fa-f]{2})-([0-9A-Fa-f]{4}-[0-9A-Fa-f]{12})$");

        /// <summary>
        /// Sets the value under the key, replacing an earlier one.
        /// </summary>
        public static void AddDataValue(Dictionary<string, string> data, string key, string value)
        {
            data[key] = value;
        }

        /// <summary>
        /// Gives the value under the key, or null.
        /// </summary>
        public static string FindDataValue(Dictionary<string, string> data, string key)
        {
            string value;
            return data.TryGetValue(key, out value) ? value : null;
        }

        /// <summary>
        /// Adds one table whose rows hold each record's values in the order of fields, null where
        /// a record lacks one. An empty table is added too unless skipIfEmpty is set, so that the
        /// server learns that the device has none.
        /// </summary>
        public static void AddCimDataTable(List<T_CimData> tables, string name, string[] fields, string[] keys, Dictionary<string, string>[] records, bool skipIfEmpty)
        {
            if (skipIfEmpty && records.Length == 0)
            {
                return;
            }
            tables.Add(new T_CimData
            {
                Name = name,
                Fields = fields,
                KeyFields = keys,
                Rows = records.Select(record => fields.Select(field => FindDataValue(record, field)).ToArray()).ToList()
            });
        }

        /// <summary>
        /// Adds a one-row table.
        /// </summary>
        public static void AddCimDataTable(List<T_CimData> tables, string name, string[] fields, string[] keys, Dictionary<string, string> record)
        {
            AddCimDataTable(tables, name, fields, keys, new[] { record }, false);
        }

        public static T_AssetData CreateLocalAssetData(T_CimData[] tables, T_KeyValuePair[] extraDetails)
        {
            return new T_AssetData { Tables = tables, ExtraDetails = extraDetails };
        }

        /// <summary>
        /// Gives the SMBIOS UUID in VMware's byte order, its first three groups byte-swapped:
        /// 12345678-1234-5678-9ABC-DEF012345678 gives 78563412-3412-7856-9ABC-DEF012345678. A value
        /// not in the 8-4-4-4-12 form comes back unchanged.
        /// </summary>
        public static string reorderVMwareUUID(string uuid)
        {
            return SmbiosUuid.Replace(uuid, "$4$3$2$1-$6$5-$8$7-$9");
        }
    }
}
