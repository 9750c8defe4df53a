/*
 * Binds one WinForms control or tool-strip item to its metadata description and to a shared
 * FormContext of named parameters, and runs the action lists that the metadata attaches to events.
 * The constructor wires the control's events and the context's PropertyChanged handler, then
 * applies size, margin, colour, font, enabled state and keyboard shortcut from the metadata.
 * Control events such as Click, Load, Close and FocusOut are matched by name to metadata events.
 * DoActions then runs each event's action list one action at a time, passing the rest on as a
 * continuation to pluggable handlers, service calls or dictionary selection. Metadata values can
 * be literals, parameter references into the context, or expressions run by a JavaScript engine.
 * Bound values flow both ways: control changes write to parameters, and parameter changes update
 * Visible, Enabled and Text.
 */
using System;
using FontStyle = System.Drawing.FontStyle;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Linq.Expressions;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using CellReport;
using Prisanix.Core;
using Prisanix.Database;
using Prisanix.Devices;
using Prisanix.Log;
using Prisanix.Metadata;
using Prisanix.Metadata.Fields;
using Prisanix.Network;
using Prisanix.Objects;
using Prisanix.Scripts;
using Prisanix.Services;
using static Prisanix.UI.Console;
using Prisanix.UI.WinForms.Controls.Forms;
using Prisanix.UI.WinForms.Controls.Localization;
using Prisanix.UI.WinForms.Controls.Builder.Actions;
using Prisanix.UI.Abstractions;
using Prisanix.Users;
using NiL.JS.Core;

namespace Prisanix.UI.WinForms.Controls.Builder
{
    /// <summary>
    /// Generic adapter in which T is the metadata type and TC the wrapped component; it handles
    /// plain Control instances and ToolStripItem instances side by side, because the two share no
    /// common base with these properties.
    /// </summary>
    public class ControlAdapter<T, TC> : BaseControlAdapter where T : ControlMetadata where TC : Component
    {
        /// <summary>
        /// Raised from ContextPropertyChanged with the metadata property name and its new value; a
        /// subscriber that returns true has applied the value itself, and the built-in
        /// Visible/Enabled/Text handling is then skipped.
        /// </summary>
        public event Func<string, object, bool> PropertyChanged;

        /// <summary>
        /// These names are both metadata parameter keys and the cases handled when a bound context
        /// parameter changes.
        /// </summary>
        public const string VisibleProperty = "Visible";
        public const string EnabledProperty = "Enabled";
        public const string TextProperty = "Text";
        public const string LabelProperty = "Label";
        public const string ValueProperty = "Value";
        public const string CheckedProperty = "Checked";

        /// <summary>
        /// Devices documents returned by the last service call; the next DoServiceAction passes the
        /// printable ones into its method context and then clears this list.
        /// </summary>
        private List<DeviceDocument> _lastDeviceDocuments;
        /// <summary>
        /// Name of the property currently being pushed from the context into the control, so that
        /// SetPropertyValue does not write the same value straight back to the context.
        /// </summary>
        private string _skipPropertyNotify;
        protected readonly bool IsAutoReportPreview;
        /// <summary>
        /// Action handlers checked in list order; in DoActions the first handler whose CanProcess
        /// accepts an action processes it and the rest are not consulted.
        /// </summary>
        private readonly List<BaseAction> _actions = new List<BaseAction>();
        public TC Control { get; protected set; }
        public Keys ShortCut { get; set; }
        public T Metadata
        { 
            // Stored in the untyped BaseMetadata of the base class and cast back on read.
            get => (T)BaseMetadata;
            private set => BaseMetadata = value;
        }
        public ControlAdapter(T metadata, TC control, FormContext context, BaseControlAdapter parent)
        {
            IsAutoReportPreview = context.IsAutoReportPreview;
            // Handler order matters because DoActions stops at the first handler that can process
            // an action.
            _actions.AddRange(new BaseAction[]
            {
                new SaveFileAction(),
                new AlertAction(),
                new ConfirmAction(),
                new LoadExcelDataAction(),
                new OpenFileAction(),
                new ShowFormAction(),
                new CustomFormAction(),
                new SetChangedAction(),
                new RefreshAction(),
                new SearchAction(),
                new SelectGridViewAction(),
                new EnterStringAction(),
                new EnterDigitAction(),
                new EnterPeriodAction(),
                new EnterDateTimeAction(),
                new ScriptAction(),
                new CheckStatusAction(),
                new SetParamAction(),
                new GetWeightAction(),
                new ProcessPinPadAction(),
                new AuthorizeAction()
            });
            
            // Parent, FormContext, Control and Metadata must all be set before the GetValue calls
            // below, because evaluating an expression needs the context and GetForm.
            Parent = parent;
            ProcessChildren = true;
            Children = new List<BaseControlAdapter>();
            FormContext = context;
            Control = control;
            Metadata = metadata;

            // Every parameter change in the shared context reaches ContextPropertyChanged, which
            // both runs ParamChanged events and refreshes bound control properties.
            context.PropertyChanged += ContextPropertyChanged;

            // ToolStripItem does not derive from Control, so its events are wired here separately.
            // Tag points back to this adapter.
            if (Control is ToolStripItem ctrls)
            {
                ctrls.EnabledChanged += OnControlEnabledChanged;
                ctrls.VisibleChanged += OnControlVisibleChanged;
                ctrls.TextChanged += OnControlTextChanged;
                ctrls.Click += OnControlClick;

                ctrls.Tag = this;
            }

            // A form's Load and FormClosing events are mapped to the metadata events named Load
            // and Close.
            if (Control is Form frm)
            {
                frm.Load += OnControlLoad;
                frm.FormClosing += OnControlClose;
            }

            if (metadata.HaveParam(EnabledProperty))
            {
                // Enabled is resolved once at construction through GetValue, so a literal, a bound
                // parameter or an expression all work.
                SetControlEnabled(GetValue<bool>(EnabledProperty).ToBoolean());
            }

            // Visible is only applied at construction when its raw metadata string contains
            // "hasMarker". Otherwise the control keeps its own visibility until a bound parameter
            // changes.
            if (metadata.HaveParam(VisibleProperty) && metadata.GetParam<string>(VisibleProperty).Contains("hasMarker"))
            {
                SetControlVisible(GetValue<bool>(VisibleProperty).ToBoolean());
            }

            if (Control is Control ctrl)
            {
                SetControlOptions(metadata, ctrl);
            }

            if (metadata.ShortCut != null)
            {
                // A shortcut such as "Control+Shift+S" is split on '+', and each part is parsed as
                // a Keys name and ORed in, giving Keys.Control | Keys.Shift | Keys.S. Enum.Parse
                // throws ArgumentException for a part that is not a Keys name.
                string[] keys = metadata.ShortCut.Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries);
                Keys result = (Keys)Enum.Parse(typeof(Keys), keys[0]);
                for (int i = 1; i < keys.Length; i++)
                {
                    result |= (Keys)Enum.Parse(typeof(Keys), keys[i]);
                }

                ShortCut = result;
            }
        }

