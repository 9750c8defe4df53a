/*
 * Creates, loads and saves org-structure objects in the table described by
 * AppContext.Metadata.OrgStructs. SaveChanges writes the row by update-or-insert. When the saved
 * item is current, it also sets IsCurrent to false on every other row, inside the same
 * transaction.
 */
using System;
using System.Linq;
using Prisanix.Core;
using Prisanix.Metadata;

namespace Prisanix.Server.Objects
{
	class OrgStructManager
    {
		public KAppContext AppContext { get;  }

		public OrgStructManager(KAppContext context)
		{
			AppContext = context;
		}

        public Prisanix.Objects.OrgStructObject CreateItem()
        {
			OrgStructMetadata mtd = AppContext.Metadata.OrgStructs;

			// The row gets one slot per field, and each field writes its own default. The code
			// field then receives a fresh Guid. The last argument is true here and false for rows
			// read from the database.
			KDataRow rd = new KDataRow(mtd.Fields.Count());
			foreach (Prisanix.Metadata.Fields.Field field in mtd.Fields)
			{
				field.SetDefault(rd);
			}

			rd[mtd.CodeField.FieldName] = Guid.NewGuid();

			return new Prisanix.Objects.OrgStructObject(mtd.ObjectName, AppContext.Name, rd, true);
		}

		public Prisanix.Objects.OrgStructObject GetItem(Guid code)
		{
			using (InternScope interningScope = new InternScope())
			{
				OrgStructMetadata mtd = AppContext.Metadata.OrgStructs;

				Prisanix.Database.SqlHelper.SqlQuery sqlQ = Prisanix.Database.SqlHelper.GenerateSelectSql(mtd.TableName,
					mtd.CodeField.FieldName, code);
				// extract data
				KDataRow rd = AppContext.Data.ExecuteToOne(sqlQ.Sql, sqlQ.Parameters);

				// Null is returned when no row has the given code.
				return rd == null ? null : new Prisanix.Objects.OrgStructObject(mtd.ObjectName, AppContext.Name, rd, false);
			}
		}

		public Prisanix.Objects.OrgStructObject GetCurrent()
		{
			using (InternScope interningScope = new InternScope())
			{
				OrgStructMetadata mtd = AppContext.Metadata.OrgStructs;

				// extract data
				KDataRow rd = AppContext.Data.ExecuteToOne(
									$"SELECT * FROM {mtd.TableName} WHERE {nameof(Prisanix.Objects.OrgStructObject.IsCurrent)} = @IsCurrent", true);
				return rd == null ? null : new Prisanix.Objects.OrgStructObject(mtd.ObjectName, AppContext.Name, rd, false);
			}
		}

		public void SaveChanges(Prisanix.Objects.OrgStructObject item)
		{
			if (item == null)
			{
				throw new ArgumentNullException(nameof(item));
			}

			// A current item is saved even without changes, so that the reset of the other rows
			// still runs.
			if (!item.HaveChanges() && !item.IsCurrent)
			{
				return;
			}

			try
			{
				AppContext.Data.BeginTransaction();

				KDataRow rd = item.GetRawData();
				try
				{
					if (item.HaveChanges())
					{
						Prisanix.Database.SqlHelper.SqlQuery sqlQ = Prisanix.Database.SqlHelper.GenerateUpdateSql(rd, item.MetaData.TableName,
										item.MetaData.CodeField.FieldName, item.Code);
						// The update runs first. Zero affected rows means no row has this code
						// yet, as with an item from CreateItem, so the row is inserted instead.
						if (AppContext.Data.Execute(sqlQ.Sql, sqlQ.Parameters) == 0)
						{
							sqlQ = Prisanix.Database.SqlHelper.GenerateInsertSql(rd, item.MetaData.TableName);
							AppContext.Data.Execute(sqlQ.Sql, sqlQ.Parameters);
						}

						item.AcceptChanges();
					}

					if (item.IsCurrent)
					{
						// Every row whose code differs from the item's gets IsCurrent = false,
						// leaving this item as the only current row.
						AppContext.Data.Execute(
							$"UPDATE {item.MetaData.TableName} SET {nameof(Prisanix.Objects.OrgStructObject.IsCurrent)} = @IsCurrent WHERE {nameof(Prisanix.Objects.OrgStructObject.Code)} <> @Code", false, item.Code);
					}
				}
				finally
				{
					// Hints are cleared even when a statement fails, before the commit or the
					// rollback.
					AppContext.Data.ClearHints();
				}
				AppContext.Data.CommitTransaction();
			}
			catch
			{
				AppContext.Data.RollbackTransaction();
				throw;
			}
		}
	}
}
