/*
 * Describes a dictionary-list control as named parameters, read and written through GetParameter
 * and SetParameter, plus typed child collections for fields, filter fields, tool items and
 * details. OnLoad fills in defaults for the data-source and current-name parameters after base
 * loading, so values read after load carry those defaults unless they were already set.
 */
namespace Prisanix.UI
{
    [System.Serializable]
    public class DictionaryListControl : ControlMetadata
    {
        protected override void OnLoad()
        {
            // Defaults are applied after base.OnLoad, so only values that are still empty at that
            // point are replaced.
            base.OnLoad();
            // The System service and method defaults are applied as a pair, only when both are
            // null or empty; if just one is set, the other stays empty instead of being mixed with
            // the System default.
            if (string.IsNullOrEmpty(ServiceName) && string.IsNullOrEmpty(MethodName)) 
            {
                ServiceName = "System";
                MethodName = "GetDictionaryListData";
            }
            if (string.IsNullOrEmpty(CurrentName))
            {
                CurrentName = "Current";
            }
        }

        public string DictionaryName
        {
            // Each property maps to a parameter key equal to its own name; SetParameter takes the
            // value first and the key second.
            get { return this.GetParameter<string>("DictionaryName"); }
            set { SetParameter(value, "DictionaryName"); }
        }

        public string ServiceName
        {
            get { return this.GetParameter<string>("ServiceName"); }
            set { SetParameter(value, "ServiceName"); }
        }

        public string MethodName
        {
            get { return this.GetParameter<string>("MethodName"); }
            set { SetParameter(value, "MethodName"); }
        }

        public string SearchServiceName 
        {
            get { return this.GetParameter<string>("SearchServiceName"); }
            set { SetParameter(value, "SearchServiceName"); }
        }

        public string SearchMethodName
        {
            get { return this.GetParameter<string>("SearchMethodName"); }
            set { SetParameter(value, "SearchMethodName"); }
        }

        public string CurrentName
        {
            get { return this.GetParameter<string>("CurrentName"); }
            set { SetParameter(value, "CurrentName"); }
        }

        public bool ShowTree
        {
            // ShowTree, OpenModal and InitSortAsc get no default in OnLoad, unlike the service,
            // method and current name.
            get { return this.GetParameter<bool>("ShowTree"); }
            set { SetParameter(value, "ShowTree"); }
        }

        public bool OpenModal
        {
            get { return this.GetParameter<bool>("OpenModal"); }
            set { SetParameter(value, "OpenModal"); }
        }

        public string InitSortField
        {
            get { return this.GetParameter<string>("InitSortField"); }
            set { SetParameter(value, "InitSortField"); }
        }

        public bool InitSortAsc
        {
            get { return this.GetParameter<bool>("InitSortAsc"); }
            set { SetParameter(value, "InitSortAsc"); }
        }

        public System.Collections.Generic.IEnumerable<DictionaryListField> Fields
        {
            // Each access calls GetChildren again with a type filter; these collections have no
            // setters here.
            get { return this.GetChildren<DictionaryListField>(); }
        }

        public System.Collections.Generic.IEnumerable<DictionaryListFilterField> Filter
        {
            get { return this.GetChildren<DictionaryListFilterField>(); }
        }

        public System.Collections.Generic.IEnumerable<ToolItemMetadata> ToolItems
        {
            get { return this.GetChildren<ToolItemMetadata>(); }
        }

        public System.Collections.Generic.IEnumerable<DictionaryListDetails> Details
        {
            get { return this.GetChildren<DictionaryListDetails>(); }
        }
    }
}
