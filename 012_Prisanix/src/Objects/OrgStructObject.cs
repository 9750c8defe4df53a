/*
 * Typed view over one OrgStruct row held by BaseObject. Code and Name are looked up through field
 * names taken from the metadata, while Parent, IsCurrent and Deleted use fixed column names. The
 * metadata is resolved on first use from the application context named by AppContext and cached,
 * but it is left out of serialization, so it is resolved again after deserialization. Equality and
 * hashing depend on the object name and Code, not on the other column values.
 */
using System;
using Prisanix;
using Prisanix.Metadata;
using Prisanix.Core;

namespace Prisanix.Objects
{
    /// <summary>
    /// Представляет объект в программе по работе со справочником "OrgStruct"
    /// </summary>
    [Serializable]
    public class OrgStructObject : BaseObject
    {
        /// <summary>
        /// Excluded from serialization; GetMetadata refills it on first access after
        /// deserialization.
        /// </summary>
        [NonSerialized]
        private OrgStructMetadata _metadata;

        public OrgStructObject(string objectName, string appContext, KDataRow rawData, bool isNew)
            : base(objectName, appContext, rawData, isNew)
        {
        }

        /// <summary>
        /// Метаданные объекта
        /// </summary>
        public OrgStructMetadata MetaData
        {
            get
            {
                return (OrgStructMetadata)GetMetadata();
            }
        }

        protected override BaseMetadata GetMetadata()
        {
            // Caches the OrgStructs metadata of the context named by AppContext, so later calls
            // skip the lookup.
            return _metadata ?? (_metadata = KApp.GetContext(AppContext).Metadata.OrgStructs);
        }

        /// <summary>
		/// Уникальный код объекта
		/// </summary>
        public Guid Code
        {
            get
            {
                return (Guid)this[MetaData.CodeField.FieldName];
            }
            set
            {
                this[MetaData.CodeField.FieldName] = (Property)value;
            }
        }

        /// <summary>
        /// Название объекта
        /// </summary>
        public string Name
        {
            get
            {
                return (string)this[MetaData.NameField.FieldName];
            }
            set
            {
                this[MetaData.NameField.FieldName] = (Property)value;
            }
        }

        /// <summary>
        /// Родительский элемент
        /// </summary>
        public Guid? Parent
        {
            get
            {
                // ToNullableGuid turns a null column into null instead of failing a cast.
                return ToNullableGuid("Parent");
            }
            set
            {
                // Assigning null writes a null Property, which clears the parent link.
                this["Parent"] = value.HasValue ? (Property)value.GetValueOrDefault() : null;
            }
        }

        /// <summary>
        /// Структурная единица является текущей
        /// </summary>
        public bool IsCurrent
        {
            get
            {
                // A null column reads as false, so rows without a value count as not current.
                return this["IsCurrent"].IsNull() ? false : (bool)this["IsCurrent"];
            }
            set
            {
                this["IsCurrent"] = (Property)value;
            }
        }

        /// <summary>
        /// Помечен на удаление
        /// </summary>
        public bool Deleted
        {
            get
            {
                // A null column reads as false, so rows without a value count as not deleted.
                return this["Deleted"].IsNull() ? false : (bool)this["Deleted"];
            }
            set
            {
                this["Deleted"] = (Property)value;
            }
        }
        #region Автодополнения

        public override string ToString()
        {
            return Name;
        }

        public override int GetHashCode()
        {
            // Hashes by Code only, matching Equals, which also requires equal Codes.
            return Code.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            OrgStructObject other = obj as OrgStructObject;
            // Two objects are equal when both are OrgStructObject with the same object name and
            // the same Code, even if their other values differ.
            return other != null && other.MetaData.ObjectName == MetaData.ObjectName && other.Code == Code;
        }

        public OrgStructObject Clone()
        {
            // The clone gets the row produced by KDataRow.Clone and keeps IsNew. It starts with an
            // empty metadata cache of its own.
            return new OrgStructObject(MetaData.ObjectName, AppContext, (KDataRow)GetRawData().Clone(), IsNew);
        }

		#endregion
    }
}
