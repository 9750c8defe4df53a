/*
 * Creates, loads, lists, saves and deletes attachment records through the context's data accessor.
 * Each record is wrapped as an AttachmentObject built from the metadata's object name, the context
 * name and a raw KDataRow. Objects made by CreateItem carry a true new-flag and a fresh Guid code,
 * while loaded ones carry false. A save of a changed item runs in a transaction: it first updates
 * by code and inserts only when no row matched.
 */
using Prisanix.Core;
using Prisanix.Database;
using Prisanix.Metadata;
using Prisanix.Metadata.Fields;
using Prisanix.Objects;

namespace Prisanix.Server.Objects;

internal class AttachmentManager
{
    public KAppContext AppContext { get; private set; }
    public AttachmentManager(KAppContext context)
    {
        AppContext = context;
    }

    public AttachmentObject CreateItem(AttachmentMetadata metadata)
    {
        int fCnt = metadata.Fields.Count();
        // The row is sized to the metadata field count, and each field writes its own default
        // before the Guid code is set, so the new code overrides any default.
        KDataRow row = new KDataRow(fCnt);
        foreach (Field f in metadata.Fields)
            f.SetDefault(row);
        row["Code"] = Guid.NewGuid();
        return new AttachmentObject(metadata.ObjectName, AppContext.Name, row, true);
    }

    public AttachmentObject GetItem(AttachmentMetadata metadata, Guid code)
    {
        using(new InternScope())
        {
            var query = SqlHelper.GenerateSelectSql(metadata.TableName, metadata.CodeField, code);
            KDataRow row = AppContext.Data.ExecuteToOne(query.Sql, query.Parameters);
            if (row == null)
                return null;
            return new AttachmentObject(metadata.ObjectName, AppContext.Name, row, false);
        }
    }

    public AttachmentObject[] GetAllItem<T>(AttachmentMetadata metadata, T code)
    {
        var list = new List<AttachmentObject>();
        using(new InternScope())
        {
            // Selects the owner's attachments whose deleted flag differs from the second argument,
            // so passing true leaves out rows marked deleted.
            string sql = $"SELECT * FROM {metadata.TableName} WHERE {metadata.OwnerField} = @Owner AND {metadata.DeletedField} <> @Deleted";
            var rows = AppContext.Data.ExecuteToList(sql, code, true);
            foreach(var row in rows)
            {
                list.Add(new AttachmentObject(metadata.ObjectName, AppContext.Name, row, false));
            }

        }
        return list.ToArray();
    }

    public void SaveChanges(AttachmentObject item)
    {
        if (item.HaveChanges())
        {
            try
            {
                AppContext.Data.BeginTransaction();
                var row = item.GetRawData();
                // Builds a parameter hint carrying type and max length for every binary field,
                // named @DbFieldName, so binary values are bound with their declared size.
                ParameterHint[] hint = item.MetaData.Fields.Where(f => f.TypeId == FieldTypeId.Binary).Select(f => (BinaryField)f).Select(f => new ParameterHint { Parameter = "@" + f.DbFieldName, Type = f.SystemType, Length = f.MaxLength }).ToArray();
                try
                {
                    AppContext.Data.UseHints(hint);
                    if (item.HaveChanges())
                    {
                        var updQuery = SqlHelper.GenerateUpdateSql(row, item.MetaData.TableName, item.MetaData.CodeField, item.Code);
                        // This is an update-then-insert: a zero affected-row count means the
                        // record is not in the table yet, so the same row is inserted instead.
                        if (AppContext.Data.Execute(updQuery.Sql, updQuery.Parameters) == 0)  //никакая запись не обновилась
                        {
                            var insQuery = SqlHelper.GenerateInsertSql(row, item.MetaData.TableName);
                            AppContext.Data.Execute(insQuery.Sql, insQuery.Parameters);
                        }
                    }
                    item.AcceptChanges();
                }
                finally
                {
                    // Hints are cleared in finally so they stop applying to later commands on the
                    // accessor, even when the write fails.
                    AppContext.Data.ClearHints();
                }
                AppContext.Data.CommitTransaction();
            }
            catch(Exception)
            {
                // Any failure rolls back the transaction and rethrows the original exception.
                AppContext.Data.RollbackTransaction();
                throw;
            }
        }
    }

    public void DeleteItem(AttachmentObject item)
    {
        try
        {
            AppContext.Data.BeginTransaction();
            var metadata = item.MetaData;

            // Deletes the row matching the item's code inside a transaction of its own.
            var query = SqlHelper.GenerateDeleteSql(metadata.TableName, new string[] { metadata.CodeField }, [ item.Code ]);

            AppContext.Data.Execute(query.Sql, query.Parameters);
            AppContext.Data.CommitTransaction();
        }
        catch(Exception)
        {
            AppContext.Data.RollbackTransaction();
            throw;
        }
    }
}
