/*
 * Builds, loads and saves documents stored across a common header table shared by all types, one
 * type-specific table, and zero or more table parts whose rows are owned by the document code. The
 * header's type id selects the DocumentMetadata that names the specific table and the table parts.
 * GetHeaderItem reads only the header, through the context cache. SaveChanges removes that cache
 * entry, then writes the header, the specific row and the table parts in one transaction under a
 * lock.
 */
using Prisanix.Cache;
using Prisanix.Core;
using Prisanix.Database;
using Prisanix.Metadata;
using Prisanix.Metadata.Fields;
using Prisanix.Objects;
using Prisanix.Server.Database;
using System.Data;

namespace Prisanix.Server.Objects;

internal class DocumentManager
{
    public KAppContext AppContext { get; }
    /// <summary>
    /// This lock is held for the whole save, so saves through this instance run one at a time.
    /// </summary>
    readonly object _bulkLocker = new object();
	public DocumentManager(KAppContext context)
    {
        AppContext = context;
	}

    public DocumentObject CreateItem(DocumentMetadata metadata)
    {
        CommonDocumentMetadata cd = AppContext.Metadata.CommonDocuments;

        //Создается шапка документа
        int fCnt = metadata.CommonMetaData.Fields.Count();
        KDataRow hrow = new KDataRow(fCnt);
        foreach (Field f in metadata.CommonMetaData.Fields)
        {
            f.SetDefault(hrow);
        }
        Guid code = Guid.NewGuid();
        // The same Guid is written to the header and to the specific row, linking the two through
        // the document-code field.
        hrow[cd.DocCodeField] = code;
        hrow[cd.NumberField] = string.Empty;
        hrow[cd.TypeIdField] = metadata.TypeId;
        hrow[cd.DocDateTimeField] = DateTime.Now;
        // A new document starts with an empty number and Unregistered status. Its author is the
        // current user, or Guid.Empty when there is none. The org-structure field keeps its
        // default when there is no current org structure.
        hrow[cd.StatusField] = (int)DocumentStatus.Unregistered;
        hrow[cd.AuthorField] = AppContext.Users.CurrentUser?.Code ?? Guid.Empty;
        OrgStructObject orgStruct = AppContext.Repository.GetCurrentOrgStruct();
        if (orgStruct != null)
            hrow[cd.OrgStructField] = orgStruct.Code;

        //Создается строка специализированного документа
        fCnt = metadata.Fields.Count();
        KDataRow prow = new KDataRow(fCnt);
        foreach (Field f in metadata.Fields)
        {
            f.SetDefault(prow);
        }
        prow[cd.DocCodeField] = code;

        //Определяем число настраиваемых табличных частей
        List<IList<KDataRow>> tbls = new List<IList<KDataRow>>();
        // One empty list is added per table part, so list i matches metadata.Tables[i].
        for (int i = 0; i < metadata.Tables.Count; i++)
        {
            tbls.Add(new List<KDataRow>());
        }

        return new DocumentObject(metadata.ObjectName, AppContext.Name, hrow, prow, tbls, true);
    }

