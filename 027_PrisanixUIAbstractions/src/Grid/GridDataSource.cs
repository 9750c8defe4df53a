/*
 * Picks the GridDataSourceBase adapter that matches a data object, testing types in a fixed order
 * so earlier cases win. Null and unrecognized objects both get a StubDataSource, and unrecognized
 * ones also log a trace warning.
 */
using System.Collections;
using System.Collections.Generic;
using System.Data;
using Prisanix.Core;
using Prisanix.Metadata;
using Prisanix.Metadata.Fields;
using Prisanix.Objects;
using Prisanix.Query;
using Prisanix.UI.Abstractions.Grid.DataSources;
using Prisanix.UI.Abstractions.Localization;

namespace Prisanix.UI.Abstractions.Grid
{
	public static class GridDataSource
	{
		public static GridDataSourceBase Create(object? realDataSource)
		{
			if (realDataSource == null)
				return new StubDataSource();

			// DocumentTableObject is tested before BaseObject, and IList<KDataRow> before IList,
			// so a value matching both checks gets the earlier adapter; reordering these tests
			// changes which adapter handles it.
			if (realDataSource is DocumentTableObject)
				return new DocTableDataSource(realDataSource);

			if (realDataSource is BaseObject)
				return new PrisanixObjectDataSource(realDataSource);

			if (realDataSource is KDataTable kDataTable)
				return new KDataTableDataSource(kDataTable);

			// A DataTable is shown through its DefaultView, so that view's sort and row filter
			// apply.
			if (realDataSource is DataTable dataTable)
				return new DataViewDataSource(dataTable.DefaultView);

			if (realDataSource is DataView)
				return new DataViewDataSource(realDataSource);

			if (realDataSource is IList<KDataRow>)
				return new RowsListDataSource(realDataSource);

			if (realDataSource is IList)
				return new ListDataSource(realDataSource);

			if (realDataSource is QueryResult)
				return new QueryResultDataSource(realDataSource);

			System.Diagnostics.Trace.TraceWarning("Unsupported grid data source type: {0}. Falling back to StubDataSource.", realDataSource.GetType().FullName);
			return new StubDataSource();
		}
	}
}
