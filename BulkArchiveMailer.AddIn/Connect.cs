using System;
using System.Runtime.InteropServices;
using BulkArchiveMailer.AddIn.UI;
using Extensibility;
using Microsoft.Office.Core;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace BulkArchiveMailer.AddIn
{
    /// <summary>
    /// The class Outlook loads as a COM add-in. It keeps the Application that OnConnection hands
    /// it and puts two buttons on the main window's ribbon: one opens the preview, the other the settings.
    /// </summary>
    [ComVisible(true)]
    [Guid("f3cb9074-c7f6-4bca-a8e2-a169b3d3ffb5")]
    [ProgId("BulkArchiveMailer.Connect")]
    public class Connect : IDTExtensibility2, IRibbonExtensibility
    {
        private const string ExplorerRibbonId = "Microsoft.Outlook.Explorer";

        private const string RibbonXml =
            "<customUI xmlns=\"http://schemas.microsoft.com/office/2009/07/customui\">" +
            "<ribbon><tabs><tab idMso=\"TabMail\">" +
            "<group id=\"BulkArchiveMailerGroup\" label=\"BulkArchiveMailer\">" +
            "<button id=\"OpenPreviewButton\" label=\"Рассылка архивов\" onAction=\"OnOpenPreview\" />" +
            "<button id=\"OpenSettingsButton\" label=\"Настройки\" onAction=\"OnOpenSettings\" />" +
            "</group></tab></tabs></ribbon></customUI>";

        private Outlook.Application outlookApplication;

        public void OnConnection(object Application, ext_ConnectMode ConnectMode, object AddInInst, ref Array custom)
        {
            outlookApplication = (Outlook.Application)Application;
        }

        public void OnDisconnection(ext_DisconnectMode RemoveMode, ref Array custom)
        {
        }

        public void OnAddInsUpdate(ref Array custom)
        {
        }

        public void OnStartupComplete(ref Array custom)
        {
        }

        public void OnBeginShutdown(ref Array custom)
        {
        }

        /// <summary>
        /// Only the main window (the explorer) gets the buttons; mail windows get no ribbon part.
        /// </summary>
        public string GetCustomUI(string RibbonID)
        {
            return RibbonID == ExplorerRibbonId ? RibbonXml : null;
        }

        public void OnOpenPreview(IRibbonControl control)
        {
            using (var form = new PreviewForm(outlookApplication))
            {
                form.ShowDialog();
            }
        }

        public void OnOpenSettings(IRibbonControl control)
        {
            using (var form = new SettingsForm(outlookApplication))
            {
                form.ShowDialog();
            }
        }
    }
}
