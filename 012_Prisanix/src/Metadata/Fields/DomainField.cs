/*
 * Metadata for an int column whose values are codes defined by a named domain in the application
 * metadata. Codes are looked up among the domain's values to pick a default and to render
 * localized names. The application context is assigned after the base constructor rather than
 * passed to it.
 */
using System;
using System.Linq;
using System.Text.Json.Serialization;
using Prisanix.Core;
using Prisanix.Localization;

namespace Prisanix.Metadata.Fields
{
    [Serializable]
    public class DomainField : Field
    {
        public string DomainName { get; private set; }

        /// <summary>
        /// The base call passes no context; SetDomainData assigns it.
        /// </summary>
        public DomainField(string dbFieldName, string fieldName, string domainName, string context)
            : base(dbFieldName, fieldName, string.Empty, false)
        {
            SetDomainData(domainName, context);
        }

        [JsonConstructor]
        public DomainField(string dbFieldName, string fieldName, string description, string domainName, string appContext, bool forSelect)
            : base(dbFieldName, fieldName, description, forSelect)
        {
            SetDomainData(domainName, appContext);
        }

        private void SetDomainData(string domainName, string context)
        {
            TypeId = FieldTypeId.Domain;
            SystemType = typeof(int);
            DomainName = domainName;
            AppContext = context;
        }

        public override Field Copy(string dbFieldName, string fieldName)
        {
            // Контекст берется тот же самый, т.к. это только метаданные.
            return new DomainField(dbFieldName, fieldName, string.Empty, DomainName, AppContext, ForSelect);
        }

        /// <summary>
        /// Uses the first domain value flagged IsDefault; if the domain or such a value is missing,
        /// the row is left untouched rather than set to null as the base does.
        /// </summary>
        public override void SetDefault(KDataRow data)
        {
            var domain = KApp.GetContext(AppContext).Metadata.Domains.FirstOrDefault(d => d.ObjectName == DomainName);
            var defDomainValue = domain?.Values.FirstOrDefault(v => v.IsDefault);
            if (defDomainValue != null)
            {
                SetValue(data, defDomainValue.Code);
            }
        }

        public override void SetValue(KDataRow data, object value)
        {
            // This unchanged check converts the incoming value as given with ConvertToInt32; the
            // string parsing below affects only what gets written.
            if (GetValue(data) != null && value != null && GetValue(data).Equals(ConvertToInt32(value)))
            {
                return;
            }

            // A string that does not parse becomes null and clears the value.
            if (value is string str)
            {
                if (int.TryParse(str, out int code))
                    value = code;
                else
                    value = null;
            }

            base.SetValue(data, value);
        }

        protected override object CastValue(object value)
        {
            if (value == null)
            {
                return null;
            }
            return ConvertToInt32(value);
        }

        /// <summary>
        /// Example: code 3 present in the domain returns its localized name, code 3 absent returns
        /// "3", and null returns an empty string.
        /// </summary>
        public override string ConvertToString(object data, IFormatProvider provider)
        {
            if (data != null)
            {
                int code = ConvertToInt32(data);
                DomainMetadata domain = KApp.GetContext(AppContext).Metadata.Domains
                                                .FirstOrDefault(d => d.ObjectName == DomainName);
                DomainValue domainValue = domain?.Values.FirstOrDefault(v => v.Code == code);
                if (domainValue != null)
                {
                    // Print localization is requested only when the provider is a
                    // LocalizationFormatProvider with UsePrintLocalization set; any other provider
                    // gets the normal localization.
                    if (provider is LocalizationFormatProvider fpr && fpr.UsePrintLocalization)
                    {
                        return KApp.GetContext(AppContext).Localization.GetLocalString(domainValue.Name, fpr.UsePrintLocalization);
                    }
                    return KApp.GetContext(AppContext).Localization.GetLocalString(domainValue.Name, false);
                }
                return code.ToString();
            }
            return string.Empty;
        }

        /// <summary>
        /// Falls back to comparing int conversions, so the same code boxed as different numeric
        /// types counts as equal.
        /// </summary>
        public override bool DataAreEqual(object data1, object data2)
        {
            return base.DataAreEqual(data1, data2) || ConvertToInt32(data1) == ConvertToInt32(data2);
        }
    }
}
