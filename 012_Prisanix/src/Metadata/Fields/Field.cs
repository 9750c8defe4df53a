/*
 * Base metadata for one column of a row: it maps a logical field name to a database column in
 * KDataRow, reads values through a CastValue hook that turns DBNull into null, and offers
 * conversions that subclasses override per data type. Subclasses set TypeId and SystemType in
 * their constructors and usually override SetValue to normalize input and skip unchanged writes.
 * Tags attach named integer flags, and the JsonDerivedType list drives polymorphic
 * System.Text.Json serialization with the class name as discriminator.
 */
using Prisanix.Core;
using System;
using System.Text.Json.Serialization;
using System.Collections.Generic;
using System.Linq;
using Prisanix.Database;

namespace Prisanix.Metadata.Fields
{
    [Serializable]
    public class FieldTag
    {
        public FieldTag() { }
        public string Name { get; set; }
        public int IntValue { get; set; }
    }

    /// <summary>
    /// Each subclass must be listed here to serialize and deserialize through a Field-typed
    /// reference; polymorphic serialization fails for an unlisted subclass.
    /// </summary>
    [Serializable]
    [JsonDerivedType(typeof(BinaryField),nameof(BinaryField))]
    [JsonDerivedType(typeof(BooleanField), nameof(BooleanField))]
    [JsonDerivedType(typeof(ByteField), nameof(ByteField))]
    [JsonDerivedType(typeof(DateTimeField), nameof(DateTimeField))]
    [JsonDerivedType(typeof(DecimalField), nameof(DecimalField))]
    [JsonDerivedType(typeof(DictionariesLinksField), nameof(DictionariesLinksField))]
    [JsonDerivedType(typeof(DictionaryField), nameof(DictionaryField))]
    [JsonDerivedType(typeof(DocumentField), nameof(DocumentField))]
    [JsonDerivedType(typeof(DomainField), nameof(DomainField))]
    [JsonDerivedType(typeof(GuidField), nameof(GuidField))]
    [JsonDerivedType(typeof(IntField), nameof(IntField))]
    [JsonDerivedType(typeof(LongField), nameof(LongField))]
    [JsonDerivedType(typeof(ObjectField), nameof(ObjectField))]
    [JsonDerivedType(typeof(ServiceField), nameof(ServiceField))]
    [JsonDerivedType(typeof(SmallIntField), nameof(SmallIntField))]
    [JsonDerivedType(typeof(StringField), nameof(StringField))]
    [JsonDerivedType(typeof(UserField), nameof(UserField))]
    public abstract class Field
    {
        /// <summary>
        /// Cached resolved type, excluded from both serializers; only its full name is persisted.
        /// </summary>
        [NonSerialized]
        [JsonIgnore]
        private Type _systemType;
        [JsonIgnore]
        public Type SystemType
        {
            get
            {
                // Resolves lazily from the stored name and returns object when there is no name.
                // The name has no assembly part, so Type.GetType finds core library types such as
                // System.Guid; a failed lookup returns null and is retried on the next read.
                return _systemType ?? (_systemTypeName == null ? typeof(object) : (_systemType = Type.GetType(_systemTypeName)));
            }
            protected set
            {
                // The value must not be null, because its FullName is read.
                if (_systemType != value)
                {
                    _systemType = value;
                    _systemTypeName = value.FullName;
                }
            }
        }
        private string _systemTypeName;

        public static readonly string PrimaryKeyTagName = "PrimaryKey";
        public IEnumerable<FieldTag> Tags { get; set; }
        public string AppContext { get; protected set; }
        public bool SystemDefined { get; set; }
        public bool IsObsolete { get; set; }
        public bool AllowNull { get; set; }
        public bool ForSelect { get; private set; }
        public string OnAddScript { get; set; }
        public string DbFieldName { get; private set; }
        public string FieldName { get; private set; }
        public string LocalName { get; set; }
        [JsonIgnore]
        public string NoSpaceFieldName { get; private set; }
        public string Description { get; private set; }
        public FieldTypeId TypeId { get; protected set; }

        /// <summary>
        /// AllowNull starts as true. NoSpaceFieldName replaces spaces with underscores, e.g. "Doc
        /// Date" becomes "Doc_Date"; a null fieldName throws here.
        /// </summary>
        protected Field(string dbFieldName, string fieldName, string description, bool forSelect, string appContext = null)
        {
            AppContext = appContext;
            Description = description ?? string.Empty;
            ForSelect = forSelect;
            DbFieldName = dbFieldName;
            FieldName = fieldName;
            NoSpaceFieldName = fieldName.Replace(" ", "_");
            AllowNull = true;
        }

