/*
 * Folds the rows of a query result into a tree of nested Level nodes, one nesting step per group
 * field. Each node sums the chosen total columns. BuildTree rewinds the result and passes every
 * row to ProcessRow. ProcessRow walks down the group fields through AddLevel, which finds or
 * creates the child for each value and adds the row's totals to it. Dictionary and document links
 * are looked up once per distinct key and kept in _cache. After building, Level.Sort can order the
 * tree recursively.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Prisanix.Core;
using Prisanix.Database;
using Prisanix.Metadata;
using Prisanix.Metadata.Fields;
using Prisanix.Objects;

namespace Prisanix.Query
{
	[Serializable]
	public class QueryTreeBuilder
	{
		private readonly IQueryResult _result;
		private readonly KAppContext _context;
		private TreeGroup[] _groupFields;
		private readonly string[] _totalFields;
		/// <summary>
		/// Keyed by LevelKey, whose equality uses only Field and Value. Each linked dictionary item
		/// or document is therefore fetched at most once per builder.
		/// </summary>
		private readonly Dictionary<Level.LevelKey, BaseObject> _cache = new Dictionary<Level.LevelKey, BaseObject>();

		public QueryTreeBuilder(IQueryResult result, TreeGroup[] groupFields, string[] totalFields)
		{
			_result = result;
			_context = KApp.GetContext(result.AppContext);
			_groupFields = groupFields;
			_totalFields = totalFields;

			// A null argument becomes an empty array, so a null group list yields a flat root and
			// a null totals list yields nodes with no sums.
			_groupFields = groupFields ?? new TreeGroup[0];
			_totalFields = _totalFields ?? new string[0];
		}

		public TreeGroup[] Groups
		{
			get { return _groupFields; }
			set { _groupFields = value; }
		}

		public Level BuildTree()
		{
			// The root key is empty and never goes through AddLevel, so the root gets its totals
			// separately in ProcessRow.
			var root = new Level(_totalFields.Length, new Level.LevelKey());

			_result.ToBegin();

			while (_result.Read())
			{
				ProcessRow(_result, root);
			}

			return root;
		}

		private void ProcessRow(IQueryResult result, Level root)
		{
			var current = root;
			var totals = new decimal[_totalFields.Length];

			for (var i = 0; i < _totalFields.Length; i++)
			{
				// Every total column must hold a value that can be cast to decimal, or the cast
				// throws.
				totals[i] += (decimal)result[_totalFields[i]];
			}

			foreach (var groupField in _groupFields)
			{
				// The group column gives its Field metadata, and the value is then read again by
				// that field's own name.
				var field = result[groupField.FieldName].Field;
				var value = result[field.FieldName].GetValue();

				current = AddLevel(totals, current, field, groupField, value);
			}

			// AddLevel adds totals to each level below the root but never to the root itself. For
			// example, with groups A and B and a row whose total is 5, the node A=x, the node
			// A=x/B=y and the root each gain 5.
			for (int i = 0; i < _totalFields.Length; i++)
			{
				root.Totals[i] += (decimal)result[_totalFields[i]];
			}
		}

		private Level AddLevel(decimal[] totals, Level root, Field field, TreeGroup group, object value)
		{
			// A null value is replaced by EmptyValue.Value. For string fields, that value is not a
			// string and becomes an empty string, so null and "" fall into the same node.
			value = value ?? EmptyValue.Value;

			var levelKey = new Level.LevelKey
			{
				Field = field,
				Value = value,
				SortValue = value,
				Group = group
			};

			if (field.TypeId == FieldTypeId.String)
			{
				levelKey.Value = (value as string) ?? string.Empty;
				levelKey.SortValue = (value as string) ?? string.Empty;
			}

			if (field.TypeId == FieldTypeId.LinkToDictionary)
			{
				BaseObject cached;
				DictionaryObject dobj;

				if (_cache.TryGetValue(levelKey, out cached))
				{
					dobj = (DictionaryObject)cached;
				}
				else
				{
					dobj = _context.Repository.GetDictionaryItem(((DictionaryField)field).DictionaryName, DataConverter.ToInt32(value));
					_cache.Add(levelKey, dobj);
				}

				levelKey.ObjValue = dobj;
				levelKey.SortValue = dobj != null ? (group.SortField != null ? dobj[group.SortField].GetValue() : dobj.ToString()) : null;

				if (dobj != null)
				{
					// When the dictionary is hierarchical and the item has a parent, the parent is
					// added first by recursion. The item then hangs under the parent's node, which
					// also receives the totals.
					if (group.AddGroups && dobj.MetaData.CountOfLevels > 0 && !dobj[DictionaryMetadata.ParentFieldName + 1].IsNull())
					{
						root = AddLevel(totals, root, field, group, dobj[DictionaryMetadata.ParentFieldName + 1].GetValue());
					}

					// With OnlyGroups set, a plain item gets no node of its own, and its totals
					// stay on the current parent.
					if (!dobj.IsGroup && group.OnlyGroups)
					{
						return root;
					}
					// Groups deeper than MaxGroupLevel are also folded into their parent.
					if (dobj.IsGroup && group.OnlyGroups && group.MaxGroupLevel.HasValue && group.MaxGroupLevel < dobj.Level)
					{
						return root;
					}
				}
			}

			if (field.TypeId == FieldTypeId.LinkToDocument || field.TypeId == FieldTypeId.LinkToAnyDocument)
			{
				BaseObject cached;
				DocumentHeaderObject dobj;

				if (_cache.TryGetValue(levelKey, out cached))
				{
					dobj = (DocumentHeaderObject)cached;
				}
				else
				{
					dobj = _context.Repository.GetDocumentHeader(DataConverter.ToGuid(value));
					_cache.Add(levelKey, dobj);
				}

				levelKey.ObjValue = dobj;
				levelKey.SortValue = dobj != null ? (group.SortField != null ? dobj[group.SortField].GetValue() : dobj.DocDateTime) : null;
			}

			// FindChild must be checked before AddChild, because AddChild throws on a key the
			// parent already holds.
			var level = root.FindChild(levelKey);

			if (level == null)
			{
				level = new Level(totals.Length, levelKey);
				root.AddChild(level);
			}

			for (int i = 0; i < totals.Length; i++)
			{
				level.Totals[i] += totals[i];
			}

			return level;
		}

		[Serializable]
		public class Level
		{
			private readonly Dictionary<LevelKey, Level> _childrenDictionary = new Dictionary<LevelKey, Level>();

			public Level(int totalsCount, Level.LevelKey key)
			{
				Totals = new decimal[totalsCount];
				Children = new List<Level>();
				Key = key;
			}

			public LevelKey Key
			{
				get;
				set;
			}

			public decimal[] Totals
			{
				get;
				set;
			}

			public IList<Level> Children
			{
				get;
				set;
			}

			public void AddChild(Level level)
			{
				this.Children.Add(level);
				this._childrenDictionary.Add(level.Key, level);
			}

			public Level FindChild(LevelKey key)
			{
				Level level;
				this._childrenDictionary.TryGetValue(key, out level);

				return level;
			}

			/// <summary>
			/// The first child's group decides ascending or descending order for the whole list.
			/// Children are ordered first by their group's position in groupFields and then by
			/// SortValue, and each subtree is then sorted the same way.
			/// </summary>
			public void Sort(TreeGroup[] groupFields)
			{
				var firstSortLevel = Children.FirstOrDefault();

				if (firstSortLevel == null || firstSortLevel.Key.Group.SortAsc)
				{
					// The dictionary index is left untouched, so FindChild keeps working after the
					// list is reordered.
					this.Children = Children.OrderBy(l => Array.IndexOf(groupFields, l.Key.Group)).ThenBy(l => l.Key.SortValue).ToList();
				}
				else
				{
					this.Children = Children.OrderBy(l => Array.IndexOf(groupFields, l.Key.Group)).ThenByDescending(l => l.Key.SortValue).ToList();
				}

				foreach (var child in this.Children)
				{
					child.Sort(groupFields);
				}
			}

			public override string ToString()
			{
				return $"[{(Key.Field == null ? "" : Key.Field.FieldName)}] ({Key.ObjValue ?? Key.Value}) '{Key.SortValue}'";
			}

			[Serializable]
			public class LevelKey
			{
				public Field Field { get; set; }
				public object Value { get; set; }
				public object ObjValue { get; set; }
				public object SortValue { get; set; }
				public TreeGroup Group { get; set; }

				public override bool Equals(object obj)
				{
					var second = obj as LevelKey;

					// Field is compared by reference and Value by Equals. Group, ObjValue and
					// SortValue play no part in equality.
					return second != null && this.Field == second.Field && ((this.Value == null && second.Value == null) || (this.Value != null && this.Value.Equals(second.Value)));
				}

				public override int GetHashCode()
				{
					var part = 0;

					// For DateTime values, the file time is divided down until it fits an int. If
					// the conversion throws an overflow or out-of-range exception, part stays 0.
					if (Value is DateTime)
					{
						try
						{
							var fileTime = ((DateTime)Value).ToFileTime();

							while (fileTime > int.MaxValue)
							{
								fileTime /= (fileTime - int.MaxValue);
							}

							part = Convert.ToInt32(fileTime);
						}
						catch (OverflowException)
						{
						}
						catch (ArgumentOutOfRangeException)
						{
						}
					}
					else if (Value is string)
					{
						part = ((string)Value ?? string.Empty).GetHashCode();
					}
					else
					{
						part = DataConverter.ToInt32(Value);
					}

					// The group's hash is added to the value's part.
					return Group.GetHashCode() + part;
				}
			}
		}
	}
}
