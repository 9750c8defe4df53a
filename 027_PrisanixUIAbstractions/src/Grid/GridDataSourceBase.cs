using System;
using System.Collections.Generic;
using System.Linq;
using Prisanix.Core;

namespace Prisanix.UI.Abstractions.Grid
{
    /// <summary>
    /// Framework-agnostic data source abstraction used by <see cref="IGridView"/>.
    /// </summary>
    public interface IGridDataSource
    {
        /// <summary>Gets the wrapped platform-specific datasource.</summary>
        object RealDataSource { get; }

        /// <summary>Gets the number of visible rows.</summary>
        int GetCount();

        /// <summary>Gets the raw value from the current view position and field.</summary>
        object? GetData(int position, string fieldName);

        /// <summary>Gets the source row index corresponding to a visible position.</summary>
        int GetVisiblePosition(int position);

        /// <summary>Gets the visible value as text.</summary>
        string? GetDataAsString(int position, string fieldName);

        /// <summary>Sets the raw value and returns the edited row object.</summary>
        object? SetData(int position, string fieldName, object? data);

        /// <summary>Gets the datarow/object corresponding to a visible position.</summary>
        object? GetRow(int position);

        /// <summary>Gets the raw value from the underlying row.</summary>
        object? GetRawData(int position, string fieldName);

        /// <summary>Gets the raw value as text from the underlying row.</summary>
        string? GetRawDataAsString(int position, string fieldName);

        /// <summary>Sets the raw value and returns the edited row object.</summary>
        object? SetRawData(int position, string fieldName, object? data);

        /// <summary>Gets the raw underlying row for an index.</summary>
        object? GetRawRow(int position);

        /// <summary>Deletes the underlying row for an index.</summary>
        bool Delete(int position);

        /// <summary>Deletes the underlying row for an index without refreshing visible views.</summary>
        bool RawDelete(int position);

        /// <summary>Sorts the data source by a column.</summary>
        void SortBy(IGridColumn column, bool asc);

        /// <summary>Tries to get the source id name represented by this datasource.</summary>
        string? TryGetObjectName(string fieldName);

        /// <summary>Gets the visible metadata columns when the datasource has metadata.</summary>
        IReadOnlyList<GridAutoColumnInfo> GetAutoColumns();

        /// <summary>Sets one searchable per-column filter.</summary>
        void SetFilter(IGridColumn column, string? filter);

        /// <summary>Clears all per-column filters.</summary>
        void ClearFilters();
    }

    /// <summary>
    /// Base implementation for <see cref="IGridDataSource"/> providers.
    /// </summary>
    public abstract class GridDataSourceBase : IGridDataSource
    {
        /// <summary>
        /// Filter text per field name, one entry per field; setting the same field again replaces
        /// the previous filter.
        /// </summary>
        private readonly Dictionary<string, string> _filters = new Dictionary<string, string>();
        /// <summary>
        /// Kept in step with _filters so matching can use the column's own text conversion; a
        /// missing entry falls back to raw text.
        /// </summary>
        private readonly Dictionary<string, IGridColumn> _filterColumns = new Dictionary<string, IGridColumn>();
        /// <summary>
        /// Visible position to raw row index; null means the view is the identity map and GetCount
        /// uses the raw count.
        /// </summary>
        private List<int>? _viewIndices;
        private IGridColumn? _sortColumn;
        private bool _sortAsc;
        private bool _hasIndexSort;

        protected GridDataSourceBase(object realDataSource)
        {
            RealDataSource = realDataSource;
        }

        /// <summary>
        /// Gets the wrapped datasource.
        /// </summary>
        public object RealDataSource { get; protected set; }

        /// <summary>
        /// Indicates whether the wrapped datasource supports safe native row sorting.
        /// </summary>
        protected virtual bool UsesNativeSort => false;

        /// <inheritdoc />
        public virtual IReadOnlyList<GridAutoColumnInfo> GetAutoColumns()
        {
            return Array.Empty<GridAutoColumnInfo>();
        }

        /// <summary>
        /// Gets the number of raw rows.
        /// </summary>
        protected abstract int GetRawCount();

        /// <summary>
        /// Gets an underlying row value.
        /// </summary>
        public abstract object? GetRawData(int position, string fieldName);

        /// <inheritdoc />
        public virtual string? GetRawDataAsString(int position, string fieldName)
        {
            return GetRawData(position, fieldName)?.ToString();
        }

        /// <summary>
        /// Sets an underlying row value and returns the edited row object.
        /// </summary>
        public abstract object? SetRawData(int position, string fieldName, object? data);

        /// <summary>
        /// Gets an underlying row object.
        /// </summary>
        public abstract object? GetRawRow(int position);

        /// <inheritdoc />
        public virtual bool RawDelete(int position)
        {
            return false;
        }

        /// <inheritdoc />
        public void SetFilter(IGridColumn column, string? filter)
        {
            if (column == null || string.IsNullOrEmpty(column.FieldName))
                return;

            string fieldName = column.FieldName;
            // A null or empty filter removes the field's filter rather than storing an empty one,
            // so the filter count stays accurate for RebuildView.
            if (string.IsNullOrEmpty(filter))
            {
                _filters.Remove(fieldName);
                _filterColumns.Remove(fieldName);
            }
            else
            {
                _filters[fieldName] = filter!;
                _filterColumns[fieldName] = column;
            }

            RebuildView();
        }

