/*
 * Manages dictionary entries with integer codes. New codes come from the context numerator and are
 * checked against the table's current maximum. A read tries an in-memory DictionaryObjectCache of
 * built objects first, then the context row cache, and only then queries by code. FillCache can
 * preload the row cache with all non-deleted rows. Saving removes the row-cache entry, then
 * inserts or updates depending on IsNew.
 */
using Prisanix.Cache;
using Prisanix.Core;
using Prisanix.Database;
using Prisanix.Metadata;
using Prisanix.Metadata.Fields;
using Prisanix.Objects;
using Prisanix.Server.Database;

namespace Prisanix.Server.Objects;

internal class DictionaryManager
{
    public KAppContext AppContext { get; }
	public DictionaryManager(KAppContext context)
    {
        AppContext = context;
	}

	public DictionaryObject CreateItem(DictionaryMetadata metadata)
	{
        var row = new KDataRow(metadata.Fields.Count());
		foreach (var f in metadata.Fields)
		{
			f.SetDefault(row);
		}

        //Определяем код новой позиции
        int code = AppContext.Numerator.Next(metadata.TableName);

        //Сверяем с имеющимися кодами
        object ournumber = AppContext.Data.ExecuteScalar($"SELECT MAX({metadata.CodeField}) FROM {metadata.TableName}");
		int maxcode = DataConverter.ToInt32(ournumber);
		// Keeps codes ahead of existing data. If the numerator gives 5 while MAX(code) is 9, the
		// code becomes 10 and the numerator is moved to 10.
		if (code <= maxcode)
		{
			code = maxcode + 1;
            AppContext.Numerator.Set(metadata.TableName, code);
        }

        row["Code"] = code;
        return new DictionaryObject(metadata.ObjectName, AppContext.Name, row, true);
	}

    public void FillCache(DictionaryMetadata metadata)
    {
        using(new InternScope())
        {
            try
            {
                // The configurator context is skipped, so its row cache is not preloaded.
                if (AppContext.Name != ServerConfigurator.ConfiguratorContextName)
                {
                    var rows = AppContext.Data.ExecuteToList($"SELECT * FROM {metadata.TableName} WHERE {metadata.DeletedField} = @Deleted", false);
                    foreach (var r in rows)
                    {
                        CacheObjectKey key = new CacheObjectKey(metadata, r[DictionaryMetadata.CodeFieldName], Priority.Normal);
                        AppContext.Cache.Add(key, r, TimeSpan.Zero);
                    }
                }
            }
            catch
            {
                // Any failure during preload clears every Normal-priority entry of the context
                // cache, not only the rows added in this pass.
                AppContext.Cache.ClearAll(Priority.Normal);
            }
        }
    }

	public DictionaryObject GetItem(DictionaryMetadata metadata, int code)
	{
        CacheObjectKey key = new CacheObjectKey(metadata, code, Priority.Normal);
        // A hit in the object cache returns at once, without touching the row cache or the
        // database.
        if (DictionaryObjectCache.TryGet(key, out DictionaryObject item))
            return item;

        using(new InternScope())
        {
			if (AppContext.Cache.Get(key) is not KDataRow row)
			{
                var query = SqlHelper.GenerateSelectSql(metadata.TableName, DictionaryMetadata.CodeFieldName, code);
                row = AppContext.Data.ExecuteToOne(query.Sql, query.Parameters);
                // Only found rows are cached, so a missing code is queried again on each call and
                // returns null.
                if (row != null)
                    AppContext.Cache.Add(key, row.Clone(), TimeSpan.Zero);
                else
                    return null;
            }
            else
            {
                // The cached row is cloned so that the new object works on its own copy.
                row = row.Clone() as KDataRow;
            }
            item = new DictionaryObject(metadata.ObjectName, AppContext.Name, row, false);

            //Store in memory cache
            DictionaryObjectCache.Store(key, item);

            return item;
        }
    }

    public void SaveChanges(DictionaryObject item)
    {
        if (item.HaveChanges())
        {
            var headRow = item.GetRawData();

            //Clear cache
            CacheObjectKey key = new CacheObjectKey(item.MetaData, item.Code, Priority.Normal);
            // The row-cache entry is removed before writing, so the next read through the row
            // cache reloads from the database.
            AppContext.Cache.Remove(key);

            var hint = item.MetaData.Fields.Where(f => f.TypeId == FieldTypeId.Binary).Select(f => (BinaryField)f).Select(f => new ParameterHint { Parameter = "@" + f.DbFieldName, Type = f.SystemType, Length = f.MaxLength }).ToArray();
            try
            {
                AppContext.Data.UseHints(hint);
                // New items are inserted and others are updated by code. There is no
                // update-then-insert fallback and no transaction here.
                if (item.IsNew)
                {
                    var query = SqlHelper.GenerateInsertSql(headRow, item.MetaData.TableName);
                    AppContext.Data.Execute(query.Sql, query.Parameters);
                }
                else
                {
                    var query = SqlHelper.GenerateUpdateSql(headRow, item.MetaData.TableName, item.MetaData.CodeField, item.Code);
                    AppContext.Data.Execute(query.Sql, query.Parameters);
                }
                item.AcceptChanges();
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                AppContext.Data.ClearHints();
            }
        }
    }
}
