/*
 * Builds an event log viewer: filter choices come from the application context's log sources and
 * metadata, and on command the log records are loaded on a background thread into a CellReport
 * template, one section at a time. The constructor fills the source, object-type and field lists.
 * Changing the object type rebuilds the field list, and picking a field copies its name into the
 * free-text property box. Both generate commands share GenerateCoreAsync, which is guarded by
 * IsBusy, and IsBusy changes also refresh the commands' CanExecute. Detailed mode adds audit rows
 * for change records and extra data blocks, and GetFieldName maps stored column names back to
 * metadata field names.
 */
using System.Collections.ObjectModel;
using CellReport;
using CellReport.Avalonia.ViewModels;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Prisanix;
using Prisanix.Core;
using Prisanix.Log;
using Prisanix.Metadata.Fields;
using Prisanix.UI.Avalonia.Controls.Period;
using Prisanix.UI.Avalonia.Dialogs;
using Prisanix.UI.Avalonia.Reports;
using Prisanix.UI.Avalonia.Shell;
using Prisanix.UI.Avalonia.Localization;

namespace Prisanix.UI.Avalonia.EventLog;

/// <summary>
/// Document presenting the event log as a CellReport report, plus a filter editor. The report is
/// generated on demand; nothing is loaded in the constructor.
/// </summary>
public partial class EventLogDocumentViewModel : ShellDocumentViewModel
{
    /// <summary>
    /// Used only to show the error message when report generation fails.
    /// </summary>
    private readonly IDialogService _dialogs;

    /// <summary>
    /// Set when the document is opened for a single object, and read only once, by
    /// InitializeFilters.
    /// </summary>
    private readonly string? _initialObjectCode;
    private readonly string? _initialObjectTable;

    [ObservableProperty]
    private bool _includeMessage;

    [ObservableProperty]
    private bool _includeWarning;

    [ObservableProperty]
    private bool _includeError;

    [ObservableProperty]
    private bool _includeChanges;

    [ObservableProperty]
    private ObservableCollection<string> _sources = new();

    /// <summary>
    /// Assigned in InitializeFilters before the constructor returns, hence the null-forgiving
    /// initializer.
    /// </summary>
    [ObservableProperty]
    private string _selectedSource = null!;

    [ObservableProperty]
    private string _keywords = string.Empty;

    [ObservableProperty]
    private ObservableCollection<EventLogObjectTypeItem> _objectTypes = new();

    /// <summary>
    /// BuildObjectTypes always yields the "all" item first, so the first element exists and this is
    /// never left null after construction.
    /// </summary>
    [ObservableProperty]
    private EventLogObjectTypeItem _selectedObjectType = null!;

    [ObservableProperty]
    private string _objectCode = string.Empty;

    [ObservableProperty]
    private ObservableCollection<EventLogFieldItem> _fields = new();

    [ObservableProperty]
    private EventLogFieldItem? _selectedField;

    /// <summary>
    /// Free-text field filter that the user may edit directly. ResolveFieldName turns it into a
    /// database column name when no field is selected.
    /// </summary>
    [ObservableProperty]
    private string _propertyText = string.Empty;

    [ObservableProperty]
    private PresentControlViewModel? _reportViewModel;

    [ObservableProperty]
    private bool _hasReport;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string _statusText = string.Empty;

    public EventLogDocumentViewModel(
        IDialogService dialogs,
        string? objectCode = null,
        string? objectTable = null)
        : base(L.Get("#EventLog/Title"))
    {
        _dialogs = dialogs ?? throw new ArgumentNullException(nameof(dialogs));
        _initialObjectCode = objectCode;
        _initialObjectTable = objectTable;
        Period = new PeriodViewModel();
        InitializeFilters();
    }

    public PeriodViewModel Period { get; }

