/*
 * Exposes a list of data rows as an IDataReader, so the object can be given to code that reads
 * ADO.NET readers. ReadPosition is a cursor into DataList that Read advances, and GetRawData
 * returns the row under the cursor. The IDataRecord accessors map a column ordinal to a metadata
 * field by its position in the field list and read that field through the object's indexer. Change
 * tracking covers every row in the list.
 */
namespace Prisanix.Core
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;
    using Prisanix.Metadata;
    using Prisanix.Metadata.Fields;

    [Serializable]
    public abstract class ReaderObject : BaseObject, IDataReader, IDataRecord, IDisposable
    {
        /// <summary>
        /// Index of the current row in DataList. -1 means no row is current: before the first Read,
        /// or after the last one.
        /// </summary>
        protected int ReadPosition
        {
            get; set;
        }

        protected IList<KDataRow> DataList
        {
            get;
            set;
        }

        /// <summary>
        /// No single raw row goes to the base, and the object is marked new. A null list becomes an
        /// empty one, so Read simply returns false.
        /// </summary>
        protected ReaderObject(string objectName, string appContext,
            IList<KDataRow> dataList) :
            base(objectName, appContext, null, true)
        {
            DataList = dataList ?? new List<KDataRow>();
            ReadPosition = -1;
        }

        /// <summary>
        /// Ordinal i is the position in the metadata field enumeration. An i at or past the field
        /// count makes First throw InvalidOperationException.
        /// </summary>
        private Field GetFieldByIndex(int i)
        {
            return GetMetadata().Fields.Skip(i).First();
        }

        #region IDataReader, IDataRecord

        #region IDataReader

        /// <summary>
        /// Closing only rewinds the cursor, so the next Read starts again at the first row;
        /// IsClosed still reports false.
        /// </summary>
        void IDataReader.Close()
        {
            ReadPosition = -1;
        }

        int IDataReader.Depth
        {
            get { return 0; }
        }

        DataTable IDataReader.GetSchemaTable()
        {
            return GetMetadata().SchemaTable;
        }

        bool IDataReader.IsClosed
        {
            get { return false; }
        }

        bool IDataReader.NextResult()
        {
            return false;
        }

        /// <summary>
        /// With two rows the cursor moves from -1 to 0, then from 0 to 1, and each call returns
        /// true. The third call finds 1 + 1 &gt;= 2, rewinds to -1 and returns false, so another
        /// Read starts over.
        /// </summary>
        bool IDataReader.Read()
        {
            if (ReadPosition + 1 >= DataList.Count)
            {
                ReadPosition = -1;
                return false;
            }
            ReadPosition++;
            return true;
        }

        /// <summary>
        /// Reports the number of rows held in DataList.
        /// </summary>
        int IDataReader.RecordsAffected
        {
            get { return DataList.Count; }
        }

        void IDisposable.Dispose()
        {
        }

        #endregion IDataReader

        #region IDataRecord

        int IDataRecord.FieldCount
        {
            get { return GetMetadata().Fields.Count(); }
        }

        bool IDataRecord.GetBoolean(int i)
        {
            return (bool)this[GetFieldByIndex(i).FieldName];
        }

        byte IDataRecord.GetByte(int i)
        {
            return Convert.ToByte((int)this[GetFieldByIndex(i).FieldName]);
        }

        long IDataRecord.GetBytes(int i, long fieldOffset, byte[] buffer, int bufferoffset, int length)
        {
            throw new NotImplementedException();
        }

        char IDataRecord.GetChar(int i)
        {
            return Convert.ToChar((int)this[GetFieldByIndex(i).FieldName]);
        }

        long IDataRecord.GetChars(int i, long fieldoffset, char[] buffer, int bufferoffset, int length)
        {
            throw new NotImplementedException();
        }

        IDataReader IDataRecord.GetData(int i)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Uses the full CLR type name from GetFieldType, for example "System.Int32".
        /// </summary>
        string IDataRecord.GetDataTypeName(int i)
        {
            return ((IDataRecord)this).GetFieldType(i).ToString();
        }

        DateTime IDataRecord.GetDateTime(int i)
        {
            return (DateTime)this[GetFieldByIndex(i).FieldName];
        }

        decimal IDataRecord.GetDecimal(int i)
        {
            return (decimal)this[GetFieldByIndex(i).FieldName];
        }

        /// <summary>
        /// The stored value is read as decimal and then converted; GetFloat below works the same
        /// way.
        /// </summary>
        double IDataRecord.GetDouble(int i)
        {
            return Convert.ToDouble((decimal)this[GetFieldByIndex(i).FieldName]);
        }

        /// <summary>
        /// Maps the metadata type id to a CLR type. Document links and Guid give Guid; Domain and
        /// LinkToDictionary give Int32; LinksToDictionaries gives IEnumerable&lt;int&gt;; any id
        /// not listed gives Object.
        /// </summary>
        Type IDataRecord.GetFieldType(int i)
        {
            switch (GetFieldByIndex(i).TypeId)
            {
                case FieldTypeId.LinkToAnyDocument:
                case FieldTypeId.LinkToDocument:
                case FieldTypeId.Guid:
                    {
                        return typeof(Guid);
                    }
                case FieldTypeId.Int64:
                    {
                        return typeof(Int64);
                    }
                case FieldTypeId.Byte:
                    {
                        return typeof(Byte);
                    }
                case FieldTypeId.Int16:
                    {
                        return typeof(Int16);
                    }
                case FieldTypeId.Int32:
                case FieldTypeId.Domain:
                case FieldTypeId.LinkToDictionary:
                    {
                        return typeof(Int32);
                    }
                case FieldTypeId.Decimal:
                    {
                        return typeof(Decimal);
                    }
                case FieldTypeId.DateTime:
                    {
                        return typeof(DateTime);
                    }
                case FieldTypeId.Boolean:
                    {
                        return typeof(Boolean);
                    }
                case FieldTypeId.String:
                    {
                        return typeof(String);
                    }
                case FieldTypeId.Binary:
                    {
                        return typeof(Byte[]);
                    }
                case FieldTypeId.LinksToDictionaries:
                    {
                        return typeof(IEnumerable<int>);
                    }
            }

            return typeof(Object);
        }

        float IDataRecord.GetFloat(int i)
        {
            return Convert.ToSingle((decimal)this[GetFieldByIndex(i).FieldName]);
        }

        Guid IDataRecord.GetGuid(int i)
        {
            return (Guid)this[GetFieldByIndex(i).FieldName];
        }

        Int16 IDataRecord.GetInt16(int i)
        {
            return Convert.ToInt16((int)this[GetFieldByIndex(i).FieldName]);
        }

        Int32 IDataRecord.GetInt32(int i)
        {
            return (int)this[GetFieldByIndex(i).FieldName];
        }

        Int64 IDataRecord.GetInt64(int i)
        {
            // An Int64 column may hold a boxed int or long; both are widened to Int64.
            return Convert.ToInt64(this[GetFieldByIndex(i).FieldName].GetValue());
        }

        /// <summary>
        /// Consumers see database column names here, while the value accessors look fields up by
        /// FieldName.
        /// </summary>
        string IDataRecord.GetName(int i)
        {
            return GetFieldByIndex(i).DbFieldName;
        }

        /// <summary>
        /// Matching is case-sensitive; when no name matches, IndexOutOfRangeException is thrown.
        /// </summary>
        int IDataRecord.GetOrdinal(string name)
        {
            // Counts fields in the same order GetFieldByIndex uses, so an ordinal from here
            // selects the same field there.
            int index = -1;
            foreach (Field field in GetMetadata().Fields)
            {
                index++;
                if (field.DbFieldName == name)
                {
                    return index;
                }
            }
            throw new IndexOutOfRangeException(name);
        }

        string IDataRecord.GetString(int i)
        {
            return (string)this[GetFieldByIndex(i).FieldName];
        }

        object IDataRecord.GetValue(int i)
        {
            return (this[GetFieldByIndex(i).FieldName].GetValue());
        }

        /// <summary>
        /// Copies at most values.Length values but always returns the total field count. With five
        /// fields and an array of three, three values are copied and 5 is returned.
        /// </summary>
        int IDataRecord.GetValues(object[] values)
        {
            int i = 0;
            foreach (Field field in GetMetadata().Fields)
            {
                if (i >= values.Length)
                {
                    break;
                }
                values[i] = this[field.FieldName].GetValue();
                i++;
            }
            return GetMetadata().Fields.Count();
        }

        bool IDataRecord.IsDBNull(int i)
        {
            return this[GetFieldByIndex(i).FieldName].IsNull();
        }

        object IDataRecord.this[string name]
        {
            get { return this[name].GetValue(); }
        }

        object IDataRecord.this[int i]
        {
            get { return this[GetFieldByIndex(i).FieldName].GetValue(); }
        }
    #endregion
    #endregion
        /// <summary>
        /// While a row is current, field access built on GetRawData reads that row; otherwise the
        /// base raw data is used.
        /// </summary>
        public override KDataRow GetRawData()
        {
            if (ReadPosition >= 0)
            {
                return DataList[ReadPosition];
            }
            return base.GetRawData();
        }

        /// <summary>
        /// Commits every row in the list. Unlike the base override, it does not call
        /// RawData.AcceptChanges or clear IsNew.
        /// </summary>
        public override void AcceptChanges()
        {
            foreach (KDataRow row in DataList)
            {
                row.AcceptChanges();
            }
        }

        /// <summary>
        /// True when any row has uncommitted changes; an empty list gives false.
        /// </summary>
        public override bool HaveChanges()
        {
            return DataList.Any(a => a.HaveChanges());
        }
    }
}
