using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BulkArchiveMailer.Core;
using Xunit;

namespace BulkArchiveMailer.Tests
{
    public class ScanTests : TempFolders
    {
        // As the preview window joins them: settings from config.json, the log beside the archives.
        private ScanResult Scan(Action<List<MailTemplateDefinition>> editTemplates = null)
        {
            AppSettingsData settings = AppSettings.Load();
            List<MailTemplateDefinition> templates = settings.ToTemplateList();
            editTemplates?.Invoke(templates);
            return ArchiveScanner.Scan(ArchiveFolder, settings.EmailDomain, templates, Log);
        }

        private SendLogStore Log => new SendLogStore(Path.Combine(ArchiveFolder, "send-log.csv"));

        private void LogEntry(SendJob job, string status)
        {
            Log.Append(new SendLogEntry
            {
                TimestampUtc = DateTime.UtcNow, Login = job.Login, Email = job.Email, Kind = job.Kind,
                ArchivePath = job.ArchivePath, FileSha256 = job.FileSha256, Status = status
            });
        }

        [Fact]
        public void ArchivesOfBothDefaultTemplatesGiveReadyRenderedJobs()
        {
            Archive("user-01_ssh_access.7z");
            Archive("Admin-2_Config_Update.7z");

            var jobs = Scan().Jobs;

            Assert.Equal(new[] { "admin.2@corp.example", "user.01@corp.example" }, jobs.Select(j => j.Email));
            Assert.All(jobs, j => Assert.Equal(SendStatus.Ready, j.Status));
            Assert.Equal(new[] { "config_update", "ssh_access" }, jobs.Select(j => j.Kind));
            SendJob user = jobs[1];
            Assert.Equal("SSH-доступ для user-01 (" + DateTime.Now.ToString("dd.MM.yyyy") + ")", user.Subject);
            Assert.Contains("<b>user-01</b> (user.01@corp.example)", user.BodyHtml);
            Assert.Equal(64, user.FileSha256.Length);
        }

        [Fact]
        public void UnparseableUnconfiguredFilteredAndDoubledArchivesGiveNoJob()
        {
            Archive("readme.7z");
            Archive("user-03_vpn.7z");
            Archive("user-04_ssh_access.7z");
            Archive("a-05_config_update.7z");
            Archive("a-05_ssh_access.7z");

            var result = Scan(templates => templates.ForEach(t => t.LoginPattern = "^a-"));

            var rows = result.UnrecognizedFiles.ToDictionary(r => r.FileName, r => r.Status);
            Assert.Equal(SendStatus.Skipped, rows["readme.7z"]);
            Assert.Equal(SendStatus.Skipped, rows["user-03_vpn.7z"]);
            Assert.Equal(SendStatus.Error, rows["user-04_ssh_access.7z"]);
            SendJob conflict = Assert.Single(result.Jobs);
            Assert.Equal(SendStatus.Error, conflict.Status);
            Assert.Equal("a.05@corp.example", conflict.Email);
            Assert.Equal(2, conflict.ConflictingArchivePaths.Count);
            Assert.False(conflict.IsSelectable);
        }

        [Fact]
        public void BlankOrMissingFolderGivesNoRows()
        {
            var templates = AppSettings.LoadDefaults().ToTemplateList();
            Assert.Empty(ArchiveScanner.Scan("", "corp.example", templates, Log).AllRows);
            Assert.Empty(ArchiveScanner.Scan(Path.Combine(Root, "gone"), "corp.example", templates, Log).AllRows);
        }

        [Fact]
        public void UnchangedArchiveLoggedAsSentIsAlreadySent()
        {
            Archive("user-01_ssh_access.7z");
            LogEntry(Scan().Jobs[0], "Sent");

            SendJob again = Scan().Jobs[0];

            Assert.Equal(SendStatus.AlreadySent, again.Status);
            Assert.True(again.IsSelectable);
        }

        [Fact]
        public void DraftFailedOrChangedFileLeavesReady()
        {
            Archive("user-01_ssh_access.7z", "old");
            LogEntry(Scan().Jobs[0], "Sent");
            Archive("user-01_ssh_access.7z", "regenerated");
            SendJob changed = Scan().Jobs[0];
            LogEntry(changed, "Draft");
            LogEntry(changed, "Failed");

            Assert.Equal(SendStatus.Ready, Scan().Jobs[0].Status);
        }
    }

    public class SendLogTests : TempFolders
    {
        [Fact]
        public void AppendThenReadAllKeepsCommasAndQuotes()
        {
            var log = new SendLogStore(Path.Combine(ArchiveFolder, "logs", "send-log.csv"));
            var at = new DateTime(2026, 12, 1, 10, 30, 0, DateTimeKind.Utc);
            log.Append(new SendLogEntry { TimestampUtc = at, Login = "user-01", Email = "user.01@corp.example", Kind = "ssh_access", ArchivePath = @"C:\a,b\x.7z", FileSha256 = "ab", Status = "Failed", Error = "Outlook said \"no\", twice" });
            log.Append(new SendLogEntry { TimestampUtc = at, Login = "user-02", Status = "Sent" });

            var entries = log.ReadAll();

            Assert.Equal(2, entries.Count);
            Assert.Equal(@"C:\a,b\x.7z", entries[0].ArchivePath);
            Assert.Equal("Outlook said \"no\", twice", entries[0].Error);
            Assert.Equal(at, entries[0].TimestampUtc);
            Assert.Equal("user-02", entries[1].Login);
        }