    private void InitializeFilters()
    {
        var context = KApp.Context;

        // The localized "All" entry is always first; IsAllSource recognises it and turns it into a
        // null source filter.
        Sources = new ObservableCollection<string> { L.Get("#EventLog/All") };
        if (context?.Log != null)
        {
            // A null result from LoadSources is treated as an empty list, and blank source names
            // are skipped.
            foreach (string source in context.Log.LoadSources() ?? new List<string>())
            {
                if (!string.IsNullOrEmpty(source))
                {
                    Sources.Add(source);
                }
            }
        }

        SelectedSource = Sources[0];

        ObjectTypes = new ObservableCollection<EventLogObjectTypeItem>(BuildObjectTypes(context));
        // The setter raises OnSelectedObjectTypeChanged and rebuilds the fields; RefreshFields is
        // also called at the end so the list matches the final selection even if a setter reports
        // no change.
        SelectedObjectType = ObjectTypes.FirstOrDefault()!;

        // Opened for a single object: pre-select its table and code and switch on the changes mode.
        if (!string.IsNullOrEmpty(_initialObjectTable) && _initialObjectCode != null)
        {
            IncludeChanges = true;

            // Table names are matched ignoring case. If none matches, the "all" item stays
            // selected but the object code is still applied.
            EventLogObjectTypeItem? chosenType = ObjectTypes.FirstOrDefault(x =>
                x.Metadata != null && string.Equals(x.Metadata.TableName, _initialObjectTable,
                    StringComparison.OrdinalIgnoreCase));
            if (chosenType != null)
            {
                SelectedObjectType = chosenType;
            }

            ObjectCode = _initialObjectCode;
        }

        RefreshFields();
    }

    /// <summary>
    /// Yields the "all" item, then constants, then dictionaries and documents, each group sorted by
    /// display name. Without metadata only the "all" item is yielded.
    /// </summary>
    private static IEnumerable<EventLogObjectTypeItem> BuildObjectTypes(KAppContext? context)
    {
        yield return EventLogObjectTypeItem.CreateAll();

        if (context?.Metadata == null)
        {
            yield break;
        }

        yield return EventLogObjectTypeItem.Create(context.Metadata.Constants);

        foreach (var type in context.Metadata.Dictionaries.Select(EventLogObjectTypeItem.Create).OrderBy(x => x.DisplayName))
        {
            yield return type;
        }

        foreach (var type in context.Metadata.Documents.Select(EventLogObjectTypeItem.Create).OrderBy(x => x.DisplayName))
        {
            yield return type;
        }
    }

    /// <summary>
    /// The selection and free text are cleared first, so a stale field from the previous type
    /// cannot remain. Types without metadata, such as the "all" item, get an empty list, and fields
    /// with an empty FieldName are left out.
    /// </summary>
    private void RefreshFields()
    {
        SelectedField = null;
        PropertyText = string.Empty;

        var metadata = SelectedObjectType?.Metadata;
        if (metadata == null)
        {
            Fields = new ObservableCollection<EventLogFieldItem>();
            return;
        }

        Fields = new ObservableCollection<EventLogFieldItem>(metadata.Fields
            .Where(f => !string.IsNullOrEmpty(f.FieldName))
            .Select(f => new EventLogFieldItem(f))
            .OrderBy(f => f.DisplayName));
    }

    partial void OnSelectedObjectTypeChanged(EventLogObjectTypeItem value)
    {
        RefreshFields();
    }

    partial void OnSelectedFieldChanged(EventLogFieldItem? value)
    {
        // Clearing the selection also empties the text box. When a field is selected,
        // ResolveFieldName uses it in preference to this text.
        PropertyText = value?.DisplayName ?? string.Empty;
    }

    partial void OnIsBusyChanged(bool value)
    {
        // CanGenerate reads IsBusy, so both commands must re-query it whenever IsBusy flips.
        GenerateCommand.NotifyCanExecuteChanged();
        GenerateDetailedCommand.NotifyCanExecuteChanged();
    }

    /// <summary>The record types ticked in the filter, in LogType order.</summary>
    private List<LogType> GetSelectedTypes()
    {
        var types = new List<LogType>();
        if (IncludeMessage) types.Add(LogType.Message);
        if (IncludeWarning) types.Add(LogType.Warning);
        if (IncludeError) types.Add(LogType.Error);
        if (IncludeChanges) types.Add(LogType.Changes);
        return types;
    }

