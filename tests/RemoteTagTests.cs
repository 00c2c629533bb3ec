using System.Collections.Generic;
using com.branovik.agent.ncentralassettag;
using Xunit;

namespace NcentralAssetTagTests
{
    public class RemoteTagTests : Sandbox
    {
        public RemoteTagTests()
        {
            // The Sandbox constructor has already pointed WMI_REPOSITORY at a fresh file and
            // cleared the tag from the registry; this call then fills that file.
            UseMachine();
        }

        private Dictionary<string, string> TagRemote(string address, string value)
        {
            using (NcentralAssetTagRemote remote = new NcentralAssetTagRemote(log, "administrator", "secret", address))
            {
                return remote.CreateNcentralAssetTagRemote(new Dictionary<string, string> { { "wmi", value }, { "registry", value } }, false);
            }
        }

        private string RemoteWmiValue()
        {
            string value;
            using (IWmiHelperRemote helper = new WmiHelperRemote(log, "administrator", "secret", "127.0.0.1"))
            {
                helper.CheckGetNcentralAssetObject(30, out value);
            }
            return value;
        }

        [Fact]
        public void TagIsWrittenToWmiAndThroughStdRegProvToTheRegistry()
        {
            string uuid = UUIDGen.CreateUUID();

            Dictionary<string, string> result = TagRemote("127.0.0.1", uuid);

            Assert.Equal(new Dictionary<string, string> { { "wmi", uuid }, { "registry", uuid } }, result);
            Assert.Equal(uuid, RegistryValue());
            Assert.Equal(uuid, RemoteWmiValue());
        }

        [Fact]
        public void ValueThatIsNot52CharactersIsLeftAlone()
        {
            // The result echoes the value for both targets even though neither store receives it.
            Dictionary<string, string> result = TagRemote("127.0.0.1", "not-a-tag");

            Assert.Equal(new Dictionary<string, string> { { "wmi", "not-a-tag" }, { "registry", "not-a-tag" } }, result);
            Assert.Null(RegistryValue());
            Assert.Null(RemoteWmiValue());
        }

        [Fact]
        public void MachineThatCannotBeReachedGivesEmptyEntries()
        {
            // A name that is neither a loopback address nor this machine's makes the namespace
            // lookup throw the RPC-unavailable COMException.
            Dictionary<string, string> result = TagRemote("unreachable.invalid", UUIDGen.CreateUUID());

            Assert.True(string.IsNullOrEmpty(result["wmi"]));
            Assert.Equal("", result["registry"]);
            Assert.Null(RegistryValue());
        }
    }
}
