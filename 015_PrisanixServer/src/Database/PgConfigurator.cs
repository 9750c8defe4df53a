/*
 * Adapts the schema-synchronisation workflow to PostgreSQL by reading tables, columns, indexes,
 * primary keys and foreign keys from the system catalogs and by emitting the matching DDL. Reads
 * go through the DatabaseAccessor passed in, while writes built from metadata use the accessor
 * that GetDataAccessor returns for IsSecondDb. Table and column descriptions are stored as
 * PostgreSQL comments in the form key=value;key=value, written by UpdateExtendedProperties and
 * parsed back by GetTables and GetColumns. For register tables, UpdateTriggers creates plpgsql
 * trigger functions that keep a summary table (ViewTableName) current on each inserted or deleted
 * row.
 */
#region

#region

using System.Linq;
using System.Collections.Generic;
using System;
using Prisanix.Database;
using Prisanix.Database.Config;
using Prisanix.Metadata;
using Prisanix.Metadata.Fields;
using KPgDatabaseAccessor = Prisanix.Server.Database.PgDatabaseAccessor;
using Prisanix.Core;
using System.Transactions;
using System.Data;
using Prisanix.Server.Database;

#endregion

#endregion

namespace Prisanix.Server.Database
{
    public class PgConfigurator : ServerConfigurator
    {
        public PgConfigurator(string connStr, string connStrSecond, IAppMetadata metadata)
            : base(connStr, connStrSecond, metadata)
        {
            DatabaseAccessor = new KPgDatabaseAccessor(ConnString, true);
            // When both connection strings name the same database, one accessor serves both roles,
            // so work meant for the second database runs on the first connection.
            SecondDatabaseAccessor = IsSingleDb ? DatabaseAccessor : new KPgDatabaseAccessor(ConnStringSecond, true);
        }

        #region DB Utils

        protected override List<TableInfo> GetTables(DatabaseAccessor da)
        {
            // If the connection check fails, an empty list comes back instead of an exception, so
            // the caller sees a database with no tables.
            var connectionError = da.CheckConnect();
            if (connectionError != ConnectionError.None)
                return [];

            // pg_class is joined to information_schema.tables on the name alone, and
            // obj_description yields the table comment, which is null when no comment is set.
            var res = da.ExecuteToList("SELECT table_name, obj_description(pg_class.oid) FROM pg_class join information_schema.tables on relname=table_name")
                .Select(r => new TableInfo
                {
                    Name = r["table_name"].ToString(),
                    Description = r["obj_description"].ToString(string.Empty),
                    Type = string.Empty
                }).ToList();

            foreach (var item in res)
            {
                if (!string.IsNullOrEmpty(item.Description))
                {
                    // A comment such as "MS_Description=Orders;ObjectType=Register" becomes
                    // {MS_Description: Orders, ObjectType: Register}. A piece with no '=' maps to
                    // null, and a key repeated within one comment makes ToDictionary throw.
                    var parts = item.Description.Split(';').Select(value => value.Split('=')).ToDictionary(pair => pair[0], pair => pair.Length > 1 ? pair[1] : null);
                    if (parts.ContainsKey("MS_Description"))
                        item.Description = parts["MS_Description"];

                    if (parts.ContainsKey("ObjectType"))
                        item.Type = parts["ObjectType"];
                }

                // Each table makes one extra catalog round trip to load its indexes.
                item.Indexes = GetIndexes(da, item.Name);
            }

            return res;
        }

        protected override List<IndexInfo> GetIndexes(DatabaseAccessor da, string table)
        {
            var query = @"select
                        i.relname as indexName,
                        a.attname as columnName
                    from
                        pg_class t,
                        pg_class i,
                        pg_index ix,
                        pg_attribute a
                    where
                        t.oid = ix.indrelid
                        and i.oid = ix.indexrelid
                        and a.attrelid = t.oid
                        and a.attnum = ANY(ix.indkey)
                        and t.relkind = 'r'
                        and t.relname = @table
                        and i.relname like 'ind%'
                    order by
                        t.relname,
                        i.relname;";

            // The query yields one row per (index, column) pair, so a two-column index comes back
            // as two rows.
            var data = da
                .ExecuteToList(query, table)
                .Select(r => new { Index = r["indexName"].ToString(), Column = r["columnName"].ToString() }).ToArray();
            // Rows are grouped by index name in order of first appearance. For example, rows
            // (ind_a, x), (ind_a, y), (ind_b, z) become ind_a[x, y] and ind_b[z]. Only indexes
            // whose name starts with lowercase "ind" are returned, which matches the names that
            // AddIndex creates.
            return data.Select(x => x.Index).Distinct().Select(
                index => new IndexInfo { Name = index, Fields = [.. data.Where(x => x.Index == index).Select(x => x.Column)] }).ToList();
        }

