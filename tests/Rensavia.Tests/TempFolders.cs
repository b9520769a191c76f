using System;
using System.IO;
using Xunit;

// The data and sync folders are process-wide environment variables, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Rensavia.Tests
{
    /// <summary>Points RENSAVIA's data and synced folders at fresh temporary folders for one test.</summary>
    public abstract class TempFolders : IDisposable
    {
        protected readonly string Root = Path.Combine(Path.GetTempPath(), "rensavia-test-" + Guid.NewGuid().ToString("N"));

        protected TempFolders()
        {
            Environment.SetEnvironmentVariable("RENSAVIA_DATA_DIR", Path.Combine(Root, "data"));
            Environment.SetEnvironmentVariable("RENSAVIA_SYNC_DIR", Path.Combine(Root, "sync"));
        }

        public void Dispose()
        {
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