    [RelayCommand(CanExecute = nameof(CanGenerate))]
    private Task GenerateAsync()
    {
        return GenerateCoreAsync(false);
    }

    [RelayCommand(CanExecute = nameof(CanGenerate))]
    private Task GenerateDetailedAsync()
    {
        return GenerateCoreAsync(true);
    }

    private bool CanGenerate()
    {
        return !IsBusy && KApp.Context?.Log != null;
    }

    [RelayCommand]
    private void ClearFilters()
    {
        // Selecting the first object type here fires RefreshFields, and dropping the report also
        // hides it through HasReport.
        Period.ResetToToday();
        IncludeMessage = false;
        IncludeWarning = false;
        IncludeError = false;
        IncludeChanges = false;
        // The first source is the localized "All" entry.
        SelectedSource = Sources.FirstOrDefault()!;
        Keywords = string.Empty;
        SelectedObjectType = ObjectTypes.FirstOrDefault()!;
        ObjectCode = string.Empty;
        SelectedField = null;
        PropertyText = string.Empty;
        ReportViewModel = null;
        HasReport = false;
        StatusText = string.Empty;
    }

    private async Task GenerateCoreAsync(bool full)
    {
        KAppContext? context = KApp.Context;
        // This repeats the CanGenerate test because the method can be reached while a previous run
        // is still active; the IsBusy check prevents overlapping runs.
        if (context?.Log == null || IsBusy)
        {
            return;
        }

        IsBusy = true;
        StatusText = L.Get("#EventLog/Loading");

        try
        {
            List<LogType> types = GetSelectedTypes();
            // An empty source or the "All" text becomes null, meaning no source filter.
            string? source = IsAllSource(SelectedSource) ? null : SelectedSource;
            string? keywords = string.IsNullOrWhiteSpace(Keywords) ? null : Keywords.Trim();
            var typeInfo = SelectedObjectType;
            var fieldInfo = SelectedField;
            string? fieldName = string.IsNullOrWhiteSpace(PropertyText) ? null : PropertyText.Trim();
            string? objCode = string.IsNullOrWhiteSpace(ObjectCode) ? null : ObjectCode.Trim();
            // All filter values are read here on the UI thread so that the background work touches
            // no view-model state.
            DateTime start = Period.StartDateTime;
            DateTime end = Period.EndDateTime;

            // Object type and field filters apply only when change records are requested; the
            // object code is passed on regardless.
            if (!types.Contains(LogType.Changes))
            {
                typeInfo = null;
                fieldName = null;
                fieldInfo = null;
            }

            // BuildReport runs on the thread pool. ConfigureAwait(true) resumes on the captured
            // context, so FitDocument and the property updates run there.
            ReportDocument report = await Task.Run(() =>
                BuildReport(context, full, start, end, types, source, keywords, typeInfo, fieldInfo, fieldName, objCode))
                .ConfigureAwait(true);
            report.FitDocument();

            // A new presenter replaces the previous one rather than reloading it.
            var manager = new PresentControlViewModel();
            manager.Load(report.Manager);

            ReportViewModel = manager;
            HasReport = true;

            StatusText = L.Get("#EventLog/ReportReady");
        }
        catch (Exception ex)
        {
            // On failure the status is cleared and the message is shown; the previous report, if
            // any, stays visible.
            StatusText = string.Empty;
            await _dialogs.ShowErrorAsync(ex.Message, L.Get("#EventLog/Title"));
        }
        finally
        {
            // Resetting IsBusy re-enables both commands through OnIsBusyChanged.
            IsBusy = false;
        }
    }

