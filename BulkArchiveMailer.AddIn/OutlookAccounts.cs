using System.Collections.Generic;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace BulkArchiveMailer.AddIn
{
    /// <summary>
    /// One sending account of the Outlook session, as the settings window's "send from" list shows it.
    /// </summary>
    public sealed class OutlookAccountInfo
    {
        public string DisplayName { get; set; } = "";
        public string SmtpAddress { get; set; } = "";
    }

    public static class OutlookAccounts
    {
        /// <summary>
        /// The session's accounts, in Outlook's order.
        /// </summary>
        public static List<OutlookAccountInfo> ListAccounts(Outlook.Application outlookApplication)
        {
            var list = new List<OutlookAccountInfo>();
            foreach (Outlook.Account account in outlookApplication.Session.Accounts)
            {
                list.Add(new OutlookAccountInfo { DisplayName = account.DisplayName ?? "", SmtpAddress = account.SmtpAddress ?? "" });
            }
            return list;
        }
    }
}
