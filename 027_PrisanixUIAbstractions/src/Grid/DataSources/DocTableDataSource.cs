/*
 * Gives the grid access to a DocumentTableObject through one iterator that each call moves to the
 * requested row before reading or writing a field by name. The iterator is rebuilt when the
 * table's virtual field count changes, keeping its current position. Sorting uses the base class
 * index list, and CompareRawRows compares two rows through the field's metadata type.
 */
using System.Linq;
using Prisanix.Core;
using Prisanix.Metadata;
using Prisanix.Metadata.Fields;
using Prisanix.Objects;

namespace Prisanix.UI.Abstractions.Grid.DataSources
{
    /// <summary>
    /// DocumentTable implementation of <see cref="GridDataSourceBase"/>.
    /// </summary>
    internal sealed class DocTableDataSource : GridDataSourceBase
    {
        /// <summary>
        /// One shared cursor for every call, so any row object handed out moves when the next call
        /// sets a new position.
        /// </summary>
        private DocumentTableIterator _iterator;
        /// <summary>
        /// The virtual field count seen when _iterator was last created, compared on each access to
        /// detect added or removed virtual fields.
        /// </summary>
        private int _virtualFieldCount;

        public DocTableDataSource(object readDataSource) : base(readDataSource)
        {
            _iterator = DocTable.CreateIterator();
            _virtualFieldCount = CountVirtualFields();
        }

        public DocumentTableObject DocTable => (DocumentTableObject)RealDataSource;

        protected override int GetRawCount()
        {
            return DocTable.Count;
        }

        /// <summary>
        /// A changed count means _iterator was created for another field set, so a new one is made
        /// at the same position. For example, going from 2 to 3 virtual fields at position 5
        /// creates a fresh iterator set to 5.
        /// </summary>
        private DocumentTableIterator Iterator()
        {
            // The count is taken by enumerating GetVirtualFields on every access.
            int current = CountVirtualFields();
            if (current != _virtualFieldCount)
            {
                int position = _iterator.Position;
                _iterator = DocTable.CreateIterator();
                _iterator.Position = position;
                _virtualFieldCount = current;
            }
            return _iterator;
        }

        private int CountVirtualFields()
        {
            int count = 0;
            foreach (var vField in DocTable.GetVirtualFields())
                count++;
            return count;
        }

        public override object? GetRawData(int position, string fieldName)
        {
            if (position >= 0 && position < DocTable.Count)
            {
                var itr = Iterator();
                itr.Position = position;
                // Reads through the shared iterator. Out-of-range positions return null before the
                // iterator is touched.
                return itr[fieldName].GetValue();
            }
            return null;
        }

        public override object? GetRawRow(int position)
        {
            var itr = Iterator();
            itr.Position = position;
            // Returns the shared iterator itself, so its row changes with the next GetRawData,
            // SetRawData or GetRawRow call.
            return itr;
        }

        public override object? SetRawData(int position, string fieldName, object? data)
        {
            var itr = Iterator();
            // Out of range, nothing is written, but the iterator is still returned at its previous
            // position.
            if (position >= 0 && position < DocTable.Count)
            {
                itr.Position = position;
                itr[fieldName].SetValue(data);
            }
            return itr;
        }

        protected override int CompareRawRows(int leftRaw, int rightRaw, IGridColumn column, bool asc)
        {
            // The field is looked up in the table metadata first and then among the virtual
            // fields, so the metadata field wins when both match.
            var field = ((BaseMetadata)DocTable.MetaData).Fields.FirstOrDefault(f => f.LikeIs(column.FieldName))
                ?? DocTable.GetVirtualFields().FirstOrDefault(f => f.LikeIs(column.FieldName));
            // With no field for the column, every pair compares equal, so sorting leaves no
            // defined order.
            if (field == null)
                return 0;

            var itr = Iterator();
            // Values are read by the field's DbFieldName, not by the column's FieldName.
            string dbName = field.DbFieldName;
            itr.Position = leftRaw;
            object? leftValue = itr[dbName].GetValue();
            itr.Position = rightRaw;
            object? rightValue = itr[dbName].GetValue();
            return GridSortStrategies.CompareDocTableValues(field, leftValue, rightValue, column, asc);
        }

        public override string? TryGetObjectName(string fieldName)
        {
            // Only dictionary fields have a name here; every other field type gives null.
            return ((DocTable[fieldName].Field) as DictionaryField)?.DictionaryName;
        }
    }
}