        /// <summary>
        /// Maps the udt_name reported by information_schema back to SqlType, mostly as the inverse
        /// of GetSqlType. Any type not listed, for example "date", throws and aborts the whole
        /// GetColumns call.
        /// </summary>
        SqlType TranslateToSqlType(string type) => type switch
        {
            "varchar" => SqlType.String,
            "numeric" => SqlType.Decimal,
            "int4" => SqlType.Int,
            "timestamp" => SqlType.DateTime,
            "int8" => SqlType.Bigint,
            "int2" => SqlType.SmallInt,
            "bool" => SqlType.Boolean,
            "uuid" => SqlType.UniqueIdentifier,
            "text" => SqlType.Text,
            "bytea" => SqlType.VarBinary,
            _ => throw new PrisanixException("Unknown type"),
        };

        protected override List<ColumnInfo> GetColumns(DatabaseAccessor da, string tableName)
        {
            string query = @"select i.column_default, a.attname, i.udt_name, i.character_maximum_length, i.numeric_precision, i.numeric_scale, i.is_nullable, col_description(attrelid, attnum) as desc 
                    from pg_attribute a join pg_class c on a.attrelid=c.oid join information_schema.columns i on i.table_name=c.relname and i.column_name=a.attname 
                    where c.relname=@table and attnum > 0 and NOT attisdropped order by attnum";
            // The name is lowercased because PostgreSQL stores unquoted identifiers in lowercase,
            // so a mixed-case table name would otherwise match no catalog row. ConstraintName
            // starts as the column default expression and is overwritten below when a foreign key
            // exists.
            var res = da.ExecuteToList(query, tableName.ToLower()).Select(r => new ColumnInfo
            {
                Name = r["attname"].ToString(),
                Description = r["desc"].ToString(string.Empty),
                Type = TranslateToSqlType(r["udt_name"].ToString()),
                MaxLength = r["character_maximum_length"].ToInt32(),
                Precision = r["numeric_precision"].ToInt32(),
                Scale = r["numeric_scale"].ToInt32(),
                AllowNull = r["is_nullable"].ToString() == "YES",
                ConstraintName = r["column_default"].ToString(string.Empty),
                ReferenceTable = ""
            }).ToList();

            query = @"select 
                    att2.attname as child_column, 
                    cl.relname as parent_table, 
                    att.attname as parent_column,
                    con.conname
                from
                    (select 
                        unnest(con1.conkey) as parent, 
                        unnest(con1.confkey) as child, 
                        con1.confrelid, 
                        con1.conrelid,
                        con1.conname
                    from 
                        pg_class cl
                        join pg_namespace ns on cl.relnamespace = ns.oid
                        join pg_constraint con1 on con1.conrelid = cl.oid
                    where
                        cl.relname = @table
                        and con1.contype = 'f'
                    ) con
                    join pg_attribute att on
                        att.attrelid = con.confrelid and att.attnum = con.child
                    join pg_class cl on
                        cl.oid = con.confrelid
                    join pg_attribute att2 on
                        att2.attrelid = con.conrelid and att2.attnum = con.parent";

            // Lists the foreign-key column pairs of the table by unnesting conkey and confkey in
            // step. child_column is the column in this table, and parent_table is the table it
            // references.
            var rels = da.ExecuteToList(query, tableName.ToLower());
            foreach (var column in res)
            {
                // An empty description splits into {"": null}, so it has no MS_Description and the
                // description stays empty.
                var parts = column.Description.Split(';').Select(value => value.Split('=')).ToDictionary(pair => pair[0], pair => pair.Length > 1 ? pair[1] : null);
                if (parts.ContainsKey("MS_Description"))
                    column.Description = parts["MS_Description"];

                // The comparison ignores case because the column names in metadata may differ in
                // case from the lowercase catalog names. Only the first foreign key found for a
                // column is used.
                var rel = rels.FirstOrDefault(c => c["child_column"].ToString().ToLower() == column.Name.ToLower());
                if (rel != null)
                {
                    column.ConstraintName = rel["conname"].ToString();
                    column.ReferenceTable = rel["parent_table"].ToString();
                }
            }

            return res;
        }