        public Field AddTag(string name, int value = 0)
        {
            // FieldTag does not override Equals, so Union compares by reference and adding the
            // same name twice keeps both entries, after which lookups use the first. Returns this
            // so calls can be chained.
            Tags = (Tags ?? new List<FieldTag>()).Union(new[] { new FieldTag { Name = name, IntValue = value } }).ToList();
            return this;
        }
        public bool HasTag(string name)
        {
            return Tags?.Any(t => t.Name == name) ?? false;
        }
        public int GetTagIntValue(string name)
        {
            return Tags?.FirstOrDefault(t => t.Name == name)?.IntValue ?? 0;
        }
        /// <summary>
        /// Shallow copy: Tags and other references are shared with the original. Only a field that
        /// already had a context is rebound to the given one.
        /// </summary>
        public Field Clone(KAppContext context)
        {
            Field fld = (Field)MemberwiseClone();
            if (fld.AppContext != null)
            {
                fld.AppContext = context.Name;
            }
            return fld;
        }

        public virtual void SetValue(KDataRow data, object value)
        {
            data[DbFieldName] = value;
        }

        /// <summary>
        /// Applies the same DBNull-to-null and CastValue path as GetValue to the row's original
        /// value.
        /// </summary>
        public virtual object GetOldValue(KDataRow data)
        {
            object value = data.GetOldValue(DbFieldName);
            return CastValue(value == DBNull.Value ? null : value);
        }

        public virtual object GetValue(KDataRow data)
        {
            // A null row reads as null before casting.
            object value = data?[DbFieldName];
            return CastValue(value == DBNull.Value ? null : value);
        }

        /// <summary>
        /// Override point for typed reads; the base returns the value unchanged.
        /// </summary>
        protected virtual object CastValue(object value)
        {
            return value;
        }

        public abstract Field Copy(string dbFieldName, string fieldName);

        /// <summary>
        /// The base default clears the value; numeric subclasses write 0 instead.
        /// </summary>
        public virtual void SetDefault(KDataRow data)
        {
            SetValue(data, null);
        }

        public virtual int ConvertToInt16(object data)
        {
            return DataConverter.ToInt16(data);
        }

        public virtual int ConvertToInt32(object data)
        {
            return DataConverter.ToInt32(data);
        }

        public virtual long ConvertToInt64(object data)
        {
            return DataConverter.ToInt64(data);
        }

        public virtual decimal ConvertToDecimal(object data)
        {
            return DataConverter.ToDecimal(data);
        }

        public virtual DateTime ConvertToDateTime(object data)
        {
            return DataConverter.ToDateTime(data);
        }

        public virtual bool ConvertToBoolean(object data)
        {
            return DataConverter.ToBoolean(data);
        }

        public virtual string ConvertToString(object data, IFormatProvider provider)
        {
            return DataConverter.ToString(data, string.Empty);
        }

        public virtual byte[] ConvertToBytes(object data)
        {
            return null;
        }

        /// <summary>
        /// Only link fields such as the dictionary, document and user fields override this.
        /// </summary>
        public virtual BaseObject ConvertToObject(object data)
        {
            throw new PrisanixException($"Field '{FieldName}' is not link to object.");
        }

        public virtual Guid ConvertToGuid(object data)
        {
            return DataConverter.ToGuid(data);
        }

        /// <summary>
        /// Matches any of the three name forms, so callers may pass the display name, the column
        /// name or the underscore form.
        /// </summary>
        public bool LikeIs(string fieldName)
        {
            return FieldName == fieldName || DbFieldName == fieldName || NoSpaceFieldName == fieldName;
        }

        /// <summary>
        /// Fields are equal only when they have the same runtime type and the same field and column
        /// names; GetHashCode uses the same two names.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (this == obj)
            {
                return true;
            }
            var field = obj as Field;
            return field != null && field.GetType() == GetType() && field.FieldName == FieldName && field.DbFieldName == DbFieldName;
        }

        public override int GetHashCode()
        {
            return FieldName.GetHashCode() + DbFieldName.GetHashCode();
        }

        /// <summary>
        /// Two nulls are equal and one null is not; otherwise the first value's Equals decides, and
        /// numeric subclasses add a conversion-based fallback.
        /// </summary>
        public virtual bool DataAreEqual(object data1, object data2)
        {
            return data1 == null && data2 != null ? false :
                data1 != null && data2 == null ? false :
                data1 == null ? true : data1.Equals(data2);
        }
    }
}
