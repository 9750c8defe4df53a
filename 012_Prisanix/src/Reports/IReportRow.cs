/*
 * One report row, read by field name as an object or a decimal.
 */
namespace Prisanix.Reports
{
	public interface IReportRow
	{
		object Get(string field);
		decimal Num(string field);
		bool IsNull(string field);
	}
}