        protected override List<string> GetPrimaryColumns(DatabaseAccessor da, string tableName)
        {
            string query = @"select
                        i.relname as indexName,
                        a.attname as columnName
                    from
                        pg_class t,
                        pg_class i,
                        pg_index ix,
                        pg_attribute a
                    where
                        t.oid = ix.indrelid
                        and i.oid = ix.indexrelid
                        and a.attrelid = t.oid
                        and a.attnum = ANY(ix.indkey)
                        and t.relkind = 'r'
                        and t.relname = @table
                        and ix.indisprimary
                    order by
                        t.relname,
                        i.relname;";

            // The query is the one GetIndexes uses, but it filters on indisprimary instead of the
            // "ind" name prefix, so it returns the key columns of every primary-key index.
            return da.ExecuteToList(query, tableName.ToLower()).Select(r => r["columnName"].ToString())
                .ToList();
        }

        protected override void AddIndex(DatabaseAccessor da, string tableName, IndexInfo index)
        {
            string name = "IND_";
            // Unquoted names are folded to lowercase, so "IND_" plus a GUID with underscores
            // becomes "ind_…". GetIndexes then finds the index through its like 'ind%' filter, and
            // the GUID keeps repeated calls from colliding on the name.
            string values = $"create {(index.Unique ? "unique " : string.Empty)}index {name + Guid.NewGuid().ToString().Replace("-", "_")} on {tableName} ({string.Join(", ", index.Fields.ToArray())})";

            da.Execute(values);
        }

        protected override void AddPrimaryKey(BaseMetadata metadata)
        {
            // A table with no primary-key fields gets no ALTER statement at all.
            if (!metadata.PrimaryKey.Any())
                return;

            var fields = metadata.PrimaryKey.Select(x => x.DbFieldName).ToArray();
            string values = $"ALTER TABLE {metadata.TableName} ADD PRIMARY KEY({string.Join(", ", fields)})";

            GetDataAccessor(metadata.IsSecondDb).Execute(values);
        }

        protected override void DeletePrimaryKey(DatabaseAccessor da, string tableName)
        {
            string query = @"select
                        i.relname as indexName,
                        a.attname as columnName
                    from
                        pg_class t,
                        pg_class i,
                        pg_index ix,
                        pg_attribute a
                    where
                        t.oid = ix.indrelid
                        and i.oid = ix.indexrelid
                        and a.attrelid = t.oid
                        and a.attnum = ANY(ix.indkey)
                        and t.relkind = 'r'
                        and t.relname = @table
                        and ix.indisprimary
                    order by
                        t.relname,
                        i.relname;";

            // In PostgreSQL the primary-key constraint takes the name of its index, so the index
            // name read here is used as the constraint name. The query returns one row per key
            // column, and FirstOrDefault keeps a single name.
            var constraintName = da.ExecuteToList(query, tableName.ToLower()).Select(r => r["indexName"].ToString()).FirstOrDefault();
            if (string.IsNullOrEmpty(constraintName))
                return;

            // The name is quoted so that it is used exactly as the catalog returned it.
            string values = $"alter table {tableName} drop constraint \"{constraintName}\"";
            da.Execute(values);
        }

        protected override void DeleteIndex(DatabaseAccessor da, string tableName, string indexName)
        {
            // IF EXISTS turns the drop of an index that is already gone into a no-op instead of an
            // error.
            string values = "DROP INDEX IF EXISTS " + indexName;
            da.Execute(values);
        }

