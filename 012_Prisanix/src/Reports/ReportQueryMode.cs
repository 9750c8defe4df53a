/*
 * How a report fetches data: query, rest or turnover.
 */
namespace Prisanix.Reports
{
	public enum ReportQueryMode
	{
		Query,
		Rest,
		Turnover
	}
}
