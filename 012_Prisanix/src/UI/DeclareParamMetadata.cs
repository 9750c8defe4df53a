/*
 * Declares a named parameter rather than a visible control, so it derives from ParametrizedObject
 * and gets none of the control settings. Each declaration carries a FieldTypeId type, an integer
 * scale, an ObjectName, and Value, FromLocalization and FromConstant strings. Nothing here sets a
 * rule for which of these three strings applies.
 */
using Prisanix.Core;
using Prisanix.Metadata.Fields;
using Prisanix.UI;
using System;

namespace Prisanix.UI
{
    [Serializable]
    [ParametrizedAlias("DeclareParam")]
    public class DeclareParamMetadata : ParametrizedObject
    {
        public string Name
        {
            get { return GetParameter<string>("Name"); }
            set { SetParameter(value, "Name"); }
        }

        public int Scale
        {
            get { return GetParameter<int>("Scale"); }
            set { SetParameter(value, "Scale"); }
        }

        /// <summary>
        /// Type is stored as FieldTypeId, the same type FieldControlMetadata uses for its own Type
        /// parameter.
        /// </summary>
        public FieldTypeId Type
        {
            get { return GetParameter<FieldTypeId>("Type"); }
            set { SetParameter(value, "Type"); }
        }

        public string ObjectName
        {
            get { return GetParameter<string>("ObjectName"); }
            set { SetParameter(value, "ObjectName"); }
        }

        public string Value
        {
            get { return GetParameter<string>("Value"); }
            set { SetParameter(value, "Value"); }
        }

        public string FromLocalization
        {
            get { return GetParameter<string>("FromLocalization"); }
            set { SetParameter(value, "FromLocalization"); }
        }

        public string FromConstant
        {
            get { return GetParameter<string>("FromConstant"); }
            set { SetParameter(value, "FromConstant"); }
        }
    }
}
