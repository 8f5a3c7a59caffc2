// Stand-in host for machines without Outlook: it does Outlook's part for the add-in and no more.
// It creates the stand-in Outlook.Application and the add-in, connects it, shows one button per
// <button> of the main window's ribbon, calls the button's onAction method on a click, and
// disconnects the add-in when its window closes.
using System;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using BulkArchiveMailer.AddIn;
using Extensibility;
using Microsoft.Office.Core;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace OutlookHost
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();

            var outlook = new Outlook.ApplicationClass();
            var addIn = new Connect();
            Array custom = new object[0];
            addIn.OnConnection(outlook, ext_ConnectMode.ext_cm_Startup, addIn, ref custom);

            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(12) };
            string ribbon = ((IRibbonExtensibility)addIn).GetCustomUI("Microsoft.Outlook.Explorer");
            foreach (XElement element in XDocument.Parse(ribbon).Descendants().Where(e => e.Name.LocalName == "button"))
            {
                var control = new RibbonControl((string)element.Attribute("id"));
                string onAction = (string)element.Attribute("onAction");
                var button = new Button { Text = (string)element.Attribute("label"), AutoSize = true };
                button.Click += (sender, e) => addIn.GetType().GetMethod(onAction).Invoke(addIn, new object[] { control });
                buttons.Controls.Add(button);
            }

            var window = new Form { Text = "Outlook (stand-in) — " + outlook.MailboxFolder, Width = 640, Height = 160 };
            window.Controls.Add(buttons);
            window.FormClosed += (sender, e) => addIn.OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);
            Application.Run(window);
        }

        private sealed class RibbonControl : IRibbonControl
        {
            public RibbonControl(string id)
            {
                Id = id;
            }

            public string Id { get; }
        }
    }
}
