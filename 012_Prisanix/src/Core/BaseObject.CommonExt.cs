/*
 * Base for objects whose fields are described by the metadata each subclass returns from
 * GetMetadata. The constructor stores the object name and the new flag, and hands the context and
 * data row to the base class. Change tracking goes through RawData. A lookup by any field name
 * first finds the field in metadata and then returns the property built for it.
 */
using Prisanix.Metadata;
using Prisanix.Metadata.Fields;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Prisanix.Core
{
    [System.Serializable]
    public abstract class BaseObject : ContextualPropertyObject
    {
        protected abstract BaseMetadata GetMetadata();

        /// <summary>
        /// A null objectName throws ArgumentNullException; appContext and rawData are not checked
        /// here.
        /// </summary>
        protected BaseObject(string objectName, string appContext,
            KDataRow rawData, bool isNew) : base(appContext, rawData)
        {
            #region Validator

            if (objectName == null)
            {
                throw new ArgumentNullException();
            }

            #endregion Validator

            ObjectName = objectName;
            IsNew = isNew;
        }

        public bool IsNew { get; protected set; }

        public string ObjectName { get; protected set; }

        /// <summary>
        /// The parameter "ObjectName" is answered here; every other name goes to the base class.
        /// </summary>
        protected override object OnGetParamValue(string param)
        {
            if (param == "ObjectName")
            {
                return ObjectName;
            }
            return base.OnGetParamValue(param);
        }

        public virtual bool HaveChanges()
        {
            return RawData.HaveChanges();
        }

        /// <summary>
        /// Once the row has committed its changes the object counts as stored, so IsNew becomes
        /// false.
        /// </summary>
        public virtual void AcceptChanges()
        {
            RawData.AcceptChanges();
            IsNew = false;
        }

        protected override IEnumerable<Field> GetFields()
        {
            return GetMetadata().Fields;
        }

        /// <summary>
        /// CreateProperties runs first so that Properties is filled before the search. Returns null
        /// when metadata knows no such name, otherwise the property whose Field equals the metadata
        /// field.
        /// </summary>
        protected override Property GetPropertyByAllNamesWithoutException(string name)
        {
            CreateProperties();

            Field? field = GetMetadata().GetFieldByAllNames(name);
            if (field == null)
            {
                return null;
            }
            return Properties.FirstOrDefault(p => object.Equals(p.Field, field));
        }

        /// <summary>
        /// Returns null when the field value is null, otherwise the cast value; the Int32 and
        /// DateTime helpers below follow the same pattern.
        /// </summary>
        protected Guid? ToNullableGuid(string field)
        {
            return this[field].IsNull() ? new Guid?() : (Guid)this[field];
        }

        protected Int32? ToNullableInt32(string field)
        {
            return this[field].IsNull() ? new Int32?() : (Int32)this[field];
        }

        protected DateTime? ToNullableDateTime(string field)
        {
            return this[field].IsNull() ? new DateTime?() : (DateTime)this[field];
        }
    }
}
