/*
 * Wraps a DataView so the grid can read, write and delete cells by row position, with out-of-range
 * positions giving null or false instead of throwing. Database nulls become null on read, and null
 * becomes DBNull on write. Because UsesNativeSort is true, the base class sends column sorting to
 * SortBy(string, bool), which sets DataView.Sort; the base class's own index list is then kept
 * only for filters, and without filters positions map straight to DataView rows.
 */
using System;
using System.Data;
using System.Linq;
using Prisanix.Core;

namespace Prisanix.UI.Abstractions.Grid.DataSources
{
    /// <summary>
    /// DataView implementation of <see cref="GridDataSourceBase"/>.
    /// </summary>
    internal sealed class DataViewDataSource : GridDataSourceBase
    {
        public DataViewDataSource(object readDataSource) : base(readDataSource)
        {
        }

        public DataView DataView => (DataView)RealDataSource;

        protected override bool UsesNativeSort => true;

        protected override int GetRawCount()
        {
            return DataView.Count;
        }

        public override object? GetRawData(int position, string fieldName)
        {
            // A position outside the view returns null, so it reads the same as an empty cell.
            if (position >= 0 && position < DataView.Count)
            {
                if (DataView[position][fieldName] != DBNull.Value)
                    return DataView[position][fieldName];
                return null;
            }
            return null;
        }

        public override object? GetRawRow(int position)
        {
            return DataView[position];
        }

        public override object? SetRawData(int position, string fieldName, object? data)
        {
            if (position >= 0 && position < DataView.Count)
            {
                var drv = DataView[position];
                // Grid null is stored as DBNull.Value, which GetRawData turns back into null.
                drv[fieldName] = data ?? DBNull.Value;
                return drv;
            }
            return null;
        }

        protected override void SortBy(string fieldName, bool asc)
        {
            // For example "Amount" sorts ascending and "Amount DESC" sorts descending; the
            // DataView then reorders its rows itself.
            DataView.Sort = fieldName + (asc ? "" : " DESC");
        }

        public override bool RawDelete(int position)
        {
            if (position >= 0 && position < DataView.Count)
            {
                // The base Delete rebuilds the view index list after this returns true.
                DataView.Delete(position);
                return true;
            }
            return false;
        }
    }
}
