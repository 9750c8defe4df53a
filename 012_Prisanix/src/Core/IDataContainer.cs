/*
 * Source that returns its underlying data as a KDataRow.
 */
namespace Prisanix.Core
{
	public interface IDataContainer
	{
		KDataRow GetRawData();
	}
}
