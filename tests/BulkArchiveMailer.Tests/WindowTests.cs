using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using BulkArchiveMailer.AddIn;
using BulkArchiveMailer.AddIn.UI;
using BulkArchiveMailer.Core;
using Extensibility;
using Microsoft.Office.Core;
using Xunit;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace BulkArchiveMailer.Tests
{
    public class WindowTests : TempFolders
    {
        private readonly Connect addIn = new Connect();

        public WindowTests()
        {
            Archive("user-01_ssh_access.7z");
            Archive("user-02_vpn.7z");
            Array custom = new object[0];
            addIn.OnConnection(new Outlook.ApplicationClass(), ext_ConnectMode.ext_cm_Startup, addIn, ref custom);
        }

        private void SaveArchiveFolder()
        {
            AppSettingsData settings = AppSettings.Load();
            settings.ArchiveFolder = ArchiveFolder;
            AppSettings.Save(settings);
        }

        /// <summary>
        /// Clicks the ribbon button that names <paramref name="onAction"/> in GetCustomUI, as Outlook
        /// does, while a timer hands each open window to <paramref name="step"/> until it returns true.
        /// </summary>
        private void ClickRibbonButton(string onAction, Func<Form, bool> step)
        {
            XElement button = XDocument.Parse(addIn.GetCustomUI("Microsoft.Outlook.Explorer")).Descendants()
                .Single(e => e.Name.LocalName == "button" && (string)e.Attribute("onAction") == onAction);
            DateTime deadline = DateTime.Now.AddSeconds(60);
            bool done = false;
            using (var timer = new Timer { Interval = 100 })
            {
                timer.Tick += (s, e) =>
                {
                    Form top = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible);
                    if (top != null && (DateTime.Now > deadline || (!done && step(top))))
                    {
                        done = true;
                        top.Close();
                    }
                };
                timer.Start();
                addIn.GetType().GetMethod((string)button.Attribute("onAction")).Invoke(addIn, new object[] { null });
            }
            Assert.True(done && DateTime.Now < deadline, "the windows did not get through their steps");
        }

        private static T Field<T>(Form form, string name)
        {
            return (T)form.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        [Fact]
        public void RibbonButtonOpensPreviewListingTheArchives()
        {
            string[] files = null;
            string summary = null;

            SaveArchiveFolder();
            ClickRibbonButton("OnOpenPreview", form =>
            {
                var grid = Field<DataGridView>(Assert.IsType<PreviewForm>(form), "grid");
                files = grid.Rows.Cast<DataGridViewRow>().Select(r => r.Cells["colFile"].Value + "|" + r.Cells["colStatus"].Value).ToArray();
                summary = Field<Label>(form, "lblSummary").Text;
                return true;
            });

            Assert.Equal(new[] { "user-01_ssh_access.7z|Готово", "user-02_vpn.7z|Пропущено" }, files);
            Assert.StartsWith("Готово: 1   Уже отправлено: 0   Ошибки: 0   Пропущено: 1", summary);
        }

        [Fact]
        public void SendFromPreviewSavesDraftAndSettingsStayShutMidRun()
        {
            bool sendClicked = false;
            bool settingsOpened = false;

            SaveArchiveFolder();
            ClickRibbonButton("OnOpenPreview", form =>
            {
                if (form is SettingsForm)
                {
                    settingsOpened = true;
                    form.Close();
                    return false;
                }
                if (!(form is PreviewForm))
                {
                    // The confirmation, then the totals.
                    form.DialogResult = DialogResult.Yes;
                    return false;
                }
                Label status = Field<Label>(form, "lblProgressStatus");
                if (!sendClicked)
                {
                    sendClicked = true;
                    // The user clicks «Настройки...» while a mail is being handled.
                    status.TextChanged += (s, e) =>
                    {
                        if (status.Text.StartsWith("Обработка"))
                        {
                            form.BeginInvoke((Action)(() => Field<Button>(form, "btnSettings").PerformClick()));
                        }
                    };
                    form.BeginInvoke((Action)(() => Field<Button>(form, "btnSend").PerformClick()));
                }
                return status.Text == "Готово.";
            });

            Assert.False(settingsOpened);
            Assert.Single(MailsIn("Drafts"));
            SendLogEntry logged = Assert.Single(new SendLogStore(Path.Combine(ArchiveFolder, "send-log.csv")).ReadAll());
            Assert.Equal("user-01", logged.Login);
            Assert.Equal("Draft", logged.Status);
        }

        [Fact]
        public void SettingsButtonOnFirstStartSavesTheArchiveFolder()
        {
            ClickRibbonButton("OnOpenSettings", form =>
            {
                Field<TextBox>(Assert.IsType<SettingsForm>(form), "txtArchiveFolder").Text = ArchiveFolder;
                Field<Button>(form, "btnSave").PerformClick();
                return true;
            });

            Assert.Equal(ArchiveFolder, AppSettings.Load().ArchiveFolder);
        }

        [Fact]
        public void SettingsOpenedFromPreviewSavesGeneralFieldsAndAddedTemplate()
        {
            bool settingsOpened = false;
            string vpnStatus = null;

            SaveArchiveFolder();
            ClickRibbonButton("OnOpenPreview", form =>
            {
                if (form is PreviewForm && !settingsOpened)
                {
                    settingsOpened = true;
                    form.BeginInvoke((Action)(() => Field<Button>(form, "btnSettings").PerformClick()));
                    return false;
                }
                if (form is SettingsForm)
                {
                    Field<TextBox>(form, "txtDomain").Text = "example.org";
                    Field<CheckBox>(form, "chkTestModeDefault").Checked = false;
                    Field<TabControl>(form, "tabControl").SelectedIndex = 1;
                    Field<Button>(form, "btnAddTemplate").PerformClick();
                    Field<TextBox>(form, "txtTplDisplayName").Text = "VPN";
                    Field<TextBox>(form, "txtTplFileSuffix").Text = " vpn ";
                    Field<TextBox>(form, "txtTplSubject").Text = "VPN {Login}";
                    Field<Button>(form, "btnSave").PerformClick();
                    return false;
                }
                // Back in the preview, rescanned with the saved settings.
                vpnStatus = Field<DataGridView>(form, "grid").Rows.Cast<DataGridViewRow>()
                    .Single(r => (string)r.Cells["colFile"].Value == "user-02_vpn.7z").Cells["colStatus"].Value as string;
                return true;
            });

            AppSettingsData saved = AppSettings.Load();
            Assert.Equal("example.org", saved.EmailDomain);
            Assert.False(saved.TestModeDefault);
            Assert.Equal(ArchiveFolder, saved.ArchiveFolder);
            Assert.Equal(new[] { "ssh_access", "config_update", "vpn" }, saved.Templates.Select(t => t.FileSuffix));
            Assert.Equal("VPN {Login}", saved.Templates[2].Subject);
            Assert.Equal("Готово", vpnStatus);
        }
    }
}
