using System;
using System.IO;
using com.branovik.agent.framework;
using com.branovik.agent.ncentralassettag;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NcentralAssetTagTests
{
    /// <summary>
    /// Each test runs on an untagged machine: a folder and a WMI repository file of its own, and no
    /// tag key in the registry.
    /// </summary>
    public abstract class Sandbox : IDisposable
    {
        protected readonly AgentLog log = new AgentLog(false);
        protected readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        protected Sandbox()
        {
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", RepositoryFile);
            new RegistryHelper(log).DeleteRegistry();
        }

        protected string RepositoryFile
        {
            get { return Path.Combine(folder, "repository.xml"); }
        }

        /// <summary>
        /// Fills the repository with the machine that tests/data/machine.xml describes.
        /// </summary>
        protected void UseMachine()
        {
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "machine.xml"), RepositoryFile, true);
        }

        protected string RegistryValue()
        {
            string value;
            new RegistryHelper(log).GetRegistryUUIDValue(out value);
            return value;
        }

        public void Dispose()
        {
            new RegistryHelper(log).DeleteRegistry();
            Directory.Delete(folder, true);
        }
    }
}
