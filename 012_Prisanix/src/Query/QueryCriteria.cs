/*
 * Builds a description of a query as plain data: a root object name plus ordered lists of joins,
 * selected fields, groups, orders, where entries, havings and unions. Each builder method appends
 * one entry object to the matching list and returns the same instance, so calls chain and each
 * list keeps the order of the calls. The nested field, where and order classes carry only names,
 * values and flags. Their base classes are empty, so entries are told apart by their runtime type.
 * Sub-queries, join targets and unions are held as references to other QueryCriteria instances, so
 * criteria can nest inside one another.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Prisanix.Metadata.Fields;
using System.Data.Common;

using System.Xml.XPath;
using System.Linq.Expressions;

namespace Prisanix.Query{
	[Serializable]
	public class QueryCriteria{
		/// <summary>
		/// Describes one join. Each constructor sets either ObjectName or Criteria and leaves the
		/// other null, so a join targets either a named object or a nested criteria. The two
		/// field-name arrays are stored exactly as given.
		/// </summary>
		[Serializable]
		public class JoinInfo
		{
			public enum JoinType
			{
				Inner, Left, Right, Full
			}

			public JoinInfo(JoinType type, string objName, string[] leftFields, string[] rightFields, string alias)
			{
				Type = type;
				ObjectName = objName;
				LeftFieldNames = leftFields;
				RightFieldNames = rightFields;
				Alias = alias;
			}
			public JoinInfo(JoinType type, QueryCriteria criteria, string[] leftFields, string[] rightFields, string alias)
			{
				Type = type;
				Criteria = criteria;
				LeftFieldNames = leftFields;
				RightFieldNames = rightFields;
				Alias = alias;
			}

			public string ObjectName {get;private set;}
			public string Alias{get;private set;}
			public string[] LeftFieldNames{get;private set;}
			public string[] RightFieldNames {get;private set;}
			public QueryCriteria Criteria{get;private set;}
			public JoinType Type {get;private set;}

		}
		/// <summary>
		/// Getter-only and set only in the constructor, which is why Clone passes it through the
		/// constructor rather than the object initializer.
		/// </summary>
		public string ObjectName{get;}
		/// <summary>
		/// Every list is created empty by the base constructor and is replaced only inside Clone's
		/// initializer on the new instance, so builder methods can append without null checks.
		/// </summary>
		public List<JoinInfo> Joins {get;private set;}
		public List<BaseField> Selects {get;private set;}
		public List<BaseField> Groups {get;private set;}

		public List<Order> Orders{get;private set;}
		/// <summary>
		/// Where entries in call order, including the WhereQuote start and end markers. A marker
		/// means something only by its position among the other entries, so this list's order
		/// carries meaning.
		/// </summary>
		public List<BaseWhere> WhereDatas{get;private set;}
		public List<BaseField> Havings {get;private set;}

		public List<QueryCriteria> Unions{get;private set;}


		/// <summary>
		/// Set only by the two-argument bool constructor. It is false for every other constructor.
		/// </summary>
		public bool UseRestSource {get; private set;}
		/// <summary>
		/// Null unless the int constructor was used. When set, it is zero or greater.
		/// </summary>
		public int? TableIndex {get; private set;}
		public bool UseDistinct {get; private set;}

		/// <summary>
		/// Every other constructor chains here first, so all seven lists exist before any flag is
		/// set.
		/// </summary>
		public QueryCriteria(string objName)
		{
			ObjectName = objName;
			WhereDatas = new List<BaseWhere>();
			Havings = new List<BaseField>();
			Joins = new List<JoinInfo>();
			Selects = new List<BaseField>();
			Groups = new List<BaseField>();
			Orders = new List<Order>();
			Unions = new List<QueryCriteria>();
		}

		public QueryCriteria(string objName, bool useRestSource) :this(objName)
		{
			UseRestSource= useRestSource;
		}

		/// <summary>
		/// For example, 0 is accepted and stored, while -1 throws ArgumentException and no instance
		/// is returned.
		/// </summary>
		public QueryCriteria(string objName, int tableIndex) :this(objName)
		{
			if(tableIndex < 0)
			{
				throw new ArgumentException("tableIndex");
			}
			TableIndex= tableIndex;
		}

		public QueryCriteria Clone()
		{
			// Each list is copied into a new list with ToList, so adding to or clearing the copy
			// leaves this instance's lists unchanged. The entries themselves are shared, though,
			// so changing a shared Order or setting Not on a shared where entry shows in both
			// instances.
			return new QueryCriteria(ObjectName){
				WhereDatas = WhereDatas.ToList(),
				Havings = Havings.ToList(),
				Joins = Joins.ToList(),
				Selects = Selects.ToList(),
				Groups = Groups.ToList(),
				Orders = Orders.ToList(),
				Unions = Unions.ToList()
			};
		}

		/// <summary>
		/// The three shortcut joins pass a null alias and a single field on each side. A Full join
		/// can only be made through Join with an explicit type.
		/// </summary>
		public QueryCriteria InnerJoin(string objName, string leftField, string rightField)
		{
			return Join(JoinInfo.JoinType.Inner, objName, leftField, rightField, null);
		}

		public QueryCriteria RightJoin(string objName, string leftField, string rightField)
		{
			return Join(JoinInfo.JoinType.Right, objName, leftField, rightField, null);
		}

		public QueryCriteria LeftJoin(string objName, string leftField, string rightField)
		{
			return Join(JoinInfo.JoinType.Left, objName, leftField, rightField, null);
		}


		/// <summary>
		/// The single-name overloads wrap each field name in a one-element array, so every JoinInfo
		/// holds arrays whichever overload built it.
		/// </summary>
		public QueryCriteria Join(JoinInfo.JoinType type, string objName, string leftField, string rightField, string alias)
		{
			Joins.Add(new JoinInfo(type, objName, new string[]{leftField}, new string[]{rightField}, alias));
			return this;
		}
		/// <summary>
		/// The nested criteria is stored by reference, not copied, so later builder calls on it
		/// still change what this join holds.
		/// </summary>
		public QueryCriteria Join(JoinInfo.JoinType type, QueryCriteria criteria, string leftField, string rightField, string alias)
		{
			Joins.Add(new JoinInfo(type, criteria,  new string[]{leftField}, new string[]{rightField}, alias));
			return this;
		}
		public QueryCriteria Join(JoinInfo.JoinType type, string objName,string[] leftFields, string[] rightFields, string alias)
		{
			Joins.Add(new JoinInfo(type, objName, leftFields, rightFields, alias));
			return this;
		}
		public QueryCriteria Join(JoinInfo.JoinType type, QueryCriteria criteria, string[] leftFields, string[] rightFields, string alias)
		{
			Joins.Add(new JoinInfo(type, criteria,  leftFields, rightFields, alias));
			return this;
		}

		/// <summary>
		/// The given criteria is stored by reference, so calls made on it after Union still show up
		/// in this list.
		/// </summary>
		public QueryCriteria Union(QueryCriteria criteria)
		{
			Unions.Add(criteria);
			return this;
		}

		/// <summary>
		/// distinctモードにする。
		/// </summary>
		/// <returns></returns>
		public QueryCriteria Distinct()
		{
			// Stays true until ClearSelect resets it, so Distinct has to be called after any
			// ClearSelect that should keep distinct mode.
			UseDistinct = true;
			return this;
		}

		/// <summary>
		/// Select項目を削除する。
		/// </summary>
		/// <returns></returns>
		public QueryCriteria ClearSelect()
		{
			// Resetting the flag here returns the select side to its constructor state, with no
			// fields and no distinct mode.
			UseDistinct = false;
			Selects.Clear();
			return this;
		}
		public QueryCriteria Select(string field)
		{
			// A null alternative name marks a plain field with no alias. SelectAs differs only by
			// passing a name.
			Selects.Add(new SimpleField(field, null));
			return this;
		}
		public QueryCriteria SelectAs(string field, string alternativeName)
		{
			Selects.Add(new SimpleField(field, alternativeName));
			return this;
		}

		/// <summary>
		/// フィールドとは関係なくNULLの名前を返すだけ。NULLでないと他のフィールドと区別できない時に使う。
		/// </summary>
		/// <returns>The stub.</returns>
		public QueryCriteria SelectStub(string alternativeName)
		{
			// Passes a null Field, so the stub carries only its output name.
			return SelectStub(alternativeName, null);
		}

		/// <summary>
		/// フィールドとは関係なくNULLの名前を返すだけ。値を設定することもできる。
		/// </summary>
		/// <returns>The stub.</returns>
		/// <param name="alternativeName">Alternative name.</param>
		/// <param name="field">Field.</param>
		public QueryCriteria SelectStub(string alternativeName, Field field)
		{
			Selects.Add(new StubField(alternativeName, field));
			return this;
		}

		/// <summary>
		/// サムで結果がDBNULLの時用のダミー
		/// </summary>
		/// <returns>The sum stub.</returns>
		/// <param name="alternativeName">Alternative name.</param>
		public QueryCriteria SelectSumStub(string alternativeName)
		{
			// SumStubField derives from StubField, so a type test for StubField also matches these
			// entries.
			Selects.Add(new SumStubField(alternativeName));
			return this;
		}

		public QueryCriteria Sum(string field)
		{
			// Uses the field name as its own alias. For example, Sum("Amount") adds
			// SumField("Amount", "Amount", None).
			return Sum(field, field);
		}

		public QueryCriteria Sum(string field, string alternativeName)
		{
			Selects.Add(new SumField(field, alternativeName, SumField.Type.None));
			return this;
		}

		public QueryCriteria Max(string field, string alternativeName)
		{
			Selects.Add(new MaxField(field, alternativeName));
			return this;
		}
		public QueryCriteria Min(string field, string alternativeName)
		{
			Selects.Add(new MinField(field, alternativeName));
			return this;
		}

		public QueryCriteria SumAsNegative(string field, string alternativeName)
		{
			// These three methods differ from Sum only in the SumField.Type they record. The type
			// is stored here and nothing in this class acts on it.
			Selects.Add(new SumField(field, alternativeName, SumField.Type.Negative));
			return this;
		}
		public QueryCriteria SumWhenNegative(string field, string alternativeName)
		{
			Selects.Add(new SumField(field, alternativeName, SumField.Type.WhenNegative));
			return this;
		}

		public QueryCriteria SumWhenPositive(string field, string alternativeName)
		{
			Selects.Add(new SumField(field, alternativeName, SumField.Type.WhenPositive));
			return this;
		}


		public QueryCriteria StartOrGroup()
		{
			// Adds a start marker with Start true, to be paired with a later EndOrGroup. Markers
			// are appended in call order, and no count of open markers is kept here.
			WhereDatas.Add(new WhereQuote(true));
			return this;
		}
		public QueryCriteria EndOrGroup()
		{
			// Adds an end marker with Start false, at the current position in WhereDatas.
			WhereDatas.Add(new WhereQuote(false));
			return this;
		}




		public QueryCriteria Where(string condition, params object[] values)
		{
			// The condition and values are stored as given. Because values is a params array,
			// Where(c) stores an empty array, while Where(c, null) passes a null array as
			// Parameters.
			WhereDatas.Add(new WhereData(condition, values));
			return this;
		}


		#region WhereIn


		public QueryCriteria WhereIn(string fieldName, IEnumerable<Guid> values)
		{
			// WhereInData copies the values into a list when it is built, so changes made to the
			// caller's collection after this call do not show up in the query.
			// A null sequence is stored as null Values rather than an empty list.
			WhereDatas.Add(
				new WhereInData(new string[]{fieldName}, values != null ? values.Select(v => (object)v) : null));
			return this;
		}
		public QueryCriteria WhereNotIn(string fieldName, IEnumerable<Guid> values)
		{
			// Builds the same entry as the matching WhereIn, then sets Not in the object
			// initializer. The values are already copied by the constructor by the time Not is
			// set.
			WhereDatas.Add(
				new WhereInData(new string[]{fieldName}, values != null ? values.Select(v => (object)v) : null)
				{
					Not = true
				});
			return this;
		}


		public QueryCriteria WhereIn(string fieldName, IEnumerable<int> values)
		{
			// Each typed overload boxes its values through Select(v => (object)v). The cast only
			// changes the element's static type, so one WhereInData shape serves Guid, int,
			// decimal, DateTime, string and object values.
			WhereDatas.Add(
				new WhereInData(new string[]{fieldName}, values != null ? values.Select(v => (object)v) : null));
			return this;
		}
		public QueryCriteria WhereNotIn(string fieldName, IEnumerable<int> values)
		{
			WhereDatas.Add(
				new WhereInData(new string[]{fieldName}, values != null ? values.Select(v => (object)v) : null)
				{
					Not = true
				});
			return this;
		}

		public QueryCriteria WhereIn(IEnumerable<string> fieldNames, IEnumerable<int> values)
		{
			// The multi-field overloads store the caller's fieldNames sequence itself, unlike the
			// values. A lazy sequence is therefore enumerated again each time FieldNames is read,
			// and later changes to a caller's list show up here.
			WhereDatas.Add(
				new WhereInData(fieldNames, values != null ? values.Select(v => (object)v) : null));
			return this;
		}
		public QueryCriteria WhereNotIn(IEnumerable<string> fieldNames, IEnumerable<int> values)
		{
			WhereDatas.Add(
				new WhereInData(fieldNames, values != null ? values.Select(v => (object)v) : null)
				{
					Not = true
				});
			return this;
		}


		public QueryCriteria WhereIn(string fieldName, IEnumerable<decimal> values)
		{
			WhereDatas.Add(
				new WhereInData(new string[]{fieldName}, values != null ? values.Select(v => (object)v) : null));
			return this;
		}
		public QueryCriteria WhereNotIn(string fieldName, IEnumerable<decimal> values)
		{
			WhereDatas.Add(
				new WhereInData(new string[]{fieldName}, values != null ? values.Select(v => (object)v) : null)
				{
					Not = true
				});
			return this;
		}

		public QueryCriteria WhereIn(IEnumerable<string> fieldNames, IEnumerable<decimal> values)
		{
			WhereDatas.Add(
				new WhereInData(fieldNames, values != null ? values.Select(v => (object)v) : null));
			return this;
		}
		public QueryCriteria WhereNotIn(IEnumerable<string> fieldNames, IEnumerable<decimal> values)
		{
			WhereDatas.Add(
				new WhereInData(fieldNames, values != null ? values.Select(v => (object)v) : null)
				{
					Not = true
				});
			return this;
		}



		public QueryCriteria WhereIn(string fieldName, IEnumerable<DateTime> values)
		{
			WhereDatas.Add(
				new WhereInData(new string[]{fieldName}, values != null ? values.Select(v => (object)v) : null));
			return this;
		}
		public QueryCriteria WhereNotIn(string fieldName, IEnumerable<DateTime> values)
		{
			WhereDatas.Add(
				new WhereInData(new string[]{fieldName}, values != null ? values.Select(v => (object)v) : null)
				{
					Not = true
				});
			return this;
		}

		public QueryCriteria WhereIn(IEnumerable<string> fieldNames, IEnumerable<DateTime> values)
		{
			WhereDatas.Add(
				new WhereInData(fieldNames, values != null ? values.Select(v => (object)v) : null));
			return this;
		}
		public QueryCriteria WhereNotIn(IEnumerable<string> fieldNames, IEnumerable<DateTime> values)
		{
			WhereDatas.Add(
				new WhereInData(fieldNames, values != null ? values.Select(v => (object)v) : null)
				{
					Not = true
				});
			return this;
		}


		public QueryCriteria WhereIn(string fieldName, IEnumerable<string> values)
		{
			WhereDatas.Add(
				new WhereInData(new string[]{fieldName}, values != null ? values.Select(v => (object)v) : null));
			return this;
		}
		public QueryCriteria WhereNotIn(string fieldName, IEnumerable<string> values)
		{
			WhereDatas.Add(
				new WhereInData(new string[]{fieldName}, values != null ? values.Select(v => (object)v) : null){Not = true}
			);
			return this;
		}

		public QueryCriteria WhereIn(IEnumerable<string> fieldNames, IEnumerable<string> values)
		{
			WhereDatas.Add(
				new WhereInData(fieldNames, values != null ? values.Select(v => (object)v) : null));
			return this;
		}
		public QueryCriteria WhereNotIn(IEnumerable<string> fieldNames, IEnumerable<string> values)
		{
			WhereDatas.Add(
				new WhereInData(fieldNames, values != null ? values.Select(v => (object)v) : null)
				{
					Not = true
				});
			return this;
		}


		public QueryCriteria WhereIn(string fieldName, IEnumerable<object> values)
		{
			// For object values the cast is an identity, but routing through Select keeps the null
			// check and copying the same as in the typed overloads.
			WhereDatas.Add(
				new WhereInData(new string[]{fieldName}, values != null ? values.Select(v => (object)v) : null));
			return this;
		}
		public QueryCriteria WhereNotIn(string fieldName, IEnumerable<object> values)
		{
			WhereDatas.Add(
				new WhereInData(new string[]{fieldName}, values != null ? values.Select(v => (object)v) : null){Not = true}
			);
			return this;
		}

		public QueryCriteria WhereIn(IEnumerable<string> fieldNames, IEnumerable<object> values)
		{
			WhereDatas.Add(
				new WhereInData(fieldNames, values != null ? values.Select(v => (object)v) : null));
			return this;
		}
		public QueryCriteria WhereNotIn(IEnumerable<string> fieldNames, IEnumerable<object> values)
		{
			WhereDatas.Add(
				new WhereInData(fieldNames, values != null ? values.Select(v => (object)v) : null)
				{
					Not = true
				});
			return this;
		}
		public QueryCriteria WhereIn(string fieldName, QueryCriteria criteria)
		{
			// Sub-query form: the criteria is held by reference and only one field name is taken,
			// unlike WhereInData, which takes a sequence of names.
			WhereDatas.Add(
				new WhereInCriteria(fieldName, criteria));
			return this;
		}
		public QueryCriteria WhereNotIn(string fieldName, QueryCriteria criteria)
		{
			WhereDatas.Add(
				new WhereInCriteria(fieldName, criteria)
				{
					Not = true
				});
			return this;
		}



		#endregion WhereIn







		public QueryCriteria GroupBy(string field)
		{
			return GroupBy(field, true);
		}

		public QueryCriteria GroupBy(string field, bool addGroups)
		{
			// Adds a plain field with no alias to Groups and leaves Selects untouched.
			Groups.Add(new SimpleField(field, null));
			return this;
		}

		public QueryCriteria HavingSumNotEqualsZero(string property)
		{
			// This is the only method in this class that adds to Havings.
			Havings.Add(new SumNotEqualsZeroField(property));
			return this;
		}




		public QueryCriteria OrderBy(string field)
		{
			// Sets Asc to true, and entries keep call order. For example,
			// OrderBy("a").OrderByDesc("b") leaves Orders as [a asc, b desc].
			Orders.Add(
				new Order(){FieldName = field, Asc = true}
			);
			return this;
		}
		public QueryCriteria OrderByDesc(string field)
		{ 
			Orders.Add(
				new Order(){FieldName = field, Asc = false}
			);
			return this;
		}

		/// <summary>
		/// Orderをクリアする。
		/// </summary>
		/// <returns></returns>
		public QueryCriteria ClearOrder()
		{ 
			// Only Orders is emptied. Selects, groups and where entries are kept.
			Orders.Clear();
			return this;
		}

		#region Fields
		
		/// <summary>
		/// Empty base class. Select, group and having entries are distinguished only by their
		/// subclass.
		/// </summary>
		[Serializable]
		public class BaseField
		{
		}


		// 普通のフィールド（エイリアス付き）
		[Serializable]
		public class SimpleField : BaseField
		{
			/// <summary>
			/// Stores the field name and its optional alias. A null alias comes from Select and
			/// GroupBy.
			/// </summary>
			public SimpleField(string fieldName, string aletrnative)
			{
				FieldName = fieldName;
				AlternativeName = aletrnative;
			}
			public string FieldName {get;private set;}
			public string AlternativeName {get;private set;}
		}

		// サムフィールド								
		[Serializable]
		public class SumField : BaseField
		{
			/// <summary>
			/// Recorded on each SumField. This class attaches no behaviour to the values.
			/// </summary>
			public enum Type
			{
				None, Negative, WhenNegative, WhenPositive
			}

			public SumField(string fieldName, string aletrnative, Type type)
			{
				FieldName = fieldName;
				AlternativeName = aletrnative;
				SumType = type;
			}
			public string FieldName {get;private set;}
			public string AlternativeName {get;private set;}
			
			public Type SumType {get;private set;}
		}
			
		[Serializable]
		public class StubField : BaseField
		{
			/// <summary>
			/// Holds an output name and an optional Field. SelectStub(name) and SumStubField both
			/// leave Field null.
			/// </summary>
			public StubField(string aletrnative, Field field)
			{
				AlternativeName = aletrnative;
				Field = field;
			}
			public string AlternativeName {get;private set;}
			public Field Field {get;private set;}
		}

		// 最大		
		[Serializable]
		public class MaxField : BaseField
		{
			public MaxField(string fieldName, string aletrnative)
			{
				FieldName = fieldName;
				AlternativeName = aletrnative;
			}
			public string FieldName {get;private set;}
			public string AlternativeName {get;private set;}
			

		}
		// 最小
		[Serializable]
		public class MinField : BaseField
		{
			public MinField(string fieldName, string aletrnative)
			{
				FieldName = fieldName;
				AlternativeName = aletrnative;
			}
			public string FieldName {get;private set;}
			public string AlternativeName {get;private set;}
			
		}



		// サムスタブ
		[Serializable]
		public class SumStubField : StubField
		{
			/// <summary>
			/// Always passes a null Field to the base class, so only the alternative name is set.
			/// </summary>
			public SumStubField(string aletrnative) : base(aletrnative, null)
			{
			}
		}

		// 足し算フィールド
		[Serializable]
		public class AggregateField : BaseField
		{
			/// <summary>
			/// Holds several field names under one alternative name. The array is stored as given.
			/// </summary>
			public AggregateField(string[] fields, string aletrnative)
			{
				Fields = fields;
				AlternativeName = aletrnative;
			}
			public string[] Fields {get;private set;}
			public string AlternativeName {get;private set;}
		}

		// ハバーフィールド
		[Serializable]
		public class SumNotEqualsZeroField : BaseField
		{
			/// <summary>
			/// Holds one field name and is added only to Havings by HavingSumNotEqualsZero.
			/// </summary>
			public SumNotEqualsZeroField(string fieldName)
			{
				FieldName = fieldName;
			}
			public string FieldName {get;private set;}
		}

		
		#endregion Fields

		#region Wheres

		/// <summary>
		/// Abstract empty base, so every where entry is one of the concrete marker, condition or
		/// in-list types.
		/// </summary>
		[Serializable]
		public abstract class BaseWhere
		{
		}


		[Serializable]
		public class WhereQuote : BaseWhere
		{
			/// <summary>
			/// Start true opens a group and false closes it. The marker carries no field or value.
			/// </summary>
			public WhereQuote(bool start)
			{
				Start = start;
			}
			public bool Start {get;private set;}
			
		}

		// Where句
		[Serializable]
		public class WhereData : BaseWhere
		{
			/// <summary>
			/// Keeps the condition text and its parameter array exactly as Where received them,
			/// including a null array.
			/// </summary>
			public WhereData(string condition, object[] parameters)
			{
				Condition = condition;
				Parameters = parameters;
			}
			public string Condition {get;private set;}
			public object[] Parameters {get;private set;}
		}
		
		[Serializable]
		public class WhereInData : BaseWhere
		{
			public WhereInData(IEnumerable<string> fieldNames, IEnumerable<object> values)
			{
				FieldNames = fieldNames;
				Values = values?.ToList();
			}
			/// <summary>
			/// Values is copied into a list when this object is built, so enumerating it does not
			/// read the source again.
			/// </summary>
			public IEnumerable<string> FieldNames {get;private set;}
			public IEnumerable<object> Values {get;private set;}


			/// <summary>
			/// Publicly settable, unlike the other properties, so the WhereNotIn methods can set it
			/// in an object initializer. It also stays changeable after the entry is in a list.
			/// </summary>
			public bool Not {get; set;}
			
		}

		[Serializable]
		public class WhereInCriteria : BaseWhere
		{
			public WhereInCriteria(string fieldName, QueryCriteria criteria)
			{
				FieldName = fieldName;
				Criteria = criteria;
			}
			public string FieldName {get;private set;}
			public QueryCriteria Criteria {get;private set;}
			/// <summary>
			/// Like WhereInData.Not, it is set from an object initializer by WhereNotIn and stays
			/// false for WhereIn.
			/// </summary>
			public bool Not {get; set;}
		}

		#endregion Wheres

		[Serializable]
		public class Order
		{
			/// <summary>
			/// Both properties are publicly settable. OrderBy sets Asc to true and OrderByDesc sets
			/// it to false.
			/// </summary>
			public string FieldName { get; set; }
			public bool Asc { get; set; }
		}


	}


}
