/*
 * Turns a named date rule into a concrete DateTime relative to a reference moment, and buckets a
 * date into a day, week, weekday, month, quarter or year key for grouping. The one-argument
 * GetDate passes DateTime.Now to the two-argument form, which does all the work. Dates built from
 * parts carry DateTimeKind.Local, while Now and Today keep the Kind of the input. Unmatched rules
 * or group types fall back to MinDateTime rather than throwing.
 */
using System;
using System.Globalization;

namespace Prisanix.Core;

public static class DateHelper
{
    /// <summary>
    /// Fallback for unknown rules or group types; it is not DateTime.MinValue, which is what MinDay
    /// returns.
    /// </summary>
    public static readonly DateTime MinDateTime = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Local);

    public static DateTime GetDate(DateForGenerate dateRule)
    {
        return GetDate(dateRule, DateTime.Now);
    }

    public static DateTime GetDate(DateForGenerate dateRule, DateTime dateTime)
    {
        switch (dateRule)
        {
            case DateForGenerate.MaxDay:
                return DateTime.MaxValue;

            case DateForGenerate.MinDay:
                return DateTime.MinValue;

            case DateForGenerate.Now:
                return dateTime;

            case DateForGenerate.Today:
                return dateTime.Date;

            case DateForGenerate.EndOfToday:
                // End-of-period values are the last whole second, not the last tick: midnight of
                // the next day minus one second gives 23:59:59.
                return dateTime.Date.AddDays(1).AddSeconds(-1);

            case DateForGenerate.YestarDay:
                return dateTime.Date.AddDays(-1);

            case DateForGenerate.EndOfYestarDay:
                return dateTime.Date.AddSeconds(-1);

            case DateForGenerate.CurrentWeek:
                // Walks back one day at a time until it reaches the culture's first day of the
                // week, at most six steps; with Monday as the first day, a Thursday steps back
                // three days.
                var dayDei = CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek;
                var ret = dateTime.Date;
                while (ret.DayOfWeek != dayDei) ret = ret.AddDays(-1);
                return ret;

            case DateForGenerate.EndOfCurrentWeek:
                var dayEdw = CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek;
                var retEow = dateTime.Date;
                while (retEow.DayOfWeek != dayEdw) retEow = retEow.AddDays(-1);
                // Seven days after the week start, minus one second, is the last second of the
                // week's seventh day.
                return retEow.AddDays(7).AddSeconds(-1);

            case DateForGenerate.CurrentMonth:
                return new DateTime(dateTime.Year, dateTime.Month, 1, 0, 0, 0, DateTimeKind.Local);

            case DateForGenerate.EndOfCurrentMonth:
                return new DateTime(dateTime.Year, dateTime.Month,
                    DateTime.DaysInMonth(dateTime.Year, dateTime.Month), 23, 59, 59, DateTimeKind.Local);

            case DateForGenerate.PreviousMonth:
                // AddMonths(-1) carries January back to December of the previous year; only its
                // Year and Month are used, so day clamping on the 31st has no effect.
                return new DateTime(dateTime.AddMonths(-1).Year, dateTime.AddMonths(-1).Month, 1, 0, 0, 0, DateTimeKind.Local);

            case DateForGenerate.EndOfPreviousMonth:
                return new DateTime(dateTime.AddMonths(-1).Year, dateTime.AddMonths(-1).Month,
                    DateTime.DaysInMonth(dateTime.AddMonths(-1).Year, dateTime.AddMonths(-1).Month), 23, 59, 59, DateTimeKind.Local);

            case DateForGenerate.CurrentQuarter:
                // Integer division maps a month to its quarter's first month: May gives
                // (5-1)/3*3+1 = 4, so April 1.
                return new DateTime(dateTime.Year, ((dateTime.Month - 1) / 3) * 3 + 1, 1, 0, 0, 0, DateTimeKind.Local);

            case DateForGenerate.EndOfCurrentQuarter:
                // Last month of the quarter: May gives ((5-1)/3+1)*3 = 6, and the last day of that
                // month plus one day minus one second is June 30 at 23:59:59.
                var fin = (((dateTime.Month - 1) / 3) + 1) * 3;
                return new DateTime(dateTime.Year, fin, DateTime.DaysInMonth(dateTime.Year, fin), 0, 0, 0, DateTimeKind.Local).AddDays(1).AddSeconds(-1);

            case DateForGenerate.CurrentYear:
                return new DateTime(dateTime.Year, 1, 1, 0, 0, 0, DateTimeKind.Local);

            case DateForGenerate.EndOfCurrentYear:
                return new DateTime(dateTime.Year, 12, 31, 23, 59, 59, DateTimeKind.Local);

            case DateForGenerate.PreviousYear:
                return new DateTime(dateTime.Year - 1, 1, 1, 0, 0, 0, DateTimeKind.Local);

            case DateForGenerate.EndOfPreviousYear:
                return new DateTime(dateTime.Year - 1, 12, 31, 23, 59, 59, DateTimeKind.Local);

            default:
                return MinDateTime;
        }
    }

    public static DateTime GroupDate(this DateTime date, GroupDateType type)
    {
        switch (type)
        {
            case GroupDateType.ByDay:
                return date.Date;

            // Weeks here always start on Monday whatever the culture, unlike the CurrentWeek rule;
            // a Sunday belongs to the week that began six days earlier.
            case GroupDateType.ByWeek:
                switch (date.DayOfWeek)
                {
                    case DayOfWeek.Sunday: return date.Date.AddDays(-6);
                    case DayOfWeek.Monday: return date.Date;
                    case DayOfWeek.Tuesday: return date.Date.AddDays(-1);
                    case DayOfWeek.Wednesday: return date.Date.AddDays(-2);
                    case DayOfWeek.Thursday: return date.Date.AddDays(-3);
                    case DayOfWeek.Friday: return date.Date.AddDays(-4);
                    case DayOfWeek.Saturday: return date.Date.AddDays(-5);
                    default: return date.Date;
                }

            case GroupDateType.ByDayOfWeek:
                // Every date maps into one fixed week so that all Tuesdays share one key;
                // DayOfWeek numbers Sunday as 0, so it is moved to offset 6 and Monday takes
                // offset 0.
                var fechaAnyo = new DateTime(2012, 1, 2, 0, 0, 0, DateTimeKind.Local);
                return fechaAnyo.AddDays((int)date.DayOfWeek == 0 ? 6 : (int)date.DayOfWeek - 1);

            case GroupDateType.ByMonth:
                return new DateTime(date.Year, date.Month, 1, 0, 0, 0, DateTimeKind.Local);

            case GroupDateType.ByQuarter:
                // Unlike CurrentQuarter, quarter keys use the quarter's last day at midnight, so
                // August maps to September 30.
                switch (date.Month)
                {
                    case 1:
                    case 2:
                    case 3:
                        return new DateTime(date.Year, 3, 31, 0, 0, 0, DateTimeKind.Local);
                    case 4:
                    case 5:
                    case 6:
                        return new DateTime(date.Year, 6, 30, 0, 0, 0, DateTimeKind.Local);
                    case 7:
                    case 8:
                    case 9:
                        return new DateTime(date.Year, 9, 30, 0, 0, 0, DateTimeKind.Local);
                    case 10:
                    case 11:
                    case 12:
                        return new DateTime(date.Year, 12, 31, 0, 0, 0, DateTimeKind.Local);
                }
                break;

            case GroupDateType.ByYear:
                return new DateTime(date.Year, 1, 1, 0, 0, 0, DateTimeKind.Local);

            default:
                return MinDateTime;
        }

        return MinDateTime;
    }
}
