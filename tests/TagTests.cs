/*
 * Tests how a tag kept in three stores, keyed "wmi", "registry" and "file", is reconciled. Each
 * pass reads the stores with CheckValues and hands the values to CreateNcentralAssetTag.
 * Afterwards every store should hold one matching 52-character tag.
 */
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

        /// <summary>
        /// On a fresh machine the returned map equals what CheckValues reads afterwards, as the
        /// first test asserts.
        /// </summary>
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

        [Theory]
        [InlineData(true, false, true)]
        [InlineData(true, true, false)]
        [InlineData(false, true, true)]
        public void TagLeftInOneStoreIsCopiedToTheOthers(bool wmi, bool registry, bool file)
        {
            string tagValue = Reconcile()["file"];
            tag.Delete(wmi, registry, file);
            // After Delete, a cleared WMI or registry store reads as null, but a cleared file
            // reads as an empty string.
            Assert.Equal(new Dictionary<string, string> { { "wmi", wmi ? null : tagValue }, { "registry", registry ? null : tagValue }, { "file", file ? "" : tagValue } }, tag.CheckValues());

            Reconcile();

            Assert.Equal(new Dictionary<string, string> { { "wmi", tagValue }, { "registry", tagValue }, { "file", tagValue } }, tag.CheckValues());
        }

        [Fact]
        public void WmiTagWinsOverADifferentRegistryTag()
        {
            string wmi = Reconcile()["wmi"];
            // This overwrites only the registry with a fresh UUID, so WMI and registry disagree
            // before the second pass.
            new RegistryHelper(log).TagDeviceRegistry(UUIDGen.CreateUUID());

            Reconcile();

            Assert.Equal(wmi, RegistryValue());
        }

        [Fact]
        public void ValuesThatAreNot52CharactersAreReplacedByANewTag()
        {
            // The lengths 5, 51 and 53 all miss 52, so none is kept and one new tag fills every
            // store.
            Dictionary<string, string> created = tag.CreateNcentralAssetTag(new Dictionary<string, string>
            {
                { "wmi", "short" }, { "registry", new string('r', 51) }, { "file", new string('f', 53) }
            });

            Assert.Equal(52, created["file"].Length);
            Assert.Equal(new Dictionary<string, string> { { "wmi", created["file"] }, { "registry", created["file"] }, { "file", created["file"] } }, tag.CheckValues());
        }
    }
}