        /// <inheritdoc />
        public void ClearFilters()
        {
            _filters.Clear();
            _filterColumns.Clear();
            RebuildView();
        }

        /// <inheritdoc />
        public int GetCount()
        {
            return _viewIndices?.Count ?? GetRawCount();
        }

        /// <inheritdoc />
        public int GetVisiblePosition(int position)
        {
            // With no index view, visible and raw positions are the same.
            if (_viewIndices == null)
                return position;

            for (int i = 0; i < _viewIndices.Count; i++)
            {
                if (_viewIndices[i] == position)
                    return i;
            }

            // A raw row that is not visible (filtered out) maps to position 0, not to -1.
            return 0;
        }

        /// <inheritdoc />
        public object? GetData(int position, string fieldName)
        {
            return GetRawData(MapToRaw(position), fieldName);
        }

        /// <inheritdoc />
        public string? GetDataAsString(int position, string fieldName)
        {
            return GetRawDataAsString(MapToRaw(position), fieldName);
        }

        /// <inheritdoc />
        public object? SetData(int position, string fieldName, object? data)
        {
            if (_viewIndices != null && (position < 0 || position >= _viewIndices.Count))
                return null;
            return SetRawData(MapToRaw(position), fieldName, data);
        }

        /// <inheritdoc />
        public object? GetRow(int position)
        {
            return GetRawRow(MapToRaw(position));
        }

        /// <inheritdoc />
        public virtual void SortBy(IGridColumn column, bool asc)
        {
            if (column == null)
                return;

            // Native sort reorders the source itself, so any earlier index sort is dropped to
            // avoid sorting twice.
            if (UsesNativeSort)
            {
                SortNative(column, asc);
                _hasIndexSort = false;
                _sortColumn = null;
            }
            else
            {
                _sortColumn = column;
                _sortAsc = asc;
                _hasIndexSort = true;
            }

            RebuildView();
        }

        /// <summary>
        /// Provider-specific native sort implementation.
        /// </summary>
        protected virtual void SortNative(IGridColumn column, bool asc)
        {
            SortBy(column.FieldName, asc);
        }

        /// <summary>
        /// Provider-specific native sort implementation.
        /// </summary>
        protected virtual void SortBy(string fieldName, bool asc)
        {
        }

        /// <summary>
        /// Compares two raw rows by a specific column.
        /// </summary>
        protected virtual int CompareRawRows(int leftRaw, int rightRaw, IGridColumn column, bool asc)
        {
            // Text comparison by default, so "10" sorts before "9" unless a provider overrides
            // this.
            string left = GetRawDataAsString(leftRaw, column.FieldName);
            string right = GetRawDataAsString(rightRaw, column.FieldName);
            return GridSortStrategies.CompareByString(left, right, asc);
        }

        /// <inheritdoc />
        public virtual string? TryGetObjectName(string fieldName)
        {
            return null;
        }

        /// <inheritdoc />
        public bool Delete(int position)
        {
            // The visible position is mapped before deleting, and the view is rebuilt only on
            // success because raw indices shift after a delete.
            if (_viewIndices != null && (position < 0 || position >= _viewIndices.Count))
                return false;
            int raw = MapToRaw(position);
            bool deleted = RawDelete(raw);
            if (deleted)
                RebuildView();
            return deleted;
        }

        /// <summary>
        /// Rebuilds the visible index list applying sorting and filters.
        /// </summary>
        protected void RebuildView()
        {
            // Rebuilt from scratch each time, so cost grows with the raw row count for every
            // filter change, sort or delete.
            int rawCount = GetRawCount();
            var indices = new List<int>(rawCount);
            for (int i = 0; i < rawCount; i++)
            {
                indices.Add(i);
            }

            if (_hasIndexSort && _sortColumn != null)
            {
                // Sorting runs before filtering, so the filter keeps the sorted order; List.Sort
                // is not stable, so equal keys may swap.
                indices.Sort((a, b) => CompareRawRows(a, b, _sortColumn!, _sortAsc));
            }

            if (_filters.Count > 0)
            {
                indices = indices.Where(MatchesAllFilters).ToList();
            }

            // Identity view: no index sort and no filters, so the list is dropped and positions
            // pass straight through.
            if (!_hasIndexSort && _filters.Count == 0)
                _viewIndices = null;
            else
                _viewIndices = indices;
        }

        /// <summary>
        /// A row is kept only when every column filter matches (AND across columns).
        /// </summary>
        private bool MatchesAllFilters(int rawIndex)
        {
            foreach (var kvp in _filters)
            {
                _filterColumns.TryGetValue(kvp.Key, out var col);
                string? value;
                if (col != null)
                {
                    value = col.ConvertRawDataToString(rawIndex, this);
                }
                else
                {
                    value = GetRawDataAsString(rawIndex, kvp.Key);
                }

                if (!GridFilterMatcher.Matches(kvp.Value, value))
                    return false;
            }
            return true;
        }

        private int MapToRaw(int position)
        {
            if (_viewIndices == null)
                return position;
            // Out-of-range positions resolve to raw row 0 instead of throwing; with an empty
            // source the provider's own bounds check applies.
            if (position < 0 || position >= _viewIndices.Count)
                return 0;
            return _viewIndices[position];
        }
    }
}
