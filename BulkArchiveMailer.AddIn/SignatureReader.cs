using System;
using System.IO;
using System.Text;
using Microsoft.Win32;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace BulkArchiveMailer.AddIn
{
    /// <summary>
    /// Reads the HTML signature that goes under each mail: a chosen .htm file, or Outlook's default
    /// signature for new messages.
    /// </summary>
    public static class SignatureReader
    {
        /// <summary>
        /// Outlook saves .htm signatures in the system code page; a file with a byte order mark is
        /// read by that mark.
        /// </summary>
        public static string ReadSignatureHtml(string path)
        {
            return File.ReadAllText(path, Encoding.Default);
        }

        /// <summary>
        /// Outlook keeps the name of the default signature for new messages under
        /// HKCU\Software\Microsoft\Office\&lt;version&gt;\Common\MailSettings, value NewSignature, and the
        /// file as &lt;application data&gt;\Microsoft\Signatures\&lt;name&gt;.htm. Null when no default is
        /// set or its file is missing.
        /// </summary>
        public static string TryAutoDetectSignaturePath(Outlook.Application outlookApplication)
        {
            // "16.0.0.17928" -> "16.0"
            string[] version = (outlookApplication.Version ?? "").Split('.');
            string keyPath = @"Software\Microsoft\Office\" + version[0] + "." + (version.Length > 1 ? version[1] : "0") + @"\Common\MailSettings";

            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(keyPath))
            {
                string name = key?.GetValue("NewSignature") as string;
                if (string.IsNullOrEmpty(name))
                {
                    return null;
                }

                string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Signatures", name + ".htm");
                return File.Exists(path) ? path : null;
            }
        }

        public static string TryAutoDetectSignatureHtml(Outlook.Application outlookApplication)
        {
            string path = TryAutoDetectSignaturePath(outlookApplication);
            return path == null ? null : ReadSignatureHtml(path);
        }
    }
}
