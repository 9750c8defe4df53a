/*
 * Receiver of a KDataRow that sets an object's underlying data.
 */
namespace Prisanix.Core
{
	public interface IRawData
	{
		void SetRawData(KDataRow data);
	}
}
