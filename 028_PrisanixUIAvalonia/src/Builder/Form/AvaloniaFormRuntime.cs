/*
 * Holds the live state of one open metadata-driven form in an Avalonia host and runs its
 * behaviour. Each change to a form context property passes through OnFormContextPropertyChanged.
 * There it is written into the bound dictionary or document object, and the object is copied back
 * into the context. Then only the indexed nodes that depend on the parameter are refreshed,
 * subscribers are called and ParamChanged actions start. Metadata actions run through
 * DoActionsAsync, which runs the head of the list and recurses on the rest, stopping the chain
 * when a step yields false. Dialogs, service calls, file pickers and devices write their results
 * back into the form context, service results inside a batch so editors, dynamic properties and
 * handlers refresh once. Expressions are evaluated by a NiL.JS engine with the form context
 * exposed as "param".
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using CellReport;
using NiL.JS.Core;
using static Prisanix.UI.Console;
using Prisanix;
using Prisanix.Core;
using Prisanix.Database;
using Prisanix.Devices;
using Prisanix.Devices.PinPad;
using Prisanix.Log;
using Prisanix.Metadata;
using Prisanix.Metadata.Fields;
using Prisanix.Objects;
using Prisanix.Scripts;
using Prisanix.Services;
using Prisanix.UI.Avalonia.Controls.Calculator;
using Prisanix.UI.Avalonia.Controls.Dictionary;
using Prisanix.UI.Avalonia.Devices;
using Prisanix.UI.Avalonia.Dialogs;
using Prisanix.UI.Avalonia.Dictionaries;
using Prisanix.UI.Avalonia.Forms;
using Prisanix.UI.Avalonia.Helpers;
using Prisanix.UI.Avalonia.Localization;
using Prisanix.UI.Avalonia.Reports;
using Prisanix.UI.Avalonia.Shell;
using Prisanix.Users;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Prisanix.UI.Abstractions;
using Prisanix.UI.Abstractions.Grid;

namespace Prisanix.UI.Avalonia.Builder.Form;

/// <summary>
/// Runtime состояние открытой динамической формы в Avalonia-хосте: метаданные, контекст параметров,
/// узлы Avalonia-UI, объекты (<see cref="DictionaryObject"/> / <see cref="DocumentObject"/>).
/// </summary>
public sealed partial class AvaloniaFormRuntime
{
    /// <summary>
    /// Every node passed to RegisterNode, in registration order. Loops over it use ToList copies,
    /// so a handler that registers nodes during a refresh does not break the enumeration. Before
    /// FinalizeFormBuild builds the per-parameter indices, GetSyncNodes and GetDynamicNodes fall
    /// back to this whole list.
    /// </summary>
    private readonly List<AvaloniaFormNode> _allNodes = new();
    /// <summary>
    /// Subscribers run after every non-batched context change and once at the end of an outermost
    /// batch. Nothing here removes a handler once added.
    /// </summary>
    private readonly List<Action> _paramChangedHandlers = new();
    /// <summary>
    /// Set while object fields are being copied into the context. The change notifications raised
    /// by that copying must not be written back into the same object, which would recurse.
    /// </summary>
    private bool _suppressObjectSync;
    /// <summary>
    /// Stays true until one automatic focus attempt succeeds; after that ActivateFirstControl and
    /// ScheduleActivateFirstControl return immediately.
    /// </summary>
    private bool _firstActivated = true;
    /// <summary>
    /// Set when saved parameters were loaded at startup. SaveFormParams then still writes to the
    /// repository, passing null to clear the stored set, even if nothing is left to save.
    /// </summary>
    private bool _wasStartParameters;
    /// <summary>
    /// Makes ApplyDeclareParams run only once per runtime, so declared defaults do not overwrite
    /// values set later.
    /// </summary>
    private bool _declareParamsApplied;
    /// <summary>
    /// Checked in registration order by TryProcessShortcut; when two entries share a gesture, only
    /// the first one ever runs.
    /// </summary>
    private readonly List<(global::Avalonia.Input.KeyGesture Gesture, Func<Task> Invoke)> _shortcuts = new();

    /// <summary>
    /// Горячие клавиши формы: chord (<c>DictionaryListControlViewModel.ToAvaloniaGesture</c>) →
    /// действие <paramref name="invoke"/>.
    /// </summary>
    public void RegisterShortcut(string shortCut, Func<Task> invoke)
    {
        // An empty chord or a null action is ignored without any message.
        if (string.IsNullOrWhiteSpace(shortCut) || invoke == null)
            return;

        // An empty conversion result means the chord has no Avalonia form, and the shortcut is
        // skipped.
        var gesture = DictionaryListControlViewModel.ToAvaloniaGesture(shortCut);
        if (string.IsNullOrEmpty(gesture))
            return;

        // KeyGesture.Parse throws on text it cannot read. The catch drops only this one shortcut
        // and leaves the ones already registered in place.
        try
        {
            var gst = global::Avalonia.Input.KeyGesture.Parse(gesture);
            _shortcuts.Add((gst, invoke));
        }
        catch { /* некорректный chord — пропускаем */ }
    }

    /// <summary>
    /// Сопоставляет <see cref="KeyEventArgs"/> с зарегистрированными форм-шорткатами.  
    /// При совпадении <see cref="RoutedEventArgs.Handled"/>=true и вызывает действие.  
    /// Возвращает true, если шорткат был обработан.
    /// </summary>
    public bool TryProcessShortcut(KeyEventArgs e)
    {
        // With no event args or no shortcuts the key is left for other handlers.
        if (e == null || _shortcuts.Count == 0)
            return false;
        foreach (var (gesture, invoke) in _shortcuts)
        {
            if (!gesture.Matches(e))
                continue;
            // The event is marked handled before the action runs. The action task is discarded, so
            // its completion and any exception it throws are not observed here.
            e.Handled = true;
            _ = invoke();
            return true;
        }
        return false;
    }

    /// <summary>
    /// Metadata and context are required. Dialogs and console may be null: dialog actions then
    /// report failure or skip their prompt, and console messages are dropped. The context
    /// subscription lasts as long as the context object; nothing shown here removes it.
    /// </summary>
    public AvaloniaFormRuntime(
        FormMetadata formMetadata,
        FormContext formContext,
        IDialogService dialogs,
        AvaloniaConsoleViewModel console = null)
    {
        FormMetadata = formMetadata ?? throw new ArgumentNullException(nameof(formMetadata));
        FormContext = formContext ?? throw new ArgumentNullException(nameof(formContext));
        Dialogs = dialogs;
        Console = console;
        FormContext.PropertyChanged += OnFormContextPropertyChanged;
    }

    public FormMetadata FormMetadata { get; }
    public FormContext FormContext { get; }
    public IDialogService Dialogs { get; set; }

    /// <summary>Тест принтера.</summary>
    public Func<DocumentType, Task> TestPrinterAsync { get; set; }

    /// <summary>Информация о подключённых устройствах.</summary>
    public Func<Task<string>> GetDeviceInfoAsync { get; set; }

    /// <summary>Последний изменённый параметр контекста формы.</summary>
    public string LastChangedParam { get; private set; }

    public AvaloniaConsoleViewModel Console { get; }

    /// <summary>Корень визуального дерева формы.</summary>
    public AvaloniaFormNode Root { get; set; }

    /// <summary>
    /// Set only by SetDictionaryObject. When both objects are present, FillByMetadata reads from
    /// this one first.
    /// </summary>
    public DictionaryObject DictionaryObject { get; private set; }
    public DocumentObject DocumentObject { get; private set; }
    public bool ReadOnly { get; set; }
    /// <summary>
    /// True only while DoServiceActionAsync is waiting for the service call; it is reset in a
    /// finally block.
    /// </summary>
    public bool IsInRequest { get; set; }
    public bool SkipAutoFocus { get; set; }
    public bool SkipParamsSave { get; set; }
    /// <summary>Подавляет обработку изменений параметров контекста формы.</summary>
    public bool SkipParamChanged { get; set; }

    /// <summary>Флаг изменений.</summary>
    public bool HaveChanges { get; set; }

    /// <summary>Менеджер окон приложения (задаётся хостом перед показом формы).</summary>
    public AvaloniaWindowsManager WindowsManager { get; set; }

    /// <summary>Запрос закрытия формы.</summary>
    public event EventHandler CloseRequested;

    /// <summary>Запрос открытия отчёта.</summary>
    public event EventHandler<ReportDocument> ReportRequested;

    /// <summary>Открытие вложенной формы (задаётся хостом).</summary>
    public Func<string, string, Prisanix.Core.ExecutionContext, bool, Task> ShowFormAsync { get; set; }

    /// <summary>Изменился связанный объект (словарь); хост перепривязывает UI.</summary>
    public event EventHandler DictionaryObjectChanged;

    /// <summary>Изменился связанный документ; хост перепривязывает UI.</summary>
    public event EventHandler DocumentObjectChanged;

    /// <summary>Регистрация узла для рассылки обновлений из контекста.</summary>
    public void RegisterNode(AvaloniaFormNode node)
    {
        // A null node is ignored. Nodes added after FinalizeFormBuild are not in the per-parameter
        // indices until that method is called again.
        if (node != null)
            _allNodes.Add(node);
    }

    /// <summary>Подписка на изменение контекста формы.</summary>
    public void RegisterParamChangedHandler(Action handler)
    {
        // A null handler is ignored.
        if (handler == null)
            return;
        _paramChangedHandlers.Add(handler);
        // A new handler runs at once so it reflects the current state. During a batch it is
        // skipped here and runs when the batch ends.
        if (!SkipParamChanged)
            handler();
    }

    /// <summary>
    /// Опциональное условие обработки сканера: если возвращает false, скан игнорируется.
    /// </summary>
    public Func<bool> IsBarcodeActive { get; set; }

    /// <summary>Подписка на глобальный хаб сканера; вызывать после построения формы.</summary>
    public void AttachBarcodeListener()
    {
        // Removing before adding keeps the handler subscribed only once when this is called more
        // than once. The hub event is static, so DetachBarcodeListener is needed to stop scans
        // from reaching this form.
        AvaloniaBarcodeHub.Scanned -= OnBarcodeScanned;
        AvaloniaBarcodeHub.Scanned += OnBarcodeScanned;
    }

    public void DetachBarcodeListener() => AvaloniaBarcodeHub.Scanned -= OnBarcodeScanned;

    private void OnBarcodeScanned(string barCode)
    {
        // A null predicate means scans are always processed; a predicate returning false drops the
        // scan entirely.
        if (IsBarcodeActive != null && !IsBarcodeActive())
            return;
        // The task is discarded. HandleBarcodeScanAsync catches its own exceptions and reports
        // them to the console and log.
        _ = HandleBarcodeScanAsync(barCode);
    }

    public async Task HandleBarcodeScanAsync(string barCode)
    {
        try
        {
            // An empty scan still raises ScanerRead but leaves the previous "ScanerData" value in
            // place. The property is created on first use as a string field of length 1024.
            if (!string.IsNullOrEmpty(barCode))
            {
                if (!FormContext.HaveProperty("ScanerData"))
                    FormContext.AddProperty(new StringField("ScanerData", "ScanerData", 1024));
                FormContext["ScanerData"].SetValue(barCode);
            }
            // ScanerRead handlers run across the whole node tree, starting at Root.
            await RaiseEventTreeAsync("ScanerRead", Root).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            WriteToConsole(new ConsoleMessage
            {
                Type = MessageType.Error,
                Message = ex.Message,
                Details = ex.ToString()
            });
            KApp.Context?.Log?.WriteError(ex);
        }
    }

    /// <summary>Рекурсивный обход дерева: события типа <paramref name="eventType"/> всех узлов; обход узла прекращается при отказе обработчика.</summary>
    private async Task RaiseEventTreeAsync(string eventType, AvaloniaFormNode node)
    {
        // A node without metadata is skipped together with its whole subtree.
        if (node?.Metadata == null)
            return;
        // Events are run in metadata order. A false result returns from this node only: its later
        // events and all its children are skipped, while the parent's loop continues with the next
        // sibling. For example, if child A returns false, A's children are skipped but sibling B
        // is still visited.
        foreach (var evt in node.Metadata.Events.Where(e => e.EventType == eventType).ToList())
        {
            if (!await DoActionsAsync(evt.Actions).ConfigureAwait(true))
                return;
        }
        // The children are copied first, so actions that rebuild the tree do not break this loop.
        foreach (var child in node.Children.ToList())
            await RaiseEventTreeAsync(eventType, child).ConfigureAwait(true);
    }

    /// <summary>
    /// Устанавливает фокус на первый подходящий редактор (<see cref="ControlMetadata.StartFocus"/> в первую очередь),
    /// выделяя текст в однострочных полях. Вызывается после полной сборки визуального дерева.
    /// </summary>
    public bool ActivateFirstControl()
    {
        // Needs the fully built tree, because it checks visibility and enablement of real visuals.
        if (!_firstActivated || SkipAutoFocus)
            return false;

        // A node marked StartFocus wins; otherwise the first visible, enabled editor in
        // depth-first order is used.
        var focusNode = FindStartFocusNode(Root) ?? FindFirstTabStopNode(Root);
        if (focusNode == null || !FocusNode(focusNode))
            return false;

        // The flag is cleared only after a focus succeeds, so a failed attempt can be retried
        // later.
        _firstActivated = false;
        return true;
    }

    /// <summary>Фокус после задержки на UI-потоке.</summary>
    public void ScheduleActivateFirstControl(int delayMs = 200)
    {
        if (!_firstActivated || SkipAutoFocus)
            return;

        // The task is discarded; ActivateFirstControlDelayedAsync swallows every failure.
        _ = ActivateFirstControlDelayedAsync(delayMs);
    }

    private async Task ActivateFirstControlDelayedAsync(int delayMs)
    {
        try
        {
            // The delay gives layout time to finish, so IsEffectivelyVisible and the descendants
            // searched by FocusNode are in place.
            if (delayMs > 0)
                await Task.Delay(delayMs).ConfigureAwait(true);

            // ActivateFirstControl touches controls, so it is marshalled to the UI thread; its
            // bool result is not used.
            await Dispatcher.UIThread.InvokeAsync(ActivateFirstControl).GetTask().ConfigureAwait(true);
        }
        catch
        {
            /* best-effort фокус */
        }
    }

    /// <summary>
    /// Pre-order search. A node with no children returns null even when it carries StartFocus
    /// itself, so a leaf is only found through its parent's loop, where each child's flag is
    /// checked before descending into it. A Root that is a leaf is therefore never returned.
    /// </summary>
    private static AvaloniaFormNode FindStartFocusNode(AvaloniaFormNode node)
    {
        if (node == null)
            return null;

        if (node.Children.Count == 0)
            return null;

        if (HasStartFocus(node.Metadata))
            return node;

        for (var i = 0; i < node.Children.Count; i++)
        {
            var child = node.Children[i];
            if (HasStartFocus(child.Metadata))
                return child;

            var nested = FindStartFocusNode(child);
            if (nested != null)
                return nested;
        }

        return null;
    }

    /// <summary>
    /// Pre-order, depth-first search. A node that is itself an editor is returned before any of its
    /// children are examined.
    /// </summary>
    private static AvaloniaFormNode FindFirstTabStopNode(AvaloniaFormNode node)
    {
        if (node == null)
            return null;

        if (IsTabStopEditor(node))
            return node;

        if (node.Children.Count == 0)
            return null;

        for (var i = 0; i < node.Children.Count; i++)
        {
            var found = FindFirstTabStopNode(node.Children[i]);
            if (found != null)
                return found;
        }

        return null;
    }

    /// <summary>
    /// StartFocus counts only when it is explicitly present in the metadata and true.
    /// </summary>
    private static bool HasStartFocus(ControlMetadata metadata)
        => metadata != null && metadata.HaveParam(m => m.StartFocus) && metadata.StartFocus;

    /// <summary>
    /// Requires a visual that is effectively visible (it and all its ancestors) and enabled, and
    /// metadata of one of the listed editor kinds. Layout containers never qualify.
    /// </summary>
    private static bool IsTabStopEditor(AvaloniaFormNode node)
    {
        if (node?.Metadata == null || node.Visual == null)
            return false;

        if (!node.Visual.IsEffectivelyVisible || !node.Visual.IsEnabled)
            return false;

        return node.Metadata is CalculatorMetadata
            or TextBoxMetadata
            or CheckBoxMetadata
            or ComboBoxMetadata
            or RadioButtonMetadata
            or DateTimePickerMetadata
            or NumericUpDownMetadata
            or DictionarySingleSelectorMetadata
            or DictionaryMultiSelectorMetadata
            or FieldControlMetadata
            or PathSelectorMetadata
            or FileSelectorMetadata
            or DateTimePeriodMetadata;
    }

    /// <summary>
    /// Order of preference: the visual itself when it is a calculator or single selector, then a
    /// descendant calculator, a descendant single selector, the first editable descendant TextBox
    /// (with select-all), and finally the visual itself. The result is whatever Focus returned.
    /// </summary>
    private static bool FocusNode(AvaloniaFormNode node)
    {
        if (node?.Visual == null)
            return false;

        if (node.Visual is CalculatorControl calculator)
            return calculator.Focus();

        if (node.Visual is DictionarySingleSelector selector)
            return selector.Focus();

        var calculatorDescendant = node.Visual.FindDescendantOfType<CalculatorControl>();
        if (calculatorDescendant != null)
            return calculatorDescendant.Focus();

        var selectorDescendant = node.Visual.FindDescendantOfType<DictionarySingleSelector>();
        if (selectorDescendant != null)
            return selectorDescendant.Focus();

        var textBox = node.Visual.FindDescendantOfType<TextBox>();
        // A disabled or read-only TextBox is skipped and focus falls through to the visual itself.
        if (textBox != null && textBox.IsEnabled && !textBox.IsReadOnly)
            return FocusTextBoxWithSelectAll(textBox);

        return node.Visual.Focus();
    }

    private static bool FocusTextBoxWithSelectAll(TextBox textBox)
    {
        if (textBox == null || !textBox.Focus())
            return false;

        // SelectAll is posted at Input priority so it runs after the focus change has been
        // handled. If focus has already moved elsewhere by then, the selection is left alone.
        Dispatcher.UIThread.Post(() =>
        {
            if (textBox.IsFocused)
                textBox.SelectAll();
        }, DispatcherPriority.Input);

        return true;
    }

    /// <summary>Устанавливает словарный объект формы и переносит его поля в контекст.</summary>
    public void SetDictionaryObject(DictionaryObject obj, bool fillContext = true)
    {
        // The object is stored before the null check, so passing null clears it. Unlike
        // SetDocumentObject, no change event is raised for null.
        DictionaryObject = obj;
        if (obj == null)
            return;
        if (fillContext)
        {
            // SkipParamChanged makes the notifications caused by the copy only be recorded for a
            // batch, and _suppressObjectSync stops them being written back. The previous flag is
            // restored rather than cleared, so a call made inside a batch keeps the batch
            // suppressed.
            var oldSkip = SkipParamChanged;
            SkipParamChanged = true;
            _suppressObjectSync = true;
            try
            {
                FillByMetadata(obj.MetaData);
                // Scripts and dynamic properties can test IsNew and IsExist; the two are always
                // opposites.
                FormContext["IsNew"] = obj.IsNew;
                FormContext["IsExist"] = !obj.IsNew;

                // A full refresh is done because any number of fields may have changed at once
                // while notifications were suppressed.
                SyncAllEditorsFromContext();
                ApplyAllDynamicProperties();
            }
            finally
            {
                _suppressObjectSync = false;
                SkipParamChanged = oldSkip;
            }
        }
        // Raised even when fillContext is false, so the host rebinds the UI to the new instance.
        DictionaryObjectChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Устанавливает документ формы и переносит его поля в контекст.</summary>
    public void SetDocumentObject(DocumentObject obj, bool fillContext = true)
    {
        // Переносим выбранные строки таблиц документа на новый объект,
        // чтобы не прыгать на другую строку при пересборке визуального дерева.
        var prev = DocumentObject;
        if (prev != null && obj != null)
        {
            // Selections are copied pairwise by table index, bounded by both sides. For example, 3
            // previous tables and 2 new ones copy indices 0 and 1 only.
            for (var i = 0; i < prev.MetaData.Tables.Count && i < obj.Tables.Count; i++)
                obj.Tables[i].SelectedIndex = prev.Tables[i].SelectedIndex;
        }

        DocumentObject = obj;
        if (obj == null)
        {
            // A null document still raises the event, so the host can unbind its UI.
            DocumentObjectChanged?.Invoke(this, EventArgs.Empty);
            return;
        }
        if (fillContext)
        {
            var oldSkip = SkipParamChanged;
            SkipParamChanged = true;
            _suppressObjectSync = true;

            try
            {
                // Both the document's own fields and its CommonMetaData fields are copied, because
                // change handling can route a parameter to either of them.
                FillByMetadata(obj.MetaData);
                FillByMetadata(obj.MetaData.CommonMetaData);
                FormContext["IsNew"] = obj.IsNew;
                FormContext["IsExist"] = !obj.IsNew;

                SyncAllEditorsFromContext();
                ApplyAllDynamicProperties();
            }
            finally
            {
                _suppressObjectSync = false;
                SkipParamChanged = oldSkip;
            }
        }
        DocumentObjectChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Перенос полей объекта в контекст формы.</summary>
    public void FillByMetadata(BaseMetadata metadata)
    {
        if (metadata == null)
            return;
        // The dictionary object has priority; the document is used only when no dictionary object
        // is set.
        var source = (BaseObject)DictionaryObject ?? DocumentObject;
        if (source == null)
            return;
        // Each field is copied twice, under FieldName and under DbFieldName, so expressions can
        // use either name. An empty DbFieldName is skipped by UpdateFormContext.
        foreach (var field in metadata.Fields)
            UpdateFormContext(field.FieldName, source);
        foreach (var field in metadata.Fields)
            UpdateFormContext(field.DbFieldName, source);
    }

    private void UpdateFormContext(string fieldName, BaseObject source)
    {
        if (string.IsNullOrEmpty(fieldName) || source == null)
            return;
        // A missing context property is created as a copy of the source field's definition, so it
        // keeps the source type.
        if (!FormContext.HaveProperty(fieldName))
            FormContext.AddProperty(source[fieldName].Field.Copy(fieldName, fieldName));
        // Both sides null: nothing changes and no notification is raised.
        if (FormContext[fieldName].IsNull() && source[fieldName].IsNull())
            return;
        // A non-null context value is overwritten by the null from the object.
        if (!FormContext[fieldName].IsNull() && source[fieldName].IsNull())
        {
            FormContext[fieldName] = source[fieldName];
            return;
        }
        if (FormContext[fieldName].IsNull() && !source[fieldName].IsNull())
        {
            FormContext[fieldName] = source[fieldName];
            return;
        }
        // The property is assigned only when the values differ by Equals, so an unchanged field
        // raises no change notification. For example, 5 and 5 cause no write.
        if (!Equals(FormContext[fieldName].GetValue(), source[fieldName].GetValue()))
            FormContext[fieldName] = source[fieldName];
    }

    /// <summary>Обновляет все привязанные редакторы из контекста формы.</summary>
    public void SyncAllEditorsFromContext()
    {
        // The list is copied first, because a sync may trigger handlers that register nodes.
        foreach (var node in _allNodes.ToList())
            node.SyncEditorFromContext();
    }

    /// <summary>Отправляет значения редакторов в контекст формы (перед сохранением).</summary>
    public void SyncAllEditorsToContext()
    {
        // Called before validation, saving, service calls and parameter saving, so values still in
        // editors reach the context.
        foreach (var node in _allNodes.ToList())
            node.PushEditorToContext();
    }

    /// <summary>Обновляет вычисляемые динамические свойства (enabled/visible/checked) всех узлов.</summary>
    public void ApplyAllDynamicProperties()
    {
        // Each node recomputes its own enabled, visible and checked state from the context.
        foreach (var node in _allNodes.ToList())
            node.ApplyDynamicProperties();
    }

    // ------------------------------------------------------------------ контекст формы <-> объект/UI

    private void OnFormContextPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // An empty property name carries no parameter and is ignored.
        if (string.IsNullOrEmpty(e.PropertyName))
            return;
        // In a batch the name is only recorded. Object sync and UI refresh for it happen at
        // EndBatchUpdateAsync; the batch end does not write the value into the dictionary or
        // document object.
        if (SkipParamChanged)
        {
            TrackBatchChangedParam(e.PropertyName);
            return;
        }

        // LastChangedParam is visible to handlers and scripts while this change is processed, and
        // restored in finally. A nested change caused by a handler reports its own name and then
        // hands back the outer one.
        var oldLastChanged = LastChangedParam;
        LastChangedParam = e.PropertyName;
        try
        {
            if (!_suppressObjectSync && DictionaryObject?.MetaData != null)
            {
                // The first dictionary field for which LikeIs accepts the property name receives
                // the value.
                var field = DictionaryObject.MetaData.Fields.FirstOrDefault(f => f.LikeIs(e.PropertyName));
                if (field != null)
                {
                    // After writing to the object, the whole object is copied back into the
                    // context, because the object may have changed other fields. Suppression stops
                    // those copies from flowing back into the object again.
                    DictionaryObject[field.FieldName] = FormContext[e.PropertyName];
                    _suppressObjectSync = true;
                    try { FillByMetadata(DictionaryObject.MetaData); }
                    finally { _suppressObjectSync = false; }
                }
            }
            if (!_suppressObjectSync && DocumentObject?.MetaData is DocumentMetadata documentMetadata)
            {
                // The document's own fields are searched first, then CommonMetaData; md records
                // which of the two sets is copied back.
                var field = documentMetadata.Fields.FirstOrDefault(f => f.LikeIs(e.PropertyName));
                BaseMetadata md = null;
                if (field != null)
                {
                    md = documentMetadata;
                }
                else
                {
                    field = documentMetadata.CommonMetaData?.Fields.FirstOrDefault(f => f.LikeIs(e.PropertyName));
                    if (field != null)
                        md = documentMetadata.CommonMetaData;
                }
                if (field != null)
                {
                    DocumentObject[field.FieldName] = FormContext[e.PropertyName];
                    _suppressObjectSync = true;
                    try
                    {
                        FillByMetadata(md);
                        // GenerateNumber runs after every propagated document field change, with
                        // the document's fields already refreshed in the context.
                        DocumentObject.GenerateNumber();
                    }
                    finally { _suppressObjectSync = false; }
                }
            }
            // Точечное обновление только затронутых узлов (а не всего визуального дерева).
            OnContextPropertyChangedUi(e.PropertyName);
        }
        finally
        {
            LastChangedParam = oldLastChanged;
        }
    }

    private void RefreshNodeDynamicProperty(AvaloniaFormNode node, string propertyName)
    {
        foreach (var pair in node.Metadata.Parameters)
        {
            var raw = pair.Value as string ?? string.Empty;
            if (!raw.Contains("[" + propertyName + "]") && !raw.Contains("@" + propertyName)
                && !(DataIsExpression(raw) && raw.IndexOf(propertyName, StringComparison.OrdinalIgnoreCase) >= 0))
                continue;

            if (pair.Key == "Visible"
                || pair.Key == "Enabled"
                || pair.Key == "Checked")
                node.ApplyDynamicProperties();
            else if ((pair.Key == "Label" || pair.Key == "Text")
                     && node.SetDisplayText != null)
            {
                // An expression is evaluated again. Otherwise the text becomes the changed
                // parameter's own value: for example, a Label of "[Total]" shows the current
                // Total, and a missing property shows an empty string.
                var val = DataIsExpression(raw)
                    ? RunExpression(raw)
                    : FormContext.HaveProperty(propertyName) ? FormContext[propertyName].GetValue() : null;
                node.SetDisplayText(DataConverter.ToString(val) ?? string.Empty);
            }
        }
    }

    /// <summary>
    /// Only events on the root node are considered.
    /// </summary>
    private async Task FireParamChangedEventsAsync(string propertyName)
    {
        if (Root?.Metadata == null)
            return;
        var events = Root.Metadata.Events.Where(em => em.EventType == "ParamChanged").ToList();
        foreach (var evt in events)
        {
            // An event with a Param list fires only when one entry equals the name exactly.
            // Entries are split on ';' and compared with case. For example, "A;B" fires for B but
            // not for b, and an event without Param fires for every change.
            if (evt.HaveParam("Param") && !(evt.GetParam<string>("Param") ?? string.Empty)
                .Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Any(p => p == propertyName))
                continue;
            // The action result is ignored, so one event's failure does not stop the following
            // events.
            await DoActionsAsync(evt.Actions).ConfigureAwait(true);
        }
    }

    // ------------------------------------------------------------------ валидация

    /// <summary>Проверяет обязательные поля; показывает ошибку у первого пустого. true, если всё заполнено.</summary>
    public bool ValidateRequired()
    {
        // Editor values are pushed first so the check sees what the user typed.
        SyncAllEditorsToContext();
        // Nodes are checked in registration order. Only the first required, targeted, empty node
        // shows its message, and false is returned without checking the rest.
        foreach (var node in _allNodes.ToList())
        {
            if (node.IsRequired() && node.IsValidationTarget() && node.IsEmptyValue())
            {
                node.ShowRequiredValidation();
                return false;
            }
        }
        return true;
    }

    /// <summary>Совместимость: старый контракт с сообщением об ошибке.</summary>
    public bool ValidateRequired(out string error)
    {
        // The message is always null; the error is shown on the node instead.
        error = null;
        return ValidateRequired();
    }

    internal static bool IsEmptyEditorValue(Func<object> getEditorValue) => IsEmptyValue(getEditorValue());

    /// <summary>
    /// Null, blank or whitespace strings and zero int, long or decimal values count as empty. Every
    /// other type, including false, double 0 and DateTime, is never empty. For example, a required
    /// decimal field holding 0m fails validation.
    /// </summary>
    private static bool IsEmptyValue(object value)
    {
        if (value == null)
            return true;
        switch (value)
        {
            case string s:
                return string.IsNullOrWhiteSpace(s);
            case int i:
                return i == 0;
            case long l:
                return l == 0;
            case decimal d:
                return d == 0m;
            default:
                return false;
        }
    }

    // ------------------------------------------------------------------ действия

    /// <summary>Выполняет действия события формы; без событий — true.</summary>
    public async Task<bool> TryDoActionsAsync(string eventType)
    {
        // No root metadata means nothing to run, which counts as success.
        if (Root?.Metadata == null)
            return true;
        // Events of the type run in metadata order, stopping at the first one whose actions return
        // false.
        var events = Root.Metadata.Events.Where(e => e.EventType == eventType).ToList();
        foreach (var evt in events)
        {
            if (!await DoActionsAsync(evt.Actions).ConfigureAwait(true))
                return false;
        }
        return true;
    }

    /// <summary>Выполняет последовательность действий; false = остановка цепочки (отказ/отмена).</summary>
    public async Task<bool> DoActionsAsync(IEnumerable<ActionMetadata> actions)
    {
        // The list is taken head first and the rest is recursed on, so recursion depth grows with
        // the number of actions. A null or empty list is success.
        var all = (actions ?? Array.Empty<ActionMetadata>()).ToArray();
        if (all.Length == 0)
            return true;

        var action = all[0];
        var rest = all.Skip(1).ToArray();

        // SkipIf is evaluated separately for each action; a true value skips only this action and
        // continues with the rest.
        if (Prisanix.Database.DataConverter.ToBoolean(GetValueOrRunExpression(action.SkipIf)))
            return await DoActionsAsync(rest).ConfigureAwait(true);

        switch (action)
        {
            case ActionListMetadata actionList:
            {
                // Named lists come from the global metadata. An unknown name stops the chain with
                // false and no message.
                var metadataAction = KApp.Context?.Metadata?.Actions?.FirstOrDefault(a => a.Name == actionList.Name);
                if (metadataAction == null)
                    return false;
                // The list's actions are spliced in front of the remaining ones, so they share the
                // same stop rules and the chain goes on after them.
                return await DoActionsAsync(metadataAction.Actions.Concat(rest)).ConfigureAwait(true);
            }

            case ScriptActionMetadata scriptAction:
            {
                // A null result, which includes a script that failed and was reported by
                // RunExpression, lets the chain continue. Only a non-null value that converts to
                // false stops it. For example, "=[Sum] > 0" with Sum 0 stops the chain.
                var res = RunExpression(scriptAction.Script);
                if (res != null && !DataConverter.ToBoolean(res))
                    return false;
                return await DoActionsAsync(rest).ConfigureAwait(true);
            }

            case SetParamActionMetadata setParam:
                ProcessSetParam(setParam);
                return await DoActionsAsync(rest).ConfigureAwait(true);

            case ConfirmActionMetadata confirm:
            {
                // Without a dialog service a confirmation cannot be asked, so the chain stops.
                if (Dialogs == null)
                    return false;
                var msg = DataConverter.ToString(GetValueOrRunExpression(confirm.Message));
                var answer = await Dialogs.ConfirmAsync(L.Text(msg) ?? msg ?? string.Empty).ConfigureAwait(true);
                // The answer is stored only when Value is a parameter reference. A "no" stops the
                // chain only when Required is set.
                if (AvaloniaFormRuntime.DataIsParameter(confirm.Value))
                    FormContext[AvaloniaFormRuntime.NormalizeParamName(confirm.Value)] = answer;
                if (!answer && confirm.Required)
                    return false;
                return await DoActionsAsync(rest).ConfigureAwait(true);
            }

            case AlertActionMetadata alert:
            {
                var msg = DataConverter.ToString(GetValueOrRunExpression(alert.Message));
                // Without a dialog service the alert is skipped and the chain still continues.
                if (Dialogs != null)
                    await Dialogs.ShowInfoAsync(L.Text(msg) ?? msg ?? string.Empty).ConfigureAwait(true);
                return await DoActionsAsync(rest).ConfigureAwait(true);
            }

            // Authorization, dictionary selection and custom form failures stop the chain
            // directly, without running CancelActionList.
            case AuthorizeActionMetadata authorize:
                if (!await DoAuthorizeActionAsync(authorize).ConfigureAwait(true))
                    return false;
                return await DoActionsAsync(rest).ConfigureAwait(true);

            case ServiceActionMetadata serviceAction:
                // A failed service call runs the action's CancelActionList through FailActionAsync
                // before stopping; the input, file, grid, Excel and pin pad actions below use the
                // same path.
                if (!await DoServiceActionAsync(serviceAction).ConfigureAwait(true))
                    return await FailActionAsync(action).ConfigureAwait(true);
                return await DoActionsAsync(rest).ConfigureAwait(true);

            case CheckStatusActionMetadata checkStatus:
            {
                var requiredStatus = DataConverter.ToString(GetValueOrRunExpression(checkStatus.Status));
                // The document status text is compared with the evaluated Status; with no document
                // set, the left side is null.
                if (DocumentObject?.Status.ToString() != requiredStatus)
                    return false;
                return await DoActionsAsync(rest).ConfigureAwait(true);
            }

            case SelectDictionaryActionMetadata selectDictionary:
                if (!await DoSelectDictionaryActionAsync(selectDictionary).ConfigureAwait(true))
                    return false;
                return await DoActionsAsync(rest).ConfigureAwait(true);

            case CustomFormActionMetadata customForm:
                if (!await DoCustomFormActionAsync(customForm).ConfigureAwait(true))
                    return false;
                return await DoActionsAsync(rest).ConfigureAwait(true);

            case SetChangedActionMetadata:
                // Only sets the flag; the form's change tracking is left to the host.
                HaveChanges = true;
                return await DoActionsAsync(rest).ConfigureAwait(true);

            case CloseFormActionMetadata:
                // The close request is raised and true is returned at once, so the remaining
                // actions are discarded while the chain still reports success.
                CloseRequested?.Invoke(this, EventArgs.Empty);
                return true;

            case ShowFormActionMetadata showForm:
                // The nested form's outcome is not checked; the chain always continues.
                await DoShowFormAsync(showForm).ConfigureAwait(true);
                return await DoActionsAsync(rest).ConfigureAwait(true);

            case EnterDigitActionMetadata enterDigit:
                if (!await DoEnterDigitActionAsync(enterDigit).ConfigureAwait(true))
                    return await FailActionAsync(action).ConfigureAwait(true);
                return await DoActionsAsync(rest).ConfigureAwait(true);

            case EnterStringActionMetadata enterString:
                if (!await DoEnterStringActionAsync(enterString).ConfigureAwait(true))
                    return await FailActionAsync(action).ConfigureAwait(true);
                return await DoActionsAsync(rest).ConfigureAwait(true);

            case EnterDateTimeActionMetadata enterDate:
                if (!await DoEnterDateTimeActionAsync(enterDate).ConfigureAwait(true))
                    return await FailActionAsync(action).ConfigureAwait(true);
                return await DoActionsAsync(rest).ConfigureAwait(true);

            case EnterPeriodActionMetadata enterPeriod:
                if (!await DoEnterPeriodActionAsync(enterPeriod).ConfigureAwait(true))
                    return await FailActionAsync(action).ConfigureAwait(true);
                return await DoActionsAsync(rest).ConfigureAwait(true);

            case SelectGridViewActionMetadata selectGrid:
                if (!await DoSelectGridViewActionAsync(selectGrid).ConfigureAwait(true))
                    return await FailActionAsync(action).ConfigureAwait(true);
                return await DoActionsAsync(rest).ConfigureAwait(true);

            case OpenFileActionMetadata openFile:
                if (!await DoOpenFileActionAsync(openFile).ConfigureAwait(true))
                    return await FailActionAsync(action).ConfigureAwait(true);
                return await DoActionsAsync(rest).ConfigureAwait(true);

            case SaveFileActionMetadata saveFile:
                if (!await DoSaveFileActionAsync(saveFile).ConfigureAwait(true))
                    return await FailActionAsync(action).ConfigureAwait(true);
                return await DoActionsAsync(rest).ConfigureAwait(true);

            case LoadExcelDataActionMetadata loadExcel:
                if (!await DoLoadExcelDataActionAsync(loadExcel).ConfigureAwait(true))
                    return await FailActionAsync(action).ConfigureAwait(true);
                return await DoActionsAsync(rest).ConfigureAwait(true);

            case RefreshActionMetadata:
                // Refresh, search and weighing never stop the chain.
                DoRefreshAction();
                return await DoActionsAsync(rest).ConfigureAwait(true);

            case SearchActionMetadata search:
                DoSearchAction(search);
                return await DoActionsAsync(rest).ConfigureAwait(true);

            case GetWeightActionMetadata getWeight:
                await DoGetWeightActionAsync(getWeight).ConfigureAwait(true);
                return await DoActionsAsync(rest).ConfigureAwait(true);

            case ProcessPinPadActionMetadata pinPad:
                if (!await DoProcessPinPadActionAsync(pinPad).ConfigureAwait(true))
                    return await FailActionAsync(action).ConfigureAwait(true);
                return await DoActionsAsync(rest).ConfigureAwait(true);

            default:
                // An unknown action type is reported as a warning and skipped, not treated as a
                // failure.
                WriteToConsole(new ConsoleMessage
                {
                    Type = MessageType.Warning,
                    Message = $"Action '{action.GetType().Name}' is not supported in Avalonia yet."
                });
                return await DoActionsAsync(rest).ConfigureAwait(true);
        }
    }

    /// <summary>
    /// При отказе действия выполняет список действий <c>CancelActionList</c> (если задан); всегда возвращает false.
    /// </summary>
    private async Task<bool> FailActionAsync(ActionMetadata action)
    {
        // CancelActionList is looked up in the global metadata and its own result is ignored. The
        // chain that called this always gets false.
        if (!string.IsNullOrEmpty(action?.CancelActionList))
        {
            var actionList = KApp.Context?.Metadata?.Actions?.FirstOrDefault(a => a.Name == action.CancelActionList);
            if (actionList != null)
                await DoActionsAsync(actionList.Actions).ConfigureAwait(true);
        }
        return false;
    }

    /// <summary>Ввод числа в параметр контекста формы.</summary>
    private async Task<bool> DoEnterDigitActionAsync(EnterDigitActionMetadata metadata)
    {
        // Without dialogs the step succeeds only when input is not Required.
        if (Dialogs == null)
            return !metadata.Required;
        var msg = DataConverter.ToString(GetValueOrRunExpression(metadata.Message));
        // Scale is the number of decimal places passed to the dialog; an unset parameter is
        // created as ObjectField so any value fits.
        var scale = DataConverter.ToInt32(GetValueOrRunExpression(metadata.Scale));
        var valueName = NormalizeParamName(metadata.Value);
        EnsureFormContextProperty(valueName);
        var current = DataConverter.ToDecimal(FormContext[valueName].GetValue());
        var entered = await Dialogs.EnterDigitAsync(L.Text(msg) ?? msg ?? string.Empty, current, scale).ConfigureAwait(true);
        // A null result means cancel: it fails only when Required, and otherwise leaves the
        // parameter unchanged.
        if (!entered.HasValue && metadata.Required)
            return false;
        if (entered.HasValue)
            FormContext[valueName] = entered.Value;
        return true;
    }

    /// <summary>Ввод строки в параметр контекста формы.</summary>
    private async Task<bool> DoEnterStringActionAsync(EnterStringActionMetadata metadata)
    {
        if (Dialogs == null)
            return !metadata.Required;
        var msg = DataConverter.ToString(GetValueOrRunExpression(metadata.Message));
        var valueName = NormalizeParamName(metadata.Value);
        EnsureFormContextProperty(valueName);
        var current = DataConverter.ToString(FormContext[valueName].GetValue());
        var entered = await Dialogs.EnterStringAsync(
            L.Text(msg) ?? msg ?? string.Empty,
            current,
            metadata.MaxLength > 0 ? metadata.MaxLength : 65535,
            metadata.IsPassword).ConfigureAwait(true);
        if (entered == null && metadata.Required)
            return false;
        if (entered != null)
            FormContext[valueName] = entered;
        return true;
    }

    /// <summary>Ввод даты/времени в параметр контекста формы.</summary>
    private async Task<bool> DoEnterDateTimeActionAsync(EnterDateTimeActionMetadata metadata)
    {
        if (Dialogs == null)
            return !metadata.Required;
        var msg = DataConverter.ToString(GetValueOrRunExpression(metadata.Message));
        var valueName = NormalizeParamName(metadata.Value);
        EnsureFormContextProperty(valueName);
        // An empty parameter opens the dialog on the current date and time.
        var current = FormContext[valueName].IsNull()
            ? DateTime.Now
            : DataConverter.ToDateTime(FormContext[valueName].GetValue());
        var entered = await Dialogs.EnterDateTimeAsync(L.Text(msg) ?? msg ?? string.Empty, current, metadata.Format).ConfigureAwait(true);
        if (!entered.HasValue && metadata.Required)
            return false;
        if (entered.HasValue)
            FormContext[valueName] = entered.Value;
        return true;
    }

    /// <summary>Ввод периода в пару параметров контекста формы (начало/конец).</summary>
    private async Task<bool> DoEnterPeriodActionAsync(EnterPeriodActionMetadata metadata)
    {
        if (Dialogs == null)
            return !metadata.Required;
        var msg = DataConverter.ToString(GetValueOrRunExpression(metadata.Message));
        // The dialog starts from the default period type. The two parameters are created only when
        // a period is entered.
        var period = await Dialogs.EnterPeriodAsync(L.Text(msg) ?? msg ?? string.Empty, default(UiPeriodType), metadata.Format).ConfigureAwait(true);
        if (period == null && metadata.Required)
            return false;
        if (period != null)
        {
            var startName = NormalizeParamName(metadata.StartValue);
            var endName = NormalizeParamName(metadata.EndValue);
            EnsureFormContextProperty(startName);
            EnsureFormContextProperty(endName);
            FormContext[startName] = period.StartDateTime;
            FormContext[endName] = period.EndDateTime;
        }
        return true;
    }

    /// <summary>Выбор строки из табличного источника данных; индекс строки пишется в параметр.</summary>
    private async Task<bool> DoSelectGridViewActionAsync(SelectGridViewActionMetadata metadata)
    {
        if (Dialogs == null)
            return false;
        var msg = DataConverter.ToString(GetValueOrRunExpression(metadata.Message));
        var dataSourceName = NormalizeParamName(metadata.DataSource);
        var valueName = NormalizeParamName(metadata.Value);
        EnsureFormContextProperty(valueName);
        object data = null;
        // A missing or unknown data source gives an empty row list rather than a failure.
        if (!string.IsNullOrEmpty(dataSourceName) && FormContext.HaveProperty(dataSourceName))
            data = FormContext[dataSourceName].GetValue();
        var rows = ToRowList(data);
        // With SkipIfEmpty and no rows, -1 is stored and the step succeeds without a dialog.
        // Without SkipIfEmpty the dialog is shown even when there are no rows.
        if (metadata.SkipIfEmpty && rows.Count == 0)
        {
            FormContext[valueName] = -1;
            return true;
        }

        // Labels are localized and fall back to the column name; widths of zero or less become
        // 180.
        var columns = metadata.Columns
            .Select(c => new SelectFromTableColumn(c.Name, L.Text(c.Label ?? c.Name) ?? c.Name, c.Width > 0 ? c.Width : 180))
            .ToList();
        // With no configured columns, a single localized "Value" column of width 240 is used so
        // rows can still be shown.
        if (columns.Count == 0 && rows.Count > 0)
            columns.Add(new SelectFromTableColumn("Value", L.Get("#Value"), 240));

        // The dialog starts on row 0. A negative result means cancel and fails the step; otherwise
        // the zero-based row index is stored.
        var index = await Dialogs.SelectFromTableAsync(L.Text(msg) ?? msg ?? string.Empty, columns, rows, 0).ConfigureAwait(true);
        if (index < 0)
            return false;
        FormContext[valueName] = index;
        return true;
    }

    /// <summary>Выбор файла и загрузка его содержимого (byte[]) в параметр контекста формы.</summary>
    private async Task<bool> DoOpenFileActionAsync(OpenFileActionMetadata metadata)
    {
        var owner = Dialogs?.Owner;
        // Needs a window with a storage provider and a Value written as a parameter reference;
        // otherwise the step fails without a dialog.
        if (owner?.StorageProvider == null || !DataIsParameter(metadata.Value))
            return false;

        var files = await owner.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            AllowMultiple = false,
            FileTypeFilter = AvaloniaFileFilterHelper.Parse(metadata.ExtensionFilter)
        }).ConfigureAwait(true);
        if (files == null || files.Count == 0)
            return false;

        try
        {
            // The whole file is read into memory and stored as a byte array.
            await using var stream = await files[0].OpenReadAsync().ConfigureAwait(true);
            using var ms = new MemoryStream();
            await stream.CopyToAsync(ms).ConfigureAwait(true);
            var valueName = NormalizeParamName(metadata.Value);
            EnsureFormContextProperty(valueName);
            FormContext[valueName].SetValue(ms.ToArray());
            return true;
        }
        catch (Exception ex)
        {
            WriteToConsole(new ConsoleMessage { Type = MessageType.Error, Message = ex.Message });
            return false;
        }
    }

    /// <summary>Сохранение содержимого параметра (byte[]) в выбранный файл.</summary>
    private async Task<bool> DoSaveFileActionAsync(SaveFileActionMetadata metadata)
    {
        var owner = Dialogs?.Owner;
        if (owner?.StorageProvider == null || !DataIsParameter(metadata.Value))
            return false;

        var valueName = NormalizeParamName(metadata.Value);
        if (!FormContext.HaveProperty(valueName))
            return false;
        // Only a byte array can be saved; any other value, including null, fails the step before
        // the picker opens.
        if (FormContext[valueName].GetValue() is not byte[] buffer)
            return false;

        var file = await owner.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            FileTypeChoices = AvaloniaFileFilterHelper.Parse(metadata.ExtensionFilter),
            DefaultExtension = AvaloniaFileFilterHelper.SuggestExtension(metadata.ExtensionFilter)
        }).ConfigureAwait(true);
        if (file == null)
            return false;

        try
        {
            await using var stream = await file.OpenWriteAsync().ConfigureAwait(true);
            await stream.WriteAsync(buffer, 0, buffer.Length).ConfigureAwait(true);
            return true;
        }
        catch (Exception ex)
        {
            WriteToConsole(new ConsoleMessage { Type = MessageType.Error, Message = ex.Message });
            return false;
        }
    }

    /// <summary>Загрузка таблицы из файла Excel в параметр контекста формы.</summary>
    private async Task<bool> DoLoadExcelDataActionAsync(LoadExcelDataActionMetadata metadata)
    {
        if (!DataIsParameter(metadata.Value))
            return false;
        // A null table covers both cancel and a failed read, and both fail the step.
        var table = await AvaloniaExcelHelper.SelectAndReadExcelAsync(Dialogs?.Owner).ConfigureAwait(true);
        if (table == null)
            return false;
        var valueName = NormalizeParamName(metadata.Value);
        EnsureFormContextProperty(valueName);
        // The DataTable is converted to KDataTable before it is stored.
        FormContext[valueName].SetValue(KDataTable.FromDataTable(table));
        return true;
    }

    private void DoRefreshAction()
    {
        // The first receiver found in node order is refreshed; with none, nothing happens.
        FindReceiver<IRefreshActionReceiver>()?.Refresh();
    }

    private void DoSearchAction(SearchActionMetadata metadata)
    {
        var receiver = FindReceiver<ISearchActionReceiver>();
        if (receiver == null || string.IsNullOrEmpty(metadata.SearchParam))
            return;
        var paramName = NormalizeParamName(metadata.SearchParam);
        if (!FormContext.HaveProperty(paramName))
            return;
        // Only a string value starts a search; other types and null are ignored.
        if (FormContext[paramName].GetValue() is string text)
            receiver.Search(text);
    }

    /// <summary>Получение веса с весов в параметр контекста формы.</summary>
    private async Task DoGetWeightActionAsync(GetWeightActionMetadata metadata)
    {
        var msg = DataConverter.ToString(GetValueOrRunExpression(metadata.Message));
        var price = DataConverter.ToDecimal(GetValueOrRunExpression(metadata.Price));
        var valueName = NormalizeParamName(metadata.Value);
        EnsureFormContextProperty(valueName);
        // The result is stored whatever it is, and the action never stops the chain.
        var weight = await AvaloniaDeviceOperations.TryGetWeightAsync(msg, price, Dialogs).ConfigureAwait(true);
        FormContext[valueName] = weight;
    }

    /// <summary>Операция на пин-паде; результат (RRN, дата транзакции, строки чека) переносится в параметры.</summary>
    private async Task<bool> DoProcessPinPadActionAsync(ProcessPinPadActionMetadata metadata)
    {
        var amount = DataConverter.ToDecimal(GetValueOrRunExpression(metadata.Amount));
        var rrn = DataConverter.ToString(GetValueOrRunExpression(metadata.RRN));
        var operation = DataConverter.ToString(GetValueOrRunExpression(metadata.Operation));
        // The operation text is parsed case-insensitively; an unknown name fails the step before
        // the device is touched.
        if (!Enum.TryParse<PinPadOperation>(operation, true, out var pinPadOperation))
            return false;

        KApp.Context?.Log.Write(LogType.Message, "ПинПад", $"Операция на пин-паде {operation} RRN {rrn} amount {amount}", null);
        var result = await AvaloniaDeviceOperations.TryProcessPinPadAsync(pinPadOperation, amount, rrn, Dialogs).ConfigureAwait(true);
        if (result != null)
            KApp.Context?.Log.Write(LogType.Message, "ПинПад", "Результат операции на пинпаде " + operation + " RRN " + result.RRN,
                new StringData(result.PrintLines ?? string.Empty));

        // Abort and Ignore are compared by reference. Abort fails the step; Ignore succeeds
        // without writing any result parameters. A null result also succeeds with nothing written.
        if (ReferenceEquals(result, OperationResult.Abort))
            return false;
        if (ReferenceEquals(result, OperationResult.Ignore))
            return true;

        if (result != null)
        {
            // The RRN goes back into the parameter named by metadata.RRN, and only when the device
            // returned a non-empty one.
            if (!string.IsNullOrEmpty(result.RRN) && metadata.HaveParam(m => m.RRN))
            {
                var rrnName = NormalizeParamName(metadata.RRN);
                EnsureFormContextProperty(rrnName);
                FormContext[rrnName] = result.RRN;
            }
            if (metadata.HaveParam(m => m.TransactionDate) && DataIsParameter(metadata.TransactionDate))
            {
                var dateName = NormalizeParamName(metadata.TransactionDate);
                EnsureFormContextProperty(dateName);
                FormContext[dateName] = result.TransactionDate;
            }
            if (metadata.HaveParam(m => m.PrintLines) && DataIsParameter(metadata.PrintLines))
            {
                var linesName = NormalizeParamName(metadata.PrintLines);
                EnsureFormContextProperty(linesName);
                FormContext[linesName] = result.PrintLines;
            }
        }
        return true;
    }

    /// <summary>Первый DataContext узлов формы (или их визуальных потомков), реализующий <typeparamref name="T"/>.</summary>
    private T FindReceiver<T>() where T : class
    {
        // Nodes are searched in registration order. For each node its own DataContext is checked,
        // then a Decorator child's, then every visual descendant's; the first match wins.
        foreach (var node in _allNodes.ToList())
        {
            if (node?.Visual == null)
                continue;
            if (node.Visual.DataContext is T receiver)
                return receiver;
            if (node.Visual is Decorator { Child: { DataContext: T childReceiver } })
                return childReceiver;
            foreach (var control in node.Visual.GetVisualDescendants().OfType<Control>())
            {
                if (control.DataContext is T descendantReceiver)
                    return descendantReceiver;
            }
        }
        return null;
    }

    /// <summary>
    /// Converts a data source to a row list. An existing read-only list is returned as is, tables
    /// and views give their row objects, and anything else is read through GridDataSource, where a
    /// null row is replaced by the source itself.
    /// </summary>
    private static IReadOnlyList<object> ToRowList(object data)
    {
        if (data == null)
            return Array.Empty<object>();
        if (data is IReadOnlyList<object> list)
            return list;
        if (data is DataTable table)
            return table.Rows.Cast<DataRow>().Cast<object>().ToList();
        if (data is DataView view)
            return view.Cast<DataRowView>().Cast<object>().ToList();

        var source = GridDataSource.Create(data);
        var rows = new List<object>(source.GetCount());
        for (var i = 0; i < source.GetCount(); i++)
        {
            object row = source.GetRow(i);
            rows.Add(row ?? source);
        }
        return rows;
    }

    private async Task DoShowFormAsync(ShowFormActionMetadata metadata)
    {
        // Without the host callback the action only warns; the chain still continues.
        if (ShowFormAsync == null)
        {
            WriteToConsole(new ConsoleMessage { Type = MessageType.Warning, Message = "ShowFormAction is not wired in Avalonia host." });
            return;
        }
        var formName = DataConverter.ToString(GetValueOrRunExpression(metadata.FormName));
        var isModal = DataConverter.ToBoolean(GetValueOrRunExpression(metadata.IsModal));
        // Translations build a new context, and explicit Params are then applied on top, so a
        // Param overrides a translated value with the same name.
        var initContext = ProcessTranslations(metadata.Translations);
        foreach (var pair in metadata.Params)
        {
            var val = GetValueOrRunExpression(pair.Value);
            initContext[NormalizeParamName(pair.Name)].SetValue(val);
        }
        // FormName and IsModal are evaluated, while FormType is passed as written in the metadata.
        await ShowFormAsync(metadata.FormType, formName, initContext, isModal).ConfigureAwait(true);
    }

    /// <summary>Трансляция параметров контекста формы в целевой контекст (по умолчанию — новый контекст с KApp.Context).</summary>
    public FormContext ProcessTranslations(IEnumerable<ParamTranslationMetadata> translations, FormContext targetContext = null)
    {
        // Without a target, a new context over KApp.Context is filled, which is what nested forms
        // and service calls receive.
        var fillContext = targetContext ?? new FormContext(KApp.Context, null);
        if (translations == null)
            return fillContext;
        foreach (var translation in translations)
        {
            // A plain From copies the whole property. "this", matched case-insensitively, passes
            // the document, or else the dictionary object. With FromTableIndex, the list of that
            // field's values from the given table is passed. A From that matches none of these
            // leaves the target untouched.
            if (!translation.HaveParam("FromTableIndex") && FormContext.HaveProperty(translation.From))
                fillContext[translation.To] = FormContext[translation.From];
            else if (!translation.HaveParam("FromTableIndex") && string.Equals(translation.From, "this", StringComparison.OrdinalIgnoreCase))
            {
                if (DocumentObject != null)
                    fillContext[translation.To].SetValue(DocumentObject);
                else if (DictionaryObject != null)
                    fillContext[translation.To].SetValue(DictionaryObject);
            }
            else if (translation.HaveParam("FromTableIndex"))
            {
                var list = TryGetParamListFromDocTables(translation.From, translation.FromTableIndex);
                if (list != null)
                    fillContext[translation.To].SetValue(list);
            }
        }
        return fillContext;
    }

    /// <summary>Список значений поля строк i-й таблицы документа.</summary>
    private object TryGetParamListFromDocTables(string paramName, int tableIndex)
    {
        // The index must be valid for both the metadata tables and the object tables; otherwise
        // nothing is translated.
        if (DocumentObject == null
            || tableIndex < 0
            || tableIndex >= DocumentObject.MetaData.Tables.Count
            || tableIndex >= DocumentObject.Tables.Count)
            return null;

        var field = DocumentObject.MetaData.Tables[tableIndex].Fields.FirstOrDefault(f => f.LikeIs(paramName));
        if (field == null)
            return null;

        var items = DocumentObject.Tables[tableIndex].CreateIterator().AsEnumerable();
        // Integer and link fields give ints, Float and Time give decimals, and any other type
        // yields null, so the translation is skipped.
        switch (field.TypeId)
        {
            case FieldTypeId.Int32:
            case FieldTypeId.LinkToDictionary:
            case FieldTypeId.LinkToDocument:
                return items.Select(t => (int)t[paramName]).ToList();
            case FieldTypeId.String:
                return items.Select(t => (string)t[paramName]).ToList();
            case FieldTypeId.Date:
                return items.Select(t => (DateTime)t[paramName]).ToList();
            case FieldTypeId.Float:
            case FieldTypeId.Time:
                return items.Select(t => (decimal)t[paramName]).ToList();
            default:
                return null;
        }
    }

    /// <summary>
    /// Sources in priority order: constant, document table, localization key, then Value (a
    /// literal, parameter or expression).
    /// </summary>
    private void ProcessSetParam(SetParamActionMetadata metadata)
    {
        var paramName = NormalizeParamName(metadata.Name);
        EnsureFormContextProperty(paramName);
        if (!string.IsNullOrEmpty(metadata.FromConstant))
            FormContext[paramName] = KApp.Context.Repository.GetConstants()[NormalizeParamName(metadata.FromConstant)];
        else if (!string.IsNullOrEmpty(metadata.FromTable))
        {
            if (DocumentObject == null)
                return;
            var fieldName = NormalizeParamName(metadata.FromTable);
            // TableIndex selects a document table, defaulting to 0. An index outside the tables
            // leaves the parameter unchanged, and an empty table stores null.
            var index = string.IsNullOrEmpty(metadata.TableIndex)
                ? 0
                : DataConverter.ToInt32(GetValueOrRunExpression(metadata.TableIndex));
            if (index < 0 || index >= DocumentObject.Tables.Count)
                return;
            var table = DocumentObject.Tables[index];
            object value = null;
            if (table.Count > 0)
                value = table[fieldName].GetValue();
            FormContext[paramName].SetValue(value);
        }
        else if (!string.IsNullOrEmpty(metadata.FromLocalization))
            FormContext[paramName] = L.Get(GetValueOrRunExpression(metadata.FromLocalization) as string ?? string.Empty);
        else
            FormContext[paramName].SetValue(GetValueOrRunExpression(metadata.Value));
    }

    /// <summary>Гарантирует наличие произвольного (object) свойства контекста формы.</summary>
    private void EnsureFormContextProperty(string name)
    {
        // ObjectField accepts any value, so later assignments of any type succeed.
        if (string.IsNullOrEmpty(name) || FormContext.HaveProperty(name))
            return;
        FormContext.AddProperty(new ObjectField(name, name));
    }

    /// <summary>
    /// Свойство контекста формы для поля словарного типа: <see cref="DictionaryField"/> при известном словаре,
    /// иначе — произвольное свойство.
    /// </summary>
    private void EnsureDictionaryValueProperty(string name, string dictionaryName)
    {
        if (string.IsNullOrEmpty(name) || FormContext.HaveProperty(name))
            return;
        // With a dictionary name and an application context, the property is typed as a dictionary
        // reference so display and conversion go through the dictionary. Otherwise a plain object
        // property is used.
        if (!string.IsNullOrEmpty(dictionaryName) && KApp.Context != null)
            FormContext.AddProperty(new DictionaryField(name, name, string.Empty, dictionaryName, KApp.Context.Name, false));
        else
            FormContext.AddProperty(new ObjectField(name, name));
    }

    /// <summary>
    /// Текст значения свойства контекста формы для отображения: с форматом — decimal/DateTime/IFormattable;
    /// объект — его ToString; словарные/документные/пользовательские поля — через объект поля или
    /// <see cref="Field.ConvertToString"/>.
    /// </summary>
    public static string FormatContextDisplayValue(Property property, string format = null)
    {
        // An empty or null property shows as an empty string.
        if (property == null || property.IsNull())
            return string.Empty;
        var value = property.GetValue();
        if (value == null)
            return string.Empty;

        // With a format, decimals and dates are formatted directly; for example, 12.5m with "0.00"
        // gives "12.50". Other IFormattable values use the current culture, except objects and
        // reference or domain fields, so a dictionary code stored as int is not printed as a
        // number.
        if (!string.IsNullOrEmpty(format))
        {
            switch (value)
            {
                case decimal dec:
                    return dec.ToString(format);
                case DateTime dt:
                    return dt.ToString(format);
                case IFormattable formattable when !(value is BaseObject)
                    && !(property.Field is DictionaryField)
                    && !(property.Field is DomainField)
                    && !(property.Field is DocumentField)
                    && !(property.Field is UserField):
                    return formattable.ToString(format, CultureInfo.CurrentCulture);
            }
        }

        // Business objects use their own ToString.
        if (value is BaseObject baseObj)
            return baseObj.ToString() ?? string.Empty;
        var field = property.Field;
        // Domain fields convert through the field so the domain's text is shown instead of the raw
        // value.
        if (field is DomainField)
            return field.ConvertToString(value, CultureInfo.CurrentCulture) ?? string.Empty;
        // Reference fields first convert to the referenced object. They fall back to
        // ConvertToString when that throws PrisanixException or yields null.
        if (field is DictionaryField or DocumentField or UserField)
        {
            try
            {
                var obj = field.ConvertToObject(value);
                if (obj != null)
                    return obj.ToString() ?? string.Empty;
            }
            catch (PrisanixException)
            {
            }
            return field.ConvertToString(value, CultureInfo.CurrentCulture) ?? string.Empty;
        }
        // Every other value falls back to the property's own ToString.
        return property.ToString() ?? string.Empty;
    }

    private async Task<bool> DoSelectDictionaryActionAsync(SelectDictionaryActionMetadata metadata)
    {
        // Both the dialog service and its owner window are needed; without them the step fails
        // with a warning.
        var owner = Dialogs?.Owner;
        if (owner == null || Dialogs == null)
        {
            WriteToConsole(new ConsoleMessage { Type = MessageType.Warning, Message = "SelectDictionaryAction: no owner window." });
            return false;
        }

        var dictName = DataConverter.ToString(GetValueOrRunExpression(metadata.DictionaryName));
        if (string.IsNullOrEmpty(dictName))
            return false;
        var formName = DataConverter.ToString(GetValueOrRunExpression(metadata.FormName));
        // The start code comes from a constant first. A non-null StartCode parameter overrides it;
        // for example, constant 10 and [Start]=25 give 25.
        var startCode = 0;
        if (!string.IsNullOrEmpty(metadata.FromConstant))
            startCode = DataConverter.ToInt32(KApp.Context.Repository.GetConstants()[NormalizeParamName(metadata.FromConstant)]);
        if (!string.IsNullOrEmpty(metadata.StartCode))
        {
            var startCodeParam = NormalizeParamName(metadata.StartCode);
            if (FormContext.HaveProperty(startCodeParam) && !FormContext[startCodeParam].IsNull())
                startCode = DataConverter.ToInt32(FormContext[startCodeParam].GetValue());
        }
        // The owner code is read only when Owner is a parameter reference; otherwise 0 is passed.
        var owner2 = 0;
        if (AvaloniaFormRuntime.DataIsParameter(metadata.Owner))
        {
            var ownerParam = NormalizeParamName(metadata.Owner);
            if (FormContext.HaveProperty(ownerParam))
                owner2 = DataConverter.ToInt32(FormContext[ownerParam].GetValue());
        }

        var filter = new List<DictionaryListFilterField>();
        foreach (var param in metadata.Filter)
        {
            // Each filter entry is cloned so resolving its parameter value does not change the
            // shared metadata.
            var filterParam = (DictionaryListFilterField)param.Clone();
            if (AvaloniaFormRuntime.DataIsParameter(param.Value))
                filterParam.Value = FormContext[NormalizeParamName(param.Value.ToString())].GetValue();
            filter.Add(filterParam);
        }

        var valueName = NormalizeParamName(metadata.Value);
        // The result parameter is created as a dictionary reference before either path stores a
        // code.
        EnsureDictionaryValueProperty(valueName, dictName);

        // The multi-select path shows the list window modally and reports success once it closes,
        // whatever was picked.
        if (metadata.MultiSelect)
        {
            var viewModel = AvaloniaDictionaryUtils.CreateDocument(dictName, formName, Dialogs);
            if (viewModel is null)
                return false;

            var listVm = viewModel.ListControl;
            listVm.ForSelect = true;
            listVm.UseGrouping = metadata.UseGrouping && listVm.ShowTree;
            listVm.CustomFilter = filter;
            listVm.StartCode = startCode;
            listVm.HostIsModal = true;

            // Каждый выбор запускает действия асинхронно; пока предыдущая пачка обрабатывается,
            // новые выборы игнорируются.
            bool busy = false;
            bool first = true;
            listVm.ItemSelected = items =>
            {
                if (items is null || items.Length == 0)
                    return true;
                if (busy)
                    return true;
                busy = true;
                // The batch runs without being awaited; the release delegate clears busy when it
                // ends, even after an exception.
                _ = ProcessMultiSelectItemsAsync(metadata, items, valueName, first, () => busy = false);
                first = false;
                return true;
            };

            var listWindow = new DictionaryListFormWindow(viewModel);
            listVm.OwnerWindow = listWindow;
            listVm.RequestClose = () => listWindow.Close();
            // Positioning on the start code waits until the window has opened, and happens only
            // for a positive code.
            listWindow.Opened += async (_, _) => { if (startCode > 0) await listVm.SetToElementAsync(startCode).ConfigureAwait(true); };
            // The list is initialized before the window is shown so its first frame has data.
            await listVm.InitializeAsync().ConfigureAwait(true);
            await listWindow.ShowDialog(owner).ConfigureAwait(true);
            return true;
        }

        // Single selection. Cancel fails the step only when the value is Required.
        var dictObject = await Dialogs.SelectDictionaryAsync(dictName, formName, startCode, owner2, filter, metadata.UseGrouping).ConfigureAwait(true);
        if (dictObject == null)
            return !metadata.Required;

        // A selection that breaks the status or type filter shows a message and stops the chain.
        if (!CheckDictionarySelect(metadata.Status, metadata.Type, dictObject))
            return false;

        // The selected code is stored before the nested Actions run, so they can read it; their
        // failure fails this step.
        FormContext[valueName].SetValue(dictObject.Code);
        if (!await DoActionsAsync(metadata.Actions).ConfigureAwait(true))
            return false;

        return true;
    }

    /// <summary>
    /// Обрабатывает выбранные при множественном выборе элементы (без повторов по коду): для каждого выполняет
    /// действия, после первого — кроме помеченных SkipForMultiple.
    /// </summary>
    private async Task ProcessMultiSelectItemsAsync(
        SelectDictionaryActionMetadata metadata,
        DictionaryObject[] items,
        string valueName,
        bool isFirstBatch,
        Action release)
    {
        try
        {
            var first = isFirstBatch;
            // Null items are dropped and duplicates by Code keep only the first occurrence.
            foreach (var dictObject in items
                         .Where(d => d is not null)
                         .GroupBy(d => d.Code)
                         .Select(g => g.First()))
            {
                // Items that fail the filters are skipped with a message, and the rest of the
                // batch still runs.
                if (!CheckDictionarySelect(metadata.Status, metadata.Type, dictObject))
                    continue;

                FormContext[valueName].SetValue(dictObject.Code);
                // When "GoodsCodes" exists it is cleared before each item.
                if (FormContext.HaveProperty("GoodsCodes"))
                    FormContext["GoodsCodes"].SetValue(null);
                // After the first item, counted across batches through isFirstBatch, actions whose
                // SkipForMultiple evaluates true are left out. For example, with three items in
                // the first batch, item 1 runs every action and items 2 and 3 skip the marked
                // ones.
                var actions = first
                    ? metadata.Actions
                    : metadata.Actions.Where(a => !DataConverter.ToBoolean(GetValueOrRunExpression(a.SkipForMultiple)));
                await DoActionsAsync(actions).ConfigureAwait(true);
                first = false;
            }
        }
        finally
        {
            release?.Invoke();
        }
    }

    /// <summary>
    /// The message dialogs are started without being awaited; false is returned at once. Status and
    /// type values other than the ones listed pass unchecked.
    /// </summary>
    private bool CheckDictionarySelect(DictionaryStatusFilter status, DictionaryTypeFilter type, DictionaryObject dict)
    {
        if (dict is null)
            return false;

        switch (status)
        {
            case DictionaryStatusFilter.Deleted:
                if (!dict.IsDeleted)
                {
                    Dialogs?.ShowInfoAsync(L.Get("#Dictionary/Selector/NeedToSelectDeleted"));
                    return false;
                }
                break;
            case DictionaryStatusFilter.NotDeleted:
                if (dict.IsDeleted)
                {
                    Dialogs?.ShowInfoAsync(L.Get("#Dictionary/Selector/NeedToSelectNotDeleted"));
                    return false;
                }
                break;
        }
        switch (type)
        {
            case DictionaryTypeFilter.Elements:
                if (dict.IsGroup)
                {
                    Dialogs?.ShowInfoAsync(L.Get("#Dictionary/Selector/NeedToSelectElement"));
                    return false;
                }
                break;
            case DictionaryTypeFilter.Groups:
                if (!dict.IsGroup)
                {
                    Dialogs?.ShowInfoAsync(L.Get("#Dictionary/Selector/NeedToSelectGroup"));
                    return false;
                }
                break;
        }
        return true;
    }

    private async Task<bool> DoCustomFormActionAsync(CustomFormActionMetadata metadata)
    {
        var owner = Dialogs?.Owner;
        if (owner == null)
        {
            WriteToConsole(new ConsoleMessage { Type = MessageType.Warning, Message = "CustomFormAction: no owner window." });
            return false;
        }

        var formName = DataConverter.ToString(GetValueOrRunExpression(metadata.FormName));
        // The form is looked up by its evaluated name among action forms only; a missing one fails
        // the step with a warning.
        if (KApp.Context?.Metadata?.Forms.OfType<ActionFormMetadata>().FirstOrDefault(f => f.Name == formName) is not { } actionFormMetadata)
        {
            WriteToConsole(new ConsoleMessage { Type = MessageType.Warning, Message = $"ActionForm '{formName}' not found." });
            return false;
        }

        // The action form works on this form's own context object, so its changes are visible here
        // directly.
        return await ActionFormWindow.ShowAsync(owner, actionFormMetadata, FormContext, Dialogs, Console).ConfigureAwait(true);
    }

    private async Task<bool> DoServiceActionAsync(ServiceActionMetadata serviceAction)
    {
        // Yields once so the caller regains control before the synchronous preparation below runs.
        await Task.Yield();
        // Editor values are pushed first so the service receives what the user typed.
        SyncAllEditorsToContext();

        var serviceName = serviceAction.ServiceName;
        var operationName = serviceAction.MethodName;
        // An empty service name falls back to the form's DefaultServiceName. An unknown service or
        // method throws, and the exception propagates out of the action chain.
        if (string.IsNullOrEmpty(serviceName))
            serviceName = FormMetadata.DefaultServiceName;
        var service = KApp.Context?.Services?.GetService(serviceName);
        if (service is null)
            throw new PrisanixException($"Service {serviceName} not found.");

        var method = service.MetaData.Methods.FirstOrDefault(m => m.Name == operationName);
        if (method is null)
            throw new PrisanixException($"Method {operationName} not found.");

        var methodContext = service.CreateContext(operationName);
        if (DictionaryObject != null)
            methodContext.DictObject = DictionaryObject;
        if (DocumentObject != null)
            methodContext.DocObject = DocumentObject;
        // The form context fills the method context first; the copies below then replace values.
        FormContext.FillMethodContext(methodContext, FormMetadata?.Name);
        // With AcceptFormParams, each non-system name present in both contexts has its
        // method-context value replaced by a snapshot of itself. Otherwise only the method's
        // declared parameters are copied from the form context, as snapshots.
        if (methodContext.MetaData.AcceptFormParams)
        {
            foreach (var paramName in FormContext.GetProperyNames())
            {
                if (FormContext.IsSystemParam(paramName))
                    continue;
                if (methodContext.HaveProperty(paramName))
                    methodContext[paramName].SetValue(SnapshotParamValue(methodContext[paramName].GetValue()));
            }
        }
        else
        {
            foreach (var param in method.Params)
            {
                if (FormContext.HaveProperty(param.Name))
                    methodContext[param.Name].SetValue(SnapshotParamValue(FormContext[param.Name].GetValue()));
            }
        }

        // Translations and explicit ServiceParams are applied last, so they override anything
        // copied above.
        var translations = ProcessTranslations(serviceAction.Translations);
        foreach (var actionParam in serviceAction.ServiceParams)
        {
            var val = GetValueOrRunExpression(actionParam.Value);
            translations[NormalizeParamName(actionParam.Name)].SetValue(val);
        }
        foreach (var paramName in translations.GetProperyNames())
            methodContext[paramName].SetValue(translations[paramName].GetValue());
        methodContext.Devices = new DevicesContext(DeviceManager.Instance.Devices);
        // IsInRequest is true only during the call. An exception is logged with the inner
        // exception preferred for the message and fails the step.
        IsInRequest = true;
        MethodContext resultContext;
        try
        {
            resultContext = await AvaloniaAsyncFormRequest.InvokeServiceMethodAsync(Root?.Visual, service, methodContext)
                .ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            WriteToConsole(new ConsoleMessage
            {
                Details = ex.InnerException?.ToString() ?? ex.ToString(),
                MessageDateTime = DateTime.Now,
                Message = ex.InnerException?.Message ?? ex.Message,
                Type = MessageType.Error
            });
            KApp.Context?.Log?.WriteError(ex);
            return false;
        }
        finally
        {
            IsInRequest = false;
        }

        if (resultContext is null)
            return false;

        // Result processing failures are reported the same way as call failures and also fail the
        // step.
        try
        {
            await ProcessServiceResultAsync(method, resultContext).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            WriteToConsole(new ConsoleMessage
            {
                Details = ex.InnerException?.ToString() ?? ex.ToString(),
                MessageDateTime = DateTime.Now,
                Message = ex.InnerException?.Message ?? ex.Message,
                Type = MessageType.Error
            });
            KApp.Context?.Log?.WriteError(ex);
            return false;
        }

        // A canceled result shows its reason, when present, as a warning and fails the step after
        // result processing has already run.
        if (resultContext.Canceled)
        {
            if (!string.IsNullOrEmpty(resultContext.CancelReason))
                WriteToConsole(new ConsoleMessage
                {
                    Message = resultContext.CancelReason,
                    Details = resultContext.CancelReasonDetails,
                    Type = MessageType.Warning
                });
            return false;
        }
        return true;
    }

    /// <summary>Перенос результата сервиса в контекст формы/объекты и обработка побочных эффектов (консоль, документы, отчёты, принтер).</summary>
    private async Task ProcessServiceResultAsync(ServiceMethodMetadata method, MethodContext resultContext)
    {
        if (resultContext is null)
            return;

        // Батч: обработчики изменения параметров вызываются один раз после переноса результата.
        BeginBatchUpdate();
        try
        {
            // Only parameters marked IsResult are copied back. All writes happen inside the batch,
            // so handlers and ParamChanged actions run once at the end.
            foreach (var param in method.Params.Where(p => p.IsResult))
                FormContext[param.Name].SetValue(resultContext[param.Name].GetValue());

            if (resultContext.DictObject != null)
                SetDictionaryObject(resultContext.DictObject, !ReferenceEquals(DictionaryObject, resultContext.DictObject));
            if (resultContext.DocObject != null)
                SetDocumentObject(resultContext.DocObject, !ReferenceEquals(DocumentObject, resultContext.DocObject));
        }
        finally
        {
            // Ending the batch in finally keeps the batch depth balanced when the copy throws.
            await EndBatchUpdateAsync().ConfigureAwait(true);
        }

        foreach (var message in resultContext.Console.GetMessages())
            WriteToConsole(message);

        if (resultContext.Canceled && !string.IsNullOrEmpty(resultContext.CancelReason))
            WriteToConsole(new ConsoleMessage
            {
                Message = resultContext.CancelReason,
                Details = resultContext.CancelReasonDetails,
                Type = MessageType.Warning
            });

        // Every printable document is logged before printing. A print failure cancels the result,
        // raises PrintDeviceError across the tree and returns early, so no alert or report
        // follows. The caller then sees Canceled and fails the step.
        if (resultContext.Devices?.Documents != null && resultContext.Devices.Documents.Any())
        {
            foreach (var document in resultContext.Devices.Documents.OfType<PrintableDocument>())
            {
                var message = L.Get("#Utils/TryToPrintDocument");
                var details = document + Environment.NewLine + string.Join(Environment.NewLine, document.Lines);
                KApp.Context?.Log?.Write(LogType.Message, Prisanix.Log.Log.SystemSource, message,
                    new StringData(details));
            }

            var printed = await AvaloniaDeviceOperations.ProcessPrintableDocumentsAsync(resultContext.Devices, Dialogs).ConfigureAwait(true);
            if (!printed)
            {
                resultContext.Cancel(L.Get("#Utils/DeviceOperationCanceled"));
                await RaiseEventTreeAsync("PrintDeviceError", Root).ConfigureAwait(true);
                return;
            }
        }

        if (!string.IsNullOrEmpty(resultContext.AlertMessage) && Dialogs != null)
            await Dialogs.ShowInfoAsync(resultContext.AlertMessage).ConfigureAwait(true);

        // Preview reports go to the host through ReportRequested; PrintReports are printed
        // directly.
        foreach (var report in resultContext.Reports)
        {
            if (report != null)
                ReportRequested?.Invoke(this, report);
        }

        foreach (var report in resultContext.PrintReports)
        {
            if (report != null)
                AvaloniaReportHelper.PrintReport(report);
        }
    }

    // ------------------------------------------------------------------ параметры формы и входной контекст

    /// <summary>Однократное применение объявленных параметров формы из метаданных и загрузка сохранённых значений.</summary>
    public void ApplyDeclareParams()
    {
        // The flag is set before the application context check, so a call made without a context
        // still counts as done.
        if (_declareParamsApplied)
            return;
        _declareParamsApplied = true;
        if (KApp.Context == null)
            return;

        foreach (var declare in FormMetadata.DeclareParams)
        {
            // Each declared parameter gets a field built the same way as a service parameter; a
            // type that yields no field is skipped.
            var field = BaseService.CreateFieldByParam(new ServiceMethodParamMetadata(
                declare.Name, declare.Type, declare.ObjectName, null, null, false, false) { Scale = declare.Scale }, KApp.Context);
            if (field == null)
                continue;
            // An existing property keeps its field but still receives the declared value. The
            // value source is chosen in priority order: constant, localization, then literal.
            if (!FormContext.HaveProperty(declare.Name))
                FormContext.AddProperty(field);
            if (declare.HaveParam(m => m.FromConstant))
                FormContext[field.FieldName].SetValue(KApp.Context.Repository.GetConstants()[declare.FromConstant].GetValue());
            else if (declare.HaveParam(m => m.FromLocalization))
                FormContext[field.FieldName].SetValue(L.Text(declare.FromLocalization));
            else if (declare.HaveParam(m => m.Value))
                FormContext[field.FieldName].SetValue(declare.Value);
        }

        // Auto report preview uses only the declared values, not saved ones.
        if (FormContext.IsAutoReportPreview)
            return;
        try
        {
            // Saved values are keyed by metadata type name, current user code and form name. Any
            // failure, including a missing current user, is ignored.
            var savedParams = KApp.Context.Repository.GetParam(
                FormMetadata.GetType().Name,
                KApp.Context.Users.CurrentUser.Code,
                FormMetadata.Name);
            if (savedParams != null)
            {
                FormContext.FillFromParametrizedObject(savedParams);
                _wasStartParameters = true;
            }
        }
        catch
        {
            /* параметры формы необязательны */
        }
    }

    /// <summary>Сохранение значений параметров формы в репозиторий.</summary>
    public void SaveFormParams()
    {
        // Nothing is saved when the host disabled it or there is no repository or current user.
        if (SkipParamsSave)
            return;
        if (KApp.Context?.Repository == null || KApp.Context.Users?.CurrentUser == null)
            return;
        try
        {
            SyncAllEditorsToContext();
            var toSave = new SavedFormParameters();
            foreach (var saveParam in FormMetadata.SaveParams)
            {
                // Only SaveParams present in the context are stored; a null value is stored as the
                // "[NULL]" marker.
                if (FormContext.HaveProperty(saveParam.Name))
                    toSave.SetParam(saveParam.Name,
                        FormContext[saveParam.Name].IsNull() ? "[NULL]" : FormContext[saveParam.Name].GetValue());
            }
            // A write happens when there is something to save or saved values already existed.
            // With nothing to save, null is passed to clear the earlier set.
            if (_wasStartParameters || toSave.Parameters.Count > 0)
                KApp.Context.Repository.SetParam(
                    FormMetadata.GetType().Name,
                    KApp.Context.Users.CurrentUser.Code,
                    FormMetadata.Name,
                    toSave.Parameters.Count > 0 ? toSave : null);
        }
        catch
        {
            /* сохранение параметров необязательно */
        }
    }

    /// <summary>Перенос входного контекста в контекст формы.</summary>
    public void ApplyInitContext(Prisanix.Core.ExecutionContext initContext)
    {
        // Missing properties are created with a type chosen from the incoming value.
        if (initContext == null || KApp.Context == null)
            return;
        foreach (var propertyName in initContext.GetProperyNames())
        {
            if (!FormContext.HaveProperty(propertyName))
            {
                var value = initContext[propertyName].GetValue();
                FormContext.AddProperty(CreateFieldForInitValue(propertyName, value));
            }
            // A null incoming value creates the property but never overwrites an existing value.
            if (!initContext[propertyName].IsNull())
                FormContext[propertyName].SetValue(initContext[propertyName].GetValue());
        }
    }

    /// <summary>
    /// Integer types give IntField; decimal, double and float give a DecimalField with scale 2;
    /// strings get at least 1024 characters. Null and any other type give ObjectField.
    /// </summary>
    private static Field CreateFieldForInitValue(string name, object value)
    {
        switch (value)
        {
            case int:
            case long:
            case short:
            case byte:
                return new IntField(name, name);
            case decimal:
            case double:
            case float:
                return new DecimalField(name, name, 0, 2);
            case bool:
                return new BooleanField(name, name);
            case DateTime:
                return new DateTimeField(name, name);
            case string s:
                return new StringField(name, name, Math.Max(1024, s.Length));
            default:
                return new ObjectField(name, name);
        }
    }

    /// <summary>Проверяет требование маркера пользователя: bool, строка маркеров через запятую (нужен любой из них) или значение выражения/параметра.</summary>
    private bool EvaluateAuthorize(AuthorizeActionMetadata authorize)
    {
        // A bool is used directly. A string is a comma-separated list of markers, any one of which
        // is enough, compared case-insensitively; for example, "Admin, Cashier" passes for a user
        // holding "cashier". An empty list fails. Other values are converted to bool.
        var raw = GetValueOrRunExpression(authorize.Markers);
        if (raw is bool b)
            return b;
        if (raw is string markersString)
        {
            var requested = markersString
                .Split([','], StringSplitOptions.RemoveEmptyEntries)
                .Select(m => m.Trim())
                .Where(m => m.Length > 0)
                .ToArray();

            var userMarkers = KApp.Context?.Users?.CurrentUser?.GetAllMarkers()
                ?.Select(m => m.Name)
                .ToHashSet(StringComparer.OrdinalIgnoreCase)
                ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            return requested.Any(m => userMarkers.Contains(m));
        }
        return DataConverter.ToBoolean(raw);
    }

    /// <summary>Если у пользователя не выполняется требование — предлагает вход другим пользователем; текущий пользователь затем восстанавливается.</summary>
    private async Task<bool> DoAuthorizeActionAsync(AuthorizeActionMetadata authorize)
    {
        // Asks for another login only when the current user does not meet the requirement.
        if (EvaluateAuthorize(authorize))
            return true;

        var usersManager = KApp.Context?.Users;
        var currentUser = usersManager?.CurrentUser;
        // Without a user manager, current user or owner window, access is denied outright.
        if (usersManager == null || currentUser == null || Dialogs?.Owner == null)
        {
            if (Dialogs != null)
                await Dialogs.ShowErrorAsync(L.Get("#RolesAndInterfaces/AccessDenied")).ConfigureAwait(true);
            return false;
        }

        var result = false;
        try
        {
            // Repeats until a confirmed login meets the requirement; cancelling the login window
            // ends the loop. Each check reads the current user again through EvaluateAuthorize.
            while (!result)
            {
                var login = new LoginWindow(true, true);
                login.SetUsers(usersManager.Users.ToList());
                if (!await login.ShowDialog<bool>(Dialogs.Owner).ConfigureAwait(true))
                    break; // отмена — требование не выполнено
                result = EvaluateAuthorize(authorize);
            }
        }
        finally
        {
            // The original user is restored by code whatever happened, so the other login only
            // authorizes this step.
            usersManager.SetCurrentUser(currentUser.Code);
        }

        if (!result && Dialogs != null)
            await Dialogs.ShowErrorAsync(L.Get("#RolesAndInterfaces/AccessDenied")).ConfigureAwait(true);
        return result;
    }

    /// <summary>param может быть параметром контекста формы ([имя] или @имя) или выражением (=...) — в этом случае вычисляется.</summary>
    public object GetValueOrRunExpression(object param)
    {
        // Non-strings are returned unchanged. "=..." is evaluated, and "[x]" or "@x" reads
        // parameter x, or null when it is missing. Any other string is a literal; for example,
        // "[Sum]" returns Sum's value and "=1+2" returns 3.
        if (param is string value)
        {
            if (DataIsExpression(value))
                return RunExpression(value);
            if (DataIsParameter(value))
            {
                var paramName = NormalizeParamName(value);
                if (!FormContext.HaveProperty(paramName))
                    return null;
                return FormContext[paramName].GetValue();
            }
        }
        return param;
    }

    /// <summary>
    /// Вычисление скриптового выражения формы: предопределённые переменные
    /// «context» (Avalonia-хост), «param» и «obj»; сначала отрабатывают объявленные DeclareScripts.
    /// </summary>
    public object RunExpression(string expression)
    {
        // Blank expressions yield null without creating an engine.
        if (string.IsNullOrWhiteSpace(expression))
            return null;
        try
        {
            // A new engine context is built for each call. Zero, context and param are always
            // defined; obj is defined only for a dictionary object.
            var global = new GlobalContext();
            var context = new Context(global);
            context.DefineVariable("Zero").Assign(0);
            context.DefineVariable("context").Assign(global.ProxyValue(new AvaloniaFormScriptHost(this)));
            context.DefineVariable("param").Assign(new PrisanixJsValue(global, FormContext));
            if (DictionaryObject != null)
                context.DefineVariable("obj").Assign(new PrisanixJsValue(global, DictionaryObject));
            // DeclareScripts are evaluated before every expression, so functions they declare are
            // available to it.
            foreach (var declare in FormMetadata.DeclareScripts)
                context.Eval(NormalizeScript(declare.Script));
            // The JS result is converted to a .NET value. Errors are written to the console and
            // null is returned, which DoActionsAsync treats as continue.
            return ScriptHelper.GetNetValue(context.Eval(NormalizeScript(expression)));
        }
        catch (JSException ex)
        {
            WriteToConsole(new ConsoleMessage { Type = MessageType.Error, Message = ex.Message, Details = ex.ToString() });
        }
        catch (Exception ex)
        {
            WriteToConsole(new ConsoleMessage { Type = MessageType.Error, Message = ex.Message, Details = ex.ToString() });
        }
        return null;
    }

    /// <summary>
    /// Rewrites parameter references into JS indexer calls. "[x]" becomes param['x'] when the
    /// context has x, when x contains whitespace, or when the token is not an indexer; for example,
    /// "[Sum] * 2" becomes "param['Sum'] * 2" while "arr[0]" stays. Replace changes every identical
    /// token text at once.
    /// </summary>
    private string NormalizeScript(string script)
    {
        var code = script.Trim().StartsWith("=") ? script.Substring(1) : script;
        var source = code;
        foreach (Match m in Regex.Matches(source, @"\[(.*?)\]"))
        {
            var param = NormalizeParamName(m.ToString());
            if (string.IsNullOrEmpty(param))
                continue;
            if (!FormContext.HaveProperty(param) && !param.Any(char.IsWhiteSpace) && !IsStandaloneParameterName(source, m.Index, param))
                continue;
            code = code.Replace(m.ToString(), "param['" + param + "']");
        }
        // "@name" tokens run up to the next word boundary, so "@Qty + 1" becomes "param['Qty'] +
        // 1".
        return Regex.Replace(code, @"@.+?\b", m => "param['" + NormalizeParamName(m.ToString()) + "']");
    }

    /// <summary>
    /// Токен <c>[Имя]</c> считается ссылкой на параметр, если имя состоит из букв, цифр, '_' и пробелов
    /// и перед ним (без учёта пробелов) нет идентификатора, ']', ')' или '.', т.е. это не индексатор.
    /// </summary>
    private static bool IsStandaloneParameterName(string code, int index, string parameter)
    {
        // Names with characters other than letters, digits, '_' and space are never treated as
        // parameters.
        if (parameter.Any(ch => !(char.IsLetterOrDigit(ch) || ch == '_' || ch == ' ')))
            return false;

        // Whitespace before the bracket is skipped. A preceding identifier character, ']', ')' or
        // '.' marks an indexer, as in "a[i]" or "f()[i]", while the start of the text or an
        // operator allows a parameter.
        var previousIndex = index - 1;
        while (previousIndex >= 0 && char.IsWhiteSpace(code[previousIndex]))
            previousIndex--;
        if (previousIndex >= 0)
        {
            var previous = code[previousIndex];
            if (char.IsLetterOrDigit(previous) || previous == '_' || previous == ']' || previous == ')' || previous == '.')
                return false;
        }
        return true;
    }

    /// <summary>Вывод сообщения в консоль формы (если она задана).</summary>
    public void WriteToConsole(ConsoleMessage message)
    {
        // Messages are dropped when the form has no console.
        if (message == null)
            return;
        if (Console != null)
            Console.Write(message);
    }

    /// <summary>
    /// Strings, byte arrays and tables pass through. Sequences of KDataRow, int, decimal, string or
    /// Guid are turned into lists (an existing List of KDataRow is kept as is), so the service gets
    /// a fixed collection rather than a lazy sequence. Everything else is passed unchanged.
    /// </summary>
    private static object SnapshotParamValue(object value)
    {
        if (value == null || value is string or byte[] or DataTable or KDataTable)
            return value;
        if (value is IEnumerable<KDataRow> kRows)
            return kRows as List<KDataRow> ?? kRows.ToList();
        if (value is IEnumerable<int> ints)
            return ints.ToList();
        if (value is IEnumerable<decimal> decs)
            return decs.ToList();
        if (value is IEnumerable<string> strings)
            return strings.ToList();
        if (value is IEnumerable<Guid> guids)
            return guids.ToList();
        return value;
    }

    #region статические вспомогательные

    private static readonly Regex BracketParamRegex = new(@"\[(.*?)\]", RegexOptions.Compiled);
    private static readonly Regex AtParamRegex = new(@"@(.+?)\b", RegexOptions.Compiled);

    /// <summary>Имя без квадратных скобок и префикса @.</summary>
    public static string NormalizeParamName(string param)
    {
        return Utils.NormalizeParamName(param);
    }

    /// <summary>[ИмяПараметра] или @ИмяПараметра.</summary>
    public static bool DataIsParameter(object value)
    {
        // The text must be longer than two characters: "[a]" qualifies, while "[]" and "@a" do
        // not. The bracket form needs both brackets; the @ form only the prefix.
        return value is string str && ((str.Length > 2 && str.StartsWith("[") && str.EndsWith("]")) || (str.Length > 2 && str.StartsWith("@")));
    }

    /// <summary>Значение-выражение (начинается с =).</summary>
    public static bool DataIsExpression(object value)
    {
        // Only a leading "=" counts, with no trimming.
        return value is string str && str.StartsWith("=");
    }

    #endregion

    /// <summary>Словарная форма из метаданных по объекту словаря (с учётом типа: элемент/группа).</summary>
    public static DictionaryFormMetadata ResolveDictionaryForm(DictionaryObject obj)
    {
        // Picks the first form for the object's dictionary whose type is All or matches element
        // versus group; with no match, null.
        if (obj?.MetaData == null || KApp.Context?.Metadata?.Forms == null)
            return null;
        return KApp.Context.Metadata.Forms.OfType<DictionaryFormMetadata>()
            .FirstOrDefault(f => f.DictionaryName == obj.MetaData.ObjectName
                && (f.Type == DictionaryType.All
                    || f.Type == DictionaryType.Elements && !obj.IsGroup
                    || f.Type == DictionaryType.Groups && obj.IsGroup));
    }

    #region Точечные обновления и батчинг (избежать полной пересборки визуалки на каждый OnParamChanged)

    /// <summary>
    /// Индексы поиска затронутых параметром контекста формы узлов (построены один раз после
    /// сборки дерева, чтобы каждая правка одного поля не сканировала всё визуальное дерево).
    /// <see cref="_syncNodesByParam"/> — узлы, редактор которых привязан к имени параметра/выражению (синхронизация из контекста);
    /// <see cref="_dynamicNodesByParam"/> — узлы, чьи динамические свойства видимости/доступности/заголовка зависят от параметра.
    /// </summary>
    private readonly Dictionary<string, HashSet<AvaloniaFormNode>> _syncNodesByParam = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, HashSet<AvaloniaFormNode>> _dynamicNodesByParam = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Until FinalizeFormBuild sets this, every context change scans all nodes.
    /// </summary>
    private bool _nodeIndexBuilt;
    /// <summary>
    /// Nesting depth; only the outermost Begin and End switch suppression on and off.
    /// </summary>
    private int _batchUpdateDepth;
    /// <summary>
    /// Names are compared case-insensitively, so a change to "A" and one to "a" in the same batch
    /// fire once.
    /// </summary>
    private readonly HashSet<string> _batchChangedParams = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Вызывается после завершения сборки визуального дерева формы:
    /// строит индексы узлов по параметрам для точечных обновлений.
    /// </summary>
    public void FinalizeFormBuild()
    {
        // The indices are rebuilt from scratch, so calling this again after adding nodes is safe.
        _syncNodesByParam.Clear();
        _dynamicNodesByParam.Clear();
        foreach (var node in _allNodes.ToList())
            IndexNode(node);
        _nodeIndexBuilt = true;
    }

    /// <summary>
    /// Открывает батч: пока счётчик &gt;0, изменения параметров контекста формы только запоминаются (<see cref="SkipParamChanged"/>);
    /// <see cref="EndBatchUpdateAsync"/> закрывает батч и один раз запускает действия по затронутым параметрам
    /// и обновление UI.
    /// </summary>
    public void BeginBatchUpdate()
    {
        // Only the outermost Begin suppresses changes and clears names left from a previous batch.
        if (_batchUpdateDepth++ == 0)
        {
            SkipParamChanged = true;
            _batchChangedParams.Clear();
        }
    }

    public async Task EndBatchUpdateAsync()
    {
        // An End without a matching Begin is ignored, and an inner End only lowers the depth. For
        // example, Begin, Begin, set A, set B, End, End fires A and B once, at the second End.
        if (_batchUpdateDepth <= 0)
            return;
        if (--_batchUpdateDepth > 0)
            return;
        SkipParamChanged = false;
        // The names are copied and the set cleared before the events run. Suppression is already
        // off, so changes made by those actions go through the normal path instead of into the
        // set.
        var touched = new string[_batchChangedParams.Count];
        _batchChangedParams.CopyTo(touched);
        _batchChangedParams.Clear();
        // ParamChanged events run one name at a time, each awaited; the full refresh follows after
        // all of them.
        foreach (var paramName in touched)
            await FireParamChangedEventsAsync(paramName).ConfigureAwait(true);
        SyncAllEditorsFromContext();
        ApplyAllDynamicProperties();
        NotifyParamChangedHandlers();
    }

    private void TrackBatchChangedParam(string propertyName)
    {
        if (!string.IsNullOrEmpty(propertyName))
            _batchChangedParams.Add(propertyName);
    }

    /// <summary>Вызов всех подписчиков на изменение параметров.</summary>
    private void NotifyParamChangedHandlers()
    {
        // Called once per outermost batch, after editors and dynamic properties are refreshed.
        foreach (var handler in _paramChangedHandlers)
            handler();
    }

    private void IndexNode(AvaloniaFormNode node)
    {
        if (node == null)
            return;
        if (!string.IsNullOrEmpty(node.BoundParamName))
            AddToIndex(_syncNodesByParam, node.BoundParamName, node);
        if (node.Metadata?.Parameters is { } parameters)
        {
            if (parameters.TryGetValue("Value", out var value))
            {
                foreach (var paramName in ExtractParamNames(value as string))
                    AddToIndex(_syncNodesByParam, paramName, node);
            }
            foreach (var pair in parameters)
            {
                if (pair.Key != "Visible" && pair.Key != "Enabled" && pair.Key != "Checked"
                    && pair.Key != "Label" && pair.Key != "Text")
                    continue;
                foreach (var paramName in ExtractParamNames(pair.Value as string))
                    AddToIndex(_dynamicNodesByParam, paramName, node);
            }
        }
    }

    private static void AddToIndex(Dictionary<string, HashSet<AvaloniaFormNode>> index, string paramName,
        AvaloniaFormNode node)
    {
        if (string.IsNullOrEmpty(paramName) || node == null)
            return;
        // Buckets are created on first use. The HashSet absorbs the same node being added twice
        // for one name.
        if (!index.TryGetValue(paramName, out var nodes))
        {
            nodes = new HashSet<AvaloniaFormNode>();
            index[paramName] = nodes;
        }
        nodes.Add(node);
    }

    /// <summary>
    /// The bracket matches come first, then the @ matches. The same name may be yielded twice; the
    /// index sets remove repeats.
    /// </summary>
    private static IEnumerable<string> ExtractParamNames(string raw)
    {
        if (string.IsNullOrEmpty(raw))
            yield break;
        foreach (Match m in BracketParamRegex.Matches(raw))
        {
            var p = NormalizeParamName(m.Value);
            if (!string.IsNullOrEmpty(p))
                yield return p;
        }
        foreach (Match m in AtParamRegex.Matches(raw))
        {
            var p = NormalizeParamName(m.Value);
            if (!string.IsNullOrEmpty(p))
                yield return p;
        }
    }

    /// <summary>Выражения вида <c>[Param]</c>/<c>@Param</c>/<c>=...Param...</c> считаются зависящими от параметра, если его имя встречается в выражении.</summary>
    private static bool ParamReferenceMatches(string raw, string propertyName)
    {
        // All checks ignore case. Inside an "=" expression any substring match counts, so
        // "=[Total]*2" matches Total and also Tot.
        if (string.IsNullOrEmpty(raw) || string.IsNullOrEmpty(propertyName))
            return false;
        if (raw.Contains("[" + propertyName + "]", StringComparison.OrdinalIgnoreCase)
            || raw.Contains("@" + propertyName, StringComparison.OrdinalIgnoreCase))
            return true;
        return DataIsExpression(raw) && raw.IndexOf(propertyName, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private IEnumerable<AvaloniaFormNode> GetSyncNodes(string propertyName)
    {
        // Before the index is built every node is a candidate; callers filter the candidates
        // themselves.
        if (!_nodeIndexBuilt)
            return _allNodes;
        // A name with no bucket yields an empty sequence, so unrelated changes touch no nodes.
        return _syncNodesByParam.TryGetValue(propertyName, out var nodes) ? nodes : Array.Empty<AvaloniaFormNode>();
    }

    private IEnumerable<AvaloniaFormNode> GetDynamicNodes(string propertyName)
    {
        if (!_nodeIndexBuilt)
            return _allNodes;
        return _dynamicNodesByParam.TryGetValue(propertyName, out var nodes) ? nodes : Array.Empty<AvaloniaFormNode>();
    }

    private void OnContextPropertyChangedUi(string propertyName)
    {
        // 1. Перечитать только редакторы, привязанные к параметру или ссылающиеся на него в «Value».
        foreach (var node in GetSyncNodes(propertyName).ToList())
        {
            // Index candidates are checked again, because before the index is built the candidates
            // are all nodes. A node resyncs only when it is bound to the name or its "Value"
            // refers to it.
            if (string.Equals(node.BoundParamName, propertyName, StringComparison.OrdinalIgnoreCase)
                || (node.Metadata.Parameters.TryGetValue("Value", out var raw) && ParamReferenceMatches(raw as string, propertyName)))
                node.SyncEditorFromContext();
        }
        // 2. Только узлы, чьи динамические свойства зависят от параметра.
        foreach (var node in GetDynamicNodes(propertyName).ToList())
            RefreshNodeDynamicProperty(node, propertyName);
        // 3. Подписчики на изменение параметров.
        foreach (var handler in _paramChangedHandlers)
            handler();
        // 4. Действия ParamChanged-события формы (Param со списком имён через ';')
        _ = FireParamChangedEventsAsync(propertyName);
    }

    #endregion
}