    public DocumentObject GetItem(Guid code)
    {
        using (new InternScope())
        {
            List<IList<KDataRow>> tbls = new List<IList<KDataRow>>();
            //Получаем данные из универсальной таблицы документов
            CommonDocumentMetadata commonMetadata = AppContext.Metadata.CommonDocuments;
            var query1 = SqlHelper.GenerateSelectSql(commonMetadata.TableName, commonMetadata.DocCodeField, code);
            try
            {
                // All reads run in one ReadCommitted transaction, and the finally block commits it
                // on every exit, including the early null return.
                AppContext.Data.BeginTransaction(IsolationLevel.ReadCommitted);
                KDataRow headerRow = AppContext.Data.ExecuteToOne(query1.Sql, query1.Parameters);
                if (headerRow == null)
                    return null;

                //Определяем тип документа
                string docType = headerRow[commonMetadata.TypeIdField].ToString();
                //Находим в  метаданных требуемую специализированную таблицу
                DocumentMetadata metadata = metadata = AppContext.Metadata.Documents.FirstOrDefault(m => m.TypeId == docType);
                // The header's type id, as a string, selects the first DocumentMetadata with an
                // equal TypeId; when none matches, the method throws.
                if (metadata == null)
                    throw new PrisanixException("Unknown document (" + code.ToString() +")");

                //Получаем строку из специализированной таблице документа
                var query2 = SqlHelper.GenerateSelectSql(metadata.TableName, commonMetadata.DocCodeField, code);
                KDataRow parentRow = AppContext.Data.ExecuteToOne(query2.Sql, query2.Parameters);
                try
                {
                    // A missing specific row is thrown and caught at once only so that it gets
                    // logged. The document then loads with a row of field defaults instead of
                    // failing.
                    if (parentRow == null)
                        throw new PrisanixException("Document '" + metadata.ObjectName + "' (" + code.ToString() + ") is corrupt");
                }
                catch (Exception ex)
                {
                    AppContext.Log.WriteError(ex);
                    int fCnt = metadata.Fields.Count();
                    parentRow = new KDataRow(fCnt);
                    foreach (Field f in metadata.Fields)
                    {
                        f.SetDefault(parentRow);
                    }
                }

                //Получаем строки табличных частей документа
                for (int i = 0; i < metadata.Tables.Count; i++)
                {
                    DocumentTableMetadata tblMeta = metadata.Tables[i];
                    // Each table part is read by owner code, also passing its number field, and
                    // the lists are added in metadata order.
                    var query = SqlHelper.GenerateSelectSql(tblMeta.TableName, tblMeta.DocTableOwnerField, code, tblMeta.DocTableNumberField);
                    IList<KDataRow> tbl = AppContext.Data.ExecuteToList(query.Sql, query.Parameters);
                    tbls.Add(tbl);
                }

                return new DocumentObject(metadata.ObjectName, AppContext.Name, headerRow, parentRow, tbls, false);
            }
            catch
            {
                AppContext.Data.RollbackTransaction();
                throw;
            }
            finally
            {
                AppContext.Data.CommitTransaction();
            }
        }
    }

    public DocumentHeaderObject GetHeaderItem(Guid code)
    {
        using (new InternScope())
        {
            //Получаем данные из универсальной таблицы
            CommonDocumentMetadata cMeta = AppContext.Metadata.CommonDocuments;
            CacheObjectKey key = new CacheObjectKey(cMeta, code, Priority.Normal);
            // Header rows are cached by document code as clones, and callers receive a separate
            // row, so the caller and the cache never share one. A missing header is not cached and
            // yields null.
            if (AppContext.Cache.Get(key) is not KDataRow row)
            {
                var query = SqlHelper.GenerateSelectSql(cMeta.TableName, cMeta.DocCodeField, code);
                row = AppContext.Data.ExecuteToOne(query.Sql, query.Parameters);
                if (row != null)
                    AppContext.Cache.Add(key, row.Clone(), TimeSpan.Zero);
            }
            else
            {
                row = row.Clone() as KDataRow;
            }

            if (row == null)
                return null;

            //Определяем тип документа
            string docType = row[cMeta.TypeIdField].ToString();
            //Находим в  метаданных требуемую специализированную таблицу
            DocumentMetadata metadata = (DocumentMetadata)AppContext.Metadata.Documents.FirstOrDefault(m => m.TypeId == docType);
            if (metadata == null)
                throw new PrisanixException("Unknown document (" + code.ToString() + ")");

            return new DocumentHeaderObject(metadata.ObjectName, AppContext.Name, row);
        }
    }

