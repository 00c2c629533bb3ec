using System.Collections.Generic;

namespace com.branovik.agent.framework.serverproxy
{
    /// <summary>
    /// One extra detail that the agent sends beside its tables.
    /// </summary>
    public class T_KeyValuePair
    {
        public T_KeyValuePair(string key, string value)
        {
            Key = key;
            Value = value;
        }

        public string Key { get; set; }
        public string Value { get; set; }
    }

    /// <summary>
    /// One asset table: its name, its field names, the fields that identify a row, and its rows
    /// with their values in field order.
    /// </summary>
    public class T_CimData
    {
        public string Name { get; set; }
        public string[] Fields { get; set; }
        public string[] KeyFields { get; set; }
        public List<string[]> Rows { get; set; }
    }

    /// <summary>
    /// What a scan sends to the server: the asset tables and the extra details.
    /// </summary>
    public class T_AssetData
    {
        public T_CimData[] Tables { get; set; }
        public T_KeyValuePair[] ExtraDetails { get; set; }
    }
}