        /// <summary>
        /// Applies metadata layout and appearance to a real Control and wires the same change
        /// events as for tool-strip items, plus LostFocus, which raises the FocusOut event.
        /// </summary>
        private void SetControlOptions(T metadata, Control ctrl)
        {
            ctrl.EnabledChanged += OnControlEnabledChanged;
            ctrl.VisibleChanged += OnControlVisibleChanged;
            ctrl.TextChanged += OnControlTextChanged;
            ctrl.Click += OnControlClick;
            ctrl.LostFocus += OnControlFocusOut;
            ctrl.Tag = this;
            
            // Only positive sizes are applied, scaled through DpiHelper; zero keeps the control's
            // current size.
            if (metadata.Height > 0)
            {
                ctrl.Height = DpiHelper.TranslateHeight(metadata.Height);
            }

            if (metadata.Width > 0)
            {
                ctrl.Width = DpiHelper.TranslateWidth(metadata.Width);
            }
            
            if (!string.IsNullOrEmpty(metadata.Margin))
            {
                // "5" gives 5 on all sides; "5 10" gives left/right 5 and top/bottom 10; "1 2 3 4"
                // is left, top, right, bottom. Three values, or more than four, leave the margin
                // unchanged, while an empty Margin resets it to zero.
                var margins = metadata.Margin.Split(new[] {' '}, StringSplitOptions.RemoveEmptyEntries);
                if (margins.Length == 1)
                {
                    ctrl.Margin = new Padding(margins[0].ToInt32());
                }
                else if (margins.Length == 2)
                {
                    var left = margins[0].ToInt32();
                    var top = margins[1].ToInt32();

                    var right = margins[0].ToInt32();
                    var bottom = margins[1].ToInt32();
                    ctrl.Margin = new Padding(left, top, right, bottom);
                }
                else if (margins.Length == 4)
                {
                    var left = margins[0].ToInt32();
                    var top = margins[1].ToInt32();

                    var right = margins[2].ToInt32();
                    var bottom = margins[3].ToInt32();
                    ctrl.Margin = new Padding(left, top, right, bottom);
                }
            }
            else
            {
                ctrl.Margin = new Padding(0);
            }

            if (metadata.HaveParam(p => p.ForeColor))
            {
                // ColorTranslator.FromHtml accepts both "#RRGGBB" strings and known colour names.
                ctrl.ForeColor = ColorTranslator.FromHtml(metadata.ForeColor);
            }

            if (metadata.HaveParam(p => p.BackColor))
            {
                ctrl.BackColor = ColorTranslator.FromHtml(metadata.BackColor);
            }

            // font
            if (metadata.FontStyle != null)
            {
                // Tokens may be separated by space, semicolon or comma; empty or unknown tokens
                // are ignored. Styles are only added to the current font style and never removed,
                // so "Bold, Italic" turns a regular font into bold italic.
                var styles = metadata.FontStyle.Split(new[] {' ', ';', ','});
                var style = ctrl.Font.Style;
                foreach (var s in styles)
                {
                    switch (s)
                    {
                        case "Bold":
                            style |= FontStyle.Bold;
                            break;
                        case "Italic":
                            style |= FontStyle.Italic;
                            break;
                        case "Strikeout":
                            style |= FontStyle.Strikeout;
                            break;
                        case "Underline":
                            style |= FontStyle.Underline;
                            break;
                    }
                }

                ctrl.Font = new Font(ctrl.Font, style);
            }

            if (metadata.FontFamily != null)
            {
                // Family and size are applied after the style, and each new Font reuses the
                // current style and size, so earlier settings survive.
                ctrl.Font = new Font(metadata.FontFamily, ctrl.Font.Size, ctrl.Font.Style);
            }

            if (metadata.FontSize != null)
            {
                var size = metadata.FontSize.ToDouble();
                ctrl.Font = new Font(ctrl.Font.FontFamily, (float)size, ctrl.Font.Style);
            }

            if (metadata.HaveParam(m => m.TabStop))
            {
                ctrl.TabStop = metadata.TabStop;
            }
        }

        public override Component GetContainer()
        {
            // The container and the control are the same component for this adapter.
            return Control;
        }

        public override Component GetControl()
        {
            return Control;
        }

        public override bool IsRequired()
        {
            // Required may be a literal, a parameter reference or an expression; the resolved
            // value is converted to bool.
            return GetValueOrRunExpression(Metadata.Required).ToBoolean();
        }

        public override bool IsEmpty()
        {
            return false;
        }

        protected bool GetControlEnabled()
        {
            // Components that are neither a Control nor a ToolStripItem report disabled here,
            // invisible in GetControlVisible and an empty string in GetControlText.
            return Control is Control ctrl ? ctrl.Enabled
                : Control is ToolStripItem ctrls && ctrls.Enabled;
        }

        protected void SetControlEnabled(bool enabled)
        {
            // For components of other types the setters do nothing.
            if (Control is Control ctrl) ctrl.Enabled = enabled;
            if (Control is ToolStripItem ctrls) ctrls.Enabled = enabled;
        }

        protected virtual bool GetControlVisible()
        {
            return Control is Control ctrl ? ctrl.Visible
                : Control is ToolStripItem ctrls && ctrls.Visible;
        }

        protected virtual void SetControlVisible(bool visible)
        {
            if (Control is Control ctrl) ctrl.Visible = visible;
            if (Control is ToolStripItem ctrls) ctrls.Visible = visible;
        }

        protected string GetControlText()
        {
            return Control is Control ctrl ? ctrl.Text
                : Control is ToolStripItem ctrls ? ctrls.Text
                : string.Empty;
        }

        protected void SetControlText(string text)
        {
            if (Control is Control ctrl) ctrl.Text = text;
            if (Control is ToolStripItem ctrls) ctrls.Text = text;
        }

