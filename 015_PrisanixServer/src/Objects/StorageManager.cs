/*
 * Creates, queries, inserts and deletes storage objects for a given StorageMetadata. Query and
 * delete conditions come as a flat list of name/value pairs. Each name is resolved through
 * GetFieldByAllNames to its database column, and the pairs become the column and value arrays for
 * SqlHelper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Prisanix.Core;
using Prisanix.Metadata;
using Prisanix.Metadata.Fields;

namespace Prisanix.Server.Objects
{
    class StorageManager
	{
		public KAppContext AppContext { get; private set; }

		public StorageManager(KAppContext context)
		{
			AppContext = context;
		}

		public Prisanix.Objects.StorageObject CreateItem(StorageMetadata metaData)
		{
			KDataRow rd = new KDataRow(metaData.Fields.Count());
			foreach (Field item in metaData.Fields)
			{
				item.SetDefault(rd);
			}

			return new Prisanix.Objects.StorageObject(metaData.ObjectName, AppContext.Name, rd, true);
		}

		public IList<Prisanix.Objects.StorageObject> GetItems(StorageMetadata metaData, params object[] condition)
		{
			List<string> dbCondition = new List<string>();
			List<object> values = new List<object>();
			// Pairs are read two at a time. For example, ("Name", "x", "Qty", 5) gives the columns
			// [db name of Name, db name of Qty] and the values ["x", 5].
			for (int i = 0; i < condition.Length; i += 2)
			{
				dbCondition.Add(metaData.GetFieldByAllNames(condition[i].ToString()).DbFieldName);
				values.Add(condition[i + 1]);
			}

			Prisanix.Database.SqlHelper.SqlQuery sqlQ = Prisanix.Database.SqlHelper.GenerateSelectSql(metaData.TableName, dbCondition.ToArray(), values.ToArray(), null);
			return AppContext.Data.ExecuteToList(sqlQ.Sql, sqlQ.Parameters).Select(
				r => new Prisanix.Objects.StorageObject(metaData.ObjectName, AppContext.Name, r, false)
			).ToList();
		}

		public void SaveChanges(Prisanix.Objects.StorageObject item)
		{
			if (item.HaveChanges())
			{
				KDataRow dr = item.GetRawData();

				// Each binary field gets a parameter hint named "@" plus its database field name,
				// carrying its system type and MaxLength.
				Prisanix.Database.ParameterHint[] hints = item.MetaData.Fields.Where(f => f.TypeId == FieldTypeId.Binary).Select(
					f => (BinaryField)f)
					.Select(f => new Prisanix.Database.ParameterHint { Parameter = "@" + f.DbFieldName, Type = f.SystemType, Length = f.MaxLength }).ToArray();
				try
				{
					AppContext.Data.UseHints(hints);
					// Saving always runs an insert over all fields. AcceptChanges is reached only
					// after the insert succeeds.
					Prisanix.Database.SqlHelper.SqlQuery sqlQ = Prisanix.Database.SqlHelper.GenerateInsertSqlByAllFields(dr, item.MetaData.TableName);
					AppContext.Data.Execute(sqlQ.Sql, sqlQ.Parameters);
					item.AcceptChanges();
				}
				finally
				{
					// The hints are cleared in finally, so they never carry over to later
					// statements on the same accessor after a failure.
					AppContext.Data.ClearHints();
				}
			}
		}

		public void DeleteItems(StorageMetadata metaData, params object[] condition)
		{
			List<string> dbCondition = new List<string>();
			List<object> values = new List<object>();

			if (condition != null)
			{
				// An odd number of items cannot form name/value pairs and is rejected before any
				// SQL is built.
				if (condition.Length % 2 == 1)
				{
					throw new ArgumentException("condition");
				}

				for (int i = 0; i < condition.Length; i += 2)
				{
					dbCondition.Add(metaData.GetFieldByAllNames(condition[i].ToString()).DbFieldName);
					values.Add(condition[i + 1]);
				}
			}

			// With a null or empty condition, both arrays passed to GenerateDeleteSql are empty.
			Prisanix.Database.SqlHelper.SqlQuery sqlQ = Prisanix.Database.SqlHelper.GenerateDeleteSql(metaData.TableName, dbCondition.ToArray(), values.ToArray());
			AppContext.Data.Execute(sqlQ.Sql, sqlQ.Parameters);
		}
	}
}
