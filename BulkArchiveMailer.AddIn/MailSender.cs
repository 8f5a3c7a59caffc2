using System;
using BulkArchiveMailer.Core;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace BulkArchiveMailer.AddIn
{
    /// <summary>
    /// Result of one send. A failure carries the message that the preview logs and shows.
    /// </summary>
    public sealed class MailSendOutcome
    {
        public MailSendOutcome(bool success, string errorMessage)
        {
            Success = success;
            ErrorMessage = errorMessage ?? "";
        }

        public bool Success { get; }
        public string ErrorMessage { get; }
    }

    /// <summary>
    /// Creates one Outlook mail per job, with the archive attached and the signature after the
    /// body, and sends it, or saves it to Drafts in test mode.
    /// </summary>
    public sealed class MailSender
    {
        private readonly Outlook.Application outlookApplication;
        private readonly string signatureHtml;
        private readonly string fromAccountSmtpAddress;

        /// <summary>
        /// A blank <paramref name="fromAccountSmtpAddress"/> sends from Outlook's default account.
        /// </summary>
        public MailSender(Outlook.Application outlookApplication, string signatureHtml, string fromAccountSmtpAddress)
        {
            this.outlookApplication = outlookApplication ?? throw new ArgumentNullException(nameof(outlookApplication));
            this.signatureHtml = signatureHtml;
            this.fromAccountSmtpAddress = fromAccountSmtpAddress ?? "";
        }

        /// <summary>
        /// Never throws: an Outlook error becomes a failed outcome with its message.
        /// </summary>
        public MailSendOutcome SendOne(SendJob job, bool testMode)
        {
            try
            {
                Outlook.Account account = null;
                if (!string.IsNullOrWhiteSpace(fromAccountSmtpAddress))
                {
                    foreach (Outlook.Account candidate in outlookApplication.Session.Accounts)
                    {
                        if (string.Equals(candidate.SmtpAddress, fromAccountSmtpAddress.Trim(), StringComparison.OrdinalIgnoreCase))
                        {
                            account = candidate;
                            break;
                        }
                    }
                    if (account == null)
                    {
                        return new MailSendOutcome(false, "В Outlook нет аккаунта с адресом " + fromAccountSmtpAddress + ".");
                    }
                }

                var mail = (Outlook.MailItem)outlookApplication.CreateItem(Outlook.OlItemType.olMailItem);
                mail.To = job.Email;
                mail.Subject = job.Subject;
                // BodyHtml is a raw <body> fragment; the signature goes after it.
                mail.HTMLBody = "<html><body>" + job.BodyHtml
                    + (string.IsNullOrEmpty(signatureHtml) ? "" : "<br>" + signatureHtml)
                    + "</body></html>";
                mail.Attachments.Add(job.ArchivePath);
                if (account != null)
                {
                    mail.SendUsingAccount = account;
                }

                if (testMode)
                {
                    mail.Save();
                }
                else
                {
                    mail.Send();
                }

                return new MailSendOutcome(true, "");
            }
            catch (Exception ex)
            {
                return new MailSendOutcome(false, ex.Message);
            }
        }
    }
}
