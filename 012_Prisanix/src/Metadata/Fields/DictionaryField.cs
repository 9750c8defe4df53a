/*
 * Metadata for a column that holds an integer key into a named dictionary. A row value can be the
 * raw key or an already loaded DictionaryObject; reads cast raw values to int, and ConvertToObject
 * and ConvertToString resolve keys through the application context's repository. SetValue
 * normalizes string input and skips writes that would not change the stored key.
 */
using System;
using System.Text.Json.Serialization;
using Prisanix.Core;
using Prisanix.Objects;
using Prisanix.Database;

namespace Prisanix.Metadata.Fields
{
    [Serializable]
    public class DictionaryField : Field
    {
        public string DictionaryName { get; private set; }

        /// <summary>
        /// The description is empty and the field is not marked for selection.
        /// </summary>
        public DictionaryField(string dbFieldName, string fieldName, string dictionaryName, string context)
            : base(dbFieldName, fieldName, string.Empty, false, context)
        {
            SetDictData(dictionaryName);
        }

        [JsonConstructor]
        public DictionaryField(string dbFieldName, string fieldName, string description, string dictionaryName, string appContext, bool forSelect)
            : base(dbFieldName, fieldName, description, forSelect, appContext)
        {
            SetDictData(dictionaryName);
        }

        /// <summary>
        /// Both constructors end here, so every instance reports LinkToDictionary with int as its
        /// system type.
        /// </summary>
        private void SetDictData(string dictionaryName)
        {
            TypeId = FieldTypeId.LinkToDictionary;
            SystemType = typeof(int);
            DictionaryName = dictionaryName;
        }
        
        public override Field Copy(string dbFieldName, string fieldName)
        {
            // Контекст берется тот же самый, т.к. это только метаданные.
            return new DictionaryField(dbFieldName, fieldName, string.Empty, DictionaryName, AppContext, ForSelect);
        }
        
        /// <summary>
        /// A DictionaryObject passes through; any other value is converted to int, and key 0 means
        /// no link and returns null without a repository call.
        /// </summary>
        public override BaseObject ConvertToObject(object data)
        {
            switch (data)
            {
                case DictionaryObject dictobj:
                    return dictobj;
                default:
                    {
                        int convdata = ConvertToInt32(data);
                        if (convdata == 0)
                        {
                            return null;
                        }
                        return KApp.GetContext(AppContext).Repository.GetDictionaryItem(DictionaryName, convdata);
                    }
            }
        }

        /// <summary>
        /// Loaded DictionaryObject values are kept as they are so GetValue can return them; other
        /// non-null values become int keys.
        /// </summary>
        protected override object CastValue(object value)
        {
            if (value == null)
            {
                return null;
            }
            if (value is DictionaryObject)
            {
                return value;
            }
            return ConvertToInt32(value);
        }

        /// <summary>
        /// Only positive keys are looked up; null, zero or negative keys, and keys the repository
        /// does not find, give an empty string.
        /// </summary>
        public override string ConvertToString(object data, IFormatProvider provider)
        {
            switch (data)
            {
                case DictionaryObject dictobj:
                    return dictobj.ToString();
                default:
                    if (data != null)
                    {
                        int convdata = ConvertToInt32(data);
                        if (convdata > 0)
                        {
                            DictionaryObject dictobj = KApp.GetContext(AppContext).Repository.GetDictionaryItem(DictionaryName, convdata);
                            if (dictobj == null)
                            {
                                return string.Empty;
                            }
                            else
                            {
                                return dictobj.ToString();
                            }
                        }
                    }

                    return string.Empty;
            }
        }

        /// <summary>
        /// A DictionaryObject is written directly, with no unchanged check.
        /// </summary>
        public override void SetValue(KDataRow data, object value)
        {
            if (value is DictionaryObject)
            {
                base.SetValue(data, value);
                return;
            }

            // Example: "12" becomes 12, while "abc" becomes null and clears the value.
            if (value is string str)
            {
                if (int.TryParse(str, out int key))
                    value = key;
                else
                    value = null;
            }

            // Skips the write when the current key already equals the new one, e.g. stored 12 and
            // incoming "12".
            if (GetValue(data) != null && value != null && GetValue(data).Equals(ConvertToInt32(value)))
            {
                return;
            }
            base.SetValue(data, value);
        }
    }
}
