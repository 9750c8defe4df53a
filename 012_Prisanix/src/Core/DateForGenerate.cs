/*
 * Named reference dates such as today or the current quarter, most paired with an end-of value,
 * plus minimum and maximum days.
 */
namespace Prisanix.Core
{
	public enum DateForGenerate
	{
		Now,
		Today,
		EndOfToday,
		YestarDay,
		EndOfYestarDay,
		CurrentWeek,
		EndOfCurrentWeek,
		CurrentMonth,
		EndOfCurrentMonth,
		PreviousMonth,
		EndOfPreviousMonth,
		CurrentQuarter,
		EndOfCurrentQuarter,
		CurrentYear,
		EndOfCurrentYear,
		PreviousYear,
		EndOfPreviousYear,
		MinDay,
		MaxDay
	}
}
