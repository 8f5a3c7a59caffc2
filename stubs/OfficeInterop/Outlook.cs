// Stand-in for Outlook's object model (Microsoft.Office.Interop.Outlook), for machines without
// Outlook. Only the members the add-in calls, named and shaped as in Outlook's interop. It works on
// disk: a mailbox folder (OUTLOOK_STUB_MAILBOX, default <application data>/OutlookStub) whose
// accounts.txt lists the session's accounts, one "Display Name <address>" a line; Send() writes the
// message into "Sent Items", Save() into "Drafts".
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace Microsoft.Office.Interop.Outlook
{
    public enum OlItemType
    {
        olMailItem = 0
    }

    public interface Application
    {
        NameSpace Session { get; }
        string Version { get; }
        object CreateItem(OlItemType ItemType);
    }

    public interface NameSpace
    {
        Accounts Accounts { get; }
    }

    public interface Accounts : IEnumerable
    {
    }

    public interface Account
    {
        string DisplayName { get; }
        string SmtpAddress { get; }
    }

    public interface MailItem
    {
        string To { get; set; }
        string Subject { get; set; }
        string HTMLBody { get; set; }
        Attachments Attachments { get; }
        Account SendUsingAccount { get; set; }
        void Send();
        void Save();
    }

    public interface Attachments
    {
        Attachment Add(object Source, [Optional] object Type, [Optional] object Position, [Optional] object DisplayName);
    }

    public interface Attachment
    {
    }

    public class ApplicationClass : Application, NameSpace
    {
        public ApplicationClass()
        {
            MailboxFolder = Environment.GetEnvironmentVariable("OUTLOOK_STUB_MAILBOX");
            if (string.IsNullOrEmpty(MailboxFolder))
            {
                MailboxFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "OutlookStub");
            }
        }

        public string MailboxFolder { get; }

        public NameSpace Session => this;

        public string Version => "16.0.0.0";

        // Read anew on each call, so an edited accounts.txt shows at once.
        public Accounts Accounts
        {
            get
            {
                string path = Path.Combine(MailboxFolder, "accounts.txt");
                var accounts = new StubAccounts();
                if (File.Exists(path))
                {
                    foreach (string line in File.ReadAllLines(path).Where(l => l.Trim().Length > 0))
                    {
                        int open = line.LastIndexOf('<');
                        accounts.Items.Add(open < 0
                            ? new StubAccount(line.Trim(), "")
                            : new StubAccount(line.Substring(0, open).Trim(), line.Substring(open + 1).TrimEnd().TrimEnd('>')));
                    }
                }
                return accounts;
            }
        }

        public object CreateItem(OlItemType ItemType)
        {
            return new StubMailItem(this);
        }

        private sealed class StubAccounts : Accounts
        {
            public readonly List<Account> Items = new List<Account>();

            public IEnumerator GetEnumerator() => Items.GetEnumerator();
        }

        private sealed class StubAccount : Account
        {
            public StubAccount(string displayName, string smtpAddress)
            {
                DisplayName = displayName;
                SmtpAddress = smtpAddress;
            }

            public string DisplayName { get; }
            public string SmtpAddress { get; }
        }

        private sealed class StubMailItem : MailItem, Attachments, Attachment
        {
            private readonly ApplicationClass application;
            private readonly List<string> attachmentLines = new List<string>();

            public StubMailItem(ApplicationClass application)
            {
                this.application = application;
            }

            public string To { get; set; } = "";
            public string Subject { get; set; } = "";
            public string HTMLBody { get; set; } = "";
            public Account SendUsingAccount { get; set; }
            public Attachments Attachments => this;

            // As in Outlook, the file is read when it is attached: a missing one fails here.
            public Attachment Add(object Source, object Type, object Position, object DisplayName)
            {
                var file = new FileInfo(Convert.ToString(Source));
                if (!file.Exists)
                {
                    throw new COMException("Cannot find the attachment file: " + file.FullName);
                }
                attachmentLines.Add("Attachment: " + file.Name + " (" + file.Length + " bytes)");
                return this;
            }

            public void Send() => Write("Sent Items");

            public void Save() => Write("Drafts");

            private void Write(string folderName)
            {
                Account from = SendUsingAccount ?? application.Accounts.Cast<Account>().FirstOrDefault();
                var text = new StringBuilder()
                    .AppendLine("From: " + (from == null ? "" : from.DisplayName + " <" + from.SmtpAddress + ">"))
                    .AppendLine("To: " + To)
                    .AppendLine("Subject: " + Subject);
                attachmentLines.ForEach(line => text.AppendLine(line));
                text.AppendLine().Append(HTMLBody);

                string folder = Directory.CreateDirectory(Path.Combine(application.MailboxFolder, folderName)).FullName;
                string name = DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".txt";
                File.WriteAllText(Path.Combine(folder, name), text.ToString(), new UTF8Encoding(false));
            }
        }
    }
}
