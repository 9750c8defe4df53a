/*
 * Builds a query for the balances of one rest-type register as a union of two criteria. The main
 * Criteria sums each resource, and _secondCriteria sums the same resources with their sign
 * flipped. Select, Sum and the filters are applied to both parts so their columns and conditions
 * line up. Ordering is set on the main criteria only. OnDate limits the negated part to rows after
 * a date.
 */
using System;
using System.Linq;
using Prisanix.Core;
using System.Data;
using Prisanix.Database;
using Prisanix.Metadata;
using System.Collections.Generic;
using Prisanix.Metadata.Fields;

namespace Prisanix.Query
{
	public class RestQueryTemplate : QueryTemplate
	{
		private readonly QueryCriteria _secondCriteria;

		public RestQueryTemplate(string regName, KAppContext context)
			: base(context)
		{
			// A name that does not match a register flagged IsRest throws ArgumentException.
			if (AppContext.Metadata.Registers.FirstOrDefault(m => m.ObjectName == regName && m.IsRest) == null)
			{
				throw new ArgumentException();
			}

			Criteria = new QueryCriteria(regName, true);

			_secondCriteria = new QueryCriteria(regName);

			// The union is set up in the constructor, so each later builder call must touch both
			// parts to keep their column lists the same.
			Criteria.Union(_secondCriteria);
		}

		public RestQueryTemplate Select(string property)
		{
			// Every selected property is also grouped, so sums are computed per distinct
			// combination of selected values.
			Criteria.Select(property).GroupBy(property);
			_secondCriteria.Select(property).GroupBy(property);

			return this;
		}

		public RestQueryTemplate Sum(string property)
		{
			Criteria.Sum(property, property);
			// The having condition goes only on the main criteria, and the negated part carries
			// only the negated sum.
			Criteria.HavingSumNotEqualsZero(property);

			_secondCriteria
			   .SumAsNegative(property, property);

			return this;
		}

		public RestQueryTemplate WhereIn(string property, QueryCriteria criteria)
		{
			Criteria.WhereIn(property, criteria);
			_secondCriteria.WhereIn(property, criteria);

			return this;
		}

		public RestQueryTemplate WhereNotIn(string property, QueryCriteria criteria)
		{
			Criteria.WhereNotIn(property, criteria);
			_secondCriteria.WhereNotIn(property, criteria);

			return this;
		}

		public RestQueryTemplate WhereIn<T>(string property, IEnumerable<T> values)
		{
			Criteria.WhereIn(property, values.Cast<object>().ToList());
			_secondCriteria.WhereIn(property, values.Cast<object>().ToList());

			return this;
		}

		public RestQueryTemplate WhereNotIn<T>(string property, IEnumerable<T> values)
		{
			Criteria.WhereNotIn(property, values.Cast<object>().ToList());
			_secondCriteria.WhereNotIn(property, values.Cast<object>().ToList());

			return this;
		}

		/// <summary>
		/// A property that is not among the register's fields is ignored with no error.
		/// </summary>
		private void Order(string property, bool ask)
		{
			var metaData = AppContext.Metadata.Registers.FirstOrDefault(m => m.ObjectName == Criteria.ObjectName);

			var field = metaData?.Fields.FirstOrDefault(f => f.LikeIs(property));

			if (field != null)
			{
				if (field.TypeId == FieldTypeId.LinkToDocument || field.TypeId == FieldTypeId.LinkToAnyDocument)
				{
					// For a document link, both parts join the Документы table on Код and expose
					// its date as property plus Дата. This keeps the union's columns equal, and
					// the order is then taken by that date rather than by the link value.
					Criteria.Join(QueryCriteria.JoinInfo.JoinType.Left, "Документы", property, "Код", property + "Документы")
						.SelectAs(property + "Документы.Дата", property + "Дата")
						.GroupBy(property + "Документы.Дата");

					_secondCriteria.Join(QueryCriteria.JoinInfo.JoinType.Left, "Документы", property, "Код", property + "Документы")
						.SelectAs(property + "Документы.Дата", property + "Дата")
						.GroupBy(property + "Документы.Дата");

					if (ask)
					{
						Criteria.OrderBy("SQL(" + property + "Дата)");
					}
					else
					{
						Criteria.OrderBy("SQL(" + property + "Дата DESC)");
					}
				}
				else
				{
					if (ask)
					{
						this.Criteria.OrderBy(property);
					}
					else
					{
						this.Criteria.OrderByDesc(property);
					}
				}
			}
		}

		public RestQueryTemplate OrderBy(string property)
		{
			this.Order(property, true);

			return this;
		}

		public RestQueryTemplate OrderByDesc(string property)
		{
			this.Order(property, false);

			return this;
		}

		public RestQueryTemplate OnDate(DateTime date)
		{
			// Only the negated part is filtered. Movements whose [ДатаВремя] is later than date
			// are subtracted from the first part's sums.
			_secondCriteria.Where("[ДатаВремя] > @date", date);

			return this;
		}
	}
}
