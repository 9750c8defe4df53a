/*
 * Carries a start time, an end time and their period type.
 */
using System;

namespace Prisanix.UI.Abstractions
{
	public sealed class UiPeriodData
	{
		public DateTime StartDateTime { get; set; }

		public DateTime EndDateTime { get; set; }

		public UiPeriodType PeriodType { get; set; }
	}
}