        protected override void DeleteConstraint(DatabaseAccessor da, string tableName, string constraintName)
        {
            // GetColumns reports a column's default expression as its ConstraintName, and a column
            // given AddDefaultConstraint reads back as "0". That value names no constraint, so
            // nothing is dropped.
            if (constraintName == "0")
                return;
            base.DeleteConstraint(da, tableName, constraintName);
        }

        protected override void AddDefaultConstraint(BaseMetadata metadata, Field field)
        {
            // PostgreSQL has no named default constraints, so the default is set directly on the
            // column.
            string values = $"alter table {metadata.TableName} alter column {field.DbFieldName} set default 0";

            GetDataAccessor(metadata.IsSecondDb).Execute(values);
        }

        protected override void UpdateExtendedProperties(DatabaseAccessor da, string tblName, string colName, Dictionary<string, string> keyValue)
        {
            // Pairs are joined as key=value;key=value, the same format GetTables and GetColumns
            // parse. Single quotes are doubled so the value stays inside the SQL string literal.
            string value = string.Join(";", keyValue.Select(p => p.Key + "=" + p.Value).ToArray()).Replace("'", "''");
            if (!string.IsNullOrEmpty(colName))
            {
                da.Execute("COMMENT ON COLUMN " + tblName + "." + colName + " IS '" + value + "'");
            }
            else
            {
                da.Execute("COMMENT ON TABLE " + tblName + " IS '" + value + "'");
            }
        }

        /// <summary>
        /// A register can be both kinds, in which case both trigger sets are rebuilt.
        /// </summary>
        protected override void UpdateTriggers(RegisterMetadata metadata, bool isInsert)
        {
            if (metadata.IsRest)
                UpdateRestTriggers(metadata, isInsert);

            if (metadata.IsPrice)
                UpdatePriceTriggers(metadata, isInsert);
        }

        /// <summary>
        /// Builds an AFTER INSERT or AFTER DELETE row trigger that rebuilds the summary rows for
        /// the affected row's dimension values. It deletes them, then inserts the latest-dated row
        /// per dimension combination with Max of each resource, so ties on the latest date collapse
        /// to one row.
        /// </summary>
        void UpdatePriceTriggers(RegisterMetadata metadata, bool isInsert)
        {
            var da = GetDataAccessor(metadata.IsSecondDb);
            string suffix = isInsert ? "inserted" : "deleted";
            string name = metadata.TableName + "_" + suffix + "_handler";
            string procName = metadata.TableName + "_" + suffix + "_proc";
            string operName = isInsert ? "INSERT" : "DELETE";
            string prefix = isInsert ? "NEW" : "OLD";

            // CREATE TRIGGER fails if the trigger already exists, so it is dropped first.
            var query = $"DROP TRIGGER IF EXISTS {name} ON {metadata.TableName.ToLower()};";
            da.Execute(query);

            var fields = metadata.DimensionFields.Concat(metadata.ResourceFields).ToList();
            var newDimSql = metadata.DimensionFields.Select(x => x.DbFieldName).ToList();
            var newResSql = metadata.ResourceFields.Select(x => x.DbFieldName).ToList();
            var dimSql = string.Join(", ", newDimSql.ToArray());
            var resSql = string.Join(", ", newResSql.ToArray());
            var allSql = string.Join(", ", fields.Select(f => f.DbFieldName).ToArray());
            // Each dimension d becomes "(d = NEW.d OR d IS NULL AND NEW.d IS NULL)" so that null
            // dimension values also match. For dimensions Store and Item on insert, the two terms
            // are joined with AND.
            var where = string.Join(" AND ", newDimSql.Select(d => string.Format("({0} = {1}.{0} OR {0} IS NULL AND {1}.{0} IS NULL)", d, prefix)).ToArray());
            // Joins each source row v1 to its group's latest date in v2 on every dimension, with
            // the same null-matching rule as the WHERE clause.
            var whereM = string.Concat(newDimSql.Select(d => string.Format(" AND (v1.{0} = v2.{0} OR v1.{0} IS NULL AND v2.{0} IS NULL)", d)).ToArray());
            // With no dimension fields the summary holds a single row, so the dimension lists,
            // the WHERE and the inner group by are left out rather than left empty.
            var dims = newDimSql.Count == 0 ? string.Empty : ", " + dimSql;
            var whereSql = newDimSql.Count == 0 ? string.Empty : "WHERE " + where;
            var groupSql = newDimSql.Count == 0 ? string.Empty : "group by " + dimSql;

            query =
                    $@"CREATE OR REPLACE FUNCTION {procName}()
  RETURNS trigger AS
$BODY$
BEGIN
    DELETE FROM {metadata.ViewTableName} {whereSql};
	  INSERT INTO {metadata.ViewTableName} (MaxDate, {allSql})
		SELECT MaxDate{dims}, {string.Join(", ", newResSql.Select(f => "Max(" + f + ")").ToArray())} from (
		SELECT v2.MaxDate{string.Concat(newDimSql.Select(f => ", v1." + f).ToArray())}, {resSql} from {metadata.TableName} v1 join
		(SELECT Max(DateTime) as MaxDate{dims} from {metadata.TableName} {whereSql} 
		{groupSql}) v2 on v1.DateTime = v2.MaxDate{whereM}
		) t group by MaxDate{dims};
    RETURN {prefix};
END;
$BODY$
  LANGUAGE plpgsql;
CREATE TRIGGER {name} AFTER {operName} ON {metadata.TableName} FOR EACH ROW EXECUTE PROCEDURE {procName}();
";
            da.Execute(query);
        }

