/*
 * Builds a rest-register query covering two dates from three criteria. _firstCriteria and a
 * negated _secondCriteria give a balance, and _thirdCriteria adds movements in a period; third is
 * the Criteria the base runs. Sum fills different columns in each part: the balance goes in the
 * property column, and incoming and outgoing amounts go in "+|" and "-|" columns, with stubs
 * padding the other parts. Properties that are not rest fields, such as ones outside the
 * dimensions and resources, are stubbed in the first two parts and handled only by the third.
 */
using System;
using System.Linq;
using Prisanix.Core;
using System.Data;
using Prisanix.Database;
using Prisanix.Metadata;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Prisanix.Metadata.Fields;

namespace Prisanix.Query
{
	public class TwoDatesRestQueryTemplate : QueryTemplate
	{
		private readonly QueryCriteria _firstCriteria;
		private readonly QueryCriteria _secondCriteria;
		private readonly QueryCriteria _thirdCriteria;
		private readonly RegisterMetadata _metadata;

		public TwoDatesRestQueryTemplate(string regName, KAppContext context)
			: base(context)
		{
			_metadata = AppContext.Metadata.Registers.FirstOrDefault(m => m.ObjectName == regName && m.IsRest);

			if (_metadata == null)
			{
				throw new ArgumentException();
			}

			this._firstCriteria = new QueryCriteria(regName, true);
			this._secondCriteria = new QueryCriteria(regName);
			this._thirdCriteria = new QueryCriteria(regName);

			// _firstCriteria and _secondCriteria are unioned, and _thirdCriteria is unioned with
			// _firstCriteria. Every column added must therefore appear in all three parts, either
			// real or as a stub.
			this._firstCriteria.Union(this._secondCriteria);

			this._thirdCriteria.Union(this._firstCriteria);

			Criteria = this._thirdCriteria;
		}

		/// <summary>
		/// A property counts as a rest field when it matches a dimension or a resource field
		/// through LikeIs.
		/// </summary>
		private bool IsRestField(string property)
		{
			return _metadata.DimensionFields.Any(f => f.LikeIs(property)) || _metadata.ResourceFields.Any(f => f.LikeIs(property));
		}

		public TwoDatesRestQueryTemplate Select(string property)
		{
			if (IsRestField(property))
			{
				_firstCriteria.Select(property).GroupBy(property);
				_secondCriteria.Select(property).GroupBy(property);
			}
			else
			{
				var field = _metadata.Fields.FirstOrDefault(f => f.LikeIs(property));

				// A field found by LikeIs supplies the stub's metadata. If none matches, null is
				// passed.
				_firstCriteria.SelectStub(property, field).GroupBy(property);
				_secondCriteria.SelectStub(property, field).GroupBy(property);
			}

			_thirdCriteria.Select(property).GroupBy(property);

			return this;
		}

		public TwoDatesRestQueryTemplate SelectStub(string property)
		{
			_firstCriteria.SelectStub(property).GroupBy(property);
			_secondCriteria.SelectStub(property).GroupBy(property);
			_thirdCriteria.SelectStub(property).GroupBy(property);

			return this;
		}

		public TwoDatesRestQueryTemplate Sum(string property)
		{
			if (IsRestField(property))
			{
				// In the balance parts, the property column carries the signed sum, and the "+|"
				// and "-|" columns are stubs.
				_firstCriteria.Sum(property, property).SelectSumStub("+|" + property).SelectSumStub("-|" + property);

				_secondCriteria.SumAsNegative(property, property).SelectSumStub("+|" + property).SelectSumStub("-|" + property);

				// In the period part, the property column is a stub, and positive and negative
				// movements are summed into "+|" and "-|". Having conditions on all three columns
				// are added to this part.
				_thirdCriteria.SelectSumStub(property)
							  .SumWhenPositive(property, "+|" + property)
							  .SumWhenNegative(property, "-|" + property)
							  .HavingSumNotEqualsZero(property)
							  .HavingSumNotEqualsZero("+|" + property)
							  .HavingSumNotEqualsZero("-|" + property);
			}
			else
			{
				// For a non-rest property, only the period part sums real data.
				_firstCriteria.SelectSumStub(property);
				_secondCriteria.SelectSumStub(property);
				_thirdCriteria.Sum(property);
			}

			return this;
		}

		public new TwoDatesRestQueryTemplate Where(string condition, params object[] values)
		{
			// Bracketed names are taken from the condition text. For example, in "[X] > @p", X is
			// checked against the rest fields.
			var repExp = new Regex(@"\[(.*?)\]");
			var matches = repExp.Matches(condition);
			var fields = new List<string>();

			if (matches.Count > 0)
			{
				fields.AddRange(matches.Cast<object>().Select(m => m.ToString().Replace("[", "").Replace("]", "")));
			}

			// The condition reaches the balance parts only if every bracketed name is a rest
			// field, which also holds when there are none. The period part always gets it.
			if (fields.All(IsRestField))
			{
				_firstCriteria.Where(condition, values);
				_secondCriteria.Where(condition, values);
			}

			_thirdCriteria.Where(condition, values);

			return this;
		}

		public TwoDatesRestQueryTemplate WhereIn(string property, QueryCriteria criteria)
		{
			// Filters on non-rest properties go to the period part only, because the balance parts
			// carry those properties only as stubs.
			if (IsRestField(property))
			{
				_firstCriteria.WhereIn(property, criteria);
				_secondCriteria.WhereIn(property, criteria);
			}

			_thirdCriteria.WhereIn(property, criteria);
			return this;
		}

		public TwoDatesRestQueryTemplate WhereNotIn(string property, QueryCriteria criteria)
		{
			if (IsRestField(property))
			{
				_firstCriteria.WhereNotIn(property, criteria);
				_secondCriteria.WhereNotIn(property, criteria);
			}

			_thirdCriteria.WhereNotIn(property, criteria);

			return this;
		}

		public TwoDatesRestQueryTemplate WhereIn<T>(string property, IEnumerable<T> values)
		{
			if (IsRestField(property))
			{
				_firstCriteria.WhereIn(property, values.Cast<object>().ToList());
				_secondCriteria.WhereIn(property, values.Cast<object>().ToList());
			}

			_thirdCriteria.WhereIn(property, values.Cast<object>().ToList());

			return this;
		}

		public TwoDatesRestQueryTemplate WhereNotIn<T>(string property, IEnumerable<T> values)
		{
			if (IsRestField(property))
			{
				_firstCriteria.WhereNotIn(property, values.Cast<object>().ToList());
				_secondCriteria.WhereNotIn(property, values.Cast<object>().ToList());
			}

			_thirdCriteria.WhereNotIn(property, values.Cast<object>().ToList());

			return this;
		}

		public TwoDatesRestQueryTemplate OrderBy(string property)
		{
			// Ordering is set on _thirdCriteria alone, since it is the Criteria that gets run.
			_thirdCriteria.OrderBy(property);
			return this;
		}

		public TwoDatesRestQueryTemplate OrderByDesc(string property)
		{
			_thirdCriteria.OrderByDesc(property);
			return this;
		}

		public TwoDatesRestQueryTemplate OnDates(DateTime startDate, DateTime endDate)
		{
			// Movements after endDate are subtracted, so the balance columns show the balance as
			// of endDate. The period part counts only movements from startDate through endDate.
			_secondCriteria.Where("[" + _metadata.DateTimeField + "] > @RestDate", endDate);
			_thirdCriteria.Where("[" + _metadata.DateTimeField + "] BETWEEN @StartDate AND @EndDate", startDate, endDate);

			return this;
		}
	}
}