        [Fact]
        public void LegacyKindReadsAsCurrentSuffix()
        {
            string path = Path.Combine(ArchiveFolder, "send-log.csv");
            File.WriteAllLines(path, new[]
            {
                "TimestampUtc,Login,Email,Kind,ArchivePath,FileSha256,Status,Error",
                "2025-01-01T00:00:00.0000000Z,u,u@corp.example,SshAccess,p,ff,Sent,",
                "2025-01-02T00:00:00.0000000Z,u,u@corp.example,ConfigUpdate,p,ee,Sent,"
            });
            var log = new SendLogStore(path);

            Assert.Equal(new[] { "ssh_access", "config_update" }, log.ReadAll().Select(e => e.Kind));
            Assert.True(log.TryFindSent("U@corp.example", "ssh_access", "FF", out var match));
            Assert.Equal(2025, match.TimestampUtc.Year);
        }
    }

    public class SettingsTests : TempFolders
    {
        [Fact]
        public void FirstLoadWritesEmbeddedDefaults()
        {
            Assert.False(File.Exists(AppSettings.ConfigFilePath));

            AppSettingsData loaded = AppSettings.Load();

            Assert.True(File.Exists(AppSettings.ConfigFilePath));
            Assert.StartsWith(Path.Combine(Root, "appdata"), AppSettings.ConfigFilePath);
            Assert.Equal(new[] { "ssh_access", "config_update" }, loaded.Templates.Select(t => t.FileSuffix));
            Assert.Equal("corp.example", loaded.EmailDomain);
            Assert.True(loaded.TestModeDefault);
            Assert.All(loaded.Templates, t => Assert.NotEmpty(t.DisplayName));
            Assert.Equal(loaded.Templates.Select(t => t.Subject), AppSettings.LoadDefaults().Templates.Select(t => t.Subject));
        }

        [Fact]
        public void SaveThenLoadKeepsEveryFieldAndTemplate()
        {
            var data = new AppSettingsData
            {
                ArchiveFolder = @"\\share\out", EmailDomain = "example.org", TestModeDefault = false,
                FromAccountSmtpAddress = "ops@example.org", SignatureHtmlPath = "/sig/ops.htm"
            };
            data.SetTemplates(new List<MailTemplateDefinition>
            {
                new MailTemplateDefinition { DisplayName = "VPN", FileSuffix = "vpn", Subject = "VPN {Login}", BodyHtml = "<p>\"x\"\n{Email}</p>", LoginPattern = "^a-" }
            });

            AppSettings.Save(data);
            AppSettingsData loaded = AppSettings.Load();

            Assert.Equal(@"\\share\out", loaded.ArchiveFolder);
            Assert.Equal("example.org", loaded.EmailDomain);
            Assert.False(loaded.TestModeDefault);
            Assert.Equal("ops@example.org", loaded.FromAccountSmtpAddress);
            Assert.Equal("/sig/ops.htm", loaded.SignatureHtmlPath);
            MailTemplateDefinition t = Assert.Single(loaded.ToTemplateList());
            Assert.Equal(("VPN", "vpn", "VPN {Login}", "<p>\"x\"\n{Email}</p>", "^a-"), (t.DisplayName, t.FileSuffix, t.Subject, t.BodyHtml, t.LoginPattern));
        }

        [Fact]
        public void LegacyFixedKeyTemplatesAreConvertedAndWrittenBack()
        {
            Directory.CreateDirectory(AppSettings.ConfigDirectory);
            File.WriteAllText(AppSettings.ConfigFilePath,
                "{\"archiveFolder\":\"/srv/out\",\"emailDomain\":\"old.example\",\"testModeDefault\":false," +
                "\"templates\":{\"ssh_access\":{\"subject\":\"S {Login}\",\"bodyHtml\":\"B1\"},\"config_update\":{\"subject\":\"C\",\"bodyHtml\":\"B2\"}}}");

            AppSettingsData loaded = AppSettings.Load();

            Assert.Equal("/srv/out", loaded.ArchiveFolder);
            Assert.Equal(new[] { "ssh_access", "config_update" }, loaded.Templates.Select(t => t.FileSuffix));
            Assert.Equal(new[] { "S {Login}", "C" }, loaded.Templates.Select(t => t.Subject));
            Assert.Equal(AppSettings.LoadDefaults().Templates.Select(t => t.DisplayName), loaded.Templates.Select(t => t.DisplayName));
            string written = File.ReadAllText(AppSettings.ConfigFilePath);
            Assert.Matches("\"templates\": \\[", written);
            Assert.Equal("B2", AppSettings.Load().Templates[1].BodyHtml);
        }
    }

    public class TemplateEngineTests
    {
        [Fact]
        public void RendersTokensInAnyCaseOnceAndKeepsUnknownOnes()
        {
            var values = TemplateEngine.BuildValues("{Email}", "x@corp.example");

            string text = TemplateEngine.Render("{login} {EMAIL} {Date} {Password}", values);

            Assert.Equal("{Email} x@corp.example " + DateTime.Now.ToString("dd.MM.yyyy") + " {Password}", text);
        }
    }
}
