using System.Collections.Generic;
using com.branovik.agent.ncentralassettag;
using Xunit;

namespace NcentralAssetTagTests
{
    public class TagTests : Sandbox
    {
        private readonly NcentralAssetTag tag;

        public TagTests()
        {
            tag = new NcentralAssetTag(log, folder);
        }

        private Dictionary<string, string> Reconcile()
        {
            return tag.CreateNcentralAssetTag(tag.CheckValues());
        }

        [Fact]
        public void UntaggedMachineGetsOneNewTagInEveryStore()
        {
            Dictionary<string, string> created = Reconcile();
            Dictionary<string, string> values = tag.CheckValues();

            Assert.Equal(52, values["wmi"].Length);
            Assert.Equal(values["wmi"], values["registry"]);
            Assert.Equal(values["wmi"], values["file"]);
            Assert.Equal(created, values);
        }

        [Fact]
        public void RegistryTagAloneIsCopiedToWmiAndTheFile()
        {
            string registry = Reconcile()["registry"];
            tag.Delete(true, false, true);
            Assert.Equal(new Dictionary<string, string> { { "wmi", null }, { "registry", registry }, { "file", "" } }, tag.CheckValues());

            Reconcile();

            Assert.Equal(new Dictionary<string, string> { { "wmi", registry }, { "registry", registry }, { "file", registry } }, tag.CheckValues());
        }

        [Fact]
        public void FileTagAloneIsCopiedToWmiAndTheRegistry()
        {
            string file = Reconcile()["file"];
            tag.Delete(true, true, false);
            Assert.Equal(new Dictionary<string, string> { { "wmi", null }, { "registry", null }, { "file", file } }, tag.CheckValues());

            Reconcile();

            Assert.Equal(new Dictionary<string, string> { { "wmi", file }, { "registry", file }, { "file", file } }, tag.CheckValues());
        }

        [Fact]
        public void WmiTagAloneIsCopiedToTheRegistryAndTheFile()
        {
            string wmi = Reconcile()["wmi"];
            tag.Delete(false, true, true);
            Assert.Equal(new Dictionary<string, string> { { "wmi", wmi }, { "registry", null }, { "file", "" } }, tag.CheckValues());

            Reconcile();

            Assert.Equal(new Dictionary<string, string> { { "wmi", wmi }, { "registry", wmi }, { "file", wmi } }, tag.CheckValues());
        }

        [Fact]
        public void WmiTagWinsOverADifferentRegistryTag()
        {
            string wmi = Reconcile()["wmi"];
            new RegistryHelper(log).TagDeviceRegistry(UUIDGen.CreateUUID());

            Reconcile();

            Assert.Equal(wmi, RegistryValue());
        }

        [Fact]
        public void ValuesThatAreNot52CharactersAreReplacedByANewTag()
        {
            Dictionary<string, string> created = tag.CreateNcentralAssetTag(new Dictionary<string, string>
            {
                { "wmi", "short" }, { "registry", new string('r', 51) }, { "file", new string('f', 53) }
            });

            Assert.Equal(52, created["file"].Length);
            Assert.Equal(new Dictionary<string, string> { { "wmi", created["file"] }, { "registry", created["file"] }, { "file", created["file"] } }, tag.CheckValues());
        }
    }
}
