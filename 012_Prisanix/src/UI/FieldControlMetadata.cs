/*
 * Describes a labelled data field control typed by FieldTypeId. It carries a string value, a
 * control name, dictionary and domain names, and a maximum length. On load it supplies margin "3",
 * height 22 and label width 115 for any of these the definition omitted, then hands over to the
 * base loader. Type and the string parameters get no defaults.
 */
using Prisanix.Core;
using Prisanix.Metadata.Fields;
using Prisanix.UI;
using System;

namespace Prisanix.UI
{
    [Serializable]
    [ParametrizedAlias("FieldControl")]
    public class FieldControlMetadata : ControlMetadata
    {
        protected override void OnLoad()
        {
            if (!ParametrizedObjectHelper.HaveParam(this, p => Margin))
                Margin = "3";
            if (!ParametrizedObjectHelper.HaveParam(this, p => Height))
                Height = 22;
            // Worked case: a definition with only Height 30 ends with margin "3", height 30 and
            // label width 115.
            if (!ParametrizedObjectHelper.HaveParam(this, p => LabelWidth))
                LabelWidth = 115;
            base.OnLoad();
        }

        public FieldTypeId Type
        {
            get { return GetParameter<FieldTypeId>("Type"); }
            set { SetParameter(value, "Type"); }
        }

        public int LabelWidth
        {
            get { return GetParameter<int>("LabelWidth"); }
            set { SetParameter(value, "LabelWidth"); }
        }

        public string Value
        {
            get { return GetParameter<string>("Value"); }
            set { SetParameter(value, "Value"); }
        }

        public string Control
        {
            get { return GetParameter<string>("Control"); }
            set { SetParameter(value, "Control"); }
        }

        public string DictionaryName
        {
            get { return GetParameter<string>("DictionaryName"); }
            set { SetParameter(value, "DictionaryName"); }
        }

        public string DomainName
        {
            get { return GetParameter<string>("DomainName"); }
            set { SetParameter(value, "DomainName"); }
        }

        /// <summary>
        /// Separate from TextBoxMetadata.MaxLength; the two classes only share the parameter name.
        /// </summary>
        public int MaxLength
        {
            get { return GetParameter<int>("MaxLength"); }
            set { SetParameter(value, "MaxLength"); }
        }
    }
}
