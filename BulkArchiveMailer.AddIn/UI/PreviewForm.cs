/*
 * Shows the scanned send jobs from an archive folder in a grid inside Outlook. The user picks
 * which jobs to mail, then each one is sent through MailSender or saved as a draft, with one log
 * entry appended per mail. On load the form reads settings, resolves the signature HTML and runs a
 * scan; Rescan and Settings repeat parts of that sequence. RunScan creates the SendLogStore that
 * both the scanner and the send loop use, and it replaces the bound row list. Grid events keep row
 * colours and the summary counts in step with the rows, while sending runs synchronously on the UI
 * thread with Send, Rescan and Settings disabled.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using BulkArchiveMailer.Core;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace BulkArchiveMailer.AddIn.UI
{
    /// <summary>
    /// Lists one row per scanned send job. The user checks rows and then sends them, or saves them
    /// as drafts in test mode, logging each result.
    /// </summary>
    public class PreviewForm : Form
    {
        /// <summary>
        /// Used for signature auto-detection, for the settings dialog and for every MailSender, so
        /// one Outlook instance serves the whole window.
        /// </summary>
        private readonly Outlook.Application outlookApplication;
        /// <summary>
        /// Holds null until Load runs and is reassigned after the settings dialog; a failed reload
        /// keeps the previous object.
        /// </summary>
        private AppSettingsData settings = null!;
        /// <summary>
        /// Recreated by every RunScan so that it points at the current archive folder;
        /// btnSend_Click appends to whichever store the last scan created.
        /// </summary>
        private SendLogStore sendLog = null!;
        /// <summary>
        /// Null or empty shows the signature warning; the value is handed unchanged to MailSender.
        /// </summary>
        private string? signatureHtml;
        /// <summary>
        /// Replaced as a whole by each scan and bound to the grid, so code that keeps an older list
        /// would edit rows no longer shown.
        /// </summary>
        private BindingList<PreviewRow> rows = null!;

        private IContainer? components = null;
        private Label lblPasswordReminder = null!;
        private Label lblSignatureWarning = null!;
        private DataGridView grid = null!;
        /// <summary>
        /// Bound to PreviewRow.IsChecked, and the only column the user can edit.
        /// </summary>
        private DataGridViewCheckBoxColumn colSelect = null!;
        private DataGridViewTextBoxColumn colLogin = null!;
        private DataGridViewTextBoxColumn colEmail = null!;
        private DataGridViewTextBoxColumn colKind = null!;
        private DataGridViewTextBoxColumn colFile = null!;
        private DataGridViewTextBoxColumn colStatus = null!;
        private DataGridViewTextBoxColumn colComment = null!;
        private Label lblSummary = null!;
        private CheckBox chkTestMode = null!;
        private Button btnCheckAllReady = null!;
        private Button btnUncheckAll = null!;
        private Button btnRescan = null!;
        private Button btnSettings = null!;
        private ProgressBar progressSend = null!;
        private Label lblProgressStatus = null!;
        private Button btnSend = null!;
        private Button btnClose = null!;

        public PreviewForm(Outlook.Application outlookApplication)
        {
            InitializeComponent();
            this.outlookApplication = outlookApplication ?? throw new ArgumentNullException(nameof(outlookApplication));
            // Reading settings, showing error boxes and scanning are deferred to Load, so they run
            // when the form is first shown rather than during construction.
            Load += PreviewForm_Load;
        }

        /// <summary>
        /// Settings come first because the test-mode default, the signature path and the archive
        /// folder all depend on them; a read failure closes the window before anything else runs.
        /// </summary>
        private void PreviewForm_Load(object? sender, EventArgs e)
        {
            try
            {
                settings = AppSettings.Load();
            }
            catch (Exception ex)
            {
                // Concatenating the exception shows its full ToString text, including type and
                // stack trace, not just the message.
                MessageBox.Show(this, "Не удалось прочитать настройки: " + ex, "BulkArchiveMailer",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
                return;
            }

            // Applied only here, so reopening Settings later does not reset the checkbox.
            chkTestMode.Checked = settings.TestModeDefault;

            signatureHtml = ResolveSignatureHtml();
            lblSignatureWarning.Visible = string.IsNullOrEmpty(signatureHtml);

            RunScan();
        }

        /// <summary>
        /// Returns the configured signature file's HTML when a path is set, otherwise whatever
        /// auto-detection through Outlook finds.
        /// </summary>
        private string? ResolveSignatureHtml()
        {
            try
            {
                // An explicit path that does not exist gives null without falling back to
                // auto-detection. Any exception also gives null, which shows the warning, and mail
                // then goes out without a signature.
                if (!string.IsNullOrWhiteSpace(settings.SignatureHtmlPath))
                {
                    return File.Exists(settings.SignatureHtmlPath)
                        ? SignatureReader.ReadSignatureHtml(settings.SignatureHtmlPath)
                        : null;
                }
                return SignatureReader.TryAutoDetectSignatureHtml(outlookApplication);
            }
            catch
            {
                return null;
            }
        }

        private void RunScan()
        {
            if (string.IsNullOrWhiteSpace(settings.ArchiveFolder) || !Directory.Exists(settings.ArchiveFolder))
            {
                MessageBox.Show(this, "Папка с архивами не настроена или не существует:\n" + settings.ArchiveFolder,
                    "BulkArchiveMailer", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Also runs on Rescan and after Settings, so a folder that disappears closes the
                // window.
                Close();
                return;
            }

            // The log sits inside the archive folder, so each folder keeps its own history, and
            // the scanner reads it on every scan.
            string logPath = Path.Combine(settings.ArchiveFolder, "send-log.csv");
            sendLog = new SendLogStore(logPath);
            // The templates and the e-mail domain from settings go to the scanner together with
            // the log, and it builds one job per row from them.
            List<MailTemplateDefinition> templates = settings.ToTemplateList();

            ScanResult scan = ArchiveScanner.Scan(settings.ArchiveFolder, settings.EmailDomain, templates, sendLog);
            // Replaces every row. Check marks and result texts from an earlier send are lost on a
            // rescan.
            rows = new BindingList<PreviewRow>(scan.AllRows.Select(job => new PreviewRow(job)).ToList());
            // Assigning DataSource raises DataBindingComplete, which styles the rows; since
            // AutoGenerateColumns is off, only the seven designed columns appear, matched to
            // PreviewRow properties by DataPropertyName.
            grid.DataSource = rows;

            UpdateSummaryLabel();
        }

        /// <summary>
        /// Colours follow Job.Status from the scan; Ready rows and any other status take the
        /// default branch.
        /// </summary>
        private void ApplyRowStyles()
        {
            foreach (DataGridViewRow row in grid.Rows)
            {
                PreviewRow? item = row.DataBoundItem as PreviewRow;
                if (item == null) continue;

                // Set per cell after binding, because the grid rows exist only then.
                // Non-selectable rows cannot be checked by clicking.
                row.Cells[colSelect.Index].ReadOnly = !item.Job.IsSelectable;

                switch (item.Job.Status)
                {
                    case SendStatus.Error:
                        row.DefaultCellStyle.BackColor = Color.MistyRose;
                        break;
                    case SendStatus.Skipped:
                        row.DefaultCellStyle.BackColor = Color.WhiteSmoke;
                        row.DefaultCellStyle.ForeColor = Color.Gray;
                        break;
                    case SendStatus.AlreadySent:
                        row.DefaultCellStyle.BackColor = Color.LightYellow;
                        break;
                    default:
                        // Resets both colours. Error and AlreadySent set only BackColor, so
                        // ForeColor must come from here for those rows.
                        row.DefaultCellStyle.BackColor = grid.DefaultCellStyle.BackColor;
                        row.DefaultCellStyle.ForeColor = grid.DefaultCellStyle.ForeColor;
                        break;
                }
            }
        }

        /// <summary>
        /// For example, with 6 Ready, 2 AlreadySent, 1 Error and 1 Skipped rows after a fresh scan,
        /// the label shows 6/2/1/1 and 6 checked, since only Ready rows start checked.
        /// </summary>
        private void UpdateSummaryLabel()
        {
            // rows is still null until the first scan completes, and grid events can arrive before
            // that.
            if (rows == null) return;
            int ready = rows.Count(r => r.Job.Status == SendStatus.Ready);
            int already = rows.Count(r => r.Job.Status == SendStatus.AlreadySent);
            int errors = rows.Count(r => r.Job.Status == SendStatus.Error);
            int skipped = rows.Count(r => r.Job.Status == SendStatus.Skipped);
            int checkedCount = rows.Count(r => r.IsChecked);
            lblSummary.Text = string.Format(
                "Готово: {0}   Уже отправлено: {1}   Ошибки: {2}   Пропущено: {3}   |   Отмечено к отправке: {4}",
                ready, already, errors, skipped, checkedCount);
        }

        /// <summary>
        /// Fires after every rebinding, so styles are reapplied to the new grid rows each scan.
        /// </summary>
        private void grid_DataBindingComplete(object? sender, DataGridViewBindingCompleteEventArgs e)
        {
            ApplyRowStyles();
            UpdateSummaryLabel();
        }

        private void grid_CurrentCellDirtyStateChanged(object? sender, EventArgs e)
        {
            if (grid.IsCurrentCellDirty && grid.CurrentCell is DataGridViewCheckBoxCell)
            {
                // Commits a checkbox edit at once so CellValueChanged fires on the click itself
                // rather than when the cell loses focus; without it the summary count lags one
                // click behind.
                grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
            }
        }

        /// <summary>
        /// Only checkbox edits reach here in practice, since every other column is read-only.
        /// </summary>
        private void grid_CellValueChanged(object? sender, DataGridViewCellEventArgs e)
        {
            UpdateSummaryLabel();
        }

        /// <summary>
        /// Rescans with the current settings and signature; neither is reloaded.
        /// </summary>
        private void btnRescan_Click(object? sender, EventArgs e)
        {
            RunScan();
        }

        private void btnSettings_Click(object? sender, EventArgs e)
        {
            using (var dialog = new SettingsForm(outlookApplication))
            {
                dialog.ShowDialog(this);
            }

            // Reloaded whatever the dialog returned. On a read failure the old settings and rows
            // stay in place.
            try
            {
                settings = AppSettings.Load();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Не удалось прочитать настройки: " + ex, "BulkArchiveMailer",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // The signature is resolved again because the dialog may have changed its path.
            signatureHtml = ResolveSignatureHtml();
            lblSignatureWarning.Visible = string.IsNullOrEmpty(signatureHtml);
            RunScan();
        }

        /// <summary>
        /// Rows that are not selectable keep whatever check state they had; the send filter ignores
        /// them anyway.
        /// </summary>
        private void btnCheckAllReady_Click(object? sender, EventArgs e)
        {
            foreach (PreviewRow row in rows)
            {
                if (row.Job.IsSelectable) row.IsChecked = true;
            }
            // PreviewRow raises no change notifications, so the grid must be refreshed by hand
            // after its properties are set in code.
            grid.Refresh();
            UpdateSummaryLabel();
        }

        /// <summary>
        /// Clears every row, selectable or not.
        /// </summary>
        private void btnUncheckAll_Click(object? sender, EventArgs e)
        {
            foreach (PreviewRow row in rows)
            {
                row.IsChecked = false;
            }
            grid.Refresh();
            UpdateSummaryLabel();
        }

        /// <summary>
        /// Also reached through Escape, because this button is the form's CancelButton.
        /// </summary>
        private void btnClose_Click(object? sender, EventArgs e)
        {
            Close();
        }

        private void btnSend_Click(object? sender, EventArgs e)
        {
            // Checks IsSelectable again so that only rows the scanner marked as selectable are
            // sent, whatever the checkbox holds.
            List<PreviewRow> selected = rows.Where(r => r.IsChecked && r.Job.IsSelectable).ToList();
            if (selected.Count == 0)
            {
                MessageBox.Show(this, "Не выбрано ни одной строки для отправки.", "BulkArchiveMailer",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Read once before the loop. Toggling the checkbox during a run does not change the
            // mode of the remaining mails.
            bool testMode = chkTestMode.Checked;
            // The count in the prompt is the filtered selection, so rows checked but not
            // selectable are not included.
            string confirmText = testMode
                ? string.Format("Сохранить {0} писем в Черновики (тестовый режим, реальная отправка НЕ произойдёт)?", selected.Count)
                : string.Format("Отправить {0} писем? Это реальная отправка получателям.", selected.Count);
            if (MessageBox.Show(this, confirmText, "Подтверждение", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return;
            }

            btnSend.Enabled = false;
            btnRescan.Enabled = false;
            btnSettings.Enabled = false;
            progressSend.Minimum = 0;
            // Value is increased only for rows whose log write succeeded, so after a log failure
            // the bar ends short of full.
            progressSend.Maximum = selected.Count;
            progressSend.Value = 0;

            // One sender serves the whole run, using the signature and From account resolved
            // before the loop.
            var mailSender = new MailSender(outlookApplication, signatureHtml, settings.FromAccountSmtpAddress);
            int okCount = 0;
            int failCount = 0;

            foreach (PreviewRow row in selected)
            {
                lblProgressStatus.Text = "Обработка: " + row.Job.Email + " (" + row.Job.KindDisplay + ")...";
                // Lets the status label repaint during this synchronous loop. It also processes
                // queued clicks, so Send, Rescan and Settings are disabled above: a second send, or a
                // rescan replacing the row list and the log mid-loop, could otherwise run.
                Application.DoEvents();

                MailSendOutcome outcome = mailSender.SendOne(row.Job, testMode);

                try
                {
                    // One log entry per mail, written right after it is handled, so stopping
                    // midway still leaves a record of every mail already processed. Test mode logs
                    // "Draft", not "Sent".
                    sendLog.Append(new SendLogEntry
                    {
                        TimestampUtc = DateTime.UtcNow,
                        Login = row.Job.Login,
                        Email = row.Job.Email,
                        Kind = row.Job.Kind ?? "",
                        ArchivePath = row.Job.ArchivePath ?? "",
                        FileSha256 = row.Job.FileSha256 ?? "",
                        Status = outcome.Success ? (testMode ? SendLogStatus.Draft : SendLogStatus.Sent) : SendLogStatus.Failed,
                        Error = outcome.Success ? "" : outcome.ErrorMessage
                    });
                }
                catch (Exception ex)
                {
                    // A row whose log write fails is counted in neither okCount nor failCount, so
                    // the final totals can add up to less than the selected count.
                    row.ResultText = (outcome.Success ? "Отправлено, но" : "Ошибка отправки, и")
                        + " не удалось записать в журнал: " + ex.Message;
                    row.IsChecked = false;
                    grid.Refresh();
                    continue;
                }

                if (outcome.Success)
                {
                    okCount++;
                    row.ResultText = testMode ? "Сохранено в Черновики" : "Отправлено";
                }
                else
                {
                    failCount++;
                    row.ResultText = "Ошибка: " + outcome.ErrorMessage;
                }
                // Processed rows are unchecked whether they succeeded or not, so a repeated Send
                // picks up only untouched rows; a failed row must be checked again by hand to
                // retry.
                row.IsChecked = false;
                progressSend.Value++;
                grid.Refresh();
            }

            btnSend.Enabled = true;
            btnRescan.Enabled = true;
            btnSettings.Enabled = true;
            lblProgressStatus.Text = "Готово.";
            // Refreshed because the checked count dropped by one for each processed row.
            UpdateSummaryLabel();
            // Shows the log path of the store created by the last scan, the file every entry above
            // went to.
            MessageBox.Show(this,
                string.Format("Отправлено/сохранено: {0}\nОшибок: {1}\n\nЖурнал: {2}", okCount, failCount, sendLog.CsvPath),
                "Массовая рассылка — итог",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }

        /// <summary>
        /// Child controls added to Controls are released by base.Dispose; components covers only
        /// non-control components, and when it is null only the base call runs.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the layout: two warning labels on top, the grid anchored on all sides so it grows
        /// with the window, and controls anchored to the bottom. The grid runs in full-row,
        /// single-selection mode with EditOnEnter, so one click on a checkbox enters edit mode and
        /// the dirty-state handler commits it at once. Every column is not sortable, so row order
        /// stays as the scanner produced it.
        /// </summary>
        private void InitializeComponent()
        {
            this.lblPasswordReminder = new System.Windows.Forms.Label();
            this.lblSignatureWarning = new System.Windows.Forms.Label();
            this.grid = new System.Windows.Forms.DataGridView();
            this.colSelect = new System.Windows.Forms.DataGridViewCheckBoxColumn();
            this.colLogin = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colEmail = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colKind = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colFile = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colStatus = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colComment = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.lblSummary = new System.Windows.Forms.Label();
            this.chkTestMode = new System.Windows.Forms.CheckBox();
            this.btnCheckAllReady = new System.Windows.Forms.Button();
            this.btnUncheckAll = new System.Windows.Forms.Button();
            this.btnRescan = new System.Windows.Forms.Button();
            this.btnSettings = new System.Windows.Forms.Button();
            this.progressSend = new System.Windows.Forms.ProgressBar();
            this.lblProgressStatus = new System.Windows.Forms.Label();
            this.btnSend = new System.Windows.Forms.Button();
            this.btnClose = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.grid)).BeginInit();
            this.SuspendLayout();
            //
            // lblPasswordReminder
            //
            this.lblPasswordReminder.Location = new System.Drawing.Point(12, 10);
            this.lblPasswordReminder.Size = new System.Drawing.Size(1018, 20);
            this.lblPasswordReminder.Text = "Напоминание: пароль от архивов сообщается получателям отдельно (вручную, не через это письмо и не через этот инструмент).";
            this.lblPasswordReminder.ForeColor = System.Drawing.Color.DarkRed;
            this.lblPasswordReminder.Font = new System.Drawing.Font(this.lblPasswordReminder.Font, System.Drawing.FontStyle.Bold);
            this.lblPasswordReminder.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left);
            //
            // lblSignatureWarning
            //
            this.lblSignatureWarning.Location = new System.Drawing.Point(12, 32);
            this.lblSignatureWarning.Size = new System.Drawing.Size(1018, 20);
            this.lblSignatureWarning.Text = "Подпись не найдена — письма будут отправлены без подписи. Настройте .htm-файл вручную в Настройках.";
            this.lblSignatureWarning.ForeColor = System.Drawing.Color.DarkOrange;
            this.lblSignatureWarning.Visible = false;
            this.lblSignatureWarning.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left);
            //
            // grid
            //
            this.grid.Location = new System.Drawing.Point(12, 58);
            this.grid.Size = new System.Drawing.Size(1018, 420);
            this.grid.Anchor = (((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right);
            this.grid.AllowUserToAddRows = false;
            this.grid.AllowUserToDeleteRows = false;
            this.grid.AllowUserToResizeRows = false;
            this.grid.RowHeadersVisible = false;
            this.grid.AutoGenerateColumns = false;
            this.grid.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this.grid.MultiSelect = false;
            this.grid.EditMode = System.Windows.Forms.DataGridViewEditMode.EditOnEnter;
            this.grid.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
                this.colSelect,
                this.colLogin,
                this.colEmail,
                this.colKind,
                this.colFile,
                this.colStatus,
                this.colComment});
            this.grid.CurrentCellDirtyStateChanged += new System.EventHandler(this.grid_CurrentCellDirtyStateChanged);
            this.grid.CellValueChanged += new System.Windows.Forms.DataGridViewCellEventHandler(this.grid_CellValueChanged);
            this.grid.DataBindingComplete += new System.Windows.Forms.DataGridViewBindingCompleteEventHandler(this.grid_DataBindingComplete);
            //
            // colSelect
            //
            this.colSelect.Name = "colSelect";
            this.colSelect.HeaderText = "Отправить";
            this.colSelect.DataPropertyName = "IsChecked";
            this.colSelect.Width = 70;
            this.colSelect.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            //
            // colLogin
            //
            this.colLogin.Name = "colLogin";
            this.colLogin.HeaderText = "Логин";
            this.colLogin.DataPropertyName = "Login";
            this.colLogin.ReadOnly = true;
            this.colLogin.Width = 100;
            this.colLogin.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            //
            // colEmail
            //
            this.colEmail.Name = "colEmail";
            this.colEmail.HeaderText = "Получатель";
            this.colEmail.DataPropertyName = "Email";
            this.colEmail.ReadOnly = true;
            this.colEmail.Width = 190;
            this.colEmail.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            //
            // colKind
            //
            this.colKind.Name = "colKind";
            this.colKind.HeaderText = "Вид архива";
            this.colKind.DataPropertyName = "KindDisplay";
            this.colKind.ReadOnly = true;
            this.colKind.Width = 170;
            this.colKind.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            //
            // colFile
            //
            this.colFile.Name = "colFile";
            this.colFile.HeaderText = "Файл";
            this.colFile.DataPropertyName = "FileName";
            this.colFile.ReadOnly = true;
            this.colFile.Width = 190;
            this.colFile.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            //
            // colStatus
            //
            this.colStatus.Name = "colStatus";
            this.colStatus.HeaderText = "Статус";
            this.colStatus.DataPropertyName = "StatusDisplay";
            this.colStatus.ReadOnly = true;
            this.colStatus.Width = 120;
            this.colStatus.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            //
            // colComment
            //
            this.colComment.Name = "colComment";
            this.colComment.HeaderText = "Комментарий";
            this.colComment.DataPropertyName = "Comment";
            this.colComment.ReadOnly = true;
            this.colComment.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this.colComment.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            //
            // lblSummary
            //
            this.lblSummary.Location = new System.Drawing.Point(12, 486);
            this.lblSummary.Size = new System.Drawing.Size(500, 20);
            this.lblSummary.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left);
            //
            // chkTestMode
            //
            this.chkTestMode.Location = new System.Drawing.Point(12, 510);
            this.chkTestMode.Size = new System.Drawing.Size(360, 24);
            this.chkTestMode.Text = "Тестовый режим (сохранять в Черновики, не отправлять)";
            this.chkTestMode.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left);
            this.chkTestMode.UseVisualStyleBackColor = true;
            //
            // btnRescan
            //
            this.btnRescan.Location = new System.Drawing.Point(12, 540);
            this.btnRescan.Size = new System.Drawing.Size(110, 27);
            this.btnRescan.Text = "Пересканировать";
            this.btnRescan.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left);
            this.btnRescan.UseVisualStyleBackColor = true;
            this.btnRescan.Click += new System.EventHandler(this.btnRescan_Click);
            //
            // btnCheckAllReady
            //
            this.btnCheckAllReady.Location = new System.Drawing.Point(130, 540);
            this.btnCheckAllReady.Size = new System.Drawing.Size(150, 27);
            this.btnCheckAllReady.Text = "Отметить все готовые";
            this.btnCheckAllReady.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left);
            this.btnCheckAllReady.UseVisualStyleBackColor = true;
            this.btnCheckAllReady.Click += new System.EventHandler(this.btnCheckAllReady_Click);
            //
            // btnUncheckAll
            //
            this.btnUncheckAll.Location = new System.Drawing.Point(288, 540);
            this.btnUncheckAll.Size = new System.Drawing.Size(120, 27);
            this.btnUncheckAll.Text = "Снять все отметки";
            this.btnUncheckAll.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left);
            this.btnUncheckAll.UseVisualStyleBackColor = true;
            this.btnUncheckAll.Click += new System.EventHandler(this.btnUncheckAll_Click);
            //
            // btnSettings
            //
            this.btnSettings.Location = new System.Drawing.Point(416, 540);
            this.btnSettings.Size = new System.Drawing.Size(110, 27);
            this.btnSettings.Text = "Настройки...";
            this.btnSettings.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left);
            this.btnSettings.UseVisualStyleBackColor = true;
            this.btnSettings.Click += new System.EventHandler(this.btnSettings_Click);
            //
            // progressSend
            //
            this.progressSend.Location = new System.Drawing.Point(548, 543);
            this.progressSend.Size = new System.Drawing.Size(300, 20);
            this.progressSend.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left);
            //
            // lblProgressStatus
            //
            this.lblProgressStatus.Location = new System.Drawing.Point(548, 565);
            this.lblProgressStatus.Size = new System.Drawing.Size(482, 20);
            this.lblProgressStatus.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left);
            //
            // btnClose
            //
            this.btnClose.Location = new System.Drawing.Point(838, 540);
            this.btnClose.Size = new System.Drawing.Size(90, 30);
            this.btnClose.Text = "Закрыть";
            this.btnClose.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right);
            this.btnClose.UseVisualStyleBackColor = true;
            this.btnClose.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnClose.Click += new System.EventHandler(this.btnClose_Click);
            //
            // btnSend
            //
            this.btnSend.Location = new System.Drawing.Point(934, 540);
            this.btnSend.Size = new System.Drawing.Size(96, 30);
            this.btnSend.Text = "Отправить";
            this.btnSend.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right);
            this.btnSend.Font = new System.Drawing.Font(this.btnSend.Font, System.Drawing.FontStyle.Bold);
            this.btnSend.UseVisualStyleBackColor = true;
            this.btnSend.Click += new System.EventHandler(this.btnSend_Click);
            //
            // PreviewForm
            //
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1042, 582);
            this.MinimumSize = new System.Drawing.Size(878, 420);
            this.Controls.Add(this.lblPasswordReminder);
            this.Controls.Add(this.lblSignatureWarning);
            this.Controls.Add(this.grid);
            this.Controls.Add(this.lblSummary);
            this.Controls.Add(this.chkTestMode);
            this.Controls.Add(this.btnRescan);
            this.Controls.Add(this.btnCheckAllReady);
            this.Controls.Add(this.btnUncheckAll);
            this.Controls.Add(this.btnSettings);
            this.Controls.Add(this.progressSend);
            this.Controls.Add(this.lblProgressStatus);
            this.Controls.Add(this.btnClose);
            this.Controls.Add(this.btnSend);
            this.Text = "BulkArchiveMailer — предпросмотр и рассылка";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Sizable;
            this.MaximizeBox = true;
            this.CancelButton = this.btnClose;
            ((System.ComponentModel.ISupportInitialize)(this.grid)).EndInit();
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Binding wrapper around a SendJob. It adds the check state and the result text for this
        /// session.
        /// </summary>
        private sealed class PreviewRow
        {
            public PreviewRow(SendJob job)
            {
                Job = job;
                // Only Ready rows start checked. AlreadySent, Error and Skipped rows must be
                // checked by hand, where allowed.
                IsChecked = job.Status == SendStatus.Ready;
                ResultText = "";
            }

            /// <summary>
            /// The scanner's job record; every displayed column except the checkbox and the comment
            /// reads straight through it.
            /// </summary>
            public SendJob Job { get; }
            /// <summary>
            /// Written both by the grid binding and by code; code changes need grid.Refresh because
            /// no change notification is raised.
            /// </summary>
            public bool IsChecked { get; set; }
            /// <summary>
            /// Empty until the send loop stores an outcome for this row, and kept until the next
            /// scan creates new rows.
            /// </summary>
            public string ResultText { get; set; }

            /// <summary>
            /// Pass-through properties exist so that the read-only columns can bind by name to the
            /// same object as the checkbox.
            /// </summary>
            public string Login => Job.Login;
            public string Email => Job.Email;
            public string KindDisplay => Job.KindDisplay;
            public string FileName => Job.FileName;
            public string StatusDisplay => ToRussian(Job.Status);
            /// <summary>
            /// A result from this session takes priority over the scanner's error text.
            /// </summary>
            public string Comment => !string.IsNullOrEmpty(ResultText) ? ResultText : (Job.ErrorMessage ?? "");

            /// <summary>
            /// Maps the four known statuses to their display labels; any other value falls back to
            /// the enum name.
            /// </summary>
            private static string ToRussian(SendStatus status)
            {
                switch (status)
                {
                    case SendStatus.Ready: return "Готово";
                    case SendStatus.AlreadySent: return "Уже отправлено";
                    case SendStatus.Error: return "Ошибка";
                    case SendStatus.Skipped: return "Пропущено";
                    default: return status.ToString();
                }
            }
        }
    }
}
