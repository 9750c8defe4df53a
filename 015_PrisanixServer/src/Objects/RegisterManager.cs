using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Prisanix.Core;
using Prisanix.Database;
using Prisanix.Metadata;

namespace Prisanix.Server.Objects
{
	/// <summary>
	/// Writes and deletes register records belonging to a document.
	/// </summary>
	class RegisterManager
	{
		public KAppContext AppContext { get; private set; }

		public RegisterManager(KAppContext context)
		{
			AppContext = context;
		}

		// this object is created if document is copied or user create new, but it does not stored anywhere.
		// User makes changes and calls SaveChanges
		// In this method data reader object is created. From this object we save to database
		//
		public Prisanix.Objects.RegisterObject CreateItem(RegisterMetadata metaData, Prisanix.Objects.DocumentObject doc)
		{
			return new Prisanix.Objects.RegisterObject(metaData.ObjectName, AppContext.Name, doc);
		}

		public void SaveChanges(Prisanix.Objects.RegisterObject item)
		{
			try
			{
				if (!item.HaveChanges())
				{
					return;
				}

				AppContext.Data.BeginTransaction();

				// Bulk copy needs both the register metadata and the accessor to allow it; the
				// cast assumes an accessor allowing bulk copy is a ServerDatabaseAccessor.
				if (item.MetaData.CanUseBulkCopy && AppContext.Data.CanUseBulkCopy)
				{
					Database.ServerDatabaseAccessor serverDatabase = (Database.ServerDatabaseAccessor)AppContext.Data;
					serverDatabase.BulkInsert(item.MetaData.TableName, item);
				}
				else
				{
					IDataReader dr = item;
					try
					{
						// The item is itself the reader: each Read advances it to the next record,
						// and GetRawData then returns that record, giving one insert per record.
						while (dr.Read())
						{
							SqlHelper.SqlQuery sqlQ = SqlHelper.GenerateInsertSql(((IDataContainer)item).GetRawData(), item.MetaData.TableName);
							AppContext.Data.Execute(sqlQ.Sql, sqlQ.Parameters);
						}
					}
					finally
					{
						// Closing in finally releases the reader even when an insert fails before
						// rollback.
						dr.Close();
					}
				}

				AppContext.Data.CommitTransaction();
				// AcceptChanges runs only after commit, so a rolled-back save leaves the item
				// still marked as changed.
				item.AcceptChanges();
			}
			catch
			{
				AppContext.Data.RollbackTransaction();
				throw;
			}
		}

		public void DeleteItems(Prisanix.Objects.RegisterObject item)
		{
			try
			{
				AppContext.Data.BeginTransaction();

				// delete all associated items
				SqlHelper.SqlQuery sqlQ = SqlHelper.GenerateDeleteSql(item.MetaData.TableName, new string[] { item.MetaData.DocumentField },
					new object[] { item[item.MetaData.DocumentField].GetValue() });
				AppContext.Data.Execute(sqlQ.Sql, sqlQ.Parameters);

				AppContext.Data.CommitTransaction();
			}
			catch
			{
				AppContext.Data.RollbackTransaction();
				throw;
			}
		}

		private readonly object _bulkLocker = new object();

		// Indicates which registers are present based on the specified code
		//
		public string[] GetActualRegisterNames(Guid docCode)
		{
			List<string> actualRegisters = new List<string>();
			foreach (RegisterMetadata register in AppContext.Metadata.Registers)
			{
				// One COUNT query per register, so the cost grows with the number of registers.
				int recordsCount = DataConverter.ToInt32(AppContext.Data.ExecuteScalar($"SELECT COUNT(*) FROM {register.TableName} WHERE {RegisterMetadata.DocCodeFieldName} = @DocCode", docCode));
				if (recordsCount > 0)
				{
					actualRegisters.Add(register.ObjectName);
				}
			}

			return actualRegisters.ToArray();
		}
	}
}