    public void SaveChanges(DocumentObject item)
    {
        CommonDocumentMetadata comaMeta = item.MetaData.CommonMetaData;
        CacheObjectKey key = new CacheObjectKey(comaMeta, item.Code, Priority.Normal);
        // The cached header is dropped before saving so that GetHeaderItem rereads it from the
        // database.
        AppContext.Cache.Remove(key);

        var headRow = item.GetRawData();
        var parentRow = item.GetAddRawData();
        var dba = AppContext.Data;
        lock (_bulkLocker)
        {
            try
            {
                dba.BeginTransaction();

                // The header and the specific row are each written only when changed: first by an
                // update on the document code, then by an insert when no row was updated.
                if (headRow.HaveChanges())
                {
                    var updHeadQuery = SqlHelper.GenerateUpdateSql(headRow, comaMeta.TableName, comaMeta.DocCodeField, item.Code);
                    if (dba.Execute(updHeadQuery.Sql, updHeadQuery.Parameters) == 0)  //никакая запись не обновилась
                    {
                        var ins = SqlHelper.GenerateInsertSql(headRow, comaMeta.TableName);
                        dba.Execute(ins.Sql, ins.Parameters);
                    }
                }

                if (parentRow.HaveChanges())
                {
                    var updHeadQuery = SqlHelper.GenerateUpdateSql(parentRow, item.MetaData.TableName, comaMeta.DocCodeField, item.Code);
                    if (dba.Execute(updHeadQuery.Sql, updHeadQuery.Parameters) == 0)  //никакая запись не обновилась
                    {
                        var ins = SqlHelper.GenerateInsertSql(parentRow, item.MetaData.TableName);
                        dba.Execute(ins.Sql, ins.Parameters);
                    }
                }

                for (int tblIndex = 0; tblIndex < item.Tables.Count; tblIndex++)
                {
                    if (item.Tables[tblIndex].HaveChanges())
                    {
                        string tblName = item.Tables[tblIndex].MetaData.TableName;
                        // A changed table part is rewritten in full. For an existing document, all
                        // rows it owns are deleted by owner code, then every current row is
                        // inserted; a new document has nothing to delete.
                        if (!item.IsNew)
                            dba.Execute($"DELETE FROM {tblName} WHERE {item.MetaData.Tables[tblIndex].DocTableOwnerField}=@Owner", item.Code);

                        // Bulk copy is used only when both the table metadata and the accessor
                        // allow it. The table is closed and then passed as an IDataReader, and its
                        // selected index is restored afterwards even if the insert fails.
                        if (item.Tables[tblIndex].MetaData.CanUseBulkCopy && dba.CanUseBulkCopy)
                        {
                            var ind = item.Tables[tblIndex].SelectedIndex;
                            ((IDataReader)item.Tables[tblIndex]).Close();
                            try
                            {
                                ((ServerDatabaseAccessor)dba).BulkInsert(item.Tables[tblIndex].MetaData.TableName, item.Tables[tblIndex] as IDataReader);
                            }
                            finally
                            {
                                item.Tables[tblIndex].SelectedIndex = ind;
                            }
                            // Skips the row-by-row insert below for this table part.
                            continue;
                        }

                        // Builds one parameterized INSERT that lists every field of the table
                        // part. For example, fields A and B in table T give "INSERT INTO T (A,B)
                        // VALUES (@A,@B)" once the trailing commas are removed.
                        var insSql = new System.Text.StringBuilder("INSERT INTO " + tblName + " (");
                        var selSql = new System.Text.StringBuilder(" VALUES (");
                        foreach (Field f in item.MetaData.Tables[tblIndex].Fields)
                        {
                            insSql.AppendFormat("{0},", f.DbFieldName);
                            selSql.AppendFormat("@{0},", f.DbFieldName);
                        }
                        insSql.Remove(insSql.Length - 1, 1);
                        insSql.Append(") ");
                        selSql.Remove(selSql.Length - 1, 1);
                        selSql.Append(")");
                        string insertTableRowSql= insSql.ToString() + selSql.ToString();
                        var listP = new List<object>();
                        // The statement runs once per row, with values taken in the same field
                        // order as the column list; the parameter list is cleared and reused for
                        // each row.
                        for (int i = 0; i < item.Tables[tblIndex].Count; i++)
                        {
                            KDataRow tableRow = item.Tables[tblIndex].GetRawData(i);
                            listP.Clear();
                            foreach (Field f in item.MetaData.Tables[tblIndex].Fields)
                                listP.Add(tableRow[f.DbFieldName]);
                            dba.Execute(insertTableRowSql, listP.ToArray());
                        }
                    }
                }
                // Changes are accepted only after a successful commit.
                dba.CommitTransaction();
                item.AcceptChanges();
            }
            catch
            {
                // Any failure rolls back everything written in this save, including the deleted
                // table-part rows, and rethrows.
                dba.RollbackTransaction();
                throw;
            }
        }
    }
}
