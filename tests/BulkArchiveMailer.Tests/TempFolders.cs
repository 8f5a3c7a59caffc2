using System;
using System.IO;
using Xunit;

// config.json, the send log and the windows are shared state: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BulkArchiveMailer.Tests
{
    /// <summary>
    /// Gives each test its own application-data folder (Mono reads it from XDG_CONFIG_HOME) and
    /// an archive folder, so no real config.json is touched.
    /// </summary>
    public abstract class TempFolders : IDisposable
    {
        protected readonly string Root = Path.Combine(Path.GetTempPath(), "bam-tests-" + Guid.NewGuid().ToString("N"));
        protected readonly string ArchiveFolder;

        protected TempFolders()
        {
            ArchiveFolder = Directory.CreateDirectory(Path.Combine(Root, "archives")).FullName;
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Root, "appdata")).FullName);
        }

        protected string Archive(string fileName, string content = "7z")
        {
            string path = Path.Combine(ArchiveFolder, fileName);
            File.WriteAllText(path, content);
            return path;
        }

        public virtual void Dispose()
        {
            Directory.Delete(Root, true);
        }
    }
}