        /// <summary>
        /// Builds a row trigger that adds an inserted row's resources to its summary row, or
        /// subtracts a deleted row's resources, and inserts the summary row when none matches. For
        /// a Qty of 5, a delete computes _Qty = -5 and runs "UPDATE … SET Qty = Qty + _Qty".
        /// </summary>
        void UpdateRestTriggers(RegisterMetadata metadata, bool isInsert)
        {
            var da = GetDataAccessor(metadata.IsSecondDb);
            string suffix = isInsert ? "inserted" : "deleted";
            string name = metadata.TableName + "_" + suffix + "_handler";
            string procName = metadata.TableName + "_" + suffix + "_proc";
            string operName = isInsert ? "INSERT" : "DELETE";
            string prefix = isInsert ? "NEW" : "OLD";
            // The minus sign turns each resource into a negative amount on delete, so one UPDATE
            // form serves both operations.
            string sign = isInsert ? "" : "-";

            var query = $"DROP TRIGGER IF EXISTS {name} ON {metadata.TableName.ToLower()};";
            da.Execute(query);

            var fields = metadata.DimensionFields.Concat(metadata.ResourceFields).ToList();
            var newFields = metadata.DimensionFields.Select(x => x.DbFieldName).ToList();
            var resFields = metadata.ResourceFields.ToList();

            var allSql = string.Join(", ", fields.Select(f => f.DbFieldName).ToArray());
            var where = string.Join(" AND ", newFields.Select(d => string.Format("({0} = {1}.{0} OR {0} IS NULL AND {1}.{0} IS NULL)", d, prefix)).ToArray());
            // The values for the fallback INSERT are the row's dimensions followed by the signed
            // resources, in the same order as allSql. With no dimensions only the resources are
            // listed, so there is no leading comma.
            var sets = newFields.Count == 0 ?
                string.Join(", ", resFields.Select(f => sign + "coalesce(" + prefix + "." + f.DbFieldName + ", 0)").ToArray()) :
                string.Join(", ", newFields.Select(f => prefix + "." + f).ToArray()) + ", " +
                    string.Join(", ", resFields.Select(f => sign + "coalesce(" + prefix + "." + f.DbFieldName + ", 0)").ToArray());

            // Declares one plpgsql variable per resource, named by the column prefixed with "_".
            // forDeclare leaves out null and default clauses, and isRestReg widens decimals to
            // precision 38.
            string declares = string.Join(Environment.NewLine, resFields.Select(x => "_" + GetColumnSql(x, true, true, false) + ";").ToArray());
            string setValues = string.Join(",", resFields.Select(x => "SUM(" + x.DbFieldName + ")").ToArray());
            string singleSetValues = string.Join(",", resFields.Select(x => "_" + x.DbFieldName).ToArray());

            // Missing resources count as 0, so a NULL in the row does not turn the running total
            // into NULL.
            string selects = string.Join(", ", resFields.Select(f => sign + "coalesce(" + prefix + "." + f.DbFieldName + ", 0) AS " + f.DbFieldName).ToArray());
            var fUpdates = string.Join(",", resFields.Select(x => string.Format("{0} = {0} + _{0}", x.DbFieldName)).ToArray());

            // With no dimensions, the UPDATE has no WHERE and applies to every summary row.
            var insertWhere = newFields.Count == 0 ? string.Empty : "WHERE " + where;

            query =
                    $@"CREATE OR REPLACE FUNCTION {procName}()
                        RETURNS trigger AS
                      $BODY$
                      declare
	                      {declares}
                      BEGIN
	                      SELECT {setValues} into {singleSetValues} FROM (
		                      select {selects} 
                          ) t;
                          UPDATE {metadata.ViewTableName} SET {fUpdates} {insertWhere};
                          IF NOT FOUND THEN 
	                          INSERT INTO {metadata.ViewTableName} ({allSql}) VALUES ({sets});
                          END IF;
                          RETURN {prefix};
                      END;
                      $BODY$
                        LANGUAGE plpgsql;
                      CREATE TRIGGER {name} AFTER {operName} ON {metadata.TableName} FOR EACH ROW EXECUTE PROCEDURE {procName}();
                      ";
            da.Execute(query);
        }

