/*
 * Reads and updates the constants row and keeps a cached copy under the constants metadata, with
 * int.MinValue as the key id. Get hands callers a clone on both the cached and uncached path.
 * SaveChanges drops the cached copy before it writes the changed fields.
 */
using Prisanix.Cache;
using Prisanix.Core;
using Prisanix.Objects;

namespace Prisanix.Server.Objects;

internal class ConstantsManager
{
    public KAppContext AppContext { get; private set; }
	public ConstantsManager(KAppContext context) {
		AppContext = context;
	}

	public ConstantsObject Get()
	{
        var key = new CacheObjectKey(AppContext.Metadata.Constants, int.MinValue, Priority.Normal);
        if (AppContext.Cache.Get(key) is not KDataRow consts)
        {
            using (new InternScope())
            {
                consts = AppContext.Data.ExecuteToOne("SELECT * FROM " + AppContext.Metadata.Constants.TableName);
            }
            // A clone is cached so that edits made through the returned object never reach the
            // cached row.
            AppContext.Cache.Add(key, consts.Clone(), TimeSpan.Zero);
        }
        else
        {
            consts = consts.Clone() as KDataRow;
        }
		return new ConstantsObject(AppContext.Metadata.Constants.ObjectName, AppContext.Name, consts);
	}

	public void SaveChanges(ConstantsObject consts) {
        KDataRow row = consts.GetRawData();
        if (row.GetChangedFields().Any())
        {
            //Clear cache
            var key = new CacheObjectKey(consts.MetaData, int.MinValue, Priority.Normal);
            AppContext.Cache.Remove(key);

            var list = new List<object>();
            var sql = "UPDATE " + consts.MetaData.TableName + " SET ";
            //Смотрим измененные поля родительской строки
            foreach (string f in row.GetChangedFields())
            {
                // Adds one SET clause per changed field. For example, changed A and B give "UPDATE
                // T SET A=@A,B=@B" once the trailing comma is removed, and the values are passed
                // in the same order. No WHERE is added, so every row of the table is updated.
                sql = sql + $"{f}=@{f},";
                list.Add(row[f]);
            }
            sql = sql.Remove(sql.Length - 1);

            AppContext.Data.Execute(sql, list.ToArray());
            row.AcceptChanges();
        }
	}
}
