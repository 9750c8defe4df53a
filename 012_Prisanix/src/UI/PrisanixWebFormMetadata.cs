/*
 * Describes, as parameter-backed metadata objects, the actions a form runs, the events that
 * trigger them, and a console that collects messages. Each action type keeps its settings in
 * ParametrizedObject parameters through GetParameter and SetParameter rather than in fields, and
 * the ParametrizedAlias attributes give each type an alias name. Nested items such as sub-actions,
 * grid columns, filters, translations and service parameters are read back with GetChildren.
 * Several OnLoad overrides call base.OnLoad first and then fill in defaults only for parameters
 * that HaveParam reports as absent, so an explicitly supplied value always wins.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using Prisanix.Core;

namespace Prisanix.UI
{
    /// <summary>
    /// Common base of every action: SkipIf, SkipForMultiple and CancelActionList are string
    /// parameters, so they hold text and are not parsed or checked here.
    /// </summary>
    [Serializable]
    public abstract class ActionMetadata : ParametrizedObject
    {
        public string SkipIf
        {
            get { return GetParameter<string>(); }
            set { SetParameter(value); }
        }

        public string SkipForMultiple
        {
            get { return GetParameter<string>(); }
            set { SetParameter(value); }
        }

        public string CancelActionList
        {
            get { return GetParameter<string>(); }
            set { SetParameter(value); }
        }

        /// <summary>
        /// The constructor is protected, so instances come only through the derived action types.
        /// </summary>
        protected ActionMetadata() { }
    }

    [Serializable]
    [ParametrizedAlias("ActionList")]
    public class ActionListMetadata : ActionMetadata
    {
        public string Name
        {
            get { return GetParameter<string>(); }
            set { SetParameter(value); }
        }

        /// <summary>
        /// Child actions of any ActionMetadata type are returned, including further
        /// ActionListMetadata objects, so lists can nest.
        /// </summary>
        public IEnumerable<ActionMetadata> Actions => GetChildren<ActionMetadata>();
    }

    [Serializable]
    [ParametrizedAlias("CustomFormAction")]
    public class CustomFormActionMetadata : ActionMetadata
    {
        /// <summary>
        /// A bool parameter left unset would otherwise read as false. Required is set to true only
        /// when HaveParam finds no Required parameter, so an explicit false is kept.
        /// </summary>
        protected override void OnLoad()
        {
            base.OnLoad();
            if (!this.HaveParam<CustomFormActionMetadata, bool>(a => a.Required))
                Required = true;
        }

        public bool Required
        {
            get { return GetParameter<bool>(); }
            set { SetParameter(value); }
        }

        public string FormName
        {
            get { return GetParameter<string>(); }
            set { SetParameter(value); }
        }
    }

    /// <summary>
    /// Carries no parameters beyond the inherited SkipIf, SkipForMultiple and CancelActionList.
    /// </summary>
    [Serializable]
    [ParametrizedAlias("SetChangedAction")]
    public class SetChangedActionMetadata : ActionMetadata
    {
    }

    [Serializable]
    [ParametrizedAlias("CheckStatusAction")]
    public class CheckStatusActionMetadata : ActionMetadata
    {
        public string Status
        {
            get { return GetParameter<string>(); }
            set { SetParameter(value); }
        }
    }


    /// <summary>
    /// Name and Value are strings. FromLocalization, FromConstant, FromTable and TableIndex are
    /// separate string parameters, and this class does not check which of them are set together.
    /// </summary>
    [Serializable]
    [ParametrizedAlias("SetParamAction")]
    public class SetParamActionMetadata : ActionMetadata
    {
        public string Name
        {
            get { return GetParameter<string>(); }
            set { SetParameter(value); }
        }

        public string Value
        {
            get { return GetParameter<string>(); }
            set { SetParameter(value); }
        }

        public string FromLocalization
        {
            get { return GetParameter<string>(); }
            set { SetParameter(value); }
        }

        public string FromConstant
        {
            get { return GetParameter<string>(); }
            set { SetParameter(value); }
        }

        public string FromTable
        {
            get { return GetParameter<string>(); }
            set { SetParameter(value); }
        }

        public string TableIndex
        {
            get { return GetParameter<string>(); }
            set { SetParameter(value); }
        }
    }

    /// <summary>
    /// Shared base for the dialog-style actions, which share Required, Message and Value.
    /// Subclasses that override OnLoad must call base.OnLoad to keep the Required default.
    /// </summary>
    [Serializable]
    public abstract class DialogActionMetadata : ActionMetadata
    {
        /// <summary>
        /// Same defaulting rule as the custom form action: Required becomes true only when no
        /// Required parameter exists.
        /// </summary>
        protected override void OnLoad()
        {
            base.OnLoad();
            if (!this.HaveParam<DialogActionMetadata, bool>(d => d.Required))
                Required = true;
        }

        public bool Required
        {
            get { return GetParameter<bool>(); }
            set { SetParameter(value); }
        }

        public string Message
        {
            get { return GetParameter<string>(); }
            set { SetParameter(value); }
        }

        public string Value
        {
            get { return GetParameter<string>(); }
            set { SetParameter(value); }
        }
    }

    [Serializable]
    [ParametrizedAlias("ConfirmAction")]
    public class ConfirmActionMetadata : DialogActionMetadata
    {
    }

    [Serializable]
    [ParametrizedAlias("AlertAction")]
    public class AlertActionMetadata : DialogActionMetadata
    {
    }

    [Serializable]
    [ParametrizedAlias("EnterDateTimeAction")]
    public class EnterDateTimeActionMetadata : DialogActionMetadata
    {
        public string Format
        {
            get { return GetParameter<string>(); }
            set { SetParameter(value); }
        }

        /// <summary>
        /// Running base.OnLoad first applies the Required default before the Format default. Format
        /// falls back to the .NET custom pattern day.month.year, then 24-hour
        /// hours:minutes:seconds, only when no Format parameter was given.
        /// </summary>
        protected override void OnLoad()
        {
            base.OnLoad();
            if (!this.HaveParam<EnterDateTimeActionMetadata, string>(d => d.Format))
                Format = "dd.MM.yyyy HH:mm:ss";
        }
    }

    /// <summary>
    /// Derives from ActionMetadata, not DialogActionMetadata, so it declares its own Required and
    /// Message and applies its own defaults in OnLoad.
    /// </summary>
    [Serializable]
    [ParametrizedAlias("EnterPeriodAction")]
    public class EnterPeriodActionMetadata : ActionMetadata
    {
        /// <summary>
        /// Applies both defaults, Required to true and Format to the same day.month.year 24-hour
        /// pattern as EnterDateTimeAction, and each only when its parameter is absent.
        /// </summary>
        protected override void OnLoad()
        {
            base.OnLoad();
            if (!this.HaveParam<EnterPeriodActionMetadata, bool>(d => d.Required))
                Required = true;
            if (!this.HaveParam<EnterPeriodActionMetadata, string>(d => d.Format))
                Format = "dd.MM.yyyy HH:mm:ss";
        }

        /// <summary>
        /// Today is 0 and each later member is one higher, up to Custom at 8. Inserting or
        /// reordering members changes the numbers of those that follow.
        /// </summary>
        [Serializable]
        public enum PeriodType
        {
            Today = 0,
            Week,
            Yesterday,
            CurrentMonth,
            PreviousMonth,
            CurrentQuarter,
            CurrentYear,
            PreviousYear,
            Custom,
        }

        public bool Required
        {
            get { return GetParameter<bool>(); }
            set { SetParameter(value); }
        }

        /// <summary>
        /// StartValue and EndValue are kept as plain strings, and nothing here parses them with
        /// Format.
        /// </summary>
        public string EndValue
        {
            get { return GetParameter<string>(); }
            set { SetParameter(value); }
        }

        public string Message
        {
            get { return GetParameter<string>(); }
            set { SetParameter(value); }
        }

        public string StartValue
        {
            get { return GetParameter<string>(); }
            set { SetParameter(value); }
        }

        public string Format
        {
            get { return GetParameter<string>(); }
            set { SetParameter(value); }
        }

        public PeriodType StartType
        {
            get { return GetParameter<PeriodType>(); }
            set { SetParameter(value); }
        }
    }

    [Serializable]
    [ParametrizedAlias("EnterDigitAction")]
    public class EnterDigitActionMetadata : DialogActionMetadata
    {
        /// <summary>
        /// Scale is held as a string, not a number, and is not validated here.
        /// </summary>
        public string Scale
        {
            get { return GetParameter<string>(); }
            set { SetParameter(value); }
        }
    }

    [Serializable]
    [ParametrizedAlias("EnterStringAction")]
    public class EnterStringActionMetadata : DialogActionMetadata
    {
        /// <summary>
        /// MaxLength is an int parameter, and no range is enforced here.
        /// </summary>
        public int MaxLength
        {
            get { return GetParameter<int>(); }
            set { SetParameter(value); }
        }

        public bool IsPassword
        {
            get { return GetParameter<bool>(); }
            set { SetParameter(value); }
        }
    }

    [Serializable]
    [ParametrizedAlias("SelectGridViewAction")]
    public class SelectGridViewActionMetadata : DialogActionMetadata
    {
        public bool SkipIfEmpty
        {
            get { return GetParameter<bool>(); }
            set { SetParameter(value); }
        }

        public string DataSource
        {
            get { return GetParameter<string>(); }
            set { SetParameter(value); }
        }

        /// <summary>
        /// Grid columns are the GridViewColumnMetadata children of this action.
        /// </summary>
        public IEnumerable<GridViewColumnMetadata> Columns => GetChildren<GridViewColumnMetadata>();
    }

    [Serializable]
    [ParametrizedAlias("SelectDictionaryAction")]
    public class SelectDictionaryActionMetadata : DialogActionMetadata
    {
        /// <summary>
        /// DictionaryType, DictionaryStatus and DictionaryFormName are separately named parameters
        /// that are copied into Type, Status and FormName when present. The copies run before the
        /// defaults, so the Status check below happens after any DictionaryStatus value has been
        /// copied in.
        /// </summary>
        protected override void OnLoad()
        {
            base.OnLoad();
            if (HaveParam("DictionaryType"))
                Type = GetParameter<DictionaryTypeFilter>("DictionaryType");
            if (HaveParam("DictionaryStatus"))
                Status = GetParameter<DictionaryStatusFilter>("DictionaryStatus");
            if (HaveParam("DictionaryFormName"))
                FormName = GetParameter<string>("DictionaryFormName");

            // Status falls back to NotDeleted and UseGrouping to true only when HaveParam finds no
            // value for them.
            if (!this.HaveParam<SelectDictionaryActionMetadata, DictionaryStatusFilter>(s => s.Status))
                Status = DictionaryStatusFilter.NotDeleted;
            if (!this.HaveParam<SelectDictionaryActionMetadata, bool>(s => s.UseGrouping))
                UseGrouping = true;
        }

        /// <summary>
        /// NoModal is a string parameter, not a bool like UseGrouping and MultiSelect.
        /// </summary>
        public string NoModal
        {
            get { return GetParameter<string>(); }
            set { SetParameter(value); }
        }

        public bool UseGrouping
        {
            get { return GetParameter<bool>(); }
            set { SetParameter(value); }
        }

        public bool MultiSelect
        {
            get { return GetParameter<bool>(); }
            set { SetParameter(value); }
        }

        public DictionaryTypeFilter Type
        {
            get { return GetParameter<DictionaryTypeFilter>(); }
            set { SetParameter(value); }
        }

        public DictionaryStatusFilter Status
        {
            get { return GetParameter<DictionaryStatusFilter>(); }
            set { SetParameter(value); }
        }

        public string Owner
        {
            get { return GetParameter<string>(); }
            set { SetParameter(value); }
        }

        public string DictionaryName
        {
            get { return GetParameter<string>(); }
            set { SetParameter(value); }
        }

        public string FormName
        {
            get { return GetParameter<string>(); }
            set { SetParameter(value); }
        }

        public string FromConstant
        {
            get { return GetParameter<string>(); }
            set { SetParameter(value); }
        }

        public string StartCode
        {
            get { return GetParameter<string>(); }
            set { SetParameter(value); }
        }


        /// <summary>
        /// Filter fields, parameter translations and follow-up actions are all stored as children
        /// and told apart by their type.
        /// </summary>
        public IEnumerable<DictionaryListFilterField> Filter => GetChildren<DictionaryListFilterField>();
        public IEnumerable<ParamTranslationMetadata> Translations => GetChildren<ParamTranslationMetadata>();
        public IEnumerable<ActionMetadata> Actions => GetChildren<ActionMetadata>();
    }

    [Serializable]
    [ParametrizedAlias("OpenFileAction")]
    public class OpenFileActionMetadata : DialogActionMetadata
    {
        /// <summary>
        /// ExtensionFilter is stored as an unparsed string, as it is in SaveFileActionMetadata.
        /// </summary>
        public string ExtensionFilter
        {
            get { return GetParameter<string>(); }
            set { SetParameter(value); }
        }
    }

    [Serializable]
    [ParametrizedAlias("LoadExcelDataAction")]
    public class LoadExcelDataActionMetadata : DialogActionMetadata
    {
    }

    [Serializable]
    [ParametrizedAlias("SaveFileAction")]
    public class SaveFileActionMetadata : DialogActionMetadata
    {
        public string ExtensionFilter
        {
            get { return GetParameter<string>(); }
            set { SetParameter(value); }
        }
    }

    [Serializable]
    [ParametrizedAlias("CloseFormAction")]
    public class CloseFormActionMetadata : ActionMetadata
    {
        /// <summary>
        /// DialogResult is a free string, not an enum.
        /// </summary>
        public string DialogResult
        {
            get { return GetParameter<string>(); }
            set { SetParameter(value); }
        }
    }

    [Serializable]
    [ParametrizedAlias("RefreshAction")]
    public class RefreshActionMetadata : ActionMetadata
    {
    }

    [Serializable]
    [ParametrizedAlias("SearchAction")]
    public class SearchActionMetadata : ActionMetadata
    {
        public string SearchParam
        {
            get { return GetParameter<string>(); }
            set { SetParameter(value); }
        }
    }


    /// <summary>
    /// Not an action: a From/To mapping with an int FromTableIndex. It is used as a child of
    /// SelectDictionary, ShowForm and Service actions.
    /// </summary>
    [Serializable]
    [ParametrizedAlias("ParamTranslation")]
    public class ParamTranslationMetadata : ParametrizedObject
    {
        public int FromTableIndex
        {
            get { return GetParameter<int>(); }
            set { SetParameter(value); }
        }

        public string From
        {
            get { return GetParameter<string>(); }
            set { SetParameter(value); }
        }

        public string To
        {
            get { return GetParameter<string>(); }
            set { SetParameter(value); }
        }
    }

    /// <summary>
    /// Derives from ActionMetadata, so it also carries SkipIf, SkipForMultiple and
    /// CancelActionList. ShowForm and Service actions read it as a Name/Value child.
    /// </summary>
    [Serializable]
    [ParametrizedAlias("ServiceParam")]
    public class ServiceParamMetadata : ActionMetadata
    {
        public string Name
        {
            get { return GetParameter<string>(); }
            set { SetParameter(value); }
        }

        public string Value
        {
            get { return GetParameter<string>(); }
            set { SetParameter(value); }
        }
    }

    [Serializable]
    [ParametrizedAlias("ShowFormAction")]
    public class ShowFormActionMetadata : ActionMetadata
    {
        /// <summary>
        /// FormName, FormType and IsModal are all strings, so IsModal is text and not a bool.
        /// </summary>
        public string FormName
        {
            get { return GetParameter<string>(); }
            set { SetParameter(value); }
        }

        public string FormType
        {
            get { return GetParameter<string>(); }
            set { SetParameter(value); }
        }

        public string IsModal
        {
            get { return GetParameter<string>(); }
            set { SetParameter(value); }
        }

        /// <summary>
        /// Translations and Params come from the same child collection, selected by type.
        /// </summary>
        public IEnumerable<ParamTranslationMetadata> Translations => GetChildren<ParamTranslationMetadata>();


        public IEnumerable<ServiceParamMetadata> Params => GetChildren<ServiceParamMetadata>();
    }

    [Serializable]
    [ParametrizedAlias("ServiceAction")]
    public class ServiceActionMetadata : ActionMetadata
    {
        public string ServiceName
        {
            get { return GetParameter<string>(); }
            set { SetParameter(value); }
        }

        public string MethodName
        {
            get { return GetParameter<string>(); }
            set { SetParameter(value); }
        }

        /// <summary>
        /// Translations and ServiceParams are filtered from one child collection by type, so their
        /// order follows the order in which they were added.
        /// </summary>
        public IEnumerable<ParamTranslationMetadata> Translations => GetChildren<ParamTranslationMetadata>();
        public IEnumerable<ServiceParamMetadata> ServiceParams => GetChildren<ServiceParamMetadata>();
    }


    [Serializable]
    [ParametrizedAlias("ScriptAction")]
    public class ScriptActionMetadata : ActionMetadata
    {
        /// <summary>
        /// Script is kept as raw text, and nothing here checks or runs it.
        /// </summary>
        public string Script
        {
            get { return GetParameter<string>(); }
            set { SetParameter(value); }
        }
    }

    [Serializable]
    [ParametrizedAlias("GetWeightAction")]
    public class GetWeightActionMetadata : ActionMetadata
    {
        public string Message
        {
            get { return GetParameter<string>(); }
            set { SetParameter(value); }
        }

        /// <summary>
        /// Price and Value are strings, not numbers.
        /// </summary>
        public string Price
        {
            get { return GetParameter<string>(); }
            set { SetParameter(value); }
        }

        public string Value
        {
            get { return GetParameter<string>(); }
            set { SetParameter(value); }
        }
    }

    [Serializable]
    [ParametrizedAlias("ProcessPinPadAction")]
    public class ProcessPinPadActionMetadata : ActionMetadata
    {
        /// <summary>
        /// Every pin pad setting, including Amount and TransactionDate, is kept as an unparsed
        /// string.
        /// </summary>
        public string PrintLines
        {
            get { return GetParameter<string>(); }
            set { SetParameter(value); }
        }

        public string Operation
        {
            get { return GetParameter<string>(); }
            set { SetParameter(value); }
        }

        public string RRN
        {
            get { return GetParameter<string>(); }
            set { SetParameter(value); }
        }

        public string Amount
        {
            get { return GetParameter<string>(); }
            set { SetParameter(value); }
        }

        public string TransactionDate
        {
            get { return GetParameter<string>(); }
            set { SetParameter(value); }
        }
    }

    [Serializable]
    [ParametrizedAlias("AuthorizeAction")]
    public class AuthorizeActionMetadata : ActionMetadata
    {
        /// <summary>
        /// Markers is a single string parameter, not a list.
        /// </summary>
        public string Markers
        {
            get { return GetParameter<string>(); }
            set { SetParameter(value); }
        }
    }

    /// <summary>
    /// Gathers messages in one list, in the order they were written. GetMessages returns that same
    /// list rather than a copy, so later writes appear in it. Writing while an enumeration of it is
    /// running makes List's enumerator throw InvalidOperationException.
    /// </summary>
    [Serializable]
    public class Console
    {
        private readonly List<ConsoleMessage> _messages = new List<ConsoleMessage>();

        /// <summary>
        /// Null messages are dropped here. The Write methods, by contrast, always add an entry,
        /// even when the text is null.
        /// </summary>
        public void AddMessage(ConsoleMessage message)
        {
            if (message != null)
                _messages.Add(message);
        }

        /// <summary>
        /// A null object becomes an empty string, and anything else is logged through ToString as
        /// Info. For example, Write(42) adds an Info message with the text "42".
        /// </summary>
        public void Write(object message) => Write((message ?? string.Empty).ToString());

        /// <summary>
        /// Each Write variant builds a new ConsoleMessage and gives it a time stamp when it is
        /// created.
        /// </summary>
        public void Write(string message) => _messages.Add(new ConsoleMessage { Type = MessageType.Info, Message = message });

        public void WriteWarning(string message) => _messages.Add(new ConsoleMessage { Type = MessageType.Warning, Message = message });

        public void WriteWarning(string message, string details) => _messages.Add(new ConsoleMessage { Type = MessageType.Warning, Message = message, Details = details });

        public void WriteError(string message) => _messages.Add(new ConsoleMessage { Type = MessageType.Error, Message = message });

        public void WriteError(string message, string details) => _messages.Add(new ConsoleMessage { Type = MessageType.Error, Message = message, Details = details });

        public IEnumerable<ConsoleMessage> GetMessages() => _messages;

        [Serializable]
        public class ConsoleMessage
        {
            /// <summary>
            /// Stamps each message with local time (DateTime.Now) when it is constructed, not when
            /// it is read.
            /// </summary>
            public ConsoleMessage()
            {
                MessageDateTime = DateTime.Now;
            }

            public DateTime MessageDateTime { get; set; }
            public MessageType Type { get; set; }
            public string Message { get; set; }
            public string Details { get; set; }
        }

        [Serializable]
        public enum MessageType
        {
            Info,
            Warning,
            Error
        }
    }

    /// <summary>
    /// The two aliases, "ControlEvent" and "Event", map to this one type.
    /// </summary>
    [Serializable]
    [ParametrizedAlias("ControlEvent")]
    [ParametrizedAlias("Event")]
    public class ControlEventMetadata : ParametrizedObject
    {
        public ControlEventMetadata(IDictionary<string, object> parameters) : base(parameters)
        {
        }

        /// <summary>
        /// Starts from an empty parameter dictionary, sets EventType, then adds the actions as
        /// children in the given order. A null actions sequence throws when it is enumerated.
        /// </summary>
        public ControlEventMetadata(string eventType, IEnumerable<ActionMetadata> actions)
            : this(new Dictionary<string, object>())
        {
            EventType = eventType;
            foreach (var a in actions) ChildObjects.Add(a);
        }


        public string EventType
        {
            get { return GetParameter<string>(); }
            set { SetParameter(value); }
        }

        public IEnumerable<ActionMetadata> Actions => GetChildren<ActionMetadata>();

        /// <summary>
        /// Appends to the end, so actions keep the order in which they were added.
        /// </summary>
        public void AddAction(ActionMetadata action)
        {
            ChildObjects.Add(action);
        }
    }
}
