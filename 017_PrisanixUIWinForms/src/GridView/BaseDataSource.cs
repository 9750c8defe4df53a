/*
 * Wraps any data object as a grid data source by passing it to GridDataSource.Create.
 */
using Prisanix.UI.Abstractions.Grid;

namespace Prisanix.UI.WinForms.GridView
{
	public static class BaseDataSource
	{
		public static GridDataSourceBase Create(object realDataSource)
		{
			return GridDataSource.Create(realDataSource);
		}
	}
}
