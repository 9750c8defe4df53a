/*
 * Ways to group dates: by calendar period or by day of week.
 */
namespace Prisanix.Core
{
	public enum GroupDateType
	{
		ByDay,
		ByWeek,
		ByDayOfWeek,
		ByMonth,
		ByQuarter,
		ByYear,
	}
}
