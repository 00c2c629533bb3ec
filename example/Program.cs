/*
 * Parses a command line and runs one library job for it, printing each result on standard output.
 * Main takes an optional leading -v as the AgentLog debug switch and then picks a command. check,
 * tag and delete each run against one NcentralAssetTag on the given folder, which is disposed
 * afterwards. remote tags another machine and then reads its WMI value back over a second
 * connection. scan passes KEY=VALUE words to ProbeSelfDiscovery. Dictionaries print as key=value
 * lines and asset data prints table by table; any other shape of arguments prints the usage and
 * exits with 2.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using com.branovik.agent.framework;
using com.branovik.agent.framework.serverproxy;

namespace com.branovik.agent.ncentralassettag.example
{
    /// <summary>
    /// Does the agent's part: creates the library's classes with a log on standard error and runs
    /// one job per command, printing what comes back, one value a line.
    /// </summary>
    public static class Program
    {
        private const string Usage = @"usage: NcentralAssetTagExample.exe [-v] COMMAND
  check FOLDER                          the wmi, registry and file values
  tag FOLDER                            tag the machine, or reconcile its three stores
  delete FOLDER                         delete the three stores, then check
  remote ADDRESS USER PASSWORD [TAG]    tag a remote machine's WMI and registry
  scan [KEY=VALUE ...]                  scan the machine, with extra details";

        public static int Main(string[] args)
        {
            // -v counts only as the first argument; "check -v F" fails the word count below and
            // gets the usage.
            bool verbose = args.Length > 0 && args[0] == "-v";
            List<string> words = args.Skip(verbose ? 1 : 0).ToList();
            AgentLog log = new AgentLog(verbose);
            string command = words.FirstOrDefault();

            // Each of these commands needs exactly one folder after it; "tag C:\data" gives
            // words.Count == 2.
            if ((command == "check" || command == "tag" || command == "delete") && words.Count == 2)
            {
                using (NcentralAssetTag tag = new NcentralAssetTag(log, words[1]))
                {
                    if (command == "tag")
                    {
                        // tag hands the current check result to CreateNcentralAssetTag and returns
                        // early, so the CheckValues print below is skipped.
                        Print(tag.CreateNcentralAssetTag(tag.CheckValues()));
                        return 0;
                    }
                    if (command == "delete")
                    {
                        // delete falls through to the CheckValues print, so the output shows the
                        // stores as they are after deleting.
                        tag.Delete(true, true, true);
                    }
                    Print(tag.CheckValues());
                }
            }
            else if (command == "remote" && (words.Count == 4 || words.Count == 5))
            {
                // When TAG is left out, a new UUID from UUIDGen becomes the tag value.
                Remote(log, words[1], words[2], words[3], words.Count == 5 ? words[4] : UUIDGen.CreateUUID());
            }
            else if (command == "scan" && words.Skip(1).All(word => word.Contains("=")))
            {
                // Splitting into at most two parts keeps later '=' signs in the value: "a=b=c"
                // gives key "a" and value "b=c".
                List<T_KeyValuePair> details = words.Skip(1).Select(word => word.Split(new[] { '=' }, 2))
                    .Select(pair => new T_KeyValuePair(pair[0], pair[1])).ToList();
                Print(new ProbeSelfDiscovery(log).DoSelfDiscoveryScan(details));
            }
            else
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }
            return 0;
        }

        private static void Remote(AgentLog log, string address, string username, string password, string tagValue)
        {
            using (NcentralAssetTagRemote remote = new NcentralAssetTagRemote(log, username, password, address))
            {
                // The same tag value is given for both the "wmi" and "registry" keys of the
                // request.
                Print(remote.CreateNcentralAssetTagRemote(new Dictionary<string, string> { { "wmi", tagValue }, { "registry", tagValue } }, false));
            }
            using (IWmiHelperRemote helper = new WmiHelperRemote(log, username, password, address))
            {
                string value;
                // The printed line shows whatever this call puts in its out parameter, so it
                // reflects the remote WMI after the tagging above.
                helper.CheckGetNcentralAssetObject(30, out value);
                Console.WriteLine("remote wmi={0}", value);
            }
        }

        private static void Print(Dictionary<string, string> values)
        {
            foreach (KeyValuePair<string, string> value in values)
            {
                Console.WriteLine("{0}={1}", value.Key, value.Value);
            }
        }

        private static void Print(T_AssetData data)
        {
            foreach (T_CimData table in data.Tables)
            {
                Console.WriteLine(table.Name);
                foreach (string[] row in table.Rows)
                {
                    // Row values line up with table.Fields by index; a null value prints as an
                    // empty string after "=".
                    Console.WriteLine("  " + string.Join("; ", table.Fields.Select((field, i) => field + "=" + row[i])));
                }
            }
            // ExtraDetails can be null, and then no extra lines are printed.
            foreach (T_KeyValuePair detail in data.ExtraDetails ?? new T_KeyValuePair[0])
            {
                Console.WriteLine("extra {0}={1}", detail.Key, detail.Value);
            }
        }
    }
}