        #endregion

        string GetSqlType(Field field, bool isRestReg)
        {
            // Converts a metadata field type to a PostgreSQL column type, and an unlisted TypeId
            // throws. Nullable date and time fields are stored as integer, and every GUID or
            // document-link type is stored as uuid.
            return field.TypeId switch
            {
                FieldTypeId.Int16 or FieldTypeId.ShortNullable or FieldTypeId.Byte => "smallint",
                FieldTypeId.Int64 => "bigint",
                FieldTypeId.Boolean => "boolean",
                FieldTypeId.Int32 or FieldTypeId.Domain or FieldTypeId.LinkToDictionary or FieldTypeId.DateNullable or FieldTypeId.TimeNullable => "integer",
                FieldTypeId.Decimal => $"numeric({(isRestReg ? 38 : ((DecimalField)field).Precision)}, {((DecimalField)field).Scale})",
                FieldTypeId.DateTime => "timestamp",
                FieldTypeId.String => ((StringField)field).MaxLength <= 0 ? "text" : $"varchar({((StringField)field).MaxLength})",
                FieldTypeId.Binary => "bytea",
                FieldTypeId.ShortGuid or FieldTypeId.ShortGuidNullable or FieldTypeId.Guid or FieldTypeId.LinkToDocument or FieldTypeId.LinkToAnyDocument => "uuid",
                _ => throw new PrisanixException($"Unknow field type: name = {field.FieldName}, type = {field.TypeId}"),
            };
        }

        public override string GetColumnSql(Field field, bool isRestReg, bool forDeclare, bool withDefault)
        {
            var type = GetSqlType(field, isRestReg);
            string str = field.DbFieldName + " " + type;
            // Declarations inside plpgsql take only name and type, so the null and default clauses
            // are added only for column definitions.
            if (!forDeclare)
            {
                str += !field.AllowNull ? " not null" : " null";
                if (withDefault && IsDefConstrRequired(field))
                {
                    str += " default 0";
                }
            }

            return str;
        }

        protected override string GetUpdateColumnSql(BaseMetadata metadata, Field field)
        {
            // Returns two statements joined by ';': one changes the type, and the other sets or
            // drops NOT NULL to match AllowNull. The non-rest type mapping is always used, so the
            // field's own decimal precision applies.
            string result = $"alter table {metadata.TableName} alter column {field.DbFieldName} type {GetSqlType(field, false)};";
            if (field.AllowNull)
                result += $"alter table {metadata.TableName} alter column {field.DbFieldName} drop not null;";
            else
                result += $"alter table {metadata.TableName} alter column {field.DbFieldName} set not null;";
            return result;
        }
    }
}
