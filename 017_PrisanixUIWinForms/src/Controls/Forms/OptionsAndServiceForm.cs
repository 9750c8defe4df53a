/*
 * Implements a tabbed options window for four areas: database backup, restore and shrink with
 * auto-backup settings; event-log and audit settings with log clearing; a list of scheduled
 * auto-reports; and the distributed-database exchange. OnLoad reads the current values from
 * ISystemService and the repository into the controls, and it attaches the Click handlers for the
 * save and exchange buttons. The designer attaches the handlers for backup, restore, shrink and
 * clear-log. Each long operation runs through AsyncFormRequest: one delegate does the work, and a
 * completion delegate shows an alert and turns the button back on. An Application.Idle handler
 * keeps the audit controls' enabled state in line with the radio buttons.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Prisanix.Core;
using Prisanix.Database;
using Prisanix.Log;
using Prisanix.Metadata.Fields;
using Prisanix.Params;
using Prisanix.Services;
using Prisanix.UI;
using Prisanix.UI.Abstractions;
using Prisanix.UI.WinForms.Controls.Builder;
using Prisanix.UI.WinForms.Controls.Commands;
using Prisanix.UI.WinForms.Controls.Localization;
using Prisanix.UI.WinForms.GridView;

namespace Prisanix.UI.WinForms.Controls.Forms
{
    public class OptionsAndServiceForm : BaseForm
    {
        public OptionsAndServiceForm()
        {
            InitializeComponent();
            // Keeps the designer's tab width (77) but replaces the fixed 25-pixel tab height with
            // a DPI-scaled one, so tabs stay readable on high-DPI screens.
            _tabControl.ItemSize = new System.Drawing.Size(_tabControl.ItemSize.Width, DpiHelper.TranslateHeight(25));
            // Must come after InitializeComponent, which sets PeriodType to CurrentYear; if the
            // two lines swapped, the designer value would win. The custom type lets OnLoad assign
            // StartDateTime directly.
            _clearPeriod.PeriodType = EnterPeriodActionMetadata.PeriodType.Custom;
            // Application.Idle is a static event, so the subscription keeps this form reachable
            // until Dispose removes it.
            Application.Idle += ApplicationIdle;
        }

        /// <summary>
        /// Runs each time the message queue empties, so the controls track the radio buttons
        /// without CheckedChanged handlers. The document list's enabled state depends only on the
        /// filtered-audit radio button, not on whether audit logging is selected.
        /// </summary>
        void ApplicationIdle(object sender, EventArgs e)
        {
            _auditPanel.Enabled = _logAuditRadioButton.Checked;
            _logDocsCheckedListBox.Enabled = _auditFilteredRadioButton.Checked;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // The restore button copies the backup flag, so restore is offered only where
            // CanDoBackup returns true.
            _doBackupButton.Enabled = AppContext.Services.GetService<ISystemService>().CanDoBackup();
            _restoreBackupButton.Enabled = _doBackupButton.Enabled;
            // The stored mode comes back as an int and is cast to LogMode. Each radio button is
            // set by equality, so a value matching no member leaves all three unchecked, including
            // the one the designer pre-checked.
            var mode = (LogMode)AppContext.Services.GetService<ISystemService>().GetLogMode();
            _logDisableRadioButton.Checked = mode == LogMode.Disable;
            _logEventsRadioButton.Checked = mode == LogMode.Events;
            _logAuditRadioButton.Checked = mode == LogMode.Audit;
            // Uses the same equality mapping as the log mode, over the three audit radio buttons
            // inside _auditPanel.
            var auditMode = (LogAuditMode)AppContext.Services.GetService<ISystemService>().GetAuditMode();
            _auditBaseRadioButton.Checked = auditMode == LogAuditMode.Base;
            _auditFilteredRadioButton.Checked = auditMode == LogAuditMode.AllFiltered;
            _auditAllRadioButton.Checked = auditMode == LogAuditMode.All;
            // Lists every document's ObjectName in alphabetical order. The checked set from
            // GetAuditDocuments is assigned after the items are filled.
            _logDocsCheckedListBox.Items = AppContext.Metadata.Documents.OrderBy(m => m.ObjectName).Select(m => m.ObjectName).ToArray();
            _logDocsCheckedListBox.CheckedItems = AppContext.Services.GetService<ISystemService>().GetAuditDocuments();

            // Gets the same sorted names; the checked entries for this list come later, from the
            // stored exchange metadata.
            _exchangeAutoPostDocsCheckedListBox.Items = AppContext.Metadata.Documents.OrderBy(m => m.ObjectName).Select(m => m.ObjectName).ToArray();
            // Starts the clearing period at the oldest event-log entry, so the default range
            // covers the log from its beginning.
            _clearPeriod.StartDateTime = AppContext.Services.GetService<ISystemService>().GetEventLogMinDate();

            // Builds the settings from the controls and stores them under the key triple
            // ("AutoBackupMetadata", Guid.Empty, empty string). The read further down uses that
            // same triple, so the two must stay identical. NumericUpDown values are decimals and
            // are converted to int.
            _saveAutoBackupOptionsButton.Click += (s, a) =>
            {
                var parameters = new AutoBackupMetadata
                {
                    Path = _backupPathSelector.Path,
                    BackupOnStart = _backupOnStartCheckBox.Checked,
                    BackupOnEnd = _backupOnEndCheckBox.Checked,
                    CountForDelete = DataConverter.ToInt32(_backupsCountNumericUpDown.Value),
                    NotMorePerDay = DataConverter.ToInt32(_backupsPerDayNumericUpDown.Value),
                    Compress = _compressBackupCheckBox.Checked,
                };
                KApp.Context.Repository.SetParam("AutoBackupMetadata", Guid.Empty, string.Empty, parameters);
            };
            _saveExchangeParametersButton.Click += (s, a) =>
                                                   {
                                                       // The checks run in order (folder, then name, then
                                                       // characters in the name); the first failure shows a
                                                       // warning and returns before anything is saved.
                                                       if (string.IsNullOrEmpty(_exchangeFolderSelector.Path))
                                                       {
                                                           UiServices.Current.Dialogs.Warn(LocalHelper.GetLocalString("#OptionsAndService/DistributeDatabase/NeedPath"));
                                                           return;
                                                       }

                                                       if (string.IsNullOrEmpty(_exchangeNameTextBox.Text))
                                                       {
                                                           UiServices.Current.Dialogs.Warn(LocalHelper.GetLocalString("#OptionsAndService/DistributeDatabase/NeedCurrentName"));
                                                           return;
                                                       }

                                                       // CurrentName later becomes a folder name through
                                                       // Path.Combine, so any character from
                                                       // Path.GetInvalidFileNameChars is refused; for
                                                       // example, "Branch/1" fails on its '/'.
                                                       if (_exchangeNameTextBox.Text.Any(c => Path.GetInvalidFileNameChars().Any(i => i == c)))
                                                       {
                                                           UiServices.Current.Dialogs.Warn(LocalHelper.GetLocalString("#OptionsAndService/DistributeDatabase/CurrentNameHasInvalidChars"));
                                                           return;
                                                       }
                                                       // Minutes comes from a control whose designer
                                                       // Maximum is 1440, so the saved value lies between 0
                                                       // and 1440.
                                                       DistributeDatabaseMetadata metadata = new DistributeDatabaseMetadata
                                                           {
                                                               Folder = _exchangeFolderSelector.Path,
                                                               CurrentName = _exchangeNameTextBox.Text,
                                                               Enabled = _exchangeEnabledCheckBox.Checked,
                                                               Schedule = new DistributeDatabaseScheduleParameters
                                                                   {
                                                                       EveryMinutes = _exchangeEveryCheckBox.Checked,
                                                                       Minutes = Convert.ToInt32(_exchangeMinutesNumericUpDown.Value),
                                                                   }
                                                           };

                                                       // Stores each checked document name as its own child
                                                       // record. On load, the names are read back from
                                                       // AutoPostDocuments to re-check the list.
                                                       foreach (string item in _exchangeAutoPostDocsCheckedListBox.CheckedItems)
                                                       {
                                                           metadata.ChildObjects.Add(new DistributeDatabaseAutoPostDocument
                                                                                     {
                                                                                         DocumentName = item
                                                                                     });
                                                       }

                                                       // Saved under the "exchange" key that OnLoad reads
                                                       // back with GetConfigs("exchange") and
                                                       // FirstOrDefault.
                                                       KApp.Context.Repository.SaveConfig("DistributeDatabaseMetadata", "exchange", metadata);
                                                       // The working folder is the chosen folder plus the
                                                       // current name; for example, folder "D:\Exchange"
                                                       // and name "Main" give "D:\Exchange\Main".
                                                       string folder = Path.Combine(metadata.Folder, metadata.CurrentName);
                                                       // The subfolder is created only when the base folder
                                                       // already exists. If it does not exist, nothing is
                                                       // created, although the configuration above has
                                                       // already been saved.
                                                       if (Directory.Exists(_exchangeFolderSelector.Path) && !Directory.Exists(folder))
                                                       {
                                                         Directory.CreateDirectory(folder);
                                                       }

                                                   };
            // Passes DoExchange to AsyncFormRequest as the work delegate; the second delegate runs
            // when it completes and shows the completion alert.
            _exchangeNowButton.Click += (s, a) =>
                                        {
                                            AsyncFormRequest formRequest = new AsyncFormRequest(AppContext, this);
                                            formRequest.Invoke(
                                                               () => AppContext.Services.GetService<IDistributableDatabaseService>().DoExchange(),
                                                               () =>
                                                               {
                                                                   UiServices.Current.Dialogs.Alert(LocalHelper.GetLocalString("#OptionsAndService/OperationComplete"));
                                                                   _clearLogButton.Enabled = true;
                                                               });
                                        };

            // logMode starts at Disable, and each later check can override it. Because the three
            // log radio buttons share panel1, at most one is checked, so the last match is the
            // only match.
            _saveEventLogOptionsButton.Click += (s, a) =>
            {
                var logMode = LogMode.Disable;
                if (_logEventsRadioButton.Checked)
                    logMode = LogMode.Events;
                if (_logAuditRadioButton.Checked)
                    logMode = LogMode.Audit;
                AppContext.Services.GetService<ISystemService>().SetLogMode((int)logMode);
                // The audit mode and document list are saved whatever log mode was chosen, so they
                // persist even while auditing is off.
                var logAuditMode = LogAuditMode.Base;
                if (_auditFilteredRadioButton.Checked)
                    logAuditMode = LogAuditMode.AllFiltered;
                if (_auditAllRadioButton.Checked)
                    logAuditMode = LogAuditMode.All;
                AppContext.Services.GetService<ISystemService>().SetAuditMode((int)logAuditMode);
                AppContext.Services.GetService<ISystemService>().SetAuditDocuments(_logDocsCheckedListBox.CheckedItems.ToArray());
            };

            // The `as` cast yields null when no parameter is stored or it has another type; the
            // controls then keep their designer defaults (3 for both counters).
            var autoBackup = KApp.Context.Repository.GetParam("AutoBackupMetadata", Guid.Empty, string.Empty) as AutoBackupMetadata;
            if (autoBackup != null)
            {
                _backupPathSelector.Path = autoBackup.Path;
                _backupOnStartCheckBox.Checked = autoBackup.BackupOnStart;
                _backupOnEndCheckBox.Checked = autoBackup.BackupOnEnd;
                // NumericUpDown throws ArgumentOutOfRangeException when a value falls outside
                // Minimum..Maximum. The designer leaves these counters at the default range of 0
                // to 100, so stored values must stay within it.
                _backupsCountNumericUpDown.Value = autoBackup.CountForDelete;
                _backupsPerDayNumericUpDown.Value = autoBackup.NotMorePerDay;
                _compressBackupCheckBox.Checked = autoBackup.Compress;
            }

            // GetConfigs may return null, which the null-conditional turns into a null result;
            // only the first stored exchange configuration is used.
            DistributeDatabaseMetadata distributeDatabaseMetadata = AppContext.Repository.GetConfigs("exchange")?.FirstOrDefault() as DistributeDatabaseMetadata;
            if (distributeDatabaseMetadata != null)
            {
                _exchangeFolderSelector.Path = distributeDatabaseMetadata.Folder;
                _exchangeNameTextBox.Text = distributeDatabaseMetadata.CurrentName;
                _exchangeEveryCheckBox.Checked = distributeDatabaseMetadata.Schedule.EveryMinutes;
                // The control's Maximum is 1440, so a stored Minutes value above that throws when
                // assigned here.
                _exchangeMinutesNumericUpDown.Value = distributeDatabaseMetadata.Schedule.Minutes;
                _exchangeEnabledCheckBox.Checked = distributeDatabaseMetadata.Enabled;
                _exchangeAutoPostDocsCheckedListBox.CheckedItems = distributeDatabaseMetadata.AutoPostDocuments.Select(d => d.DocumentName).ToArray();
            }

            // Runs once per load and registers the auto-report commands and grid columns; a second
            // call would add them again.
            InitAutoReportsPage();
        }

        /// <summary>
        /// Backs the auto-report grid as its DataSource and is the list every report command reads
        /// and edits. Entries are addressed by the grid's SelectedRow, and the whole list is
        /// written back after each change.
        /// </summary>
        List<ReportStartParameters> _autoReports;

        /// <summary>
        /// Asks for confirmation with the period's start and end in the question, then clears the
        /// log asynchronously. The button stays disabled until the completion delegate turns it
        /// back on.
        /// </summary>
        void ClearLogButtonClick(object sender, EventArgs e)
        {
            string question = string.Format(LocalHelper.GetLocalString("#OptionsAndService/ClearEventLogQuestion"), _clearPeriod.StartDateTime, _clearPeriod.EndDateTime);

            // Only an explicit No cancels; any other dialog result goes on to clear the log.
            if (UiServices.Current.Dialogs.Show(question, LocalHelper.GetLocalString("#OptionsAndService/Cleaning"), UiDialogButtons.YesNo, UiMessageIcon.Question) == UiDialogResult.No)
                return;
            _clearLogButton.Enabled = false;
            // Pumps pending messages so the disabled button repaints before the request starts.
            Application.DoEvents();
            // The dates are copied into locals before the request, so the work delegate never
            // reads the period control itself.
            var startDate = _clearPeriod.StartDateTime;
            var endDate = _clearPeriod.EndDateTime;
            (new AsyncFormRequest(AppContext, this)).Invoke(() => AppContext.Services.GetService<ISystemService>().ClearEventLog(startDate, endDate),
                                                            () =>
                                                            {
                                                                UiServices.Current.Dialogs.Alert(LocalHelper.GetLocalString("#OptionsAndService/OperationComplete"));
                                                                _clearLogButton.Enabled = true;
                                                            });



        }

        /// <summary>
        /// Disables the button while the user picks a target file; it is turned back on either on
        /// cancel or when the backup completes.
        /// </summary>
        void DoBackupButtonClick(object sender, EventArgs e)
        {
            _doBackupButton.Enabled = false;
            Application.DoEvents();
            using (SaveFileDialog saveFileDialog = new SaveFileDialog())
            {
                // The .zip filter comes first, so it is the dialog's default; .bak is offered as
                // the second choice.
                saveFileDialog.Filter = LocalHelper.GetLocalString("#OptionsAndService/BackupFiles") + "(*.zip)|*.zip" + "|" + LocalHelper.GetLocalString("#OptionsAndService/BackupFiles") + " (*.bak)|*.bak";
                string dbName = AppContext.Services.GetService<ISystemService>().GetDatabaseName(false);
                string dateFormat = "yyyy.MM.dd HH.mm";
                // The default name has the pattern Backup_<database>_yyyy.MM.dd
                // HH.mm_<version>.zip. Dots replace colons in the time, which keeps the name
                // valid, and the invariant culture keeps the digits and separators fixed whatever
                // the user's locale.
                saveFileDialog.FileName = "Backup_" + dbName + "_" + DateTime.Now.ToString(dateFormat, System.Globalization.CultureInfo.InvariantCulture) + "_" + KApp.Context.Metadata.AppDescription.Version + ".zip";

                if (saveFileDialog.ShowDialog() == DialogResult.OK)
                {
                    string path = saveFileDialog.FileName;
                    (new AsyncFormRequest(AppContext, this)).Invoke(() => AppContext.Services.GetService<ISystemService>().DoBackup(path),
                                                                    () =>
                                                                    {
                                                                        UiServices.Current.Dialogs.Alert(LocalHelper.GetLocalString("#OptionsAndService/OperationComplete"));
                                                                        _doBackupButton.Enabled = true;
                                                                    });
                }
                else
                {
                    _doBackupButton.Enabled = true;
                }
            }
        }

        /// <summary>
        /// Restoring needs every other window closed, so it first offers to close them and then
        /// asks a second confirmation before the file is chosen. If the user declines at the second
        /// question, the windows already closed stay closed.
        /// </summary>
        void RestoreBackupButtonClick(object sender, EventArgs e)
        {
            // CommonWindowsManager lists open windows, including this one, which is excluded from
            // both the check and the close loop.
            bool someFormsIsOpen = CommonWindowsManager.Instance.GetWindows().Where(w => w != this).Any();
            if (someFormsIsOpen)
            {
                // This dialog cancels on anything but Yes, while the later question cancels only
                // on No.
                if (UiServices.Current.Dialogs.Show(LocalHelper.GetLocalString("#OptionsAndService/CloseWindowsBeforeRestoreBackup"), LocalHelper.GetLocalString("#Warning"), UiDialogButtons.YesNo) != UiDialogResult.Yes)
                    return;
                // ToArray takes a snapshot, so closing forms inside the loop does not change the
                // sequence being enumerated.
                var forms = CommonWindowsManager.Instance.GetWindows().Where(w => w != this).ToArray();
                foreach (var form in forms)
                {
                    form.Close();
                }
                // Lets the close messages be processed before the main form refreshes its window
                // list, and again after the refresh. The cast throws if ControlsHelper.MainForm is
                // not a MainForm.
                Application.DoEvents();
                ((MainForm)ControlsHelper.MainForm).RefreshWindowManager();
                Application.DoEvents();
            }
            string question = LocalHelper.GetLocalString("#OptionsAndService/BackupRestoreWarning2");
            if (UiServices.Current.Dialogs.Show(question, LocalHelper.GetLocalString("#Warning"), UiDialogButtons.YesNo, UiMessageIcon.Question) == UiDialogResult.No)
                return;

            _restoreBackupButton.Enabled = false;
            Application.DoEvents();
            using (OpenFileDialog openFileDialog = new OpenFileDialog())
            {
                // One filter accepts both formats that the backup button can produce.
                openFileDialog.Filter = LocalHelper.GetLocalString("#OptionsAndService/BackupFiles") + " (*.bak, *.zip)|*.bak;*.zip";
                if (openFileDialog.ShowDialog() == DialogResult.OK)
                {
                    string path = openFileDialog.FileName;
                    (new AsyncFormRequest(AppContext, this)).Invoke(() => AppContext.Services.GetService<ISystemService>().RestoreBackup(path),
                                                                    () =>
                                                                    {
                                                                        // The completion message adds a request to restart
                                                                        // the program after the restore.
                                                                        UiServices.Current.Dialogs.Alert(LocalHelper.GetLocalString("#OptionsAndService/OperationComplete")
                                                                                                        + " " + LocalHelper.GetLocalString("#OptionsAndService/PleaseRestartTheProgram"));
                                                                        _restoreBackupButton.Enabled = true;
                                                                    });
                }
                else
                {
                    _restoreBackupButton.Enabled = true;
                }
            }
        }

        /// <summary>
        /// Starts a shrink with no confirmation; the button is disabled until the asynchronous
        /// request completes.
        /// </summary>
        void ShrinkButtonClick(object sender, EventArgs e)
        {
            _shrinkButton.Enabled = false;
            Application.DoEvents();
            (new AsyncFormRequest(AppContext, this)).Invoke(() => AppContext.Services.GetService<ISystemService>().ShrinkDatabase(),
                                                            () =>
                                                            {
                                                                UiServices.Current.Dialogs.Alert(LocalHelper.GetLocalString("#OptionsAndService/OperationComplete"));
                                                                _shrinkButton.Enabled = true;
                                                            });
        }

        private void InitAutoReportsPage()
        {
            // Falls back to an empty parameter set when no "autoreports" configuration exists or
            // it has another type. ToList makes a separate list, so grid edits change _autoReports
            // and not the loaded object.
            var parameter = KApp.Context.Repository.GetConfigs("autoreports")?.FirstOrDefault() as AutoReportsParameters ?? new AutoReportsParameters();
            _autoReports = parameter.Reports.ToList();
            // Each command pairs a toolbar item with its action and, for all but the print item,
            // an Update method that checks the current selection or search text.
            _commandManager.Commands.Add(new Command(AddReportUpdate, AddReport, _addReportButton));
            _commandManager.Commands.Add(new Command(EditReportUpdate, EditReport, _editReportButton));
            _commandManager.Commands.Add(new Command(RunReportUpdate, RunReport, _runReportButton));
            _commandManager.Commands.Add(new Command(DeleteReportUpdate, DeleteReport, _deleteReportButton));
            _commandManager.Commands.Add(new Command(SearchReportUpdate, SearchReport, _searchReportButton));
            _commandManager.Commands.Add(new Command(PrintReportsList, _printReportsListButton));
            _commandManager.Commands.Add(new Command(OpenReportFolderUpdate, OpenReportFolder, _openReportFolder));
            _autoReportsGridView.ReadOnly = true;
            _autoReportsGridView.Columns.Add(new TextColumn { FieldName = "Name", HeaderText = LocalHelper.GetLocalString("#OptionsAndService/AutoReport/Name"), CanSort = true, Width = 300 });
            _autoReportsGridView.Columns.Add(new TextColumn { FieldName = "ReportName", HeaderText = LocalHelper.GetLocalString("#OptionsAndService/AutoReport/ReportName"), CanSort = true, Width = 200 });
            _autoReportsGridView.Columns.Add(new TextColumn { FieldName = "Schedule", HeaderText = LocalHelper.GetLocalString("#OptionsAndService/AutoReport/Schedule"), Width = 300 });
            // The Schedule column shows computed text instead of a field value. For example,
            // EveryMinutes with 5 plus BeforeApplicationClosing gives the localized "Every", " 5
            // ", "Minutes", then ", " and the closing text; with neither flag the cell is empty.
            // Rows that are not ReportStartParameters also show empty text.
            _autoReportsGridView.Columns.Last().GetCustomData += o =>
            {
                var startParameters = o as ReportStartParameters;
                if (startParameters != null)
                {
                    string result = string.Empty;
                    if (startParameters.Schedule.EveryMinutes)
                    {
                        result += LocalHelper.GetLocalString("#OptionsAndService/AutoReport/Every");
                        result += string.Format(" {0} ", startParameters.Schedule.Minutes);
                        result += LocalHelper.GetLocalString("#OptionsAndService/AutoReport/Minutes");
                    }
                    if (startParameters.Schedule.BeforeApplicationClosing)
                    {
                        if (!string.IsNullOrEmpty(result))
                            result += ", ";
                        result += LocalHelper.GetLocalString("#OptionsAndService/AutoReport/BeforeApplicationClosing");
                    }
                    return result;
                }
                else
                {
                    return string.Empty;
                }
            };
            _autoReportsGridView.Columns.Add(new TextColumn { FieldName = "Folder", HeaderText = LocalHelper.GetLocalString("#OptionsAndService/AutoReport/Folder"), CanSort = true });
            _autoReportsGridView.DataSource = _autoReports;
            // A double-click does the same as the Edit button, including its selection check.
            _autoReportsGridView.MouseDoubleClick += (s, e) => EditReport();
        }

        /// <summary>
        /// Adding needs no selection, so the command is always available.
        /// </summary>
        private bool AddReportUpdate()
        {
            return true;
        }

        /// <summary>
        /// Lets the user pick a report form from a one-column table sorted by localized title, then
        /// opens AutoReportForm on new parameters. The report is added and saved only when that
        /// form returns OK.
        /// </summary>
        private void AddReport()
        {
            List<Field> columns = new List<Field>
                                  {
                                      new StringField("Form", LocalHelper.GetLocalString("#Form"), 4096)
                                  };
            // Each row carries the visible "Form" title and also a "Name" value, which is read
            // back once a row is chosen.
            var rows = KApp.Context.Metadata.Forms.OfType<ReportFormMetadata>()
                           .OrderBy(f => LocalHelper.LocalizeText(f.GetFormTitle()))
                           .Select(f => new KDataRow(columns.Count)
                                        {
                                            ["Form"] = LocalHelper.LocalizeText(f.GetFormTitle()),
                                            ["Name"] = f.Name
                                        }).ToList();
            int selectedRow = UiServices.Current.Dialogs.SelectFromTable(LocalHelper.GetLocalString("#Reports"), columns, rows, 0);
            // A negative index means nothing was chosen, so no report is created.
            if (selectedRow < 0)
                return;
            string formName = rows[selectedRow]["Name"].ToString();
            using (AutoReportForm form = new AutoReportForm())
            {
                var newParameters = new ReportStartParameters();
                // New entries get a fresh Guid as Id, which RunReport later passes to
                // IAutoReportsService. The schedule defaults to every 5 minutes.
                newParameters.Id = Guid.NewGuid().ToString();
                newParameters.ReportName = formName;
                newParameters.Schedule.EveryMinutes = true;
                newParameters.Schedule.Minutes = 5;
                // Copies the folder of the currently selected report, if any, so new reports
                // default to the same output folder; without a valid selection the folder is null.
                newParameters.Folder = this.GetSelectedReportStartParameters()?.Folder;
                form.ReportStartParameters = newParameters;
                if (form.ShowDialog(this) == DialogResult.OK)
                {
                    _autoReports.Add(form.ReportStartParameters);
                    _autoReportsGridView.RefreshStates();
                    SaveAutoReportsParameters();
                }
            }
        }

        /// <summary>
        /// Rewrites the whole list under the "autoreports" key that InitAutoReportsPage reads; each
        /// add, edit and delete calls it right after changing _autoReports.
        /// </summary>
        private void SaveAutoReportsParameters()
        {
            AutoReportsParameters parameters = new AutoReportsParameters();
            parameters.SetChildren(_autoReports);
            KApp.Context.Repository.SaveConfig("AutoReportsParameters", "autoreports", parameters);
        }


        /// <summary>
        /// Returns the selected list entry, or null when EditReportUpdate finds no valid selection.
        /// </summary>
        private ReportStartParameters GetSelectedReportStartParameters()
        {
            if (EditReportUpdate())
            {
                return _autoReports[_autoReportsGridView.SelectedRow];
            }

            return null;
        }

        /// <summary>
        /// A selection is valid only when the list is non-empty and SelectedRow lies in [0, Count).
        /// With 3 reports, -1 (the designer default) and 3 give false, while 2 gives true.
        /// </summary>
        private bool EditReportUpdate()
        {
            return _autoReports?.Count > 0 && _autoReportsGridView.SelectedRow >= 0 && _autoReportsGridView.SelectedRow < _autoReports?.Count;
        }

        private void EditReport()
        {
            if (EditReportUpdate())
            {
                using (AutoReportForm form = new AutoReportForm())
                {
                    // Edits a deep clone, so cancelling the dialog leaves the stored entry
                    // unchanged; on OK the clone replaces the entry at the same index.
                    form.ReportStartParameters = GetSelectedReportStartParameters().DeepClone() as ReportStartParameters;
                    if (form.ShowDialog(this) == DialogResult.OK)
                    {
                        _autoReports[_autoReportsGridView.SelectedRow] = form.ReportStartParameters;
                        _autoReportsGridView.RefreshStates();
                        SaveAutoReportsParameters();
                    }
                }
            }
        }

        /// <summary>
        /// Running uses the same selection rule as editing.
        /// </summary>
        private bool RunReportUpdate()
        {
            return EditReportUpdate();
        }

        private void RunReport()
        {
            if (RunReportUpdate())
            {
                var parameters = GetSelectedReportStartParameters();
                // After starting the report by Id, opens its output folder; that step does nothing
                // if the folder is null or missing.
                KApp.Context.Services.GetService<IAutoReportsService>().RunReport(parameters.Id);
                OpenReportFolder();
            }
        }

        /// <summary>
        /// Uses the same index-range rule as EditReportUpdate.
        /// </summary>
        private bool DeleteReportUpdate()
        {
            return _autoReports?.Count > 0 && _autoReportsGridView.SelectedRow >= 0 && _autoReportsGridView.SelectedRow < _autoReports?.Count;
        }

        private void DeleteReport()
        {
            // The question is asked first. Because && short-circuits, the selection is checked
            // only after Yes, just before the entry is removed.
            if (UiServices.Current.Dialogs.Show(LocalHelper.GetLocalString("#OptionsAndService/AutoReportDeleteQuestion"), LocalHelper.GetLocalString("#Delete"), UiDialogButtons.YesNo, UiMessageIcon.Warning) == UiDialogResult.Yes
                && DeleteReportUpdate())
            {
                _autoReports.RemoveAt(_autoReportsGridView.SelectedRow);
                _autoReportsGridView.RefreshStates();
                SaveAutoReportsParameters();
            }
        }

        /// <summary>
        /// Searching needs a selected row as well as non-empty search text.
        /// </summary>
        private bool SearchReportUpdate()
        {
            return _autoReportsGridView.SelectedRow >= 0 && !string.IsNullOrEmpty(_searchReportTextBox.Text);
        }

        private void SearchReport()
        {
            this._autoReportsGridView.SearchAuto(_searchReportTextBox.Text);
        }

        private void PrintReportsList()
        {
            // Exports the grid as a report titled with the localized list name and shows it.
            var report = _autoReportsGridView.ExportToReport(LocalHelper.GetLocalString("#OptionsAndService/ReportsList"));
            ReportHelper.ShowReport(report, this);
        }

        /// <summary>
        /// Besides a valid selection, requires the entry's folder to be set and to exist on disk.
        /// </summary>
        private bool OpenReportFolderUpdate()
        {
            return _autoReports?.Count > 0 && _autoReportsGridView.SelectedRow >= 0 && _autoReportsGridView.SelectedRow < _autoReports?.Count
                   && _autoReports[_autoReportsGridView.SelectedRow].Folder != null
                   && Directory.Exists(_autoReports[_autoReportsGridView.SelectedRow].Folder);
        }

        private void OpenReportFolder()
        {
            if (OpenReportFolderUpdate())
            {
                var selected = GetSelectedReportStartParameters();
                // The output file is expected as Name plus ".xlsx"; for example, folder
                // "C:\Reports" and name "Sales" give "C:\Reports\Sales.xlsx".
                string file = Path.Combine(selected.Folder, selected.Name + ".xlsx");
                if (File.Exists(file))
                {
                    // The explorer "/select," switch opens the folder with that file highlighted;
                    // if the file is missing, the folder itself is opened instead.
                    System.Diagnostics.Process.Start("explorer.exe", "/select, \"" + file + "\"");
                }
                else
                {
                    System.Diagnostics.Process.Start(selected.Folder);
                }
            }
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Holds designer components such as _commandManager, which is created with this container
        /// and disposed with it.
        /// </summary>
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// The Idle handler is removed whether or not disposing is true, so the static event never
        /// outlives the form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            Application.Idle -= ApplicationIdle;
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the four tab pages and their controls and wires the backup, restore, shrink and
        /// clear-log handlers. The constructor must call it before touching any control.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(OptionsAndServiceForm));
            this._tabControl = new System.Windows.Forms.TabControl();
            this.tabPage1 = new System.Windows.Forms.TabPage();
            this._autoBackupGroupBox = new System.Windows.Forms.GroupBox();
            this._saveAutoBackupOptionsButton = new System.Windows.Forms.Button();
            this._compressBackupCheckBox = new System.Windows.Forms.CheckBox();
            this._backupsPerDayNumericUpDown = new System.Windows.Forms.NumericUpDown();
            this.label6 = new System.Windows.Forms.Label();
            this.label7 = new System.Windows.Forms.Label();
            this._backupsCountNumericUpDown = new System.Windows.Forms.NumericUpDown();
            this._backupPathSelector = new Prisanix.UI.WinForms.Controls.PathSelectorControl();
            this.label5 = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this._backupOnEndCheckBox = new System.Windows.Forms.CheckBox();
            this._backupOnStartCheckBox = new System.Windows.Forms.CheckBox();
            this.label3 = new System.Windows.Forms.Label();
            this._autoBackupLabel = new System.Windows.Forms.Label();
            this._restoreBackupButton = new System.Windows.Forms.Button();
            this.label2 = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this._shrinkButton = new System.Windows.Forms.Button();
            this._doBackupButton = new System.Windows.Forms.Button();
            this.tabPage2 = new System.Windows.Forms.TabPage();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this._clearLogButton = new System.Windows.Forms.Button();
            this._clearPeriod = new Prisanix.UI.WinForms.Controls.Period();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
            this.panel1 = new System.Windows.Forms.Panel();
            this._saveEventLogOptionsButton = new System.Windows.Forms.Button();
            this._logEventsRadioButton = new System.Windows.Forms.RadioButton();
            this._auditPanel = new System.Windows.Forms.Panel();
            this._auditAllRadioButton = new System.Windows.Forms.RadioButton();
            this._auditFilteredRadioButton = new System.Windows.Forms.RadioButton();
            this._auditBaseRadioButton = new System.Windows.Forms.RadioButton();
            this._logDisableRadioButton = new System.Windows.Forms.RadioButton();
            this._logAuditRadioButton = new System.Windows.Forms.RadioButton();
            this._logDocsCheckedListBox = new Prisanix.UI.WinForms.Controls.CheckedListBoxEx();
            this.tabPage3 = new System.Windows.Forms.TabPage();
            this._autoReportsGridView = new Prisanix.UI.WinForms.GridView.GridView();
            this._toolStrip = new System.Windows.Forms.ToolStrip();
            this._addReportButton = new System.Windows.Forms.ToolStripButton();
            this._editReportButton = new System.Windows.Forms.ToolStripButton();
            this._searchReportButton = new System.Windows.Forms.ToolStripButton();
            this._searchReportTextBox = new Prisanix.UI.WinForms.Controls.CommonControls.NotDefaultToolStripTextBox();
            this._runReportButton = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this._deleteReportButton = new System.Windows.Forms.ToolStripButton();
            this.toolStripDropDownButton1 = new System.Windows.Forms.ToolStripDropDownButton();
            this._printReportsListButton = new System.Windows.Forms.ToolStripMenuItem();
            this._openReportFolder = new System.Windows.Forms.ToolStripMenuItem();
            this._distributeDatabaseTabPage = new System.Windows.Forms.TabPage();
            this.tableLayoutPanel2 = new System.Windows.Forms.TableLayoutPanel();
            this._exchangeEnabledCheckBox = new System.Windows.Forms.CheckBox();
            this.label10 = new System.Windows.Forms.Label();
            this._exchangeFolderSelector = new Prisanix.UI.WinForms.Controls.PathSelectorControl();
            this.groupBox3 = new System.Windows.Forms.GroupBox();
            this._exchangeMinutesNumericUpDown = new System.Windows.Forms.NumericUpDown();
            this.label8 = new System.Windows.Forms.Label();
            this.label9 = new System.Windows.Forms.Label();
            this._exchangeEveryCheckBox = new System.Windows.Forms.CheckBox();
            this.label11 = new System.Windows.Forms.Label();
            this.label12 = new System.Windows.Forms.Label();
            this._exchangeNameTextBox = new System.Windows.Forms.TextBox();
            this.panel2 = new System.Windows.Forms.Panel();
            this._exchangeNowButton = new System.Windows.Forms.Button();
            this._saveExchangeParametersButton = new System.Windows.Forms.Button();
            this.groupBox4 = new System.Windows.Forms.GroupBox();
            this._exchangeAutoPostDocsCheckedListBox = new Prisanix.UI.WinForms.Controls.CheckedListBoxEx();
            this._commandManager = new Prisanix.UI.WinForms.Controls.Commands.CommandManager(this.components);
            this.ContainerPanel.SuspendLayout();
            this._tabControl.SuspendLayout();
            this.tabPage1.SuspendLayout();
            this._autoBackupGroupBox.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this._backupsPerDayNumericUpDown)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._backupsCountNumericUpDown)).BeginInit();
            this.tabPage2.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.groupBox1.SuspendLayout();
            this.tableLayoutPanel1.SuspendLayout();
            this.panel1.SuspendLayout();
            this._auditPanel.SuspendLayout();
            this.tabPage3.SuspendLayout();
            this._toolStrip.SuspendLayout();
            this._distributeDatabaseTabPage.SuspendLayout();
            this.tableLayoutPanel2.SuspendLayout();
            this.groupBox3.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this._exchangeMinutesNumericUpDown)).BeginInit();
            this.panel2.SuspendLayout();
            this.groupBox4.SuspendLayout();
            this.SuspendLayout();
            // 
            // ContainerPanel
            // 
            this.ContainerPanel.Controls.Add(this._tabControl);
            this.ContainerPanel.Margin = new System.Windows.Forms.Padding(6);
            this.ContainerPanel.Size = new System.Drawing.Size(1573, 1273);
            // 
            // _tabControl
            // 
            this._tabControl.Controls.Add(this.tabPage1);
            this._tabControl.Controls.Add(this.tabPage2);
            this._tabControl.Controls.Add(this.tabPage3);
            this._tabControl.Controls.Add(this._distributeDatabaseTabPage);
            this._tabControl.Dock = System.Windows.Forms.DockStyle.Fill;
            this._tabControl.ItemSize = new System.Drawing.Size(77, 25);
            this._tabControl.Location = new System.Drawing.Point(0, 0);
            this._tabControl.Margin = new System.Windows.Forms.Padding(6);
            this._tabControl.Name = "_tabControl";
            this._tabControl.SelectedIndex = 0;
            this._tabControl.Size = new System.Drawing.Size(1573, 1273);
            this._tabControl.TabIndex = 0;
            // 
            // tabPage1
            // 
            this.tabPage1.Controls.Add(this._autoBackupGroupBox);
            this.tabPage1.Controls.Add(this._restoreBackupButton);
            this.tabPage1.Controls.Add(this.label2);
            this.tabPage1.Controls.Add(this.label1);
            this.tabPage1.Controls.Add(this._shrinkButton);
            this.tabPage1.Controls.Add(this._doBackupButton);
            this.tabPage1.Location = new System.Drawing.Point(4, 29);
            this.tabPage1.Margin = new System.Windows.Forms.Padding(6);
            this.tabPage1.Name = "tabPage1";
            this.tabPage1.Padding = new System.Windows.Forms.Padding(6);
            this.tabPage1.Size = new System.Drawing.Size(1565, 1240);
            this.tabPage1.TabIndex = 0;
            this.tabPage1.Text = "#OptionsAndService/Database";
            this.tabPage1.UseVisualStyleBackColor = true;
            // 
            // _autoBackupGroupBox
            // 
            this._autoBackupGroupBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this._autoBackupGroupBox.Controls.Add(this._saveAutoBackupOptionsButton);
            this._autoBackupGroupBox.Controls.Add(this._compressBackupCheckBox);
            this._autoBackupGroupBox.Controls.Add(this._backupsPerDayNumericUpDown);
            this._autoBackupGroupBox.Controls.Add(this.label6);
            this._autoBackupGroupBox.Controls.Add(this.label7);
            this._autoBackupGroupBox.Controls.Add(this._backupsCountNumericUpDown);
            this._autoBackupGroupBox.Controls.Add(this._backupPathSelector);
            this._autoBackupGroupBox.Controls.Add(this.label5);
            this._autoBackupGroupBox.Controls.Add(this.label4);
            this._autoBackupGroupBox.Controls.Add(this._backupOnEndCheckBox);
            this._autoBackupGroupBox.Controls.Add(this._backupOnStartCheckBox);
            this._autoBackupGroupBox.Controls.Add(this.label3);
            this._autoBackupGroupBox.Controls.Add(this._autoBackupLabel);
            this._autoBackupGroupBox.Location = new System.Drawing.Point(15, 170);
            this._autoBackupGroupBox.Margin = new System.Windows.Forms.Padding(6);
            this._autoBackupGroupBox.Name = "_autoBackupGroupBox";
            this._autoBackupGroupBox.Padding = new System.Windows.Forms.Padding(6);
            this._autoBackupGroupBox.Size = new System.Drawing.Size(1529, 563);
            this._autoBackupGroupBox.TabIndex = 18;
            this._autoBackupGroupBox.TabStop = false;
            this._autoBackupGroupBox.Text = "#OptionsAndService/AutoBackup";
            // 
            // _saveAutoBackupOptionsButton
            // 
            this._saveAutoBackupOptionsButton.Location = new System.Drawing.Point(37, 456);
            this._saveAutoBackupOptionsButton.Margin = new System.Windows.Forms.Padding(6);
            this._saveAutoBackupOptionsButton.Name = "_saveAutoBackupOptionsButton";
            this._saveAutoBackupOptionsButton.Size = new System.Drawing.Size(363, 55);
            this._saveAutoBackupOptionsButton.TabIndex = 28;
            this._saveAutoBackupOptionsButton.Text = "#Save";
            this._saveAutoBackupOptionsButton.UseVisualStyleBackColor = true;
            // 
            // _compressBackupCheckBox
            // 
            this._compressBackupCheckBox.AutoSize = true;
            this._compressBackupCheckBox.Location = new System.Drawing.Point(37, 367);
            this._compressBackupCheckBox.Margin = new System.Windows.Forms.Padding(6);
            this._compressBackupCheckBox.Name = "_compressBackupCheckBox";
            this._compressBackupCheckBox.Size = new System.Drawing.Size(381, 29);
            this._compressBackupCheckBox.TabIndex = 27;
            this._compressBackupCheckBox.Text = "#OptionsAndService/CompressBackup";
            this._compressBackupCheckBox.UseVisualStyleBackColor = true;
            // 
            // _backupsPerDayNumericUpDown
            // 
            this._backupsPerDayNumericUpDown.Location = new System.Drawing.Point(376, 308);
            this._backupsPerDayNumericUpDown.Margin = new System.Windows.Forms.Padding(6);
            this._backupsPerDayNumericUpDown.Name = "_backupsPerDayNumericUpDown";
            this._backupsPerDayNumericUpDown.Size = new System.Drawing.Size(152, 29);
            this._backupsPerDayNumericUpDown.TabIndex = 24;
            this._backupsPerDayNumericUpDown.Value = new decimal(new int[] {
            3,
            0,
            0,
            0});
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point(537, 316);
            this.label6.Margin = new System.Windows.Forms.Padding(6, 0, 6, 0);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(326, 25);
            this.label6.TabIndex = 26;
            this.label6.Text = "#OptionsAndService/CopiesPerDay";
            // 
            // label7
            // 
            this.label7.AutoSize = true;
            this.label7.Location = new System.Drawing.Point(37, 316);
            this.label7.Margin = new System.Windows.Forms.Padding(6, 0, 6, 0);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(274, 25);
            this.label7.TabIndex = 25;
            this.label7.Text = "#OptionsAndService/NotMore";
            // 
            // _backupsCountNumericUpDown
            // 
            this._backupsCountNumericUpDown.Location = new System.Drawing.Point(376, 253);
            this._backupsCountNumericUpDown.Margin = new System.Windows.Forms.Padding(6);
            this._backupsCountNumericUpDown.Name = "_backupsCountNumericUpDown";
            this._backupsCountNumericUpDown.Size = new System.Drawing.Size(152, 29);
            this._backupsCountNumericUpDown.TabIndex = 21;
            this._backupsCountNumericUpDown.Value = new decimal(new int[] {
            3,
            0,
            0,
            0});
            // 
            // _backupPathSelector
            // 
            this._backupPathSelector.Location = new System.Drawing.Point(418, 79);
            this._backupPathSelector.Margin = new System.Windows.Forms.Padding(11);
            this._backupPathSelector.Name = "_backupPathSelector";
            this._backupPathSelector.Path = "";
            this._backupPathSelector.Size = new System.Drawing.Size(722, 37);
            this._backupPathSelector.TabIndex = 17;
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(537, 260);
            this.label5.Margin = new System.Windows.Forms.Padding(6, 0, 6, 0);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(327, 25);
            this.label5.TabIndex = 23;
            this.label5.Text = "#OptionsAndService/BackupCopies";
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(37, 260);
            this.label4.Margin = new System.Windows.Forms.Padding(6, 0, 6, 0);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(349, 25);
            this.label4.TabIndex = 22;
            this.label4.Text = "#OptionsAndService/DeleteOlderThan";
            // 
            // _backupOnEndCheckBox
            // 
            this._backupOnEndCheckBox.AutoSize = true;
            this._backupOnEndCheckBox.Location = new System.Drawing.Point(42, 188);
            this._backupOnEndCheckBox.Margin = new System.Windows.Forms.Padding(6);
            this._backupOnEndCheckBox.Name = "_backupOnEndCheckBox";
            this._backupOnEndCheckBox.Size = new System.Drawing.Size(419, 29);
            this._backupOnEndCheckBox.TabIndex = 20;
            this._backupOnEndCheckBox.Text = "#OptionsAndService/DoAutoBackupOnEnd";
            this._backupOnEndCheckBox.UseVisualStyleBackColor = true;
            // 
            // _backupOnStartCheckBox
            // 
            this._backupOnStartCheckBox.AutoSize = true;
            this._backupOnStartCheckBox.Location = new System.Drawing.Point(42, 146);
            this._backupOnStartCheckBox.Margin = new System.Windows.Forms.Padding(6);
            this._backupOnStartCheckBox.Name = "_backupOnStartCheckBox";
            this._backupOnStartCheckBox.Size = new System.Drawing.Size(425, 29);
            this._backupOnStartCheckBox.TabIndex = 19;
            this._backupOnStartCheckBox.Text = "#OptionsAndService/DoAutoBackupOnStart";
            this._backupOnStartCheckBox.UseVisualStyleBackColor = true;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(31, 85);
            this.label3.Margin = new System.Windows.Forms.Padding(6, 0, 6, 0);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(361, 25);
            this.label3.TabIndex = 18;
            this.label3.Text = "#OptionsAndService/AutoBackupFolder";
            // 
            // _autoBackupLabel
            // 
            this._autoBackupLabel.AutoSize = true;
            this._autoBackupLabel.Location = new System.Drawing.Point(11, 30);
            this._autoBackupLabel.Margin = new System.Windows.Forms.Padding(6, 0, 6, 0);
            this._autoBackupLabel.Name = "_autoBackupLabel";
            this._autoBackupLabel.Size = new System.Drawing.Size(380, 25);
            this._autoBackupLabel.TabIndex = 16;
            this._autoBackupLabel.Text = "#OptionsAndService/AutoBackupWarning";
            this._autoBackupLabel.Visible = false;
            // 
            // _restoreBackupButton
            // 
            this._restoreBackupButton.Location = new System.Drawing.Point(389, 87);
            this._restoreBackupButton.Margin = new System.Windows.Forms.Padding(6);
            this._restoreBackupButton.Name = "_restoreBackupButton";
            this._restoreBackupButton.Size = new System.Drawing.Size(363, 55);
            this._restoreBackupButton.TabIndex = 17;
            this._restoreBackupButton.Text = "#OptionsAndService/RestoreFromBackup";
            this._restoreBackupButton.UseVisualStyleBackColor = true;
            this._restoreBackupButton.Click += new System.EventHandler(this.RestoreBackupButtonClick);
            // 
            // label2
            // 
            this.label2.Location = new System.Drawing.Point(763, 17);
            this.label2.Margin = new System.Windows.Forms.Padding(6, 0, 6, 0);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(732, 55);
            this.label2.TabIndex = 16;
            this.label2.Text = "#OptionsAndService/ShrinkWarning";
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(20, 17);
            this.label1.Margin = new System.Windows.Forms.Padding(6, 0, 6, 0);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(732, 55);
            this.label1.TabIndex = 15;
            this.label1.Text = "#OptionsAndService/BackupWarning";
            // 
            // _shrinkButton
            // 
            this._shrinkButton.Location = new System.Drawing.Point(763, 87);
            this._shrinkButton.Margin = new System.Windows.Forms.Padding(6);
            this._shrinkButton.Name = "_shrinkButton";
            this._shrinkButton.Size = new System.Drawing.Size(363, 55);
            this._shrinkButton.TabIndex = 14;
            this._shrinkButton.Text = "#OptionsAndService/ShrinkFile";
            this._shrinkButton.UseVisualStyleBackColor = true;
            this._shrinkButton.Click += new System.EventHandler(this.ShrinkButtonClick);
            // 
            // _doBackupButton
            // 
            this._doBackupButton.Location = new System.Drawing.Point(15, 87);
            this._doBackupButton.Margin = new System.Windows.Forms.Padding(6);
            this._doBackupButton.Name = "_doBackupButton";
            this._doBackupButton.Size = new System.Drawing.Size(363, 55);
            this._doBackupButton.TabIndex = 13;
            this._doBackupButton.Text = "#OptionsAndService/CreateBackup";
            this._doBackupButton.UseVisualStyleBackColor = true;
            this._doBackupButton.Click += new System.EventHandler(this.DoBackupButtonClick);
            // 
            // tabPage2
            // 
            this.tabPage2.Controls.Add(this.groupBox2);
            this.tabPage2.Controls.Add(this.groupBox1);
            this.tabPage2.Location = new System.Drawing.Point(4, 29);
            this.tabPage2.Margin = new System.Windows.Forms.Padding(6);
            this.tabPage2.Name = "tabPage2";
            this.tabPage2.Padding = new System.Windows.Forms.Padding(6);
            this.tabPage2.Size = new System.Drawing.Size(526, 456);
            this.tabPage2.TabIndex = 1;
            this.tabPage2.Text = "#OptionsAndService/EventLog";
            this.tabPage2.UseVisualStyleBackColor = true;
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this._clearLogButton);
            this.groupBox2.Controls.Add(this._clearPeriod);
            this.groupBox2.Dock = System.Windows.Forms.DockStyle.Top;
            this.groupBox2.Location = new System.Drawing.Point(6, 552);
            this.groupBox2.Margin = new System.Windows.Forms.Padding(6);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Padding = new System.Windows.Forms.Padding(6);
            this.groupBox2.Size = new System.Drawing.Size(514, 186);
            this.groupBox2.TabIndex = 1;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "#OptionsAndService/Cleaning";

            // 
            // _clearLogButton
            // 
            this._clearLogButton.Location = new System.Drawing.Point(11, 102);
            this._clearLogButton.Margin = new System.Windows.Forms.Padding(6);
            this._clearLogButton.Name = "_clearLogButton";
            this._clearLogButton.Size = new System.Drawing.Size(363, 55);
            this._clearLogButton.TabIndex = 14;
            this._clearLogButton.Text = "#Clear";
            this._clearLogButton.UseVisualStyleBackColor = true;
            this._clearLogButton.Click += new System.EventHandler(this.ClearLogButtonClick);
            // 
            // _clearPeriod
            // 
            this._clearPeriod.EndDateTime = new System.DateTime(2017, 4, 23, 23, 59, 59, 0);
            this._clearPeriod.Format = "dd.MM.yyyy HH:mm:ss";
            this._clearPeriod.IsAutoReportPreview = false;
            this._clearPeriod.Location = new System.Drawing.Point(11, 35);
            this._clearPeriod.Margin = new System.Windows.Forms.Padding(11);
            this._clearPeriod.MinimumSize = new System.Drawing.Size(1228, 55);
            this._clearPeriod.Name = "_clearPeriod";
            this._clearPeriod.PeriodType = Prisanix.UI.EnterPeriodActionMetadata.PeriodType.CurrentYear;
            this._clearPeriod.Size = new System.Drawing.Size(1525, 55);
            this._clearPeriod.StartDateTime = new System.DateTime(2017, 4, 22, 0, 0, 0, 0);
            this._clearPeriod.TabIndex = 0;
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.tableLayoutPanel1);
            this.groupBox1.Dock = System.Windows.Forms.DockStyle.Top;
            this.groupBox1.Location = new System.Drawing.Point(6, 6);
            this.groupBox1.Margin = new System.Windows.Forms.Padding(6);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Padding = new System.Windows.Forms.Padding(6);
            this.groupBox1.Size = new System.Drawing.Size(514, 546);
            this.groupBox1.TabIndex = 0;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "#OptionsAndService/EventLogOptions";
            // 
            // tableLayoutPanel1
            // 
            this.tableLayoutPanel1.ColumnCount = 3;
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 697F));
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 550F));
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel1.Controls.Add(this.panel1, 0, 0);
            this.tableLayoutPanel1.Controls.Add(this._logDocsCheckedListBox, 1, 0);
            this.tableLayoutPanel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanel1.Location = new System.Drawing.Point(6, 28);
            this.tableLayoutPanel1.Margin = new System.Windows.Forms.Padding(6);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            this.tableLayoutPanel1.RowCount = 1;
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel1.Size = new System.Drawing.Size(502, 512);
            this.tableLayoutPanel1.TabIndex = 5;
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this._saveEventLogOptionsButton);
            this.panel1.Controls.Add(this._logEventsRadioButton);
            this.panel1.Controls.Add(this._auditPanel);
            this.panel1.Controls.Add(this._logDisableRadioButton);
            this.panel1.Controls.Add(this._logAuditRadioButton);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panel1.Location = new System.Drawing.Point(6, 6);
            this.panel1.Margin = new System.Windows.Forms.Padding(6);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(685, 500);
            this.panel1.TabIndex = 6;
            // 
            // _saveEventLogOptionsButton
            // 
            this._saveEventLogOptionsButton.Location = new System.Drawing.Point(26, 415);
            this._saveEventLogOptionsButton.Margin = new System.Windows.Forms.Padding(6);
            this._saveEventLogOptionsButton.Name = "_saveEventLogOptionsButton";
            this._saveEventLogOptionsButton.Size = new System.Drawing.Size(363, 55);
            this._saveEventLogOptionsButton.TabIndex = 29;
            this._saveEventLogOptionsButton.Text = "#Save";
            this._saveEventLogOptionsButton.UseVisualStyleBackColor = true;
            // 
            // _logEventsRadioButton
            // 
            this._logEventsRadioButton.AutoSize = true;
            this._logEventsRadioButton.Checked = true;
            this._logEventsRadioButton.Location = new System.Drawing.Point(26, 76);
            this._logEventsRadioButton.Margin = new System.Windows.Forms.Padding(6);
            this._logEventsRadioButton.Name = "_logEventsRadioButton";
            this._logEventsRadioButton.Size = new System.Drawing.Size(391, 29);
            this._logEventsRadioButton.TabIndex = 1;
            this._logEventsRadioButton.TabStop = true;
            this._logEventsRadioButton.Text = "#OptionsAndService/OnlySystemEvents";
            this._logEventsRadioButton.UseVisualStyleBackColor = true;
            // 
            // _auditPanel
            // 
            this._auditPanel.Controls.Add(this._auditAllRadioButton);
            this._auditPanel.Controls.Add(this._auditFilteredRadioButton);
            this._auditPanel.Controls.Add(this._auditBaseRadioButton);
            this._auditPanel.Location = new System.Drawing.Point(60, 175);
            this._auditPanel.Margin = new System.Windows.Forms.Padding(6);
            this._auditPanel.Name = "_auditPanel";
            this._auditPanel.Size = new System.Drawing.Size(620, 199);
            this._auditPanel.TabIndex = 3;
            // 
            // _auditAllRadioButton
            // 
            this._auditAllRadioButton.AutoSize = true;
            this._auditAllRadioButton.Location = new System.Drawing.Point(31, 144);
            this._auditAllRadioButton.Margin = new System.Windows.Forms.Padding(6);
            this._auditAllRadioButton.Name = "_auditAllRadioButton";
            this._auditAllRadioButton.Size = new System.Drawing.Size(460, 29);
            this._auditAllRadioButton.TabIndex = 2;
            this._auditAllRadioButton.TabStop = true;
            this._auditAllRadioButton.Text = "#OptionsAndService/DictionariesAndDocuments";
            this._auditAllRadioButton.UseVisualStyleBackColor = true;
            // 
            // _auditFilteredRadioButton
            // 
            this._auditFilteredRadioButton.AutoSize = true;
            this._auditFilteredRadioButton.Location = new System.Drawing.Point(31, 87);
            this._auditFilteredRadioButton.Margin = new System.Windows.Forms.Padding(6);
            this._auditFilteredRadioButton.Name = "_auditFilteredRadioButton";
            this._auditFilteredRadioButton.Size = new System.Drawing.Size(537, 29);
            this._auditFilteredRadioButton.TabIndex = 1;
            this._auditFilteredRadioButton.TabStop = true;
            this._auditFilteredRadioButton.Text = "#OptionsAndService/DictionariesAndSelectedDocuments";
            this._auditFilteredRadioButton.UseVisualStyleBackColor = true;
            // 
            // _auditBaseRadioButton
            // 
            this._auditBaseRadioButton.AutoSize = true;
            this._auditBaseRadioButton.Location = new System.Drawing.Point(31, 30);
            this._auditBaseRadioButton.Margin = new System.Windows.Forms.Padding(6);
            this._auditBaseRadioButton.Name = "_auditBaseRadioButton";
            this._auditBaseRadioButton.Size = new System.Drawing.Size(534, 29);
            this._auditBaseRadioButton.TabIndex = 0;
            this._auditBaseRadioButton.TabStop = true;
            this._auditBaseRadioButton.Text = "#OptionsAndService/DictionariesAndDocumentsHeaders";
            this._auditBaseRadioButton.UseVisualStyleBackColor = true;
            // 
            // _logDisableRadioButton
            // 
            this._logDisableRadioButton.AutoSize = true;
            this._logDisableRadioButton.Location = new System.Drawing.Point(26, 22);
            this._logDisableRadioButton.Margin = new System.Windows.Forms.Padding(6);
            this._logDisableRadioButton.Name = "_logDisableRadioButton";
            this._logDisableRadioButton.Size = new System.Drawing.Size(369, 29);
            this._logDisableRadioButton.TabIndex = 0;
            this._logDisableRadioButton.TabStop = true;
            this._logDisableRadioButton.Text = "#OptionsAndService/TurnOffEvenLog";
            this._logDisableRadioButton.UseVisualStyleBackColor = true;
            // 
            // _logAuditRadioButton
            // 
            this._logAuditRadioButton.AutoSize = true;
            this._logAuditRadioButton.Location = new System.Drawing.Point(26, 133);
            this._logAuditRadioButton.Margin = new System.Windows.Forms.Padding(6);
            this._logAuditRadioButton.Name = "_logAuditRadioButton";
            this._logAuditRadioButton.Size = new System.Drawing.Size(371, 29);
            this._logAuditRadioButton.TabIndex = 2;
            this._logAuditRadioButton.TabStop = true;
            this._logAuditRadioButton.Text = "#OptionsAndService/ObjectsChanges";
            this._logAuditRadioButton.UseVisualStyleBackColor = true;
            // 
            // _logDocsCheckedListBox
            // 
            this._logDocsCheckedListBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this._logDocsCheckedListBox.Location = new System.Drawing.Point(708, 11);
            this._logDocsCheckedListBox.Margin = new System.Windows.Forms.Padding(11);
            this._logDocsCheckedListBox.Name = "_logDocsCheckedListBox";
            this._logDocsCheckedListBox.Size = new System.Drawing.Size(528, 490);
            this._logDocsCheckedListBox.TabIndex = 4;
            // 
            // tabPage3
            // 
            this.tabPage3.Controls.Add(this._autoReportsGridView);
            this.tabPage3.Controls.Add(this._toolStrip);
            this.tabPage3.Location = new System.Drawing.Point(4, 29);
            this.tabPage3.Margin = new System.Windows.Forms.Padding(6);
            this.tabPage3.Name = "tabPage3";
            this.tabPage3.Padding = new System.Windows.Forms.Padding(6);
            this.tabPage3.Size = new System.Drawing.Size(526, 456);
            this.tabPage3.TabIndex = 2;
            this.tabPage3.Text = "#OptionsAndService/AutoReports";
            this.tabPage3.UseVisualStyleBackColor = true;
            // 
            // _autoReportsGridView
            // 
            this._autoReportsGridView.AllowAutoColumns = false;
            this._autoReportsGridView.AllowColumnsHide = false;
            this._autoReportsGridView.AllowDelete = false;
            this._autoReportsGridView.AllowMultiSelect = false;
            this._autoReportsGridView.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this._autoReportsGridView.CustomSort = false;
            this._autoReportsGridView.DataSource = null;
            this._autoReportsGridView.Dock = System.Windows.Forms.DockStyle.Fill;
            this._autoReportsGridView.Location = new System.Drawing.Point(6, 46);
            this._autoReportsGridView.Margin = new System.Windows.Forms.Padding(11);
            this._autoReportsGridView.Name = "_autoReportsGridView";
            this._autoReportsGridView.ParamForState = null;
            this._autoReportsGridView.ReadOnly = true;
            this._autoReportsGridView.RowBackgroundColorField = null;
            this._autoReportsGridView.SelectedColumn = 0;
            this._autoReportsGridView.SelectedRow = -1;
            this._autoReportsGridView.SelectedRowItem = null;
            this._autoReportsGridView.Selector = null;
            this._autoReportsGridView.ShowFooter = false;
            this._autoReportsGridView.ShowHeader = true;
            this._autoReportsGridView.Size = new System.Drawing.Size(514, 404);
            this._autoReportsGridView.TabIndex = 5;
            // 
            // _toolStrip
            // 
            this._toolStrip.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
            this._toolStrip.ImageScalingSize = new System.Drawing.Size(28, 28);
            this._toolStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this._addReportButton,
            this._editReportButton,
            this._searchReportButton,
            this._searchReportTextBox,
            this._runReportButton,
            this.toolStripSeparator1,
            this._deleteReportButton,
            this.toolStripDropDownButton1});
            this._toolStrip.Location = new System.Drawing.Point(6, 6);
            this._toolStrip.Name = "_toolStrip";
            this._toolStrip.Padding = new System.Windows.Forms.Padding(0, 0, 4, 0);
            this._toolStrip.RenderMode = System.Windows.Forms.ToolStripRenderMode.System;
            this._toolStrip.Size = new System.Drawing.Size(514, 40);
            this._toolStrip.TabIndex = 4;
            // 
            // _addReportButton
            // 
            this._addReportButton.Image = global::Prisanix.UI.WinForms.Controls.Properties.Resources.add;
            this._addReportButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this._addReportButton.Name = "_addReportButton";
            this._addReportButton.Size = new System.Drawing.Size(95, 34);
            this._addReportButton.Text = "#Add";
            // 
            // _editReportButton
            // 
            this._editReportButton.Image = global::Prisanix.UI.WinForms.Controls.Properties.Resources.document_flat_edit;
            this._editReportButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this._editReportButton.Name = "_editReportButton";
            this._editReportButton.Size = new System.Drawing.Size(92, 34);
            this._editReportButton.Text = "#Edit";
            // 
            // _searchReportButton
            // 
            this._searchReportButton.Alignment = System.Windows.Forms.ToolStripItemAlignment.Right;
            this._searchReportButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this._searchReportButton.Image = global::Prisanix.UI.WinForms.Controls.Properties.Resources.find;
            this._searchReportButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this._searchReportButton.Name = "_searchReportButton";
            this._searchReportButton.Size = new System.Drawing.Size(40, 34);
            this._searchReportButton.Text = "#Search";
            // 
            // _searchReportTextBox
            // 
            this._searchReportTextBox.Alignment = System.Windows.Forms.ToolStripItemAlignment.Right;
            this._searchReportTextBox.Font = new System.Drawing.Font("Segoe UI", 9F);
            this._searchReportTextBox.Name = "_searchReportTextBox";
            this._searchReportTextBox.Size = new System.Drawing.Size(150, 40);
            // 
            // _runReportButton
            // 
            this._runReportButton.Image = global::Prisanix.UI.WinForms.Controls.Properties.Resources.action_play;
            this._runReportButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this._runReportButton.Name = "_runReportButton";
            this._runReportButton.Size = new System.Drawing.Size(382, 34);
            this._runReportButton.Text = "#OptionsAndService/RunReportNow";
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(6, 40);
            // 
            // _deleteReportButton
            // 
            this._deleteReportButton.Image = global::Prisanix.UI.WinForms.Controls.Properties.Resources.remove;
            this._deleteReportButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this._deleteReportButton.Name = "_deleteReportButton";
            this._deleteReportButton.Size = new System.Drawing.Size(117, 34);
            this._deleteReportButton.Text = "#Delete";
            // 
            // toolStripDropDownButton1
            // 
            this.toolStripDropDownButton1.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripDropDownButton1.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this._printReportsListButton,
            this._openReportFolder});
            this.toolStripDropDownButton1.Image = global::Prisanix.UI.WinForms.Controls.Properties.Resources.tools;
            this.toolStripDropDownButton1.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.toolStripDropDownButton1.Name = "toolStripDropDownButton1";
            this.toolStripDropDownButton1.Size = new System.Drawing.Size(49, 32);
            this.toolStripDropDownButton1.Text = "#Options";
            // 
            // _printReportsListButton
            // 
            this._printReportsListButton.Image = global::Prisanix.UI.WinForms.Controls.Properties.Resources.report_open;
            this._printReportsListButton.Name = "_printReportsListButton";
            this._printReportsListButton.Size = new System.Drawing.Size(496, 40);
            this._printReportsListButton.Text = "#PrintList";
            // 
            // _openReportFolder
            // 
            this._openReportFolder.Image = global::Prisanix.UI.WinForms.Controls.Properties.Resources.folder_open;
            this._openReportFolder.Name = "_openReportFolder";
            this._openReportFolder.Size = new System.Drawing.Size(496, 40);
            this._openReportFolder.Text = "#OptionsAndService/OpenReportFolder";
            // 
            // _distributeDatabaseTabPage
            // 
            this._distributeDatabaseTabPage.Controls.Add(this.tableLayoutPanel2);
            this._distributeDatabaseTabPage.Location = new System.Drawing.Point(4, 29);
            this._distributeDatabaseTabPage.Margin = new System.Windows.Forms.Padding(6);
            this._distributeDatabaseTabPage.Name = "_distributeDatabaseTabPage";
            this._distributeDatabaseTabPage.Padding = new System.Windows.Forms.Padding(6);
            this._distributeDatabaseTabPage.Size = new System.Drawing.Size(1565, 1240);
            this._distributeDatabaseTabPage.TabIndex = 3;
            this._distributeDatabaseTabPage.Text = "#OptionsAndService/DistributeDatabase";
            this._distributeDatabaseTabPage.UseVisualStyleBackColor = true;
            // 
            // tableLayoutPanel2
            // 
            this.tableLayoutPanel2.ColumnCount = 4;
            this.tableLayoutPanel2.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 400F));
            this.tableLayoutPanel2.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 33.33333F));
            this.tableLayoutPanel2.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 33.33333F));
            this.tableLayoutPanel2.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 33.33333F));
            this.tableLayoutPanel2.Controls.Add(this._exchangeEnabledCheckBox, 0, 2);
            this.tableLayoutPanel2.Controls.Add(this.label10, 0, 0);
            this.tableLayoutPanel2.Controls.Add(this._exchangeFolderSelector, 1, 0);
            this.tableLayoutPanel2.Controls.Add(this.groupBox3, 0, 3);
            this.tableLayoutPanel2.Controls.Add(this.label11, 0, 5);
            this.tableLayoutPanel2.Controls.Add(this.label12, 0, 1);
            this.tableLayoutPanel2.Controls.Add(this._exchangeNameTextBox, 1, 1);
            this.tableLayoutPanel2.Controls.Add(this.panel2, 0, 5);
            this.tableLayoutPanel2.Controls.Add(this.groupBox4, 0, 4);
            this.tableLayoutPanel2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanel2.Location = new System.Drawing.Point(6, 6);
            this.tableLayoutPanel2.Margin = new System.Windows.Forms.Padding(6);
            this.tableLayoutPanel2.Name = "tableLayoutPanel2";
            this.tableLayoutPanel2.RowCount = 8;
            this.tableLayoutPanel2.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 55F));
            this.tableLayoutPanel2.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 55F));
            this.tableLayoutPanel2.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 55F));
            this.tableLayoutPanel2.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 277F));
            this.tableLayoutPanel2.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 300F));
            this.tableLayoutPanel2.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 92F));
            this.tableLayoutPanel2.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 92F));
            this.tableLayoutPanel2.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel2.Size = new System.Drawing.Size(1553, 1228);
            this.tableLayoutPanel2.TabIndex = 37;
            // 
            // _exchangeEnabledCheckBox
            // 
            this._exchangeEnabledCheckBox.AutoSize = true;
            this.tableLayoutPanel2.SetColumnSpan(this._exchangeEnabledCheckBox, 2);
            this._exchangeEnabledCheckBox.Location = new System.Drawing.Point(6, 116);
            this._exchangeEnabledCheckBox.Margin = new System.Windows.Forms.Padding(6);
            this._exchangeEnabledCheckBox.Name = "_exchangeEnabledCheckBox";
            this._exchangeEnabledCheckBox.Size = new System.Drawing.Size(468, 29);
            this._exchangeEnabledCheckBox.TabIndex = 32;
            this._exchangeEnabledCheckBox.Text = "#OptionsAndService/DistributeDatabase/Enabled";
            this._exchangeEnabledCheckBox.UseVisualStyleBackColor = true;
            // 
            // label10
            // 
            this.label10.AutoSize = true;
            this.label10.Dock = System.Windows.Forms.DockStyle.Fill;
            this.label10.Location = new System.Drawing.Point(6, 0);
            this.label10.Margin = new System.Windows.Forms.Padding(6, 0, 6, 0);
            this.label10.Name = "label10";
            this.label10.Size = new System.Drawing.Size(388, 55);
            this.label10.TabIndex = 32;
            this.label10.Text = "#OptionsAndService/DistributeDatabase/Folder";
            this.label10.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // _exchangeFolderSelector
            // 
            this.tableLayoutPanel2.SetColumnSpan(this._exchangeFolderSelector, 3);
            this._exchangeFolderSelector.Dock = System.Windows.Forms.DockStyle.Fill;
            this._exchangeFolderSelector.Location = new System.Drawing.Point(411, 11);
            this._exchangeFolderSelector.Margin = new System.Windows.Forms.Padding(11);
            this._exchangeFolderSelector.Name = "_exchangeFolderSelector";
            this._exchangeFolderSelector.Path = "";
            this._exchangeFolderSelector.Size = new System.Drawing.Size(1131, 33);
            this._exchangeFolderSelector.TabIndex = 33;
            // 
            // groupBox3
            // 
            this.tableLayoutPanel2.SetColumnSpan(this.groupBox3, 4);
            this.groupBox3.Controls.Add(this._exchangeMinutesNumericUpDown);
            this.groupBox3.Controls.Add(this.label8);
            this.groupBox3.Controls.Add(this.label9);
            this.groupBox3.Controls.Add(this._exchangeEveryCheckBox);
            this.groupBox3.Dock = System.Windows.Forms.DockStyle.Fill;
            this.groupBox3.Location = new System.Drawing.Point(6, 171);
            this.groupBox3.Margin = new System.Windows.Forms.Padding(6);
            this.groupBox3.Name = "groupBox3";
            this.groupBox3.Padding = new System.Windows.Forms.Padding(6);
            this.groupBox3.Size = new System.Drawing.Size(1541, 265);
            this.groupBox3.TabIndex = 34;
            this.groupBox3.TabStop = false;
            this.groupBox3.Text = "#OptionsAndService/DistributeDatabase/Schedule";
            // 
            // _exchangeMinutesNumericUpDown
            // 
            this._exchangeMinutesNumericUpDown.Location = new System.Drawing.Point(229, 102);
            this._exchangeMinutesNumericUpDown.Margin = new System.Windows.Forms.Padding(6);
            this._exchangeMinutesNumericUpDown.Maximum = new decimal(new int[] {
            1440,
            0,
            0,
            0});
            this._exchangeMinutesNumericUpDown.Name = "_exchangeMinutesNumericUpDown";
            this._exchangeMinutesNumericUpDown.Size = new System.Drawing.Size(152, 29);
            this._exchangeMinutesNumericUpDown.TabIndex = 29;
            this._exchangeMinutesNumericUpDown.Value = new decimal(new int[] {
            3,
            0,
            0,
            0});
            // 
            // label8
            // 
            this.label8.AutoSize = true;
            this.label8.Location = new System.Drawing.Point(390, 109);
            this.label8.Margin = new System.Windows.Forms.Padding(6, 0, 6, 0);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(439, 25);
            this.label8.TabIndex = 31;
            this.label8.Text = "#OptionsAndService/DistributeDatabase/Minutes";
            // 
            // label9
            // 
            this.label9.AutoSize = true;
            this.label9.Location = new System.Drawing.Point(62, 107);
            this.label9.Margin = new System.Windows.Forms.Padding(6, 0, 6, 0);
            this.label9.Name = "label9";
            this.label9.Size = new System.Drawing.Size(420, 25);
            this.label9.TabIndex = 30;
            this.label9.Text = "#OptionsAndService/DistributeDatabase/Every";
            // 
            // _exchangeEveryCheckBox
            // 
            this._exchangeEveryCheckBox.AutoSize = true;
            this._exchangeEveryCheckBox.Location = new System.Drawing.Point(35, 42);
            this._exchangeEveryCheckBox.Margin = new System.Windows.Forms.Padding(6);
            this._exchangeEveryCheckBox.Name = "_exchangeEveryCheckBox";
            this._exchangeEveryCheckBox.Size = new System.Drawing.Size(495, 29);
            this._exchangeEveryCheckBox.TabIndex = 28;
            this._exchangeEveryCheckBox.Text = "#OptionsAndService/DistributeDatabase/Periodically";
            this._exchangeEveryCheckBox.UseVisualStyleBackColor = true;
            // 
            // label11
            // 
            this.label11.AutoSize = true;
            this.tableLayoutPanel2.SetColumnSpan(this.label11, 4);
            this.label11.Location = new System.Drawing.Point(6, 742);
            this.label11.Margin = new System.Windows.Forms.Padding(6, 0, 6, 0);
            this.label11.Name = "label11";
            this.label11.Size = new System.Drawing.Size(444, 25);
            this.label11.TabIndex = 36;
            this.label11.Text = "#OptionsAndService/DistributeDatabase/Warning";
            // 
            // label12
            // 
            this.label12.AutoSize = true;
            this.label12.Dock = System.Windows.Forms.DockStyle.Fill;
            this.label12.Location = new System.Drawing.Point(6, 55);
            this.label12.Margin = new System.Windows.Forms.Padding(6, 0, 6, 0);
            this.label12.Name = "label12";
            this.label12.Size = new System.Drawing.Size(388, 55);
            this.label12.TabIndex = 37;
            this.label12.Text = "#OptionsAndService/DistributeDatabase/CurrentName";
            this.label12.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // _exchangeNameTextBox
            // 
            this.tableLayoutPanel2.SetColumnSpan(this._exchangeNameTextBox, 3);
            this._exchangeNameTextBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this._exchangeNameTextBox.Location = new System.Drawing.Point(406, 61);
            this._exchangeNameTextBox.Margin = new System.Windows.Forms.Padding(6);
            this._exchangeNameTextBox.Name = "_exchangeNameTextBox";
            this._exchangeNameTextBox.Size = new System.Drawing.Size(1141, 29);
            this._exchangeNameTextBox.TabIndex = 38;
            // 
            // panel2
            // 
            this.tableLayoutPanel2.SetColumnSpan(this.panel2, 4);
            this.panel2.Controls.Add(this._exchangeNowButton);
            this.panel2.Controls.Add(this._saveExchangeParametersButton);
            this.panel2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panel2.Location = new System.Drawing.Point(6, 840);
            this.panel2.Margin = new System.Windows.Forms.Padding(6);
            this.panel2.Name = "panel2";
            this.panel2.Size = new System.Drawing.Size(1541, 80);
            this.panel2.TabIndex = 39;
            // 
            // _exchangeNowButton
            // 
            this._exchangeNowButton.Location = new System.Drawing.Point(436, 6);
            this._exchangeNowButton.Margin = new System.Windows.Forms.Padding(6);
            this._exchangeNowButton.Name = "_exchangeNowButton";
            this._exchangeNowButton.Size = new System.Drawing.Size(363, 55);
            this._exchangeNowButton.TabIndex = 36;
            this._exchangeNowButton.Text = "#OptionsAndService/DistributeDatabase/DoNow";
            this._exchangeNowButton.UseVisualStyleBackColor = true;
            // 
            // _saveExchangeParametersButton
            // 
            this._saveExchangeParametersButton.Location = new System.Drawing.Point(0, 6);
            this._saveExchangeParametersButton.Margin = new System.Windows.Forms.Padding(6);
            this._saveExchangeParametersButton.Name = "_saveExchangeParametersButton";
            this._saveExchangeParametersButton.Size = new System.Drawing.Size(363, 55);
            this._saveExchangeParametersButton.TabIndex = 35;
            this._saveExchangeParametersButton.Text = "#Save";
            this._saveExchangeParametersButton.UseVisualStyleBackColor = true;
            // 
            // groupBox4
            // 
            this.tableLayoutPanel2.SetColumnSpan(this.groupBox4, 4);
            this.groupBox4.Controls.Add(this._exchangeAutoPostDocsCheckedListBox);
            this.groupBox4.Dock = System.Windows.Forms.DockStyle.Fill;
            this.groupBox4.Location = new System.Drawing.Point(6, 448);
            this.groupBox4.Margin = new System.Windows.Forms.Padding(6);
            this.groupBox4.Name = "groupBox4";
            this.groupBox4.Padding = new System.Windows.Forms.Padding(6);
            this.groupBox4.Size = new System.Drawing.Size(1541, 288);
            this.groupBox4.TabIndex = 40;
            this.groupBox4.TabStop = false;
            this.groupBox4.Text = "#OptionsAndService/DistributeDatabase/AutoPostDocuments";
            // 
            // _exchangeAutoPostDocsCheckedListBox
            // 
            this._exchangeAutoPostDocsCheckedListBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this._exchangeAutoPostDocsCheckedListBox.Location = new System.Drawing.Point(6, 28);
            this._exchangeAutoPostDocsCheckedListBox.Margin = new System.Windows.Forms.Padding(11);
            this._exchangeAutoPostDocsCheckedListBox.Name = "_exchangeAutoPostDocsCheckedListBox";
            this._exchangeAutoPostDocsCheckedListBox.Size = new System.Drawing.Size(1529, 254);
            this._exchangeAutoPostDocsCheckedListBox.TabIndex = 0;
            // 
            // OptionsAndServiceForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(11F, 24F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1573, 1276);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Margin = new System.Windows.Forms.Padding(6);
            this.Name = "OptionsAndServiceForm";
            this.Text = "#OptionsAndService/Title";
            this.ContainerPanel.ResumeLayout(false);
            this._tabControl.ResumeLayout(false);
            this.tabPage1.ResumeLayout(false);
            this._autoBackupGroupBox.ResumeLayout(false);
            this._autoBackupGroupBox.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this._backupsPerDayNumericUpDown)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._backupsCountNumericUpDown)).EndInit();
            this.tabPage2.ResumeLayout(false);
            this.groupBox2.ResumeLayout(false);
            this.groupBox1.ResumeLayout(false);
            this.tableLayoutPanel1.ResumeLayout(false);
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this._auditPanel.ResumeLayout(false);
            this._auditPanel.PerformLayout();
            this.tabPage3.ResumeLayout(false);
            this.tabPage3.PerformLayout();
            this._toolStrip.ResumeLayout(false);
            this._toolStrip.PerformLayout();
            this._distributeDatabaseTabPage.ResumeLayout(false);
            this.tableLayoutPanel2.ResumeLayout(false);
            this.tableLayoutPanel2.PerformLayout();
            this.groupBox3.ResumeLayout(false);
            this.groupBox3.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this._exchangeMinutesNumericUpDown)).EndInit();
            this.panel2.ResumeLayout(false);
            this.groupBox4.ResumeLayout(false);
            this.ResumeLayout(false);

        }
        #endregion

        TabControl _tabControl;
        TabPage tabPage1;
        TabPage tabPage2;
        Button _doBackupButton;
        GroupBox groupBox2;
        Button _clearLogButton;
        /// <summary>
        /// Gives the clear-log range; the constructor switches it to a custom period, and OnLoad
        /// sets its start from the event log.
        /// </summary>
        Period _clearPeriod;
        GroupBox groupBox1;
        RadioButton _logAuditRadioButton;
        RadioButton _logEventsRadioButton;
        RadioButton _logDisableRadioButton;
        Button _shrinkButton;
        Label label2;
        Label label1;
        Panel _auditPanel;
        RadioButton _auditFilteredRadioButton;
        RadioButton _auditBaseRadioButton;
        RadioButton _auditAllRadioButton;
        /// <summary>
        /// Must be set before the form loads, since OnLoad calls AppContext.Services right away; a
        /// null value throws a NullReferenceException there.
        /// </summary>
        public KAppContext AppContext { get; set; }
        /// <summary>
        /// Lists the documents that filtered auditing covers; the Idle handler enables it only
        /// while filtered auditing is selected.
        /// </summary>
        private CheckedListBoxEx _logDocsCheckedListBox;
        private TableLayoutPanel tableLayoutPanel1;
        private Panel panel1;
        private Button _restoreBackupButton;
        private GroupBox _autoBackupGroupBox;
        private Label _autoBackupLabel;
        private Label label5;
        private Label label4;
        private NumericUpDown _backupsCountNumericUpDown;
        private CheckBox _backupOnEndCheckBox;
        private CheckBox _backupOnStartCheckBox;
        private Label label3;
        private PathSelectorControl _backupPathSelector;
        private NumericUpDown _backupsPerDayNumericUpDown;
        private Label label6;
        private Label label7;
        private CheckBox _compressBackupCheckBox;
        private Button _saveAutoBackupOptionsButton;
        private Button _saveEventLogOptionsButton;
        private TabPage tabPage3;
        private GridView.GridView _autoReportsGridView;
        private ToolStrip _toolStrip;
        private ToolStripButton _addReportButton;
        private ToolStripButton _editReportButton;
        private ToolStripButton _searchReportButton;
        private CommonControls.NotDefaultToolStripTextBox _searchReportTextBox;
        private ToolStripSeparator toolStripSeparator1;
        private ToolStripButton _deleteReportButton;
        private ToolStripDropDownButton toolStripDropDownButton1;
        private ToolStripMenuItem _printReportsListButton;
        private ToolStripMenuItem _openReportFolder;
        /// <summary>
        /// Holds the auto-report commands that InitAutoReportsPage registers against the toolbar
        /// items.
        /// </summary>
        private Commands.CommandManager _commandManager;
        private ToolStripButton _runReportButton;
        private TabPage _distributeDatabaseTabPage;
        private GroupBox groupBox3;
        private CheckBox _exchangeEnabledCheckBox;
        private NumericUpDown _exchangeMinutesNumericUpDown;
        private Label label8;
        private Label label9;
        private CheckBox _exchangeEveryCheckBox;
        private PathSelectorControl _exchangeFolderSelector;
        private Label label10;
        private Button _saveExchangeParametersButton;
        private Label label11;
        private TableLayoutPanel tableLayoutPanel2;
        private Label label12;
        private TextBox _exchangeNameTextBox;
        private Panel panel2;
        private Button _exchangeNowButton;
        private GroupBox groupBox4;
        /// <summary>
        /// Shares its item list with the audit document list, but its checked entries are saved
        /// with the exchange configuration.
        /// </summary>
        private CheckedListBoxEx _exchangeAutoPostDocsCheckedListBox;
    }
}
