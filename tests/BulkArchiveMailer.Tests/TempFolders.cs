using System;
using System.IO;
using System.Linq;
using Xunit;

// config.json, the send log and the windows are shared state: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BulkArchiveMailer.Tests
{
    /// <summary>
    /// Gives each test its own application-data folder (Mono reads it from XDG_CONFIG_HOME) and
    /// an archive folder and an Outlook mailbox, so no real config.json is touched.
    /// </summary>
    public abstract class TempFolders : IDisposable
    {
        protected readonly string Root = Path.Combine(Path.GetTempPath(), "bam-tests-" + Guid.NewGuid().ToString("N"));
        protected readonly string ArchiveFolder;
        protected readonly string Mailbox;

        protected TempFolders()
        {
            ArchiveFolder = Directory.CreateDirectory(Path.Combine(Root, "archives")).FullName;
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Root, "appdata")).FullName);
            Mailbox = Directory.CreateDirectory(Path.Combine(Root, "mailbox")).FullName;
            Environment.SetEnvironmentVariable("OUTLOOK_STUB_MAILBOX", Mailbox);
        }

        protected string Archive(string fileName, string content = "7z")
        {
            string path = Path.Combine(ArchiveFolder, fileName);
            File.WriteAllText(path, content);
            return path;
        }

        protected string[] MailsIn(string outlookFolder)
        {
            string folder = Path.Combine(Mailbox, outlookFolder);
            return Directory.Exists(folder) ? Directory.GetFiles(folder).Select(File.ReadAllText).ToArray() : new string[0];
        }

        public virtual void Dispose()
        {
            Directory.Delete(Root, true);
        }
    }
}
