/*
 * Adapters that let the grid read, edit, sort and delete rows behind the BaseDataSource members,
 * addressing each cell by row position and field name. The six sources are a DataView, a document
 * table, the fields of one object, an IList, a query result and a list of KDataRow. Most cell
 * reads, writes and deletes check the position and return null or false when it is out of range.
 * The document-table and query-result adapters share a single cursor that every call repositions,
 * so a row object they return reflects whatever position was set last. StubDataSource has no rows
 * and ignores every call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Prisanix.Core;
using Prisanix.Database;
using Prisanix.Devices;
using Prisanix.Metadata;
using Prisanix.Metadata.Fields;
using Prisanix.Objects;
using Prisanix.Query;
using Prisanix.UI.WinForms.Controls.Localization;

namespace Prisanix.UI.WinForms.GridView.DataSources
{
    /// <summary>
    /// Wraps a DataView; DBNull becomes null on reads and null becomes DBNull on writes, so the
    /// grid sees null for missing values.
    /// </summary>
    internal class DataViewDataSource : BaseDataSource
    {
        public DataViewDataSource(object readDataSource) : base(readDataSource)
        {
        }

        public new DataView DataView { get { return (DataView)RealDataSource; } }

        protected override int GetRawCount()
        {
            return DataView.Count;
        }

        public override object GetRawData(int position, string fieldName)
        {
            if (0 <= position && position < DataView.Count)
            {
                return DataView[position][fieldName] == DBNull.Value ? null : DataView[position][fieldName];
            }
            return null;
        }

        /// <summary>
        /// No range check here, unlike the cell accessors.
        /// </summary>
        public override object GetRawRow(int position)
        {
            return DataView[position];
        }

        /// <summary>
        /// Returns the edited DataRowView; when the position is out of range, nothing is written
        /// and null comes back.
        /// </summary>
        public override object SetRawData(int position, string fieldName, object data)
        {
            if (0 <= position && position < DataView.Count)
            {
                DataRowView row = DataView[position];
                row[fieldName] = data ?? DBNull.Value;
                return row;
            }
            return null;
        }

        /// <summary>
        /// Sorting is delegated to the DataView's Sort expression, which replaces any earlier one:
        /// field "Amount" with asc false becomes "Amount DESC", and ascending uses the bare name.
        /// </summary>
        protected override void SortBy(string fieldName, bool asc)
        {
            DataView.Sort = fieldName + (asc ? string.Empty : " DESC");
        }

        public override bool RawDelete(int position)
        {
            if (0 <= position && position < DataView.Count)
            {
                DataView.Delete(position);
                return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Wraps a document table through one iterator created in the constructor and reused by every
    /// call. Each access moves its Position, so the object returned by GetRawRow or SetRawData is
    /// that same iterator and shows whichever row was positioned last.
    /// </summary>
    internal class DocTableDataSource : BaseDataSource
    {
        private readonly DocumentTableIterator _iterator;

        public DocTableDataSource(object readDataSource) : base(readDataSource)
        {
            _iterator = DocTable.CreateIterator();
        }

        public new DocumentTableObject DocTable { get { return (DocumentTableObject)RealDataSource; } }

        protected override int GetRawCount()
        {
            return DocTable.Count;
        }

        public override object GetRawData(int position, string fieldName)
        {
            if (0 <= position && position < DocTable.Count)
            {
                _iterator.Position = position;
                return _iterator[fieldName].GetValue();
            }
            return null;
        }

        public override object GetRawRow(int position)
        {
            _iterator.Position = position;
            return _iterator;
        }

        /// <summary>
        /// When the position is out of range, nothing is written, but the shared iterator is still
        /// returned at its previous position.
        /// </summary>
        public override object SetRawData(int position, string fieldName, object data)
        {
            if (0 <= position && position < DocTable.Count)
            {
                _iterator.Position = position;
                _iterator[fieldName].SetValue(data);
            }
            return _iterator;
        }

        /// <summary>
        /// Sorts by rewriting the table's contents: it reads every row, sorts copies, then writes
        /// the values back row by row. The table is left untouched when the column's field is found
        /// neither among the metadata fields nor among the virtual fields.
        /// </summary>
        public override void SortBy(BaseColumn column, bool asc)
        {
            var field = DocTable.MetaData.Fields.FirstOrDefault(f => f.LikeIs(column.FieldName));
            if (field == null)
            {
                field = DocTable.GetVirtualFields().FirstOrDefault(f => f.LikeIs(column.FieldName));
                if (field == null)
                    return;
            }

            // Each row is cloned so the write-back below, which changes rows through the iterator,
            // cannot alter the copies still serving as the sorted source.
            var rows = new List<KDataRow>();
            var fieldName = field.DbFieldName;
            _iterator.ToBegin();
            while (_iterator.Read())
            {
                var rowData = ((IDataContainer)_iterator).GetRawData();
                rows.Add((KDataRow)rowData.Clone());
            }

            // The comparer picks its mode from the field type. Decimal and int fields, or any
            // DecimalColumn, compare as decimals, so 2 sorts before 10. Dates compare as DateTime,
            // and dictionary and domain fields compare by their display text in the current
            // culture. Everything else compares the raw values' ToString text, where "10" sorts
            // before "2". Descending order swaps the arguments.
            rows.Sort((one, two) =>
            {
                if (_iterator[fieldName].Field is DecimalField || _iterator[fieldName].Field is IntField || column is DecimalColumn)
                {
                    var d1 = DataConverter.ToDecimal(one[fieldName]);
                    var d2 = DataConverter.ToDecimal(two[fieldName]);
                    return asc ? decimal.Compare(d1, d2) : decimal.Compare(d2, d1);
                }
                if (_iterator[fieldName].Field is DateTimeField)
                {
                    var d1 = DataConverter.ToDateTime(one[fieldName]);
                    var d2 = DataConverter.ToDateTime(two[fieldName]);
                    return asc ? DateTime.Compare(d1, d2) : DateTime.Compare(d2, d1);
                }
                if (_iterator[fieldName].Field is DictionaryField || _iterator[fieldName].Field is DomainField)
                {
                    var s1 = _iterator[fieldName].Field.ConvertToString(_iterator[fieldName].Field.GetValue(one), CultureInfo.CurrentCulture);
                    var s2 = _iterator[fieldName].Field.ConvertToString(_iterator[fieldName].Field.GetValue(two), CultureInfo.CurrentCulture);
                    return asc ? string.Compare(s1, s2, false, CultureInfo.CurrentCulture) : string.Compare(s2, s1, false, CultureInfo.CurrentCulture);
                }
                else
                {
                    var s1 = one[fieldName].ToString();
                    var s2 = two[fieldName].ToString();
                    return asc ? string.Compare(s1, s2, false, CultureInfo.CurrentCulture) : string.Compare(s2, s1, false, CultureInfo.CurrentCulture);
                }
            });

            // The table's number and owner fields are left out of the write-back, so they stay
            // with their positions while all other stored and virtual field values move.
            var sortedFields = DocTable.MetaData.Fields.Where(f => !f.LikeIs(DocTable.MetaData.DocTableNumberField) && !f.LikeIs(DocTable.MetaData.DocTableOwnerField)).Union(DocTable.GetVirtualFields()).ToList();
            // Positions run from 0 to rows.Count - 1, covering every row read above, so each row
            // is overwritten once.
            for (var i = 0; i < rows.Count; ++i)
            {
                _iterator.Position = i;
                foreach (var sortedField in sortedFields)
                {
                    _iterator[sortedField.DbFieldName].SetValue(rows[i][sortedField.DbFieldName]);
                }
            }
        }

        /// <summary>
        /// Returns the dictionary name when the column's field references a dictionary, otherwise
        /// null.
        /// </summary>
        public override string TryGetObjectName(string fieldName)
        {
            var field = DocTable[fieldName].Field as DictionaryField;
            if (field != null)
            {
                return field.DictionaryName;
            }
            return null;
        }
    }

    /// <summary>
    /// Shows one object as a two-column list: each grid row is one of the object's fields, with a
    /// "Field" column holding its caption and a "Value" column holding its value. Which fields
    /// appear depends on the object kind and the current user's read rights.
    /// </summary>
    internal class PrisanixObjectDataSource : BaseDataSource
    {
        private readonly List<Field> _fields = new List<Field>();
        private readonly List<Field> _readOnlyFields;

        public PrisanixObjectDataSource(object readDataSource) : base(readDataSource)
        {
            if (readDataSource != null)
            {
                // For constants: every field the current user may read that has either a field
                // name or a local name.
                if (readDataSource is ConstantsObject)
                {
                    _fields = KApp.Context.Metadata.Constants.GetReadableFields(KApp.Context.Users.CurrentUser).Where(f => !string.IsNullOrEmpty(f.FieldName) || !string.IsNullOrEmpty(f.LocalName)).ToList();
                    _readOnlyFields = KApp.Context.Metadata.Constants.GetReadOnlyFields(KApp.Context.Users.CurrentUser).ToList();
                }

                var dictionary = readDataSource as DictionaryObject;
                if (dictionary != null)
                {
                    var metaData = dictionary.MetaData;
                    _readOnlyFields = metaData.GetReadOnlyFields(KApp.Context.Users.CurrentUser).ToList();
                    // For dictionaries: readable fields minus the deleted, owner, group-flag,
                    // last-update and code fields; the name field stays only when it is a string
                    // field with MaxLength above 1.
                    _fields = metaData.GetReadableFields(KApp.Context.Users.CurrentUser)
                        .Where(f => !f.LikeIs(DictionaryMetadata.DeletedFieldName) && !f.LikeIs(DictionaryMetadata.OwnerFieldName) && !f.LikeIs(DictionaryMetadata.IsGroupFieldName))
                        .Where(f => !f.LikeIs(metaData.LastUpdateField) && !f.LikeIs(DictionaryMetadata.CodeFieldName))
                        .Where(f => !f.LikeIs(DictionaryMetadata.NameFieldName) || (f as StringField)?.MaxLength > 1)
                        .ToList();

                    // A group object drops fields meant only for elements, and an element drops
                    // fields meant only for groups.
                    _fields = dictionary.IsGroup
                        ? _fields.Where(f => !metaData.OnlyElementFields.Any(ef => Equals(ef, f))).ToList()
                        : _fields.Where(f => !metaData.OnlyGroupFields.Any(gf => Equals(gf, f))).ToList();
                    // Parent fields are removed by numbered name: with CountOfLevels 2,
                    // ParentFieldName + "1" and ParentFieldName + "2" are filtered out.
                    for (int i = 1; i <= metaData.CountOfLevels; i++)
                    {
                        _fields = _fields.Where(f => !f.LikeIs(DictionaryMetadata.ParentFieldName + i)).ToList();
                    }
                    // For objects that are neither constants nor dictionaries, and for a null
                    // source, the branches leave _readOnlyFields null, and for the former _fields
                    // stays empty.
                    return;
                }
            }
            else
            {
                _fields = new List<Field>();
            }
        }

        public new BaseObject Object { get { return (BaseObject)RealDataSource; } }

        protected override int GetRawCount()
        {
            return _fields.Count;
        }

        /// <summary>
        /// Position selects a field by index into the filtered list; past the end the result is
        /// null, and a column name other than "Field" or "Value" also gives null. The caption falls
        /// back to FieldName when localization returns null.
        /// </summary>
        public override object GetRawData(int position, string fieldName)
        {
            Field field = _fields.Skip(position).FirstOrDefault();
            if (field != null)
            {
                switch (fieldName)
                {
                    case "Field":
                        return LocalHelper.LocalizeText(field.LocalName) ?? field.FieldName;
                    case "Value":
                        return Object[field.FieldName].GetValue();
                }
            }
            return null;
        }

        /// <summary>
        /// Every position maps to the same object, since its rows are that object's fields.
        /// </summary>
        public override object GetRawRow(int position)
        {
            return Object;
        }

        /// <summary>
        /// Only the "Value" column is writable, and only for fields outside the read-only list;
        /// edits to "Field" are ignored. The object is returned in every case.
        /// </summary>
        public override object SetRawData(int position, string fieldName, object data)
        {
            Field field = _fields.Skip(position).FirstOrDefault();
            if (field != null && !_readOnlyFields.Any(f => Equals(f, field)))
            {
                switch (fieldName)
                {
                    case "Field":
                        break;
                    case "Value":
                        Object[field.FieldName].SetValue(data);
                        break;
                }
            }
            return Object;
        }
    }

    /// <summary>
    /// Wraps any IList. Items that are BaseObject are read and written through their field indexer,
    /// and other items through a public property of the same name found by reflection. A null item
    /// or a missing property reads as null, and a write to it does nothing.
    /// </summary>
    internal class ListDataSource : BaseDataSource
    {
        public ListDataSource(object readDataSource) : base(readDataSource)
        {
        }

        public new IList List { get { return (IList)RealDataSource; } }

        protected override int GetRawCount()
        {
            return List.Count;
        }

        public override object GetRawData(int position, string fieldName)
        {
            if (0 <= position && position < List.Count)
            {
                var item = List[position];
                var propertyObject = item as BaseObject;
                if (propertyObject != null)
                {
                    return propertyObject[fieldName].GetValue();
                }
                else
                {
                    var propertyInfo = item?.GetType().GetProperty(fieldName);
                    return propertyInfo?.GetValue(item, null);
                }
            }
            return null;
        }

        public override object GetRawRow(int position)
        {
            return List[position];
        }

        public override object SetRawData(int position, string fieldName, object data)
        {
            if (0 <= position && position < List.Count)
            {
                var item = List[position];
                var propertyObject = item as BaseObject;
                if (propertyObject != null)
                {
                    propertyObject[fieldName].SetValue(data);
                }
                else
                {
                    var propertyInfo = item?.GetType().GetProperty(fieldName);
                    propertyInfo?.SetValue(item, data, null);
                }
                return item;
            }
            return null;
        }

        protected override void SortBy(string fieldName, bool asc)
        {
            // Sort key as text: for a BaseObject the field's ToString, otherwise the property
            // value with null read as empty, and empty when no such property exists.
            Func<object, string> getPropValue = (o) =>
            {
                var propObj = o as BaseObject;
                if (propObj != null)
                {
                    return propObj[fieldName].ToString();
                }
                PropertyInfo propertyInfo = o.GetType().GetProperty(fieldName);
                if (propertyInfo != null)
                {
                    object propValue = propertyInfo.GetValue(o, null);
                    return (propValue ?? string.Empty).ToString();
                }
                return string.Empty;
            };

            // Sorting writes the items back into the caller's list in their new order (null items
            // last), so later deletes and edits still reach it. Values compare as text, so "10"
            // sorts before "9".
            var sorted = asc 
                ? List.OfType<object>().OrderBy(getPropValue).ToList() 
                : List.OfType<object>().OrderByDescending(getPropValue).ToList();
            for (int i = 0; i < List.Count; i++)
                List[i] = i < sorted.Count ? sorted[i] : null;
        }

        /// <summary>
        /// Removes from the underlying list itself, shifting later positions down by one.
        /// </summary>
        public override bool RawDelete(int position)
        {
            if (0 <= position && position < List.Count)
            {
                List.RemoveAt(position);
                return true;
            }
            return false;
        }
    }

    /// <summary>
    /// The QueryResult is its own cursor: each call sets Position before reading or writing, and
    /// GetRawRow returns the QueryResult itself, which shows that row only until the next
    /// repositioning.
    /// </summary>
    internal class QueryResultDataSource : BaseDataSource
    {
        public QueryResultDataSource(object readDataSource) : base(readDataSource)
        {
        }

        public new QueryResult QueryResult { get { return (QueryResult)RealDataSource; } }

        protected override int GetRawCount()
        {
            return QueryResult.Count;
        }

        public override object GetRawData(int position, string fieldName)
        {
            if (0 <= position && position < QueryResult.Count)
            {
                QueryResult.Position = position;
                return QueryResult[fieldName].GetValue();
            }
            return null;
        }

        /// <summary>
        /// Reads the cell through the field accessor's explicit string conversion instead of
        /// GetValue.
        /// </summary>
        public override string GetRawDataAsString(int position, string fieldName)
        {
            if (0 <= position && position < QueryResult.Count)
            {
                QueryResult.Position = position;
                return (string)QueryResult[fieldName];
            }
            return null;
        }

        public override object GetRawRow(int position)
        {
            QueryResult.Position = position;
            return QueryResult;
        }

        /// <summary>
        /// After writing, the row is fetched again through GetRow, so the caller receives the base
        /// class's form of the updated row.
        /// </summary>
        public override object SetRawData(int position, string fieldName, object data)
        {
            if (0 <= position && position < QueryResult.Count)
            {
                QueryResult.Position = position;
                QueryResult[fieldName].SetValue(data);
                return GetRow(position);
            }
            return null;
        }

        public override string TryGetObjectName(string fieldName)
        {
            var field = QueryResult[fieldName].Field as DictionaryField;
            if (field != null)
            {
                return field.DictionaryName;
            }
            return null;
        }

        /// <summary>
        /// The QueryResult does the sorting; the third argument is true for decimal columns and for
        /// columns that show raw data.
        /// </summary>
        public override void SortBy(BaseColumn column, bool asc)
        {
            QueryResult.SortBy(column.FieldName, asc, column is DecimalColumn || column.ShowRawData);
        }
    }

    /// <summary>
    /// Wraps a List&lt;KDataRow&gt; whose entries may be null; reads from a null row give null and
    /// writes to it are skipped.
    /// </summary>
    internal class RowsListDataSource : BaseDataSource
    {
        public RowsListDataSource(object readDataSource) : base(readDataSource)
        {
        }

        public new List<KDataRow> List { get { return (List<KDataRow>)RealDataSource; } }

        /// <summary>
        /// Columns come from the first row only: one TextColumn per field, with the field name as
        /// both header and field. An empty list falls back to the base columns.
        /// </summary>
        public override BaseColumn[] GetAutoColumns()
        {
            if (List.Count > 0)
            {
                List<BaseColumn> columns = new List<BaseColumn>();
                foreach (string fieldName in List[0].GetFields())
                {
                    columns.Add
                    (
                        new TextColumn
                        {
                            HeaderText = fieldName,
                            FieldName = fieldName
                        }
                    );
                }
                return columns.ToArray();
            }
            return base.GetAutoColumns();
        }

        protected override int GetRawCount()
        {
            return List.Count;
        }

        public override object GetRawData(int position, string fieldName)
        {
            if (0 <= position && position < List.Count)
            {
                return List[position]?[fieldName];
            }
            return null;
        }

        public override object GetRawRow(int position)
        {
            return List[position];
        }

        public override object SetRawData(int position, string fieldName, object data)
        {
            if (0 <= position && position < List.Count)
            {
                KDataRow row = List[position];
                if (row != null)
                {
                    row[fieldName] = data;
                }
                return row;
            }
            return null;
        }

        /// <summary>
        /// Sorts the list in place. DecimalColumn values compare as decimals through DataConverter,
        /// and descending negates the result. Other columns compare ToString text in the current
        /// culture, so ascending puts "10" before "9".
        /// </summary>
        public override void SortBy(BaseColumn column, bool asc)
        {
            List.Sort((one, two) =>
            {
                if (column is DecimalColumn)
                {
                    var d1 = DataConverter.ToDecimal(one[column.FieldName]);
                    var d2 = DataConverter.ToDecimal(two[column.FieldName]);
                    return asc ? decimal.Compare(d1, d2) : -decimal.Compare(d1, d2);
                }

                var s1 = one[column.FieldName].ToString();
                var s2 = two[column.FieldName].ToString();
                return asc ? string.Compare(s1, s2, false, CultureInfo.CurrentCulture) : string.Compare(s2, s1, false, CultureInfo.CurrentCulture);
            });
        }

        public override bool RawDelete(int position)
        {
            if (0 <= position && position < List.Count)
            {
                List.RemoveAt(position);
                return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Has no rows; every read and write returns null and nothing is stored.
    /// </summary>
    internal class StubDataSource : BaseDataSource
    {
        public StubDataSource() : base(null)
        {
        }

        protected override int GetRawCount()
        {
            return 0;
        }

        public override object GetRawData(int position, string fieldName)
        {
            return null;
        }

        public override object GetRawRow(int position)
        {
            return null;
        }

        public override object SetRawData(int position, string fieldName, object data)
        {
            return null;
        }
    }
}
