/*
 * Shows a modal dialog where the user edits the add-in's settings: general options on one tab and
 * a list of mail templates on the other. Nothing reaches the config file until Save. On Load,
 * AppSettings.Load fills the controls, and the templates go into an in-memory working list. The
 * list box and the right-hand editor stay in step through a remembered index kept in the list box
 * Tag. LoadSelectedTemplateIntoEditor sets that index, SyncEditorToSelectedTemplate writes the
 * fields back through it, and suppressSelectionSync stops programmatic selection changes from
 * running that pair mid-rebuild. Save checks the domain, folder, suffixes and login regexes, then
 * builds a new AppSettingsData and calls AppSettings.Save.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using BulkArchiveMailer.Core;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace BulkArchiveMailer.AddIn.UI
{
    /// <summary>
    /// Modal settings form for BulkArchiveMailer: shared input folder with archives produced by
    /// <c>ssh-access-tui</c>, email domain, signature path, test-mode default, sender account, and the list
    /// of message templates (each with its own archive file suffix and optional login filter).
    /// All controls are created in code — <see cref="InitializeComponent"/>
    /// lays out a fixed column-based layout.
    /// </summary>
    public class SettingsForm : Form
    {
        /// <summary>
        /// May be null; then the account combo offers only the default entry, and the auto-detect
        /// signature button shows a warning instead of querying Outlook.
        /// </summary>
        private readonly Outlook.Application outlookApplication;

        /// <summary>
        /// List of templates currently being edited — written to the settings only when the
        /// user hits Save, so a discarded edit never changes the config file.
        /// <see cref="AppSettingsData.ToTemplateList"/>/<see cref="AppSettingsData.SetTemplates"/>
        /// produce/replace the list.
        /// </summary>
        private List<MailTemplateDefinition> templates = new List<MailTemplateDefinition>();

        /// <summary>
        /// Guard against re-entrancy of the templates-list selection handler.
        /// Populating the ListBox fires <c>SelectedIndexChanged</c>, which would ordinarily load
        /// the selected template into the editor — but during a repopulate the item/selection
        /// indices are transient, so the flag blocks nested loads until the programmatic
        /// selection change is finished and the explicit load below runs once.
        /// </summary>
        private bool suppressSelectionSync;

        /// <summary>Label used in the sender-account combo for the "follow Outlook default" option.</summary>
        private const string DefaultAccountLabel = "(по умолчанию Outlook)";

        private System.ComponentModel.IContainer components;

        /// <summary>
        /// All controls below are created and positioned in InitializeComponent; tabGeneral holds
        /// the shared options and tabTemplates holds the template list plus its editor.
        /// </summary>
        private TabControl tabControl;
        private TabPage tabGeneral;
        private TabPage tabTemplates;
        private Label lblArchiveFolder;
        private TextBox txtArchiveFolder;
        private Button btnBrowseFolder;
        private Label lblDomain;
        private TextBox txtDomain;
        private Label lblSignaturePath;
        private TextBox txtSignaturePath;
        private Button btnBrowseSignature;
        private Button btnAutoDetectSignature;
        private CheckBox chkTestModeDefault;
        private Label lblFromAccount;
        private ComboBox cboFromAccount;
        private Panel pnlTemplateList;
        private Panel pnlTemplateButtons;
        private ListBox lstTemplates;
        private Button btnAddTemplate;
        private Button btnRemoveTemplate;
        private Label lblTplDisplayName;
        private TextBox txtTplDisplayName;
        private Label lblTplFileSuffix;
        private TextBox txtTplFileSuffix;
        private Label lblTplFileSuffixHint;
        private Label lblTplLoginPattern;
        private TextBox txtTplLoginPattern;
        private Label lblTplLoginPatternHint;
        private Label lblTplSubject;
        private TextBox txtTplSubject;
        private Label lblTplBody;
        private TextBox txtTplBody;
        private Label lblTplHint;
        private Button btnSave;
        private Button btnCancel;
        private Button btnResetDefaults;

        /// <summary>
        /// <paramref name="outlookApplication"/> is used to enumerate sender accounts for the
        /// "send from" combo box — only the "default" option is offered when it is null.
        /// </summary>
        public SettingsForm(Outlook.Application outlookApplication)
        {
            // Controls must exist before anything touches them, so layout comes first; settings
            // are read in the Load handler when the form is about to be shown, not here in the
            // constructor.
            InitializeComponent();
            this.outlookApplication = outlookApplication;
            Load += SettingsForm_Load;
        }

        private void SettingsForm_Load(object sender, EventArgs e)
        {
            AppSettingsData current;
            try
            {
                // Any failure reading or parsing the file lands in the catch below instead of
                // aborting the dialog.
                current = AppSettings.Load();
            }
            catch (Exception ex)
            {
                // config.json could not be read — tell the user and fall back to a blank form;
                // saving the form then rewrites the config.json file.
                MessageBox.Show(
                    "Не удалось прочитать config.json (" + AppSettings.ConfigFilePath + "):\n" + ex + "\n\nБудут показаны пустые настройки — сохранение перезапишет файл заново.",
                    "BulkArchiveMailer",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                // A fresh object is used as-is; PopulateFrom's null-coalescing keeps null string
                // properties from reaching the text boxes.
                current = new AppSettingsData();
            }

            // One path fills the form both for a loaded and a blank settings object.
            PopulateFrom(current);
        }

        private void PopulateFrom(AppSettingsData settings)
        {
            // Null strings are shown as empty text, so Save later writes empty strings rather than
            // nulls.
            txtArchiveFolder.Text = settings.ArchiveFolder ?? "";
            txtDomain.Text = settings.EmailDomain ?? "";
            txtSignaturePath.Text = settings.SignatureHtmlPath ?? "";
            chkTestModeDefault.Checked = settings.TestModeDefault;
            // An empty saved address makes the combo fall back to its first, default entry.
            PopulateFromAccountCombo(settings.FromAccountSmtpAddress ?? "");

            // Replaces the working list outright; PopulateTemplateList then reloads the editor and
            // its remembered index for the new list.
            templates = settings.ToTemplateList();
            PopulateTemplateList(selectFirst: true);
        }

        /// <summary>
        /// Builds the "send from" combo box: item 0 is the "follow Outlook default" option, and —
        /// when an Outlook session is available — the remaining items are the profile's sender
        /// accounts (<see cref="OutlookAccounts.ListAccounts"/>), each labeled as "display name
        /// &lt;smtp-address&gt;". <paramref name="savedSmtpAddress"/> (from settings) pre-selects
        /// the matching account; empty or unmatched selects the default option.
        /// </summary>
        private void PopulateFromAccountCombo(string savedSmtpAddress)
        {
            // Clearing first keeps repeated calls from stacking duplicate entries.
            cboFromAccount.Items.Clear();

            // The empty SmtpAddress on this entry is what Save stores to mean "use Outlook's
            // default account".
            cboFromAccount.Items.Add(new FromAccountItem { Label = DefaultAccountLabel, SmtpAddress = "" });

            if (outlookApplication != null)
            {
                foreach (OutlookAccountInfo account in OutlookAccounts.ListAccounts(outlookApplication))
                {
                    // Accounts without an SMTP address are labeled by display name alone and carry
                    // an empty address, so they can never be matched by a saved address.
                    string label =
                        string.IsNullOrEmpty(account.SmtpAddress)
                            ? account.DisplayName
                            : account.DisplayName + " <" + account.SmtpAddress + ">";
                    cboFromAccount.Items.Add(new FromAccountItem { Label = label, SmtpAddress = account.SmtpAddress });
                }
            }

            // Index 0 is the default entry, used when nothing is saved or no account matches.
            int selectedIndex = 0;
            if (!string.IsNullOrEmpty(savedSmtpAddress))
            {
                // First case-insensitive match wins; the default entry is skipped in effect
                // because a non-empty saved address never equals its empty SmtpAddress.
                for (int i = 0; i < cboFromAccount.Items.Count; i++)
                {
                    FromAccountItem item = (FromAccountItem)cboFromAccount.Items[i];
                    if (string.Equals(item.SmtpAddress, savedSmtpAddress, StringComparison.OrdinalIgnoreCase))
                    {
                        selectedIndex = i;
                        break;
                    }
                }
            }

            // If the saved account is no longer in the profile, the default entry is selected, and
            // pressing Save then stores an empty address.
            cboFromAccount.SelectedIndex = selectedIndex;
        }

        /// <summary>
        /// Rebuilds the list box rows from <see cref="templates"/> (titles may have changed)
        /// and selects an appropriate row: the first one when <paramref name="selectFirst"/>,
        /// otherwise the current selection clamped to the new list range.
        /// </summary>
        private void PopulateTemplateList(bool selectFirst)
        {
            // Clearing and refilling the items raises selection changes whose indices are
            // transient, so the handler must ignore them.
            suppressSelectionSync = true;
            try
            {
                lstTemplates.Items.Clear();
                foreach (MailTemplateDefinition t in templates)
                {
                    lstTemplates.Items.Add(TemplateListLabel(t));
                }

                // With no templates the selection stays at -1, and the load below clears and
                // disables the editor.
                if (lstTemplates.Items.Count > 0)
                {
                    // With selectFirst, row 0 is chosen; the explicit load after the finally block
                    // then fills the editor from it.
                    lstTemplates.SelectedIndex = selectFirst
                        ? 0
                        : Math.Min(lstTemplates.Items.Count - 1, lstTemplates.SelectedIndex);
                }
            }
            finally
            {
                // Reset in finally so an exception while filling the list cannot leave selection
                // handling switched off for good.
                suppressSelectionSync = false;
            }

            // Runs once with the final selection and sets the Tag; it does not commit the editor
            // first, so callers that must keep pending edits call SyncEditorToSelectedTemplate
            // beforehand, as btnAddTemplate_Click does.
            LoadSelectedTemplateIntoEditor();
        }

        private static string TemplateListLabel(MailTemplateDefinition t)
        {
            // A null, empty or whitespace-only title gets a placeholder caption so the row is
            // never blank.
            return string.IsNullOrWhiteSpace(t.DisplayName) ? "(без названия)" : t.DisplayName;
        }

        /// <summary>
        /// Refreshes the edited list row's caption from <see cref="templates"/> (its title
        /// may have just been edited).
        /// The edited index is stored in the list box Tag by
        /// <see cref="LoadSelectedTemplateIntoEditor"/>, so this is valid even when the list
        /// selection itself is transient or cleared (e.g. mid-remove).
        /// </summary>
        private void RefreshEditedTemplateLabel()
        {
            // A null or non-int Tag counts as "no template being edited".
            int index = lstTemplates.Tag is int taggedIndex ? taggedIndex : -1;
            if (index < 0 || index >= templates.Count)
            {
                return;
            }

            // Any selection event raised while the row is replaced is ignored, so no sync/load
            // pair runs on the edited template mid-update.
            suppressSelectionSync = true;
            try
            {
                // Only the caption changes; the row count and positions still match templates
                // index for index.
                lstTemplates.Items[index] = TemplateListLabel(templates[index]);
            }
            finally
            {
                suppressSelectionSync = false;
            }
        }

        /// <summary>
        /// Commits whatever is currently in the editor fields to the template instance
        /// the list box is tagged with (<see cref="LoadSelectedTemplateIntoEditor"/> stores
        /// the index there) — call this before reading <see cref="templates"/> or before
        /// switching selection, so edits are never lost on selection change/save.
        /// Keyed by the remembered index rather than the ListBox's own selection so that
        /// it also works while the list selection is transient or cleared.
        /// </summary>
        private void SyncEditorToSelectedTemplate()
        {
            // Nothing is written when no template is tracked, such as right after a removal or
            // when the list is empty.
            int index = lstTemplates.Tag is int taggedIndex ? taggedIndex : -1;
            if (index < 0 || index >= templates.Count)
            {
                return;
            }

            MailTemplateDefinition t = templates[index];
            // Title, subject and body are stored exactly as typed; suffix and login pattern are
            // trimmed, so " ssh_access " is saved as "ssh_access".
            t.DisplayName = txtTplDisplayName.Text;
            t.FileSuffix = txtTplFileSuffix.Text.Trim();
            t.LoginPattern = txtTplLoginPattern.Text.Trim();
            t.Subject = txtTplSubject.Text;
            t.BodyHtml = txtTplBody.Text;
        }

        /// <summary>
        /// Loads the currently selected template (or an empty editor when nothing is selected)
        /// into the right-hand editor fields.
        /// </summary>
        private void LoadSelectedTemplateIntoEditor()
        {
            // Unlike sync, this reads the live selection, because it decides which template the
            // editor will track from now on.
            int index = lstTemplates.SelectedIndex;
            // Checked against templates too, so a row index without a matching template is treated
            // as no selection.
            bool hasSelection = index >= 0 && index < templates.Count;

            // Disabled fields stop typing into an editor that has no template to write back to.
            txtTplDisplayName.Enabled = hasSelection;
            txtTplFileSuffix.Enabled = hasSelection;
            txtTplLoginPattern.Enabled = hasSelection;
            txtTplSubject.Enabled = hasSelection;
            txtTplBody.Enabled = hasSelection;

            if (!hasSelection)
            {
                // With -1 in the Tag, later sync and caption refresh calls do nothing.
                lstTemplates.Tag = -1;
                txtTplDisplayName.Text = "";
                txtTplFileSuffix.Text = "";
                txtTplLoginPattern.Text = "";
                txtTplSubject.Text = "";
                txtTplBody.Text = "";
                return;
            }

            MailTemplateDefinition t = templates[index];
            // From here on, sync writes the fields back into templates[index], whatever the list
            // selection later becomes.
            lstTemplates.Tag = index;
            // A TextBox shows a null Text as empty, so a null property comes back as an empty
            // string after the next sync.
            txtTplDisplayName.Text = t.DisplayName;
            txtTplFileSuffix.Text = t.FileSuffix;
            txtTplLoginPattern.Text = t.LoginPattern;
            txtTplSubject.Text = t.Subject;
            txtTplBody.Text = t.BodyHtml;
        }

        /// <summary>
        /// Commits all editor fields and updates the row caption as soon as focus leaves the title
        /// box, so a rename appears in the list without changing selection.
        /// </summary>
        private void txtTplDisplayName_Leave(object sender, EventArgs e)
        {
            SyncEditorToSelectedTemplate();
            RefreshEditedTemplateLabel();
        }

        /// <summary>
        /// The order is essential: sync writes the old fields to the template in the Tag, then load
        /// overwrites the fields and the Tag for the new row; reversed, the edits would be lost.
        /// </summary>
        private void lstTemplates_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Programmatic selection changes are handled by the code that made them.
            if (suppressSelectionSync)
            {
                return;
            }

            SyncEditorToSelectedTemplate();
            LoadSelectedTemplateIntoEditor();
        }

        private void btnAddTemplate_Click(object sender, EventArgs e)
        {
            // Saves pending edits of the current template, because the rebuild below reloads the
            // editor without syncing.
            SyncEditorToSelectedTemplate();

            // The placeholder title keeps the row readable; the empty suffix must be filled in
            // before Save passes validation.
            var t = new MailTemplateDefinition
            {
                DisplayName = "Новый шаблон",
                FileSuffix = "",
                LoginPattern = "",
                Subject = "",
                BodyHtml = ""
            };
            templates.Add(t);

            // Rebuilds the rows so the new template has one.
            PopulateTemplateList(selectFirst: false);

            // The new last row is selected silently, then loaded once explicitly below.
            suppressSelectionSync = true;
            try
            {
                lstTemplates.SelectedIndex = templates.Count - 1;
            }
            finally
            {
                suppressSelectionSync = false;
            }
            LoadSelectedTemplateIntoEditor();

            // Focus and select-all let the user type over the placeholder title at once.
            txtTplDisplayName.Focus();
            txtTplDisplayName.SelectAll();
        }

        private void btnRemoveTemplate_Click(object sender, EventArgs e)
        {
            // The live selection picks the row; nothing selected means nothing to remove.
            int index = lstTemplates.SelectedIndex;
            if (index < 0 || index >= templates.Count)
            {
                return;
            }

            string name = TemplateListLabel(templates[index]);
            // Anything but Yes leaves the list and editor unchanged.
            if (MessageBox.Show(
                    this,
                    "Удалить шаблон \"" + name + "\"? Несохранённые правки в этом окне будут потеряны только после нажатия \"Сохранить\".",
                    "Подтверждение",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return;
            }

            // Removal affects only the working list; the file changes only if Save is pressed.
            templates.RemoveAt(index);

            // The editor is still loaded with the removed template — clear the tracked index
            // BEFORE the list items are removed, so nothing can re-sync the removed entry.
            lstTemplates.Tag = -1;

            // Keeps the same position where possible: removing index 2 of 3 leaves 2 templates and
            // selects index 1; removing the only template gives -1.
            int newIndex = templates.Count == 0 ? -1 : Math.Min(index, templates.Count - 1);
            // Removing the selected row and reselecting raise selection events that must not sync
            // or load mid-change.
            suppressSelectionSync = true;
            try
            {
                // Removing the same index keeps list rows aligned with templates.
                lstTemplates.Items.RemoveAt(index);
                lstTemplates.SelectedIndex = newIndex;
            }
            finally
            {
                suppressSelectionSync = false;
            }

            // Loads the new selection, or clears the editor when the list is now empty, and sets
            // the Tag again.
            LoadSelectedTemplateIntoEditor();
        }

        private void btnBrowseFolder_Click(object sender, EventArgs e)
        {
            // The using block disposes the dialog after it closes.
            using (var dlg = new FolderBrowserDialog())
            {
                dlg.Description = "Папка с архивами, которые ssh-access-tui выкладывает для рассылки";
                // An existing typed path is offered as the starting folder; otherwise the dialog
                // starts at its own default.
                if (Directory.Exists(txtArchiveFolder.Text))
                {
                    dlg.SelectedPath = txtArchiveFolder.Text;
                }

                // Cancelling keeps whatever text was in the box.
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    txtArchiveFolder.Text = dlg.SelectedPath;
                }
            }
        }

        private void btnBrowseSignature_Click(object sender, EventArgs e)
        {
            using (var dlg = new OpenFileDialog())
            {
                dlg.Title = "Выберите файл подписи";
                dlg.Filter = "HTML-подпись (*.htm;*.html)|*.htm;*.html|Все файлы (*.*)|*.*";
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    // The chosen path replaces the text box content; no check of the file content
                    // is made here.
                    txtSignaturePath.Text = dlg.FileName;
                }
            }
        }

        private void btnAutoDetectSignature_Click(object sender, EventArgs e)
        {
            // Auto-detection needs an Outlook session, which the form may not have.
            if (outlookApplication == null)
            {
                MessageBox.Show(
                    this,
                    "Outlook.Application недоступен в этом окне.",
                    "BulkArchiveMailer",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            // A null or empty result means nothing was found, and the current path is left
            // untouched.
            string detected = SignatureReader.TryAutoDetectSignaturePath(outlookApplication);
            if (string.IsNullOrEmpty(detected))
            {
                MessageBox.Show(
                    this,
                    "Не удалось определить подпись автоматически (не настроена подпись по умолчанию для новых писем, либо файл не найден). Выберите файл вручную кнопкой \"Обзор...\".",
                    "BulkArchiveMailer",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            txtSignaturePath.Text = detected;
        }

        /// <summary>
        /// Confirms, then replaces the domain and the template list in the editor with the
        /// built-in defaults (<see cref="AppSettings.LoadDefaults"/>) — does NOT touch the config
        /// file until the user also hits Save. Leaves the shared archive folder/signature path and
        /// the test-mode checkbox untouched — those are not template content.
        /// </summary>
        private void btnResetDefaults_Click(object sender, EventArgs e)
        {
            // Anything but Yes keeps the current domain and templates.
            if (MessageBox.Show(
                    this,
                    "Заменить домен и весь список шаблонов писем значениями по умолчанию (два исходных шаблона)? Папка с архивами и файл подписи не изменятся. Несохранённые правки в этом окне будут потеряны.",
                    "Подтверждение",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return;
            }

            // Only the domain and templates are taken from the defaults; archive folder, signature
            // path, test mode and sender account keep their current values.
            AppSettingsData defaults = AppSettings.LoadDefaults();
            txtDomain.Text = defaults.EmailDomain;
            // Pending editor edits are dropped without a sync, since the whole list is replaced.
            templates = defaults.ToTemplateList();
            // Selects the first default template and resets the Tag to it.
            PopulateTemplateList(selectFirst: true);
        }

        private void btnSave_Click(object sender, EventArgs e)
        {
            // A null, empty or whitespace-only domain blocks saving and sends the user to the
            // field.
            if (string.IsNullOrWhiteSpace(txtDomain.Text))
            {
                MessageBox.Show(
                    this,
                    "Домен электронной почты не может быть пустым.",
                    "BulkArchiveMailer",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                tabControl.SelectedTab = tabGeneral;
                txtDomain.Focus();
                return;
            }

            // An empty folder is accepted; a non-empty path that does not exist asks for
            // confirmation rather than refusing.
            if (!string.IsNullOrWhiteSpace(txtArchiveFolder.Text) && !Directory.Exists(txtArchiveFolder.Text))
            {
                var answer = MessageBox.Show(
                    this,
                    "Указанная папка с архивами не существует:\n" + txtArchiveFolder.Text + "\n\nВсё равно сохранить?",
                    "BulkArchiveMailer",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning);
                if (answer != DialogResult.Yes)
                {
                    tabControl.SelectedTab = tabGeneral;
                    return;
                }
            }

            // Commit whatever's currently in the editor fields before validating/collecting the
            // whole template list to save.
            SyncEditorToSelectedTemplate();

            // Suffixes are checked first, and only the first problem found is reported.
            string suffixError = ValidateTemplateSuffixes();
            if (suffixError != null)
            {
                MessageBox.Show(
                    this,
                    suffixError,
                    "BulkArchiveMailer",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                tabControl.SelectedTab = tabTemplates;
                lstTemplates.Focus();
                return;
            }

            // Runs only once every suffix is valid.
            string loginPatternError = ValidateTemplateLoginPatterns();
            if (loginPatternError != null)
            {
                MessageBox.Show(
                    this,
                    loginPatternError,
                    "BulkArchiveMailer",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                tabControl.SelectedTab = tabTemplates;
                lstTemplates.Focus();
                return;
            }

            // The as-cast gives null if nothing is selected, which below becomes an empty address,
            // the same as the default entry.
            var fromAccountItem = cboFromAccount.SelectedItem as FromAccountItem;

            // Free-text settings are trimmed; the domain has already been proven non-blank.
            var newSettings = new AppSettingsData
            {
                ArchiveFolder = txtArchiveFolder.Text.Trim(),
                EmailDomain = txtDomain.Text.Trim(),
                SignatureHtmlPath = txtSignaturePath.Text.Trim(),
                TestModeDefault = chkTestModeDefault.Checked,
                FromAccountSmtpAddress = fromAccountItem?.SmtpAddress ?? ""
            };
            // The validated working list goes into the new settings object.
            newSettings.SetTemplates(templates);

            try
            {
                // If writing fails, the error is shown and the form stays open with all edits
                // intact.
                AppSettings.Save(newSettings);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Не удалось сохранить настройки: " + ex, "BulkArchiveMailer", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // The caller sees OK only after a successful write.
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Ensures every template has a non-empty file suffix and that no two templates share
        /// one (compared case-insensitively). Returns the user-facing error message, or null
        /// when everything is valid.
        /// </summary>
        private string ValidateTemplateSuffixes()
        {
            // The blank check also catches null, so every suffix reaching the GroupBy below is
            // non-null and Trim cannot throw.
            for (int i = 0; i < templates.Count; i++)
            {
                if (string.IsNullOrWhiteSpace(templates[i].FileSuffix))
                {
                    // Unnamed templates are named by 1-based position, so the third one is
                    // reported as "#3".
                    string name = string.IsNullOrWhiteSpace(templates[i].DisplayName) ? string.Format("#{0}", i + 1) : templates[i].DisplayName;
                    return "У шаблона \"" + name + "\" не заполнен суффикс файла — заполните поле \"Суффикс файла\" (например, \"ssh_access\").";
                }
            }

            // Templates loaded but never opened in the editor may still carry surrounding spaces,
            // so trimming here treats "SSH" and "ssh " as the same suffix.
            var duplicate = templates
                .GroupBy(t => t.FileSuffix.Trim(), StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault(g => g.Count() > 1);
            if (duplicate != null)
            {
                string names = string.Join(", ", duplicate.Select(t => string.IsNullOrWhiteSpace(t.DisplayName) ? "(без названия)" : t.DisplayName));
                return "Суффикс файла \"" + duplicate.Key + "\" используется в нескольких шаблонах (" + names + ") — суффикс должен быть уникальным.";
            }

            return null;
        }

        /// <summary>
        /// Each template's <c>LoginPattern</c> (if non-empty) must compile as a .NET
        /// <see cref="Regex"/>.
        /// Returns the user-facing error message, or null when every pattern is valid (an empty
        /// pattern is always valid).
        /// </summary>
        private string ValidateTemplateLoginPatterns()
        {
            for (int i = 0; i < templates.Count; i++)
            {
                string pattern = templates[i].LoginPattern;
                // Only null or empty is skipped; a whitespace-only pattern that was never edited
                // and trimmed is compiled like any other.
                if (string.IsNullOrEmpty(pattern))
                {
                    continue;
                }

                try
                {
                    // Constructing the Regex with default options checks the syntax; the object is
                    // thrown away.
                    new Regex(pattern);
                }
                catch (ArgumentException ex)
                {
                    // The same 1-based fallback naming as for suffixes.
                    string name = string.IsNullOrWhiteSpace(templates[i].DisplayName) ? string.Format("#{0}", i + 1) : templates[i].DisplayName;
                    return "У шаблона \"" + name + "\" некорректное регулярное выражение в поле \"Фильтр логина\" (\"" + pattern + "\"): " + ex.Message;
                }
            }

            return null;
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            // Nothing is saved; the working copy of the templates is simply dropped with the form.
            DialogResult = DialogResult.Cancel;
            Close();
        }

        protected override void Dispose(bool disposing)
        {
            // Disposes the container only when called from Dispose(), not from a finalizer;
            // base.Dispose then handles the form and its child controls.
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the whole form in code. All sizes below assume the default
        /// font with <see cref="AutoScaleMode.Font"/>.
        /// </summary>
        private void InitializeComponent()
        {
            tabControl = new TabControl();
            tabGeneral = new TabPage();
            tabTemplates = new TabPage();
            lblArchiveFolder = new Label();
            txtArchiveFolder = new TextBox();
            btnBrowseFolder = new Button();
            lblDomain = new Label();
            txtDomain = new TextBox();
            lblSignaturePath = new Label();
            txtSignaturePath = new TextBox();
            btnBrowseSignature = new Button();
            btnAutoDetectSignature = new Button();
            chkTestModeDefault = new CheckBox();
            lblFromAccount = new Label();
            cboFromAccount = new ComboBox();
            pnlTemplateList = new Panel();
            pnlTemplateButtons = new Panel();
            lstTemplates = new ListBox();
            btnAddTemplate = new Button();
            btnRemoveTemplate = new Button();
            lblTplDisplayName = new Label();
            txtTplDisplayName = new TextBox();
            lblTplFileSuffix = new Label();
            txtTplFileSuffix = new TextBox();
            lblTplFileSuffixHint = new Label();
            lblTplLoginPattern = new Label();
            txtTplLoginPattern = new TextBox();
            lblTplLoginPatternHint = new Label();
            lblTplSubject = new Label();
            txtTplSubject = new TextBox();
            lblTplBody = new Label();
            txtTplBody = new TextBox();
            lblTplHint = new Label();
            btnSave = new Button();
            btnCancel = new Button();
            btnResetDefaults = new Button();
            tabControl.SuspendLayout();
            tabGeneral.SuspendLayout();
            tabTemplates.SuspendLayout();
            pnlTemplateList.SuspendLayout();
            pnlTemplateButtons.SuspendLayout();
            SuspendLayout();
            //
            // tabControl
            //
            tabControl.Location = new System.Drawing.Point(12, 12);
            tabControl.Size = new System.Drawing.Size(660, 550);
            tabControl.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            tabControl.TabPages.AddRange(new TabPage[] { tabGeneral, tabTemplates });
            //
            // tabGeneral
            //
            tabGeneral.Text = "Общие";
            tabGeneral.Padding = new Padding(12);
            tabGeneral.UseVisualStyleBackColor = true;
            tabGeneral.Controls.Add(lblArchiveFolder);
            tabGeneral.Controls.Add(txtArchiveFolder);
            tabGeneral.Controls.Add(btnBrowseFolder);
            tabGeneral.Controls.Add(lblDomain);
            tabGeneral.Controls.Add(txtDomain);
            tabGeneral.Controls.Add(lblSignaturePath);
            tabGeneral.Controls.Add(txtSignaturePath);
            tabGeneral.Controls.Add(btnBrowseSignature);
            tabGeneral.Controls.Add(btnAutoDetectSignature);
            tabGeneral.Controls.Add(chkTestModeDefault);
            tabGeneral.Controls.Add(lblFromAccount);
            tabGeneral.Controls.Add(cboFromAccount);
            //
            // lblArchiveFolder
            //
            lblArchiveFolder.Location = new System.Drawing.Point(15, 20);
            lblArchiveFolder.Size = new System.Drawing.Size(400, 20);
            lblArchiveFolder.Text = "Папка с архивами ssh-access-tui (общий выходной каталог):";
            //
            // txtArchiveFolder
            //
            txtArchiveFolder.Location = new System.Drawing.Point(15, 43);
            txtArchiveFolder.Size = new System.Drawing.Size(500, 23);
            //
            // btnBrowseFolder
            //
            btnBrowseFolder.Location = new System.Drawing.Point(525, 41);
            btnBrowseFolder.Size = new System.Drawing.Size(100, 25);
            btnBrowseFolder.Text = "Обзор...";
            btnBrowseFolder.UseVisualStyleBackColor = true;
            btnBrowseFolder.Click += new EventHandler(btnBrowseFolder_Click);
            //
            // lblDomain
            //
            lblDomain.Location = new System.Drawing.Point(15, 99);
            lblDomain.Size = new System.Drawing.Size(400, 20);
            lblDomain.Text = "Домен электронной почты (login → login@домен):";
            //
            // txtDomain
            //
            txtDomain.Location = new System.Drawing.Point(15, 122);
            txtDomain.Size = new System.Drawing.Size(300, 23);
            //
            // lblSignaturePath
            //
            lblSignaturePath.Location = new System.Drawing.Point(15, 178);
            lblSignaturePath.Size = new System.Drawing.Size(610, 20);
            lblSignaturePath.Text = "Файл подписи (.htm). Пусто = определять автоматически по умолчанию Outlook при каждой отправке:";
            //
            // txtSignaturePath
            //
            txtSignaturePath.Location = new System.Drawing.Point(15, 201);
            txtSignaturePath.Size = new System.Drawing.Size(500, 23);
            //
            // btnBrowseSignature
            //
            btnBrowseSignature.Location = new System.Drawing.Point(525, 199);
            btnBrowseSignature.Size = new System.Drawing.Size(100, 25);
            btnBrowseSignature.Text = "Обзор...";
            btnBrowseSignature.UseVisualStyleBackColor = true;
            btnBrowseSignature.Click += new EventHandler(btnBrowseSignature_Click);
            //
            // btnAutoDetectSignature
            //
            btnAutoDetectSignature.Location = new System.Drawing.Point(15, 247);
            btnAutoDetectSignature.Size = new System.Drawing.Size(280, 25);
            btnAutoDetectSignature.Text = "Определить автоматически сейчас";
            btnAutoDetectSignature.UseVisualStyleBackColor = true;
            btnAutoDetectSignature.Click += new EventHandler(btnAutoDetectSignature_Click);
            //
            // chkTestModeDefault
            //
            chkTestModeDefault.Location = new System.Drawing.Point(15, 306);
            chkTestModeDefault.Size = new System.Drawing.Size(610, 24);
            chkTestModeDefault.Text = "По умолчанию открывать предпросмотр в тестовом режиме (сохранять в Черновики)";
            chkTestModeDefault.UseVisualStyleBackColor = true;
            //
            // lblFromAccount
            //
            lblFromAccount.Location = new System.Drawing.Point(15, 378);
            lblFromAccount.Size = new System.Drawing.Size(400, 20);
            lblFromAccount.Text = "Отправлять от (аккаунт Outlook текущей сессии):";
            //
            // cboFromAccount
            //
            cboFromAccount.Location = new System.Drawing.Point(15, 401);
            cboFromAccount.Size = new System.Drawing.Size(500, 23);
            cboFromAccount.DropDownStyle = ComboBoxStyle.DropDownList;
            //
            // tabTemplates
            //
            tabTemplates.Text = "Шаблоны";
            tabTemplates.Padding = new Padding(12);
            tabTemplates.UseVisualStyleBackColor = true;
            tabTemplates.Controls.Add(pnlTemplateList);
            tabTemplates.Controls.Add(lblTplDisplayName);
            tabTemplates.Controls.Add(txtTplDisplayName);
            tabTemplates.Controls.Add(lblTplFileSuffix);
            tabTemplates.Controls.Add(txtTplFileSuffix);
            tabTemplates.Controls.Add(lblTplFileSuffixHint);
            tabTemplates.Controls.Add(lblTplLoginPattern);
            tabTemplates.Controls.Add(txtTplLoginPattern);
            tabTemplates.Controls.Add(lblTplLoginPatternHint);
            tabTemplates.Controls.Add(lblTplSubject);
            tabTemplates.Controls.Add(txtTplSubject);
            tabTemplates.Controls.Add(lblTplBody);
            tabTemplates.Controls.Add(txtTplBody);
            tabTemplates.Controls.Add(lblTplHint);
            //
            // pnlTemplateList (left column: list + add/remove buttons)
            //
            pnlTemplateList.Location = new System.Drawing.Point(15, 20);
            pnlTemplateList.Size = new System.Drawing.Size(190, 467);
            pnlTemplateList.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
            pnlTemplateList.Controls.Add(lstTemplates);
            pnlTemplateList.Controls.Add(pnlTemplateButtons);
            pnlTemplateButtons.Dock = DockStyle.Top;
            pnlTemplateButtons.Size = new System.Drawing.Size(190, 35);
            //
            // btnAddTemplate / btnRemoveTemplate
            //
            pnlTemplateButtons.Controls.Add(btnAddTemplate);
            pnlTemplateButtons.Controls.Add(btnRemoveTemplate);
            btnAddTemplate.Location = new System.Drawing.Point(0, 0);
            btnAddTemplate.Size = new System.Drawing.Size(90, 27);
            btnAddTemplate.Text = "+ Добавить";
            btnAddTemplate.UseVisualStyleBackColor = true;
            btnAddTemplate.Click += new EventHandler(btnAddTemplate_Click);
            btnRemoveTemplate.Location = new System.Drawing.Point(95, 0);
            btnRemoveTemplate.Size = new System.Drawing.Size(90, 27);
            btnRemoveTemplate.Text = "Удалить";
            btnRemoveTemplate.UseVisualStyleBackColor = true;
            btnRemoveTemplate.Click += new EventHandler(btnRemoveTemplate_Click);
            //
            // lstTemplates
            //
            lstTemplates.Dock = DockStyle.Fill;
            lstTemplates.IntegralHeight = false;
            lstTemplates.SelectedIndexChanged += new EventHandler(lstTemplates_SelectedIndexChanged);
            //
            // editor fields (right column)
            //
            lblTplDisplayName.Location = new System.Drawing.Point(220, 20);
            lblTplDisplayName.Size = new System.Drawing.Size(200, 20);
            lblTplDisplayName.Text = "Название:";
            txtTplDisplayName.Location = new System.Drawing.Point(220, 43);
            txtTplDisplayName.Size = new System.Drawing.Size(410, 23);
            txtTplDisplayName.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            txtTplDisplayName.Leave += new EventHandler(txtTplDisplayName_Leave);
            //
            lblTplFileSuffix.Location = new System.Drawing.Point(220, 78);
            lblTplFileSuffix.Size = new System.Drawing.Size(200, 20);
            lblTplFileSuffix.Text = "Суффикс файла:";
            txtTplFileSuffix.Location = new System.Drawing.Point(220, 101);
            txtTplFileSuffix.Size = new System.Drawing.Size(200, 23);
            lblTplFileSuffixHint.Location = new System.Drawing.Point(220, 127);
            lblTplFileSuffixHint.Size = new System.Drawing.Size(410, 20);
            lblTplFileSuffixHint.Text = "Файл: {login}_<суффикс>.7z";
            lblTplFileSuffixHint.ForeColor = SystemColors.GrayText;
            //
            lblTplLoginPattern.Location = new System.Drawing.Point(220, 160);
            lblTplLoginPattern.Size = new System.Drawing.Size(410, 20);
            lblTplLoginPattern.Text = "Фильтр логина (regex, необязательно):";
            txtTplLoginPattern.Location = new System.Drawing.Point(220, 183);
            txtTplLoginPattern.Size = new System.Drawing.Size(410, 23);
            txtTplLoginPattern.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            lblTplLoginPatternHint.Location = new System.Drawing.Point(220, 209);
            lblTplLoginPatternHint.Size = new System.Drawing.Size(410, 32);
            lblTplLoginPatternHint.Text = "Пусто = любой логин. Пример: ^a-.* — только логины, начинающиеся с \"a-\".";
            lblTplLoginPatternHint.ForeColor = SystemColors.GrayText;
            //
            lblTplSubject.Location = new System.Drawing.Point(220, 254);
            lblTplSubject.Size = new System.Drawing.Size(200, 20);
            lblTplSubject.Text = "Тема письма:";
            txtTplSubject.Location = new System.Drawing.Point(220, 277);
            txtTplSubject.Size = new System.Drawing.Size(410, 23);
            txtTplSubject.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            //
            lblTplBody.Location = new System.Drawing.Point(220, 312);
            lblTplBody.Size = new System.Drawing.Size(200, 20);
            lblTplBody.Text = "Тело письма (HTML):";
            txtTplBody.Location = new System.Drawing.Point(220, 335);
            txtTplBody.Size = new System.Drawing.Size(410, 125);
            txtTplBody.Multiline = true;
            txtTplBody.ScrollBars = ScrollBars.Vertical;
            txtTplBody.AcceptsReturn = true;
            txtTplBody.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            //
            lblTplHint.Location = new System.Drawing.Point(220, 467);
            lblTplHint.Size = new System.Drawing.Size(410, 20);
            lblTplHint.Text = "Доступные плейсхолдеры: {Login}, {Email}, {Date}";
            lblTplHint.ForeColor = SystemColors.GrayText;
            lblTplHint.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            //
            // btnResetDefaults
            //
            btnResetDefaults.Location = new System.Drawing.Point(12, 574);
            btnResetDefaults.Size = new System.Drawing.Size(220, 30);
            btnResetDefaults.Text = "Сбросить шаблоны по умолчанию";
            btnResetDefaults.UseVisualStyleBackColor = true;
            btnResetDefaults.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            btnResetDefaults.Click += new EventHandler(btnResetDefaults_Click);
            //
            // btnCancel
            //
            btnCancel.Location = new System.Drawing.Point(479, 574);
            btnCancel.Size = new System.Drawing.Size(90, 30);
            btnCancel.Text = "Отмена";
            btnCancel.UseVisualStyleBackColor = true;
            btnCancel.DialogResult = DialogResult.Cancel;
            btnCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnCancel.Click += new EventHandler(btnCancel_Click);
            //
            // btnSave
            //
            btnSave.Location = new System.Drawing.Point(575, 574);
            btnSave.Size = new System.Drawing.Size(97, 30);
            btnSave.Text = "Сохранить";
            btnSave.UseVisualStyleBackColor = true;
            btnSave.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnSave.Click += new EventHandler(btnSave_Click);
            //
            // SettingsForm
            //
            AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(684, 616);
            MinimumSize = new System.Drawing.Size(560, 500);
            Controls.Add(tabControl);
            Controls.Add(btnResetDefaults);
            Controls.Add(btnCancel);
            Controls.Add(btnSave);
            Text = "BulkArchiveMailer — настройки";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            AcceptButton = null;
            CancelButton = btnCancel;
            tabControl.ResumeLayout(false);
            tabGeneral.ResumeLayout(false);
            tabGeneral.PerformLayout();
            pnlTemplateButtons.ResumeLayout(false);
            pnlTemplateList.ResumeLayout(false);
            tabTemplates.ResumeLayout(false);
            tabTemplates.PerformLayout();
            ResumeLayout(false);
        }

        /// <summary>Item for the "Отправлять от" combo box — keeps the SMTP address separate from its display label.</summary>
        private sealed class FromAccountItem
        {
            /// <summary>
            /// Shown in the combo box through ToString.
            /// </summary>
            public string Label { get; set; } = "";
            /// <summary>
            /// Empty for the default entry, and for accounts that reported no SMTP address.
            /// </summary>
            public string SmtpAddress { get; set; } = "";

            /// <summary>
            /// The ComboBox has no DisplayMember set, so it shows each item's ToString result.
            /// </summary>
            public override string ToString()
            {
                return Label;
            }
        }
    }
}