    private ReportDocument BuildReport(
        KAppContext context,
        bool full,
        DateTime start,
        DateTime end,
        List<LogType> types,
        string? source,
        string? keywords,
        EventLogObjectTypeItem? typeInfo,
        EventLogFieldItem? fieldInfo,
        string? fieldName,
        string? objCode)
    {
        // Sections are appended in output order: title, period, source and column header, then one
        // row section per record with optional detail blocks beneath it.
        ReportDocument report = AvaloniaReportHelper.LoadEventLogTemplate();

        report.AddSection("Заголовок");

        report.AddSection("Период");
        // Both dates use the default DateTime formatting of the current culture, joined by " - ".
        report.SetParameter("Период", $"{start} - {end}");

        report.AddSection("Источник");
        // Null when "All" is chosen.
        report.SetParameter("Источник", source);

        report.AddSection("Шапка");

        string? resolvedFieldName = ResolveFieldName(typeInfo, fieldInfo, fieldName);
        string? objName = typeInfo?.Metadata?.ObjectName;

        // objName is null for the "all" item or when change records are not requested. An empty
        // resolved field name is passed as null, so it does not filter.
        foreach (LogRecord record in context.Log.LoadLogRecords(start, end, types, source, keywords, objCode, objName, string.IsNullOrEmpty(resolvedFieldName) ? null : resolvedFieldName))
        {
            report.AddSection("СтрокаШапки");

            report.SetParameter("Дата", record.DateTime);
            report.SetParameter("Тип", EventLogTypeNames.Get(record.Type));

            if (record.Type == LogType.Error)
            {
                // Only error rows set the colour parameter.
                report.SetParameter("Цвет", "Red");
            }

            report.SetParameter("Источник", record.Source);
            report.SetParameter("Пользователь", record.UserName);
            report.SetParameter("Компьютер", record.ComputerName);
            report.SetParameter("Сообщение", record.Message);
            report.SetParameter("Type", record.ObjectName);
            report.SetParameter("Code", record.ObjectCode);

            if (!full)
            {
                // Summary mode stops after the main row values, skipping audit and extra data
                // blocks.
                continue;
            }

            if (record.Type == LogType.Changes)
            {
                // The audit rows of one change record, narrowed by the same resolved field name as
                // the record query.
                List<AuditRecord> audits = context.Log.LoadAuditRecords(record.Id, string.IsNullOrEmpty(resolvedFieldName) ? null : resolvedFieldName);
                if (audits.Count > 0)
                {
                    report.AddSection("ШапкаДеталей");
                    foreach (AuditRecord audit in audits)
                    {
                        report.AddSection("СтрокаШапкиДеталей");
                        report.SetParameter("Реквизит", GetFieldName(context, record, audit));
                        if (audit.AdditionalData != null)
                        {
                            report.SetParameter("СтароеЗначение", audit.AdditionalData.OldValue);
                            report.SetParameter("НовоеЗначение", audit.AdditionalData.NewValue);
                        }
                        // Negative Number or TableIndex means the value is absent. The table is
                        // shown 1-based, so a TableIndex of 0 prints as 1.
                        if (audit.Number >= 0)
                        {
                            report.SetParameter("НомерСтроки", audit.Number);
                        }
                        if (audit.TableIndex >= 0)
                        {
                            report.SetParameter("Таблица", audit.TableIndex + 1);
                        }
                    }
                }
            }

            // Extra data is shown only when it parses to an AddData whose formatted text is
            // non-empty.
            if (!string.IsNullOrEmpty(record.AdditionalData)
                && ParametrizedObject.ParseTree(record.AdditionalData) is AddData pd)
            {
                string data = pd.GetFormattedData();
                if (!string.IsNullOrEmpty(data))
                {
                    report.AddSection("ШапкаДопДанных");
                    report.AddSection("СтрокаШапкиДопДанных");
                    report.SetParameter("ДопДанные", data);
                }
            }
        }

        return report;
    }

