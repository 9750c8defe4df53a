using System;
using System.Collections.Generic;
using System.Linq;
using CellReport;
using Prisanix;
using Prisanix.Core;
using Prisanix.Metadata;
using Prisanix.Objects;
using Prisanix.Users;

namespace CommonBase
{
	public static class CommonMethods
	{
		/// <summary>
		/// Количество знаков после запятой для количества
		/// </summary>
		public const int QntScale = 3;

		/// <summary>
		/// Количество знаков после запятой для сумм
		/// </summary>
		public const int SumScale = 2;

		/// <summary>
		/// Проверка IEnumerable коллекции на Null или пустоту
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="list"></param>
		/// <returns></returns>
		public static bool IsNullOrEmpty<T>(this IEnumerable<T> list)
		{
			return (list == null || !list.Any());
		}

		/// <summary>
		/// Взять значения поля field без повторений в DocumentTableObject в виде целочисленной коллекции
		/// </summary>
		/// <param name="table"></param>
		/// <param name="field"></param>
		/// <returns></returns>
		public static IEnumerable<int> GetValues(this DocumentTableObject table, string field)
		{
			var col = table.CreateIterator().AsEnumerable().Select(t => (int)t[field]).ToList();
			// Duplicates are dropped, and the order of the returned values is not guaranteed.
			// Every row must hold an int in the field, or the cast throws.
			return new HashSet<int>(col);
		}

		/// <summary>
		/// Расчет общей суммы документа
		/// </summary>
		/// <param name="doc"></param>
		/// <param name="field"></param>
		public static void CalcTotalAmount(this DocumentObject doc, string field)
		{
			// Sums only the first table. An empty table sets the amount to 0.
			doc.Amount = doc.Tables[0].CreateIterator().AsEnumerable().Sum(t => (decimal) t[field]);
		}

		/// <summary>
		/// Расчет процента отклонения от базового значения
		/// </summary>
		/// <param name="baseValue">Базовая сумма</param>
		/// <param name="resultValue">Результативная сумма</param>
		/// <returns></returns>
		public static decimal GetPercent(decimal baseValue, decimal resultValue)
		{
			// A zero base always gives 100, even when the result is zero too. Otherwise, base 200
			// and result 250 give 25, and base 200 and result 150 give -25.
			return baseValue == Decimal.Zero ? 100m : (resultValue - baseValue) / baseValue * 100m;
		}

		/// <summary>
		/// Получить значение для домена по его коду
		/// </summary>
		/// <param name="appContext"></param>
		/// <param name="domain">Название домена</param>
		/// <param name="code">Код в домене</param>
		/// <returns></returns>
		public static string GetDomainValueName(this KAppContext appContext, string domain, int code)
		{
			// First throws when no domain has this name. A known domain with an unknown code
			// returns an empty string.
			DomainMetadata domainMetadata = appContext.Metadata.Domains.First(d => d.ObjectName == domain);
			DomainValue domainValue = domainMetadata != null ? domainMetadata.Values.FirstOrDefault(d => d.Code == code) : null;
			return domainValue != null ? domainValue.Name : "";
		}

		/// <summary>
		/// Проверка пользователя
		/// </summary>
		/// <param name="user"></param>
		/// <param name="marker">Название группы доступа</param>
		/// <returns></returns>
		public static bool HasMarkerOrIsAdmin(this User user, string marker)
		{
			// A null user is refused, and an admin passes whatever the marker is.
			return user != null && (user.IsAdmin() || user.GetAllMarkers().Any(m => m.Name == marker));
		}

		/// <summary>
		/// Adds only the first section in the list that the report defines. A "Section not found"
		/// failure moves on to the next name, and any other exception is rethrown. If no name
		/// matches, or the list is empty, nothing is added.
		/// </summary>
		public static void AddAnySection(this ReportDocument doc, params string[] sections)
		{
			foreach (string section in sections)
			{
				try
				{
					doc.AddSection(section);
					break;
				}
				catch (Exception e)
				{
					if (e.Message != "Section not found")
					{
						throw;
					}
				}
			}
		}

		/// <summary>
		/// Расчет и представление в виде строки периода дат
		/// </summary>
		/// <param name="period">Дата периода</param>
		/// <param name="periodType">Тип относительного периода дат</param>
		/// <param name="context">Контекст приложения</param>
		/// <returns></returns>
		public static string GetPeriodName(DateTime period, GroupDateType periodType, KAppContext context)
		{
			switch (periodType)
			{
				case GroupDateType.ByDay:
					return string.Concat(period.ToShortDateString(), " ", period.ToString("ddd"));
				case GroupDateType.ByWeek:
					// The label spans the start day and the sixth day after it; only the end shows
					// the year.
					return string.Concat(period.ToString("dd.MM"), " - ", period.AddDays(6).ToString("dd.MM.yyyy"));
				case GroupDateType.ByDayOfWeek:
					return period.ToString("dddd"); 
				case GroupDateType.ByMonth:
					return period.ToString("MMMM yyyy");
				case GroupDateType.ByQuarter:
					// Quarter number: month 8 gives (8 - 1) / 3 + 1 = 3. No separators are added
					// around the localized text.
					return string.Concat(((period.Month - 1) / 3 + 1).ToString(), context.Localization.GetLocalString("#Dates/Quarter", true), period.ToString("yyyy"));
				case GroupDateType.ByYear:
					return period.ToString("yyyy");
				default:
					return "";
			}
		}

		/// <summary>
		/// Округление числа
		/// </summary>
		/// <param name="value">Округляемое число</param>
		/// <param name="scale">Количество знаков после запятой</param>
		/// <returns></returns>
		public static decimal Round(this decimal value, int scale = 0)
		{
			// AwayFromZero turns 2.5 into 3 and -2.5 into -3, where banker's rounding gives 2 and
			// -2.
			return decimal.Round(value, scale, MidpointRounding.AwayFromZero);
		}

		/// <summary>
		/// Округление количества
		/// </summary>
		/// <param name="qnt"></param>
		/// <returns></returns>
		public static decimal RoundQnt(this decimal qnt)
		{
			return decimal.Round(qnt, QntScale, MidpointRounding.AwayFromZero);
		}

		/// <summary>
		/// Округление суммы
		/// </summary>
		/// <param name="sum"></param>
		/// <returns></returns>
		public static decimal RoundSum(this decimal sum)
		{
			return decimal.Round(sum, SumScale, MidpointRounding.AwayFromZero);
		}
	}
}
