using System;
using System.IO;
using BulkArchiveMailer.AddIn;
using BulkArchiveMailer.Core;
using Microsoft.Win32;
using Xunit;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace BulkArchiveMailer.Tests
{
    public class OutlookTests : TempFolders
    {
        private readonly Outlook.Application outlook;

        public OutlookTests()
        {
            outlook = new Outlook.ApplicationClass();
            File.WriteAllLines(Path.Combine(Mailbox, "accounts.txt"), new[] { "Main Desk <desk@corp.example>", "", "Ops Team <ops@corp.example>" });
        }

        private SendJob ScannedJob()
        {
            Archive("user-01_ssh_access.7z", "12345");
            AppSettingsData settings = AppSettings.Load();
            return ArchiveScanner.Scan(ArchiveFolder, settings.EmailDomain, settings.ToTemplateList()).Jobs[0];
        }

        [Fact]
        public void SendGoesToSentItemsFromChosenAccountWithSignatureAndArchive()
        {
            SendJob job = ScannedJob();

            MailSendOutcome outcome = new MailSender(outlook, "<p>-- Ops</p>", "OPS@corp.example").SendOne(job, testMode: false);

            Assert.True(outcome.Success, outcome.ErrorMessage);
            Assert.Empty(MailsIn("Drafts"));
            string mail = Assert.Single(MailsIn("Sent Items"));
            Assert.Contains("From: Ops Team <ops@corp.example>", mail);
            Assert.Contains("To: user.01@corp.example", mail);
            Assert.Contains("Subject: " + job.Subject, mail);
            Assert.Contains("Attachment: user-01_ssh_access.7z (5 bytes)", mail);
            Assert.Contains(job.BodyHtml + "<br><p>-- Ops</p>", mail);
        }

        [Fact]
        public void TestModeSavesToDraftsFromDefaultAccount()
        {
            MailSendOutcome outcome = new MailSender(outlook, null, "").SendOne(ScannedJob(), testMode: true);

            Assert.True(outcome.Success, outcome.ErrorMessage);
            Assert.Empty(MailsIn("Sent Items"));
            Assert.Contains("From: Main Desk <desk@corp.example>", Assert.Single(MailsIn("Drafts")));
        }

        [Fact]
        public void UnknownSenderOrMissingArchiveFailsWithoutMail()
        {
            SendJob job = ScannedJob();

            MailSendOutcome unknown = new MailSender(outlook, null, "nobody@corp.example").SendOne(job, false);
            File.Delete(job.ArchivePath);
            MailSendOutcome missing = new MailSender(outlook, null, "").SendOne(job, false);

            Assert.False(unknown.Success);
            Assert.Contains("nobody@corp.example", unknown.ErrorMessage);
            Assert.False(missing.Success);
            Assert.Contains("user-01_ssh_access.7z", missing.ErrorMessage);
            Assert.Empty(MailsIn("Sent Items"));
        }

        [Fact]
        public void ListAccountsGivesTheSessionAccountsInOrder()
        {
            var accounts = OutlookAccounts.ListAccounts(outlook);

            Assert.Equal(new[] { ("Main Desk", "desk@corp.example"), ("Ops Team", "ops@corp.example") },
                accounts.ConvertAll(a => (a.DisplayName, a.SmtpAddress)));
        }

        [Fact]
        public void DefaultSignatureIsFoundFromTheRegistryAndNullWithoutItsFile()
        {
            const string keyPath = @"Software\Microsoft\Office\16.0\Common\MailSettings";
            string signatures = Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Signatures")).FullName;
            File.WriteAllText(Path.Combine(signatures, "Ops.htm"), "<p>Ops team</p>");
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(keyPath))
            {
                key.SetValue("NewSignature", "Ops");
            }
            try
            {
                Assert.Equal(Path.Combine(signatures, "Ops.htm"), SignatureReader.TryAutoDetectSignaturePath(outlook));
                Assert.Equal("<p>Ops team</p>", SignatureReader.TryAutoDetectSignatureHtml(outlook));
                File.Delete(Path.Combine(signatures, "Ops.htm"));
                Assert.Null(SignatureReader.TryAutoDetectSignaturePath(outlook));
            }
            finally
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(keyPath))
                {
                    key.DeleteValue("NewSignature");
                }
            }
        }
    }
}