    /// <summary>
    /// The selected field wins and yields its DbFieldName. Otherwise the typed text is matched
    /// against FieldName or DbFieldName of the type's fields, ignoring case. For example, "amount"
    /// matching a field named "Amount" returns that field's DbFieldName, while no match or no type
    /// metadata returns the text unchanged.
    /// </summary>
    private static string? ResolveFieldName(EventLogObjectTypeItem? typeInfo, EventLogFieldItem? fieldInfo, string? fieldName)
    {
        if (fieldInfo?.Field != null)
        {
            return fieldInfo.Field.DbFieldName;
        }

        if (typeInfo?.Metadata == null || string.IsNullOrEmpty(fieldName))
        {
            return fieldName;
        }

        string normalized = fieldName!.ToUpperInvariant();
        var matched = typeInfo.Metadata.Fields.FirstOrDefault(x =>
            string.Equals(x.FieldName, fieldName, StringComparison.OrdinalIgnoreCase)
            || string.Equals(x.DbFieldName, fieldName, StringComparison.OrdinalIgnoreCase)
            || x.FieldName?.ToUpperInvariant() == normalized
            || x.DbFieldName?.ToUpperInvariant() == normalized);

        return matched?.DbFieldName ?? fieldName;
    }

    private bool IsAllSource(string? source)
    {
        // The comparison uses the current localized "All" text, the same text placed first in
        // Sources.
        return string.IsNullOrEmpty(source) || source == L.Get("#EventLog/All");
    }

    /// <summary>
    /// Converts an audit's stored column name into a metadata field name. Constants are tried
    /// first, then a dictionary, which switches to its attachment metadata for attachment audits.
    /// After that come document tables, document header fields, the document's common metadata and,
    /// when nothing was found earlier, the document's attachment metadata. The raw column name is
    /// returned when no metadata or field matches.
    /// </summary>
    private static string? GetFieldName(KAppContext? context, LogRecord log, AuditRecord audit)
    {
        if (string.IsNullOrEmpty(log.ObjectName) || context?.Metadata == null)
        {
            return audit.FieldName;
        }

        Prisanix.Metadata.BaseMetadata? metadata =
            context.Metadata.Constants.ObjectName == log.ObjectName
                ? context.Metadata.Constants
                : null;

        if (metadata == null)
        {
            // dictionary / document in which the change was made
            metadata = context.Metadata.Dictionaries.FirstOrDefault(x => x.ObjectName == log.ObjectName);
            if (metadata == null)
            {
                var document = context.Metadata.Documents.FirstOrDefault(x => x.ObjectName == log.ObjectName);
                if (document != null)
                {
                    // A TableIndex within the document's table count selects that table's
                    // metadata, because the change was made in a table row.
                    if (audit.TableIndex >= 0 && audit.TableIndex < document.Tables.Count)
                    {
                        // change in one of the document's tables (TableIndex is 0-based)
                        metadata = document.Tables[audit.TableIndex];
                    }
                    else
                    {
                        // A header column is resolved directly from the document's own fields,
                        // ignoring case.
                        var headerField = document.Fields.FirstOrDefault(x =>
                            string.Equals(x.DbFieldName, audit.FieldName, StringComparison.OrdinalIgnoreCase));
                        if (headerField != null)
                        {
                            return headerField.FieldName;
                        }

                        // Columns not found in the header are looked up in the common metadata.
                        metadata = document.CommonMetaData;
                    }
                }
            }
            else if (audit.AdditionalData?.ObjectType != null
                     && audit.AdditionalData.ObjectType == typeof(Prisanix.Objects.AttachmentObject).ToString())
            {
                if (metadata is Prisanix.Metadata.DictionaryMetadata dictionaryValue)
                {
                    metadata = dictionaryValue.AttachmentMetadata;
                }
            }
        }

        if (metadata == null)
        {
            // Reached only when the earlier lookups left metadata null; attachment audits on a
            // document then use its attachment metadata.
            if (audit.AdditionalData?.ObjectType != null
                && audit.AdditionalData.ObjectType == typeof(Prisanix.Objects.AttachmentObject).ToString())
            {
                var document = context.Metadata.Documents.FirstOrDefault(x => x.ObjectName == log.ObjectName);
                if (document != null)
                {
                    metadata = document.AttachmentMetadata;
                }
            }
        }

        if (metadata == null)
        {
            return audit.FieldName;
        }

        // Final lookup by column name ignoring case, falling back to the raw audit name.
        Field? field = metadata.Fields.FirstOrDefault(x =>
            string.Equals(x.DbFieldName, audit.FieldName, StringComparison.OrdinalIgnoreCase));

        return field?.FieldName ?? audit.FieldName;
    }
}