        /// <summary>
        /// Finds the form that hosts the control, or null for other component types.
        /// </summary>
        public override BaseForm GetForm()
        {
            if (Control is Control ctrl)
            {
                return ctrl.FindBaseForm();
            }

            if (Control is ToolStripItem ctrls)
            {
                // Climbs to the top-level menu item, because only that item's parent strip sits on
                // the form. If it has no current parent, the parent adapter's control is used
                // instead.
                while (ctrls.OwnerItem != null)
                {
                    ctrls = ctrls.OwnerItem;
                }

                return (ctrls.GetCurrentParent() ?? Parent.GetControl() as Control).FindBaseForm();
            }

            return null;
        }

        protected virtual void OnControlLoad(object sender, EventArgs e)
        {
            // Load actions run synchronously (async false), so they finish before the form is
            // shown.
            TryToDoActions("Load", false);
        }

        protected virtual void OnControlClose(object sender, EventArgs e)
        {
            // Close actions use the default async mode.
            TryToDoActions("Close");
        }

        protected virtual void OnControlClick(object sender, EventArgs e)
        {
            var form = GetForm();
            // Clicks are ignored while the form has a request in progress. DoServiceAction sets
            // IsInRequest during async service calls, so repeated clicks cannot start a second
            // chain.
            if (form != null && form.IsInRequest)
            {
                return;
            }
            TryToDoActions("Click");
        }

        protected virtual void OnControlFocusOut(object sender, EventArgs e)
        {
            TryToDoActions("FocusOut");
        }

        public bool TryToDoActions(string eventType)
        {
            // Convenience overload that runs actions asynchronously by default.
            return TryToDoActions(eventType, true);
        }

        public override bool TryToDoActions(string eventType, bool async)
        {
            return TryToDoActions(eventType, async, GetForm());
        }

        public override bool TryToDoActions(string eventType, bool async, BaseForm baseForm)
        {
            // Runs the actions of every metadata event with this type. All() stops at the first
            // chain that returns false. With no matching event the result is true.
            return Metadata.Events.Where(e => e.EventType == eventType).All(eventMetadata => DoActions(eventMetadata.Actions, async, baseForm));
        }

        public override bool DoActions(IEnumerable<ActionMetadata> actions, bool async, BaseForm baseForm)
        {
            return DoActions(actions, async, baseForm, null, null);
        }

