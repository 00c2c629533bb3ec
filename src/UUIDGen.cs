/*
 * Builds a new identifier from a random GUID followed by the local time, stores it in a static
 * field and returns it.
 */
using System;
using System.Management;
using System.Net.Sockets;

using Microsoft.Win32;
using System.Security.Cryptography;

using com.branovik.agent.framework;
using com.branovik.agent.framework.util;


namespace com.branovik.agent.ncentralassettag
{
    public class UUIDGen
    {
        private static string UUID;
        private IAgentLog Logger;
        public UUIDGen(IAgentLog cLogger)
        {
            this.Logger = cLogger;
        }
        public static string CreateUUID()
        {
            string tempUuid = string.Empty;
            Guid myUUIDgen = Guid.NewGuid();
            DateTime currTime = DateTime.Now;
            string fmt = "yyyyMMdd-HHmmss";
            string BootTimeStamp = currTime.ToString(fmt);
            tempUuid = myUUIDgen.ToString();

            // The result is the 36-character hyphenated GUID, a hyphen, then the 15-character
            // yyyyMMdd-HHmmss stamp, 52 characters in all.
            tempUuid = tempUuid + "-" + BootTimeStamp;


            UUIDGen.UUID = tempUuid;

            return tempUuid;
        }
    }
}