        /// <summary>
        /// Runs actions recursively in continuation style: only the first action is handled here,
        /// and the rest (nextActions) are run by a recursive call or passed to the handler's
        /// success callback. success is called when the list is exhausted; failed is called on any
        /// failure.
        /// </summary>
        public override bool DoActions(IEnumerable<ActionMetadata> actions, bool async, BaseForm baseForm, Action success, Action failed)
        {
            // A null list counts as empty. The sequence is turned into an array so that First and
            // Skip do not enumerate a lazy sequence twice.
            actions = (actions ?? Array.Empty<ActionMetadata>()).ToArray();
            if (!actions.Any())
            {
                success?.Invoke();
                return true;
            }

            try
            {
                var action = actions.First();
                var nextActions = actions.Skip(1).ToArray();

                Func<string, bool> doActionList = null;
                // Looks up a named action list in the application metadata, puts its actions in
                // front of the remaining ones and continues. An unknown name returns false without
                // calling failed.
                doActionList = actionListName =>
                {
                    var list = KApp.Context.Metadata.Actions
                        .FirstOrDefault(a => a.Name == actionListName);
                    if (list != null)
                    {
                        nextActions = list.Actions.Concat(nextActions).ToArray();
                        return DoActions(nextActions, async, baseForm, success, failed);
                    }

                    return false;

                };

                // SkipIf is resolved like any other metadata value; when it is true the action is
                // skipped and the chain goes on with the next one.
                if (GetValueOrRunExpression(action.SkipIf).ToBoolean())
                {
                    return DoActions(nextActions, async, baseForm, success, failed);
                }

                if (action is ActionListMetadata actionList)
                {
                    return doActionList(actionList.Name);
                }

                foreach (var actionHandler in _actions)
                {
                    if (actionHandler.CanProcess(action))
                    {
                        // The handler drives the rest of the chain. Its success callback runs the
                        // remaining actions, and its cancel callback runs CancelActionList if set.
                        // Both throw FailActionsException on failure, which the catch below turns
                        // into a silent failed call.
                        actionHandler.Process(this, action, () =>
                        {
                            if (!DoActions(nextActions, async, baseForm, success, failed))
                            {
                                throw new FailActionsException(null);
                            }
                        }, () =>
                        {
                            if (action.CancelActionList != null)
                            {
                                doActionList(action.CancelActionList);
                            }
                            throw new FailActionsException(null);
                        });
                        // Only one handler processes an action. The type checks below do not match
                        // handler-processed actions, and the method returns true at the end.
                        break;
                    }
                }

                if (action is CloseFormActionMetadata closeAction && GetForm() != null)
                {
                    // DialogResult is set only when the parameter is present and equal to "OK".
                    // The form is closed before the remaining actions run.
                    if (closeAction.HaveParam(p => p.DialogResult) && closeAction.DialogResult == "OK")
                    {
                        GetForm().DialogResult = DialogResult.OK;
                    }
                    GetForm().Close();
                    return DoActions(nextActions, async, baseForm, success, failed);
                }

                if (action is ServiceActionMetadata serviceAction)
                {
                    // On success DoServiceAction itself continues with nextActions, so no further
                    // call is made here. On failure the cancel list runs and false is returned.
                    if (!DoServiceAction(serviceAction, nextActions, async, baseForm, success, failed))
                    {
                        if (action.CancelActionList != null)
                        {
                            doActionList(action.CancelActionList);
                        }

                        return false;
                    }
                }

                if (action is SelectDictionaryActionMetadata selectDictAction)
                {
                    var message = DataConverter.ToString(GetValueOrRunExpression(selectDictAction.Message));
                    var name = DataConverter.ToString(GetValueOrRunExpression(selectDictAction.FormName));
                    var financialYear = 0;
                    // The Owner parameter supplies the financial year passed to the dictionary
                    // dialog; otherwise 0 is used.
                    if (DataIsParameter(selectDictAction.Owner))
                    {
                        financialYear = (int)FormContext[NormalizeParamName(selectDictAction.Owner)];
                    }
                    var selectedCode = 0;
                    var code = 0;
                    // The start code comes from a repository constant, and a non-null StartCode
                    // parameter from the form context overrides it.
                    if (!string.IsNullOrEmpty(selectDictAction.FromConstant))
                    {
                        code = (int)KApp.Context.Repository.GetConstants()[NormalizeParamName(selectDictAction.FromConstant)];
                    }

                    if (!string.IsNullOrEmpty(selectDictAction.StartCode))
                    {
                        if (!FormContext[NormalizeParamName(selectDictAction.StartCode)].IsNull())
                        {
                            code = (int)FormContext[NormalizeParamName(selectDictAction.StartCode)];
                        }
                    }

                    var filters = new List<DictionaryListFilterField>();

                    foreach (var item in selectDictAction.Filter)
                    {
                        // Each filter is cloned before its parameter-bound value is filled in, so
                        // the metadata filters themselves are not changed.
                        var field = (DictionaryListFilterField)item.Clone();

                        if (DataIsParameter(item.Value))
                        {
                            field.Value = FormContext[NormalizeParamName(item.Value.ToString())].GetValue();
                        }

                        filters.Add(field);
                    }

                    // Translations are copied into a new FormContext that is linked to the current
                    // one, and the dialog uses that context.
                    var formContext = ProcessTranslations(selectDictAction.Translations, new FormContext(KApp.Context, FormContext));

                    // In non-modal mode the method returns true as soon as the dialog is opened,
                    // without running nextActions. Each accepted selection later stores its code
                    // in the Value parameter and runs the action's own Actions. After the first
                    // entry, actions whose SkipForMultiple is true are left out.
                    if (GetValueOrRunExpression(selectDictAction.NoModal).ToBoolean())
                    {
                        UiServices.Current.Dialogs.SelectDictionaryNoModal(selectDictAction.DictionaryName, name, code, financialYear, GetForm(), (dicts) =>
                        {
                            var first = true;
                            foreach (var dict in dicts)
                            {
                                if (DictionaryUtils.CheckDictionarySelect(selectDictAction.Status, selectDictAction.Type, dict))
                                {
                                    var actionsToDo = first
                                        ? selectDictAction.Actions
                                        : selectDictAction.Actions.Where(a => !GetValueOrRunExpression(a.SkipForMultiple).ToBoolean());
                                    FormContext[NormalizeParamName(selectDictAction.Value)] = dict.Code;
                                    DoActions(actionsToDo, async, baseForm, success, failed);
                                }

                                first = false;
                            }

                            return true;
                        }, formContext, filters, message, selectDictAction.UseGrouping);
                        return true;
                    }

                    // In modal multi-select mode this flag serialises the per-item action chains.
                    // Each chain sets it back to true in its success or failed callback before the
                    // next item starts.
                    var allowDoActions = true;
                    UiServices.Current.Dialogs.SelectDictionary(selectDictAction.DictionaryName, name, code, financialYear, (dicts) =>
                    {
                        var first = true;
                        foreach (var dict in dicts)
                        {
                            if (DictionaryUtils.CheckDictionarySelect(selectDictAction.Status, selectDictAction.Type, dict))
                            {
                                selectedCode = dict.Code;
                                if (selectDictAction.MultiSelect)
                                {
                                    // Pumps the message loop for at most five seconds while the
                                    // previous item's actions are still running. If they have not
                                    // finished by then, this item's actions are skipped.
                                    var startTime = DateTime.Now;
                                    while (!allowDoActions)
                                    {
                                        Application.DoEvents();
                                        if ((DateTime.Now - startTime).TotalSeconds > 5)
                                        {
                                            break;
                                        }
                                    }
                                    if (allowDoActions)
                                    {
                                        var actionsToDo = first
                                            ? selectDictAction.Actions
                                            : selectDictAction.Actions.Where(a => !GetValueOrRunExpression(a.SkipForMultiple).ToBoolean());
                                        allowDoActions = false;

                                        FormContext[NormalizeParamName(selectDictAction.Value)] = dict.Code;
                                        DoActions(actionsToDo, async, baseForm, () =>
                                        {
                                            allowDoActions = true;
                                            success?.Invoke();
                                        }, () =>
                                        {
                                            allowDoActions = true;
                                            failed?.Invoke();
                                        });
                                    }
                                }
                                else
                                {
                                    // In single-select mode the callback records the first
                                    // acceptable entry and returns false to the dialog.
                                    return false;
                                }
                            }
                            first = false;
                        }

                        return true;
                    }, formContext, filters, selectDictAction.UseGrouping, message);

                    // Reads as (selectedCode == 0 && Required) || MultiSelect. A required
                    // selection left empty ends the chain silently. Multi-select always ends here
                    // too, after the per-item actions have already run, so nextActions never run
                    // in that mode.
                    if (selectedCode == 0 && selectDictAction.Required || selectDictAction.MultiSelect)
                    {
                        throw new FailActionsException(null);
                    }

                    if (selectedCode > 0)
                    {
                        // A selected code greater than zero is written to the Value parameter
                        // before the chain continues.
                        FormContext[NormalizeParamName(selectDictAction.Value)] = selectedCode;
                    }

                    return DoActions(nextActions, async, baseForm, success, failed);
                }
            }
            catch (Exception ex)
            {
                // FailActionsException marks a failure that was already handled, so nothing is
                // logged. Any other exception is logged and shown in the form console, using the
                // inner exception when one exists.
                if (!(ex is FailActionsException))
                {
                    var msg = new ConsoleMessage
                    {
                        Type = MessageType.Error,
                        Details = ex.ToString(),
                        Message = ex.Message
                    };
                    if (ex.InnerException != null)
                    {
                        msg = new ConsoleMessage
                        {
                            Type = MessageType.Error,
                            Details = ex.InnerException.ToString(),
                            Message = ex.InnerException.Message
                        };
                    }
                    
                    KApp.Context.Log.WriteError(ex.InnerException ?? ex);
                    UiServices.Current.Host.WriteToConsole(msg, baseForm);
                }
                // failed is called for both silent and reported failures, so callers waiting on a
                // callback are always released.
                failed?.Invoke();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Resolves a metadata value: expressions are evaluated, parameter references read from the
        /// context (null when the parameter does not exist), and anything else is returned
        /// unchanged.
        /// </summary>
        public override object GetValueOrRunExpression(object param)
        {
            var str = param as string;
            if (DataIsExpression(param))
            {
                return RunExpression(str);
            }

            if (DataIsParameter(param))
            {
                if (!FormContext.HaveProperty(NormalizeParamName(str)))
                {
                    return null;
                }
                else
                {
                    return FormContext[NormalizeParamName(str)].GetValue();
                }
            }

            return param;
        }

        /// <summary>
        /// Collects one column of table tableIndex of the open document as a typed list, chosen by
        /// field type: integer fields give List&lt;int&gt;, float fields List&lt;decimal&gt;, and
        /// so on. Any other field type, an unknown field or a non-document form gives null.
        /// </summary>
        private object TryGetParamListFromDocTables(string paramName, int tableIndex)
        {
            if (GetForm() is DocumentForm docForm)
            {
                var param = docForm.Object.MetaData.Tables[tableIndex].Fields.FirstOrDefault(f => f.LikeIs(paramName));
                if (param != null)
                {
                    switch (param.TypeId)
                    {
                        case FieldTypeId.LinkToDictionary:
                        case FieldTypeId.Int32:
                        case FieldTypeId.Int16:
                            return docForm.Object.Tables[tableIndex].CreateIterator().AsEnumerable().Select(t => (int)t[paramName]).ToList();
                        case FieldTypeId.String:
                            return docForm.Object.Tables[tableIndex].CreateIterator().AsEnumerable().Select(t => (string)t[paramName]).ToList();
                        case FieldTypeId.DateTime:
                            return docForm.Object.Tables[tableIndex].CreateIterator().AsEnumerable().Select(t => (DateTime)t[paramName]).ToList();
                        case FieldTypeId.Decimal:
                        case FieldTypeId.Float:
                        case FieldTypeId.Double:
                            return docForm.Object.Tables[tableIndex].CreateIterator().AsEnumerable().Select(t => (decimal)t[paramName]).ToList();
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Copies values into the target context, or into a new one, using one of three cases per
        /// translation. A From naming an existing parameter copies that entry; "this" hands over
        /// the current document or dictionary object; a FromTableIndex supplies a column list from
        /// the document tables. A From that matches none of these is skipped.
        /// </summary>
        public override FormContext ProcessTranslations(IEnumerable<ParamTranslationMetadata> translations, FormContext targetContext = null)
        {
            var formContext = targetContext ?? new FormContext(KApp.Context, null);
            foreach (var tr in translations)
            {
                if (!tr.HaveParam(p => p.FromTableIndex) && FormContext.HaveProperty(tr.From))
                {
                    formContext[tr.To] = FormContext[tr.From];
                }
                else if (!tr.HaveParam(p => p.FromTableIndex) && tr.From.Equals("this", StringComparison.OrdinalIgnoreCase))
                {
                    if (GetForm() is DocumentForm docForm)
                    {
                        formContext[tr.To].SetValue(docForm.Object);
                    }
                    if (GetForm() is DictionaryForm dictForm)
                    {
                        formContext[tr.To].SetValue(dictForm.Object);
                    }
                }
                else if (tr.HaveParam(p => p.FromTableIndex))
                {
                    var paramList = TryGetParamListFromDocTables(tr.From, tr.FromTableIndex);
                    if (paramList != null)
                    {
                        formContext[tr.To].SetValue(paramList);
                    }
                }
            }

            return formContext;
        }

        public override void ProcessParams(ExecutionContext context, IEnumerable<ServiceParamMetadata> parameters)
        {
            foreach (var para in parameters)
            {
                // Literal service parameters are assigned by name. They run after the translations
                // in DoServiceAction, so a name used by both ends up with the literal value.
                context[para.Name] = para.Value;
            }
        }

        /// <summary>
        /// Resolves the service and method, builds the method context and invokes it synchronously
        /// or asynchronously. In both modes a successful call continues with the given remaining
        /// actions; an unknown service or method throws.
        /// </summary>
        public override bool DoServiceAction(ServiceActionMetadata serviceAction, IEnumerable<ActionMetadata> actions, bool async, BaseForm baseForm, Action success, Action failed)
        {
            var form = GetForm();
            string serviceName = serviceAction.ServiceName;
            string methodName = serviceAction.MethodName;
            if (string.IsNullOrEmpty(serviceName) && form?.Root?.BaseMetadata is FormMetadata fm)
            {
                // An empty service name falls back to the DefaultServiceName of the root form's
                // metadata.
                serviceName = fm.DefaultServiceName;
            }

            var service = KApp.Context.Services.GetService(serviceName);
            if (service == null)
            {
                throw new PrisanixException("Service " + serviceName + " not found.");
            }

            var method = service.MetaData.Methods.FirstOrDefault(m => m.Name == methodName);
            if (method == null)
            {
                throw new PrisanixException("Method " + methodName + " not found.");
            }

            var methodContext = service.CreateContext(methodName);
            methodContext.Devices = new DevicesContext(DeviceManager.Instance.Devices);

            if (form is DictionaryForm dictForm)
            {
                methodContext.DictObject = dictForm.Object;
            }

            if (form is DocumentForm docForm)
            {
                methodContext.DocObject = docForm.Object;
            }

            var formName = (form?.Root?.BaseMetadata as FormMetadata)?.Name;

            // Order matters: the form context is copied in first, and translated values and
            // literal parameters then overwrite entries with the same name.
            FormContext.FillMethodContext(methodContext, formName);
            var formContext = ProcessTranslations(serviceAction.Translations);
            ProcessParams(formContext, serviceAction.ServiceParams);
            foreach (string name in formContext.GetProperyNames())
            {
                methodContext[name].SetValue(formContext[name].GetValue());
            }

            // Printable documents left over from the previous call are handed to this call's
            // devices context and then discarded.
            if (_lastDeviceDocuments != null)
            {
                foreach (var doc in _lastDeviceDocuments.OfType<PrintableDocument>())
                {
                    methodContext.Devices.AddPrintedDocument(doc);
                }
                _lastDeviceDocuments = null;
            }
            if (async)
            {
                if (form != null)
                {
                    // IsInRequest blocks OnControlClick until the callback clears it.
                    form.IsInRequest = true;
                }
                
                new AsyncFormRequest(KApp.Context, form).InvokeServiceMethod(service, methodContext, null, (requestId, result) =>
                {
                    if (form != null)
                    {
                        form.IsInRequest = false;
                    }
                    // A null result clears the request flag only; neither the remaining actions
                    // nor success or failed run.
                    if (result != null)
                    {
                        ProcessResult(method, result, form);
                        if (result.Canceled)
                        {
                            failed?.Invoke();
                            return;
                        }
                        DoActions(actions, true, baseForm, success, failed);
                    }
                });
            }
            else
            {
                var resultContext = service.Invoke(methodContext);
                ProcessResult(method, resultContext, form);
                if (resultContext.Canceled)
                {
                    failed?.Invoke();
                    // ProcessResult already wrote the cancel reason to the calling form's console;
                    // it is written again to baseForm only when that is a different form.
                    if (form != baseForm && !string.IsNullOrEmpty(resultContext.CancelReason))
                    {
                        UiServices.Current.Host.WriteToConsole(new ConsoleMessage
                        {
                            Message = resultContext.CancelReason,
                            Details = resultContext.CancelReasonDetails,
                            Type = MessageType.Warning
                        }, baseForm);
                    }

                    return false;
                }
                return DoActions(actions, false, baseForm, success, failed);
            }
            // In async mode true only means the request was started; the outcome is reported
            // through success and failed.
            return true;

        }

        /// <summary>
        /// Applies a service result to the UI in a fixed order. It copies result parameters back
        /// into the context and replaces edited objects, writes console messages and any cancel
        /// reason, and prints device documents. Only if printing succeeds does it go on to show
        /// alerts and reports and open the returned objects.
        /// </summary>
        private void ProcessResult(ServiceMethodMetadata method, MethodContext result, BaseForm form)
        {
            var dictForm = form as DictionaryForm;
            var docForm = form as DocumentForm;

            foreach (var param in method.Params.Where(p => p.IsResult))
            {
                // Only parameters marked IsResult are copied back. DoEvents after each one lets
                // the controls bound to that parameter repaint before the next value arrives.
                FormContext[param.Name].SetValue(result[param.Name].GetValue());
                Application.DoEvents();
            }

            if (method.Name == "ExecuteScript" && method.ServiceName == "System")
            {
                // For the System ExecuteScript method every result property except the script code
                // and method name is copied, because a script can set parameters that are not
                // declared.
                foreach (string param in result.GetProperyNames().Where(p => p != "ScriptCode" && p != "ScriptMethod"))
                {
                    FormContext[param].SetValue(result[param].GetValue());
                    Application.DoEvents();
                }
            }
            if (dictForm != null && result.DictObject != null)
            {
                dictForm.Object = result.DictObject;
            }
            if (docForm != null && result.DocObject != null)
            {
                docForm.Object = result.DocObject;
            }

            foreach (var message in result.Console.GetMessages())
            {
                UiServices.Current.Host.WriteToConsole(message, form);
            }

            if (result.Canceled && !string.IsNullOrEmpty(result.CancelReason))
            {
                UiServices.Current.Host.WriteToConsole(new ConsoleMessage
                {
                    Message = result.CancelReason,
                    Details = result.CancelReasonDetails,
                    Type = MessageType.Warning
                }, form);
            }

            if (result.Devices.Documents.Any())
            {
                // Documents are kept for the next service call, and each printable one is logged
                // with its lines.
                _lastDeviceDocuments = result.Devices.Documents.ToList();
                foreach (var doc in result.Devices.Documents.OfType<PrintableDocument>())
                {
                    var message = string.Format(LocalHelper.GetLocalString("#Utils/TryToPrintDocument"));
                    var details = doc + Environment.NewLine + string.Join(Environment.NewLine, doc.Lines);
                    KApp.Context.Log.Write(LogType.Message, Log.Log.SystemSource, message, new StringData(details));

                }
            }
            
            // When device printing fails or is cancelled, the result is marked cancelled and the
            // PrintDeviceError event runs. Alerts, reports and objects to open are skipped, and
            // the caller then sees Canceled and calls failed.
            if (!DeviceManager.Instance.ProcessPrintableDocuments(result.Devices, ApplicationBootstrap.OnDeviceErrorRetryCancel))
            {
                result.Cancel(LocalHelper.GetLocalString("#Utils/DeviceOperationCanceled"));
                TryToDoActions("PrintDeviceError");
                return;
            }

            if (!string.IsNullOrEmpty(result.AlertMessage))
            {
                UiServices.Current.Dialogs.Alert(result.AlertMessage);
            }

            foreach (var report in result.Reports)
            {
                if (report != null)
                {
                    ReportHelper.ShowReport(report, form);
                }
            }

            foreach (var report in result.PrintReports)
            {
                if (report == null)
                    continue;
                ReportHelper.PrintReport(report);
            }

            // Documents open the same way from both lists; only dictionaries get the modal flag,
            // true in the second list.
            foreach (var obj in result.ObjectsForOpen)
            {
                if (obj is DocumentObject doc)
                {
                    DocumentUtils.Open(doc, GetForm());
                }
                if (obj is DictionaryObject dict)
                {
                    DictionaryUtils.Open(dict, false, false, form);
                }
            }

            foreach (var obj in result.ObjectsForOpenModal)
            {
                if (obj is DocumentObject doc)
                {
                    DocumentUtils.Open(doc, GetForm());
                }
                if (obj is DictionaryObject dict)
                {
                    DictionaryUtils.Open(dict, true, false, form);
                }
            }


        }

        protected virtual void OnControlTextChanged(object sender, EventArgs e)
        {
            // The getter is passed as a delegate, so the control text is read only when the
            // property is bound to a parameter.
            SetPropertyValue(TextProperty, GetControlText);
        }

        /// <summary>
        /// Enabled changes on the control are not written back to the context.
        /// </summary>
        protected virtual void OnControlEnabledChanged(object sender, EventArgs e)
        {
        }

        protected virtual void OnControlVisibleChanged(object sender, EventArgs e)
        {
            SetPropertyValue(VisibleProperty, () => GetControlVisible());
        }

        /// <summary>
        /// Writes a control value to the bound parameter unless the control is permission-disabled,
        /// the property is not bound, or this very property is being pushed from the context right
        /// now.
        /// </summary>
        protected void SetPropertyValue(string propertyName, Func<object> getValue)
        {
            if (PermissionDisabled)
            {
                return;
            }
            if (_skipPropertyNotify != propertyName && PropertyIsParameter(propertyName))
            {
                FormContext[GetParameterNameByProperty(propertyName)].SetValue(getValue());
            }
        }

        /// <summary>
        /// Returns null when the control is permission-disabled or the property is not bound to a
        /// parameter.
        /// </summary>
        protected object GetPropertyValue(string propertyName)
        {
            if (PermissionDisabled)
            {
                return null;
            }
            if (PropertyIsParameter(propertyName))
            {
                return FormContext[GetParameterNameByProperty(propertyName)].GetValue();
            }

            return null;
        }
        
        /// <summary>
        /// Administrators, and the case with no application context, are never denied. A permission
        /// of type None is treated like Denied, and no permission (for example no current object)
        /// means not denied.
        /// </summary>
        public bool IsDeniedParam(string property)
        {
            if (KApp.Context == null || KApp.Context.Users.CurrentUser.IsAdmin())
            {
                return false;
            }
            if (!PropertyIsParameter(property))
            {
                return false;
            }
            var permission = GetPermission(GetParameterNameByProperty(property));
            return permission != null ? (permission.Type == PropertyPermission.PermissionType.Denied ||
                                         (permission.Type == PropertyPermission.PermissionType.None)) : false;

        }

        /// <summary>
        /// Read-only means a permission exists and lacks the Edit flag; PermissionType is tested as
        /// a flags value.
        /// </summary>
        public bool IsReadOnlyParam(string property)
        {
            if (KApp.Context == null || KApp.Context.Users.CurrentUser.IsAdmin())
            {
                return false;
            }

            var param = GetParameterNameByProperty(property);
            if (PropertyIsParameter(property))
            {
                var permission = GetPermission(param);
                return permission != null && !permission.Type.HasFlag(PropertyPermission.PermissionType.Edit);
            }

            return false;
        }

        /// <summary>
        /// The permission comes from the current user's role for the metadata of the dictionary or
        /// document object open on the form. Other forms, or forms without an object, yield null.
        /// </summary>
        public PropertyPermission GetPermission(string param, int tableIndex = -1)
        {
            if (GetForm() is DictionaryForm dictForm && dictForm.Object != null)
            {
                return KApp.Context.Users.CurrentUser.Role.GetPropertyPermission(dictForm.Object.MetaData, param, false, -1);
            }

            if (GetForm() is DocumentForm docForm && docForm.Object != null)
            {
                return KApp.Context.Users.CurrentUser.Role.GetPropertyPermission(docForm.Object.MetaData, param, false, -1);
            }

            return null;
        }

        protected string GetParameterNameByProperty(string propertyName)
        {
            // Gives the context parameter name a metadata property is bound to, or null when the
            // property is not a parameter reference.
            return PropertyIsParameter(propertyName) ? NormalizeParamName(Metadata.GetParam<string>(propertyName)) : null;
        }

        protected bool PropertyIsParameter(string propertyName)
        {
            return Metadata.HaveParam(propertyName) && DataIsParameter(Metadata.GetParam<object>(propertyName));
        }

        /// <summary>
        /// Reacts to a context parameter change in two independent phases, each with its own
        /// exception handling. First it runs ParamChanged events; then it re-evaluates metadata
        /// properties that mention the parameter and applies them to the control.
        /// </summary>
        protected virtual void ContextPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            try
            {
                if (!SkipParamChanged)
                {
                    foreach (var em in Metadata.Events.Where(em => em.EventType == "ParamChanged"))
                    {
                        if (em.HaveParam("Param"))
                        {
                            // Param holds a semicolon-separated list of names, for example
                            // "Amount;Price". A change to any listed name runs the event's actions
                            // synchronously. Errors are only logged.
                            if (em.GetParam<string>("Param").Split(new[] {';'}, StringSplitOptions.RemoveEmptyEntries).Any(p => p == e.PropertyName))
                            {
                                DoActions(em.Actions, false, GetForm());
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (KApp.Context != null)
                {
                    KApp.Context.Log.WriteError(ex);
                }
            }
            try
            {
                // Finds properties whose metadata string refers to the changed name as "[Name]" or
                // "@Name". For example, Visible set to an expression containing "[Amount]" is
                // re-evaluated when Amount changes. The test is a substring match, so "@Amount"
                // also matches "@AmountTotal".
                var parametres = Metadata.Parameters.Where(kv => (kv.Value as string ?? string.Empty).Contains("[" + e.PropertyName + "]") || (kv.Value as string ?? string.Empty).Contains("@" + e.PropertyName)).Select(kv => kv.Key);
                foreach (var parameter in parametres)
                {
                    // Marks the property as being pushed, so the change events raised by setting
                    // the control do not write the value back into the context.
                    _skipPropertyNotify = parameter;
                    if (parameter != null && !PermissionDisabled)
                    {
                        var paramExpression = Metadata.Parameters[parameter] as string ?? string.Empty;
                        // An expression is evaluated again; otherwise the property is a direct
                        // binding and takes the changed parameter's raw value.
                        var value = DataIsExpression(paramExpression) ? RunExpression(paramExpression) : FormContext[e.PropertyName].GetValue();

                        if (PropertyChanged == null || !PropertyChanged(parameter, value))
                        {
                            switch (parameter)
                            {
                                case VisibleProperty:
                                    SetControlVisible(value.ToBoolean());
                                    Application.DoEvents();
                                    break;
                                case EnabledProperty:
                                {
                                    if (!PermissionDisabled)
                                    {
                                        var enable = value.ToBoolean();
                                        // For a DateTimePicker the opposite state is set first, so
                                        // the following assignment always changes the Enabled
                                        // state.
                                        if (GetControl() is DateTimePicker)
                                        {
                                            SetControlEnabled(!enable);
                                        }
                                        SetControlEnabled(enable);
                                    }

                                    Application.DoEvents();
                                    break;
                                }
                                case TextProperty:
                                    SetControlText(DataConverter.ToString(value));
                                    Application.DoEvents();
                                    break;
                                case LabelProperty:
                                    SetControlText(DataConverter.ToString(value));
                                    Application.DoEvents();
                                    break;
                            }
                        }
                    }
                }
            }
            finally
            {
                // Always cleared, even after an exception, so later control changes are written
                // back normally.
                _skipPropertyNotify = null;
            }
        }

        /// <summary>
        /// Turns a metadata expression into JavaScript: a leading '=' is dropped, and parameter
        /// references are rewritten into lookups on the param object.
        /// </summary>
        private string NormalizeScript(string script)
        {
            var normalized = script.Trim().StartsWith("=") ? script.Substring(1) : script;
            var normalizedOriginal = normalized;
            // Matches are taken from the unmodified text, so the match indexes used by
            // IsStandaloneParameterName stay valid while replacements change the working copy.
            var paramRegex = new Regex(@"\[(.*?)\]");
            var paramMatches = paramRegex.Matches(normalizedOriginal);
            foreach (Match m in paramMatches)
            {
                var parameter = NormalizeParamName(m.ToString());
                // A bracketed name is rewritten when the context has that parameter, when the name
                // contains whitespace, or when it stands alone rather than following an array or
                // property, so JavaScript indexing such as arr[i] is left intact.
                if (!string.IsNullOrEmpty(parameter) && (FormContext.HaveProperty(parameter) || parameter.Any(char.IsWhiteSpace) || IsStandaloneParameterName(normalizedOriginal, m.Index, parameter)))
                {
                    normalized = normalized.Replace(m.ToString(), "param['" + parameter + "']");
                }
            }

            // Matches '@' plus the shortest run up to the next word boundary. In "@Qty + 1" the
            // match is "@Qty", and it is replaced with a param lookup of the normalized name.
            var paramHatRegex = new Regex(@"@.+?\b");
            normalized = paramHatRegex.Replace(normalized, m =>
            {
                var parameter = NormalizeParamName(m.ToString());
                return "param['" + parameter + "']";
            });

            return normalized;
        }

        /// <summary>
        /// True when the bracketed text may be a parameter. The name must contain only letters,
        /// digits, underscores and spaces. The nearest non-space character before '[' must not be
        /// an identifier character, ']', ')' or '.', so "x[i]" is rejected and "( [Qty] )" is
        /// accepted.
        /// </summary>
        private static bool IsStandaloneParameterName(string code, int index, string parameter)
        {
            foreach (var ch in parameter)
            {
                if (!char.IsLetterOrDigit(ch) && ch != '_' && ch != ' ')
                {
                    return false;
                }
            }

            var previous = index - 1;
            while (previous >= 0 && char.IsWhiteSpace(code[previous]))
            {
                previous--;
            }

            if (previous >= 0)
            {
                var before = code[previous];
                if (char.IsLetterOrDigit(before) || before == '_' || before == ']' || before == ')' || before == '.')
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Evaluates an expression in a new JavaScript context on each call. The context provides
        /// Zero, context (a ScriptHost proxy for this adapter), param (the form context) and obj
        /// (the open document or dictionary object). Any error is written to the form console and
        /// null is returned.
        /// </summary>
        public override object RunExpression(string expression)
        {
            try
            {
                var global = new GlobalContext();
                var context = new Context(global);
                context.DefineVariable("Zero", false).Assign(0);
                context.DefineVariable("context", false).Assign(global.ProxyValue(new ScriptHost(this)));
                context.DefineVariable("param", false).Assign(new PrisanixJsValue(global, FormContext));
                if (GetForm() is DictionaryForm dictForm)
                {
                    context.DefineVariable("obj", false).Assign(new PrisanixJsValue(global, dictForm.Object));
                }
                if (GetForm() is DocumentForm docForm)
                {
                    context.DefineVariable("obj", false).Assign(new PrisanixJsValue(global, docForm.Object));
                }

                if (GetForm()?.Root?.BaseMetadata is FormMetadata form)
                {
                    // The root form's declare scripts run first, so functions they define can be
                    // used in the expression.
                    foreach (var declareScript in form.DeclareScripts)
                    {
                        context.Eval(NormalizeScript(declareScript.Script));
                    }
                }

                return context.Eval(NormalizeScript(expression)).GetNetValue();
            }
            catch (JSException ex)
            {
                if (ex.Error.Value is NiL.JS.BaseLibrary.SyntaxError)
                {
                    var syntax = ex.Error.Value as NiL.JS.BaseLibrary.SyntaxError;
                    UiServices.Current.Host.WriteToConsole(new ConsoleMessage
                    {
                        Type = MessageType.Error,
                        Message = ex.Message,
                        Details = syntax.ToString()
                    }, GetForm());
                }
                else
                {
                    UiServices.Current.Host.WriteToConsole(new ConsoleMessage
                    {
                        Type = MessageType.Error,
                        Message = ex.Message,
                        Details = ex.ToString()
                    }, GetForm());
                }
            }
            catch (Exception ex)
            {
                UiServices.Current.Host.WriteToConsole(new ConsoleMessage
                {
                    Type = MessageType.Error,
                    Message = ex.Message,
                    Details = ex.ToString()
                }, GetForm());
            }

            return null;
        }

        /// <summary>
        /// Resolves a control property: a parameter reference reads the context (null if absent),
        /// an expression is evaluated, and anything else is read from the metadata as type TV.
        /// </summary>
        protected object GetValue<TV>(string controlProperty)
        {
            var expr = Metadata.GetParam<string>(controlProperty);
            if (DataIsParameter(expr))
            {
                if (!FormContext.HaveProperty(NormalizeParamName(expr)))
                {
                    return null;
                }

                return FormContext[NormalizeParamName(expr)].GetValue();
            }

            if (DataIsExpression(expr))
            {
                return RunExpression(expr);
            }

            return Metadata.GetParam<TV>(controlProperty);
        }

        /// <summary>
        /// Collects the service methods used by this control's event actions and, recursively, by
        /// its children. Duplicates are kept, and an unresolvable service or method throws
        /// ApplicationException.
        /// </summary>
        public override IEnumerable<ServiceMethodMetadata> GetUsedServiceMethods()
        {
            var result = new List<ServiceMethodMetadata>();
            foreach (var em in Metadata.Events)
            {
                foreach (var action in em.Actions)
                {
                    if (action is ServiceActionMetadata sm && KApp.Context != null)
                    {
                        string serviceName = sm.ServiceName;
                        string methodName = sm.MethodName;
                        if (string.IsNullOrEmpty(serviceName))
                        {
                            if (GetForm().Root.BaseMetadata is FormMetadata fm)
                            {
                                serviceName = fm.DefaultServiceName;
                            }
                        }
                        var service = KApp.Context.Services.GetService(serviceName);
                        if (service == null)
                        {
                            throw new ApplicationException("Service '" + serviceName + "' not found.");
                        }

                        var method = service.MetaData.Methods.FirstOrDefault(m => m.Name == methodName);
                        if (method == null)
                        {
                            throw new ApplicationException("Method '" + sm.MethodName + "' not found or not marked as service method.");
                        }
                        result.Add(method);
                    }
                }
            }

            foreach (var child in Children)
            {
                result.AddRange(child.GetUsedServiceMethods());
            }

            return result;
        }

        /// <summary>
        /// Runs this control's Create actions synchronously with no base form, then raises Create
        /// on the children depth-first, stopping at the first failure.
        /// </summary>
        public override bool RaiseCreate()
        {
            if (!TryToDoActions("Create", false, null))
            {
                return false;
            }
            foreach (var child in Children)
            {
                if (!child.RaiseCreate())
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Marks an action chain failure that has already been handled; DoActions catches it and
        /// calls failed without logging or showing a message.
        /// </summary>
        private class FailActionsException : PrisanixException
        {
            public FailActionsException(string message) : base(message){}
        }
    }
}
