using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;

using Prisanix.Core;
using Prisanix.Database;
using Prisanix.Database.Config;
using Prisanix.Database.Metadata;
using Prisanix.Metadata;
using Prisanix.Metadata.Fields;

namespace Prisanix.Server.Database
{
    /// <summary>
    /// SQLite implementation of the ServerConfigurator hooks; each protected override below is
    /// reached through that base class.
    /// </summary>
    public class SQLiteConfigurator : ServerConfigurator
    {

        public SQLiteConfigurator(string connStr, string connStrSecond, IAppMetadata metadata) : base(connStr, connStrSecond, metadata)
        {
            // Descriptions are not kept: GetTables and GetColumns report empty descriptions, and
            // UpdateExtendedProperties does nothing.
            AllowDescription = false;
            ForceUpdateTriggers = true;
            ForceColumnRecreate = true;
            DatabaseAccessor = new SQLiteDatabaseAccessor(this.ConnString, true, false);
            // With a single database, both accessors are the same instance, so
            // GetDataAccessor(IsSecondDb) reaches the same file either way.
            SecondDatabaseAccessor = IsSingleDb ? DatabaseAccessor : new SQLiteDatabaseAccessor(this.ConnStringSecond, true, false);
        }

        protected override bool HaveTable(DatabaseAccessor da, string tableName)
        {
            // The table name is bound as a parameter, and any positive count means the table
            // exists.
            return DataConverter.ToInt32(da.ExecuteScalar("SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name=@tableName;", tableName)) > 0;
        }

        protected override void AddTable(BaseMetadata metadata)
        {
            // Rest registers get precision 38 for every decimal column (see GetSqlType).
            var isRestReg = metadata is RestRegisterMetadata;
            var columns = metadata.Fields.Select(x => GetColumnSql(x, isRestReg, false, true)).Where(x => !string.IsNullOrEmpty(x)).ToArray();
            var script = @"create table " + metadata.TableName + " (" + string.Join(", ", columns);
            // The key is written as a table-level clause so composite keys work, e.g. "create
            // table T (Id integer not null, Name text null, PRIMARY KEY (Id))".
            if (metadata.PrimaryKey.Any())
                script = script + @", PRIMARY KEY (" + string.Join(", ", metadata.PrimaryKey.Select(p => p.DbFieldName).ToArray()) + ")";
            script = script + ")";
            this.GetDataAccessor(metadata.IsSecondDb).Execute(script);

            // Indexes with no fields are skipped, because "create index ... ()" is not valid SQL.
            foreach (var index in metadata.GetAllIndexes().Where(i => i.Fields.Count > 0))
                this.AddIndex(this.GetDataAccessor(metadata.IsSecondDb), metadata.TableName, index);

            if (metadata is PriceRegisterMetadata)
                this.FillPriceRegister((PriceRegisterMetadata)metadata);
        }

        protected override List<TableInfo> GetTables(DatabaseAccessor da)
        {
            var ret = new List<TableInfo>();
            // A failed connection check yields an empty list instead of an exception.
            if (da.CheckConnect() != ConnectionError.None)
                return ret;

            // Names starting with sqlite_ are the engine's own tables and are excluded.
            var rows = da.ExecuteToList("SELECT name AS table_name FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite_%';");
            foreach (var rw in rows)
                ret.Add(new TableInfo() { Name = DataConverter.ToString(rw["table_name"]), Description = string.Empty, Type = string.Empty });

            foreach (var tbl in ret)
                tbl.Indexes = GetIndexes(da, tbl.Name);

            return ret;
        }

        protected override List<IndexInfo> GetIndexes(DatabaseAccessor da, string table)
        {
            var rows = da.ExecuteToList("PRAGMA index_list(" + table + ");");
            // Indexes SQLite creates for a PRIMARY KEY have origin "pk". They are left out, so the
            // key is not reported as an ordinary index or recreated by AddIndex after a rebuild.
            var ret = rows.Where(r => DataConverter.ToString(r["origin"]) != "pk").Select(r => new IndexInfo()
            {
                Unique = DataConverter.ToBoolean(r["unique"]),
                Name = DataConverter.ToString(r["name"])
            }).ToList();

            foreach (var ind in ret)
            {
                // index_info lists the indexed columns in index order, which AddIndex reproduces.
                rows = da.ExecuteToList("PRAGMA index_info(" + ind.Name + ");");
                ind.Fields = rows.Select(r => DataConverter.ToString(r["name"])).ToList();
            }

            return ret;
        }

        /// <summary>
        /// Reverse of GetSqlType, reading a declared base type back into a SqlType. An empty or
        /// unknown type throws.
        /// </summary>
        private SqlType TranslateToSqlType(string type)
        {
            switch (type.Trim().ToLower())
            {
                case "varchar":
                    return SqlType.String;
                case "numeric":
                    return SqlType.Decimal;
                case "integer":
                    return SqlType.Int;
                case "timestamp":
                case "datetime":
                    return SqlType.DateTime;
                case "bigint":
                    return SqlType.Bigint;
                case "smallint":
                    return SqlType.SmallInt;
                case "boolean":
                    return SqlType.Boolean;
                case "uuid":
                    return SqlType.UniqueIdentifier;
                case "text":
                    return SqlType.Text;
                case "blob":
                case "bytea":
                    return SqlType.Binary;
                default:
                    throw new PrisanixException($"{type} is unknown type");
            }
        }

        /// <summary>
        /// Splits a declared type into its base name and size arguments: "varchar(50)" gives
        /// varchar with maxLength 50, "numeric(18, 4)" gives precision 18 and scale 4, and
        /// "timestamp" is returned unchanged with all sizes 0.
        /// </summary>
        private static void ParseDeclaredType(string declaredType, out string baseType, out int maxLength, out int precision, out int scale)
        {
            baseType = (declaredType ?? string.Empty).Trim();
            maxLength = 0;
            precision = 0;
            scale = 0;

            var start = baseType.IndexOf('(');
            if (start < 0)
                return;

            var end = baseType.IndexOf(')', start);
            // If there is no closing parenthesis, everything after "(" is taken as the arguments.
            var content = end > start ? baseType.Substring(start + 1, end - start - 1) : baseType.Substring(start + 1);
            baseType = baseType.Substring(0, start).Trim();

            // Splitting on both comma and space accepts "18,4" as well as "18, 4".
            var parts = content.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 1)
            {
                // A value that does not parse leaves the size at 0.
                int.TryParse(parts[0], out maxLength);
                return;
            }

            if (parts.Length >= 2)
            {
                int.TryParse(parts[0], out precision);
                int.TryParse(parts[1], out scale);
            }
        }

        protected override List<ColumnInfo> GetColumns(DatabaseAccessor da, string tableName)
        {
            var ret = new List<ColumnInfo>();
            // Each foreign key row gives the local column ("from") and the table it references.
            var fks = da.ExecuteToList("PRAGMA foreign_key_list(" + tableName + ");").Select(r => new { Table = r["table"].ToString(), Column = r["from"].ToString() }).ToList();
            var rows = da.ExecuteToList("PRAGMA table_info(" + tableName + ");");
            foreach (var col in rows)
            {
                var columnName = DataConverter.ToString(col["name"]);
                ParseDeclaredType(DataConverter.ToString(col["type"], string.Empty), out var baseType, out var maxLength, out var precision, out var scale);
                // ConstraintName holds the referenced table for a foreign key column, and
                // otherwise the column's default text, e.g. "0" for " default 0". DeleteConstraint
                // skips that "0".
                ret.Add(new ColumnInfo()
                {
                    Name = columnName,
                    Description = string.Empty,
                    Type = TranslateToSqlType(baseType),
                    MaxLength = maxLength,
                    Precision = precision,
                    Scale = scale,
                    AllowNull = !DataConverter.ToBoolean(col["notnull"]),
                    ConstraintName = fks.Where(r => r.Column == columnName).Select(r => r.Table).FirstOrDefault() ?? DataConverter.ToString(col["dflt_value"], string.Empty),
                    ReferenceTable = fks.Where(r => r.Column == columnName).Select(r => r.Table).FirstOrDefault() ?? ""
                });
            }

            return ret;
        }

        protected override List<string> GetPrimaryColumns(DatabaseAccessor da, string tableName)
        {
            var ret = new List<string>();
            // The pk column of table_info is 0 for columns outside the primary key.
            var rows = da.ExecuteToList("PRAGMA table_info(" + tableName + ");");
            foreach (var col in rows)
                if (DataConverter.ToBoolean(col["pk"])) 
                    ret.Add(DataConverter.ToString(col["name"]));

            return ret;
        }

        protected override void AddIndex(DatabaseAccessor da, string tableName, IndexInfo index)
        {
            // A new name is made from a GUID, with dashes replaced so it is a plain identifier. A
            // recreated index therefore gets a different name each time.
            var indName = "IND_" + Guid.NewGuid().ToString().Replace("-", "_");
            // A unique index on A and B gives "create unique index IND_... on T (A, B)".
            var sql = $"create {(index.Unique ? "unique " : string.Empty)}index {indName} on {tableName} ({string.Join(", ", index.Fields.ToArray())})";
            da.Execute(sql);
        }

        protected override void AddPrimaryKey(BaseMetadata metadata)
        {
            // Tables without key fields are left untouched. Otherwise the key is added by a full
            // table rebuild.
            if (!metadata.PrimaryKey.Any())
                return;

            var columns = metadata.PrimaryKey.Select(x => x.DbFieldName).ToArray();
            AddTableClause(metadata, $"PRIMARY KEY ({string.Join(", ", columns)})");
        }

        /// <summary>
        /// Picks the metadata fields whose column name appears in the script after a space or "("
        /// and before a space, ignoring case. The result is the column list used by both INSERT ...
        /// SELECT copies. For "CREATE TABLE T (Id integer not null, Qty numeric(18, 2) null)" and
        /// fields Id, Qty and Note, it returns "Id, Qty".
        /// </summary>
        private string GetFieldsByScript(string script, IEnumerable<Field> fields)
        {
            var columns = fields.Where(f =>
                script.ToLower().Contains(" " + f.DbFieldName.ToLower() + " ") ||
                script.ToLower().Contains("(" + f.DbFieldName.ToLower() + " ")).Select(f => f.DbFieldName).ToArray();
            return string.Join(", ", columns);
        }

        protected override void AddForeignKey(BaseMetadata metadata, Field field)
        {
            // When the field has no referenced table, nothing is changed.
            var refTable = GetFieldRefTable(metadata, field, out var typeIdColumn);
            if (string.IsNullOrEmpty(refTable))
                return;

            AddTableClause(metadata, $"FOREIGN KEY ({field.DbFieldName}) REFERENCES {refTable}({typeIdColumn})");
        }

        /// <summary>
        /// The engine cannot add a key to an existing table. The table is therefore rebuilt
        /// from its stored CREATE statement with the key appended, and its data is copied out and
        /// back through a temporary table.
        /// </summary>
        private void AddTableClause(BaseMetadata metadata, string clause)
        {
            // Indexes are read before the rebuild, because dropping the table drops them too.
            var indexes = GetIndexes(GetDataAccessor(metadata.IsSecondDb), metadata.TableName);
            var script = GetDataAccessor(metadata.IsSecondDb).ExecuteScalar("select sql from sqlite_master where type='table' and name=@table", metadata.TableName).ToString();
            // The backup table is built from the same statement, renamed with _backup and created
            // as TEMPORARY.
            GetDataAccessor(metadata.IsSecondDb).Execute(script.Replace("CREATE", "CREATE TEMPORARY").Replace(metadata.TableName, metadata.TableName + "_backup"));
            var columns = GetFieldsByScript(script, metadata.Fields);
            GetDataAccessor(metadata.IsSecondDb).Execute($"INSERT INTO {metadata.TableName}_backup ({columns}) SELECT {columns} FROM {metadata.TableName};");
            GetDataAccessor(metadata.IsSecondDb).Execute("DROP TABLE " + metadata.TableName + ";");
            // Removes the closing ")" so the clause can be appended. "CREATE TABLE T (Id integer
            // not null)" becomes "CREATE TABLE T (Id integer not null, PRIMARY KEY (Id))".
            script = script.Remove(script.Length - 1);
            script += $", {clause})";
            GetDataAccessor(metadata.IsSecondDb).Execute(script);
            GetDataAccessor(metadata.IsSecondDb).Execute($"INSERT INTO {metadata.TableName} ({columns}) SELECT {columns} FROM {metadata.TableName}_backup;");
            GetDataAccessor(metadata.IsSecondDb).Execute("DROP TABLE " + metadata.TableName + "_backup;");

            foreach (var index in indexes)
                this.AddIndex(GetDataAccessor(metadata.IsSecondDb), metadata.TableName, index);
        }

        /// <summary>
        /// Turns "numeric(p, s)" (with one or two spaces) into "numeric(p. s)" for p and s from 0
        /// to 99, so the column list can be split on commas. Larger values are left as they are.
        /// </summary>
        private string EscapeNumerics(string script)
        {
            for (var i = 0; i < 100; i++)
                for (var j = 0; j < 100; j++)
                {
                    script = script.Replace($"numeric({i}, {j})", $"numeric({i}. {j})");
                    script = script.Replace($"numeric({i},  {j})", $"numeric({i}. {j})");
                }

            return script;
        }

        /// <summary>
        /// Restores the comma masked by EscapeNumerics, always in the single-space form, e.g.
        /// "numeric(18. 2)" becomes "numeric(18, 2)".
        /// </summary>
        private string UnescapeNumerics(string script)
        {
            for (var i = 0; i < 100; i++)
                for (var j = 0; j < 100; j++)
                    script = script.Replace($"numeric({i}. {j})", $"numeric({i}, {j})");

            return script;
        }

        protected override void DeleteColumn(BaseMetadata metadata, ColumnInfo column)
        {
            var indexes = GetIndexes(GetDataAccessor(metadata.IsSecondDb), metadata.TableName);
            var script = GetDataAccessor(metadata.IsSecondDb).ExecuteScalar("select sql from sqlite_master where type='table' and name=@table", metadata.TableName).ToString();
            script = EscapeNumerics(script);
            // Strips the trailing ")" and the "CREATE TABLE name (" prefix, leaving the
            // comma-separated column and clause entries.
            var table = script.Remove(script.Length - 1).Replace("CREATE TABLE " + metadata.TableName + " (", string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            // Drops the entry whose first word is the column name, ignoring case.
            table = table.Where(p => !p.Trim().Split(' ').First().Equals(column.Name, StringComparison.OrdinalIgnoreCase)).ToArray();
            // Also drops a foreign key clause on that column, so the rebuilt table does not
            // reference a missing column.
            table = table.Where(p => !p.Trim().StartsWith("FOREIGN KEY (" + column.Name + ")", StringComparison.OrdinalIgnoreCase)).ToArray();
            var columnsScript = string.Join(", ", table);
            script = "CREATE TABLE " + metadata.TableName + " (" + columnsScript + ")";
            script = UnescapeNumerics(script);
            GetDataAccessor(metadata.IsSecondDb).Execute(script.Replace("CREATE", "CREATE TEMPORARY").Replace(metadata.TableName, metadata.TableName + "_backup"));
            // The copy list comes from the rebuilt script, so the removed column's data is not
            // carried over.
            var columns = GetFieldsByScript(script, metadata.Fields);
            GetDataAccessor(metadata.IsSecondDb).Execute($"INSERT INTO {metadata.TableName}_backup ({columns}) SELECT {columns} FROM {metadata.TableName};");
            GetDataAccessor(metadata.IsSecondDb).Execute("DROP TABLE " + metadata.TableName + ";");
            GetDataAccessor(metadata.IsSecondDb).Execute(script);
            GetDataAccessor(metadata.IsSecondDb).Execute($"INSERT INTO {metadata.TableName} ({columns}) SELECT {columns} FROM {metadata.TableName}_backup;");
            GetDataAccessor(metadata.IsSecondDb).Execute("DROP TABLE " + metadata.TableName + "_backup;");

            foreach (var index in indexes)
                this.AddIndex(GetDataAccessor(metadata.IsSecondDb), metadata.TableName, index);
        }

        protected override void DeletePrimaryKey(DatabaseAccessor da, string tableName)
        {
            // The table is resolved through AllMetadata. A name with no matching metadata throws
            // ArgumentException.
            var metadata = AllMetadata.FirstOrDefault(m => m.TableName == tableName);
            if (metadata == null)
                throw new ArgumentException(nameof(tableName));

            var indexes = GetIndexes(GetDataAccessor(metadata.IsSecondDb), metadata.TableName);
            var script = GetDataAccessor(metadata.IsSecondDb).ExecuteScalar("select sql from sqlite_master where type='table' and name=@table", metadata.TableName).ToString();
            script = EscapeNumerics(script);
            // Removes a table-level ", PRIMARY KEY (...)" clause. The pattern stops at the first
            // ")".
            script = Regex.Replace(script, @",\s*PRIMARY KEY\s*\([^)]*\)", string.Empty);
            var table = script.Remove(script.Length - 1).Replace("CREATE TABLE " + metadata.TableName + " (", string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            // Any remaining entry containing PRIMARY KEY, such as a column with an inline key, is
            // left out of the rebuilt list.
            var columns = table.Where(p => !p.Contains("PRIMARY KEY")).ToArray();
            script = "CREATE TABLE " + metadata.TableName + " (" + string.Join(", ", columns) + ")";
            script = UnescapeNumerics(script);
            GetDataAccessor(metadata.IsSecondDb).Execute(script.Replace("CREATE", "CREATE TEMPORARY").Replace(metadata.TableName, metadata.TableName + "_backup"));
            var columnsScript = GetFieldsByScript(script, metadata.Fields);
            GetDataAccessor(metadata.IsSecondDb).Execute($"INSERT INTO {metadata.TableName}_backup ({columnsScript}) SELECT {columnsScript} FROM {metadata.TableName};");
            GetDataAccessor(metadata.IsSecondDb).Execute("DROP TABLE " + metadata.TableName + ";");
            GetDataAccessor(metadata.IsSecondDb).Execute(script);
            GetDataAccessor(metadata.IsSecondDb).Execute($"INSERT INTO {metadata.TableName} ({columnsScript}) SELECT {columnsScript} FROM {metadata.TableName}_backup;");
            GetDataAccessor(metadata.IsSecondDb).Execute("DROP TABLE " + metadata.TableName + "_backup;");
            foreach (var index in indexes)
                this.AddIndex(GetDataAccessor(metadata.IsSecondDb), metadata.TableName, index);
        }

        protected override void DeleteIndex(DatabaseAccessor da, string tableName, string indexName)
        {
            // A name not found among the table's indexes is ignored, so DROP INDEX is never run
            // for it.
            if (GetIndexes(da, tableName).All(i => i.Name != indexName))
                return;

            var script = "DROP INDEX " + indexName;
            da.Execute(script);
        }

        protected override void DeleteConstraint(DatabaseAccessor da, string tableName, string constraintName)
        {
            // "0" is the default value GetColumns reports as ConstraintName for " default 0"
            // columns. There is no named constraint to drop for it.
            if (constraintName == "0")
                return;

            base.DeleteConstraint(da, tableName, constraintName);
        }

        /// <summary>
        /// Defaults are written inline by GetColumnSql when a table is created or rebuilt, so
        /// nothing is added here.
        /// </summary>
        protected override void AddDefaultConstraint(BaseMetadata metadata, Field field)
        {
        }

        protected override void UpdateExtendedProperties(DatabaseAccessor da, string tblName, string colName, Dictionary<string, string> keyValue)
        {
        }

        /// <summary>
        /// Builds the trigger "&lt;table&gt;_inserted_handler" or "&lt;table&gt;_deleted_handler".
        /// It is dropped first, so running this again replaces the old trigger.
        /// </summary>
        protected override void UpdateTriggers(RegisterMetadata metadata, bool isInsert)
        {
            var da = GetDataAccessor(metadata.IsSecondDb);
            var action = isInsert ? "inserted" : "deleted";
            var trigger = $"{metadata.TableName}_{action}_handler";
            var verb = isInsert ? "INSERT" : "DELETE";
            var prefix = isInsert ? "NEW" : "OLD";
            // On delete, resource values are negated so the summary subtracts them.
            var mult = isInsert ? "" : "-";
            var script = $"DROP TRIGGER IF EXISTS {trigger};";
            da.Execute(script);
            var allFields = metadata.DimensionFields.Concat(metadata.ResourceFields).ToList();
            var dims = metadata.DimensionFields.Select(x => x.DbFieldName).ToList();
            // Null-safe match on every dimension. For A with NEW: "(A = NEW.A OR A IS NULL AND
            // NEW.A IS NULL)". AND binds tighter than OR, so each group reads as intended.
            var equals = string.Join(" AND ", dims.Select(d => $"({d} = {prefix}.{d} OR {d} IS NULL AND {prefix}.{d} IS NULL)").ToArray());
            // Columns written by REPLACE: dimensions first, then resources, and MaxDate for price
            // registers.
            var indexFields = string.Join(", ", allFields.Select(f => f.DbFieldName).ToArray());
            // The values list starts with the changed row's dimensions, in the same order as
            // indexFields.
            var viewFields = string.Join(", ", dims.Select(f => $"{prefix}.{f}").ToArray());
            var delPriceOld = "";
            var delRestOld = "";

            if (metadata.IsRest)
            {
                // A unique index holds NULL dimensions apart, so REPLACE leaves the old row of such
                // dimensions behind: it is removed after the new summary row is written.
                if (dims.Any())
                    delRestOld = $"\r\n\tDELETE FROM {metadata.ViewTableName} WHERE {equals} AND rowid <> last_insert_rowid();";
                // Each resource value is the sum of the changed row's value (null as 0) and the
                // summary's current value for the same dimensions. With Qty 10 in the summary,
                // inserting 3 gives 13 and deleting 3 gives 7.
                foreach (var res in metadata.ResourceFields)
                    viewFields += $", (SELECT SUM({res.DbFieldName}) as {res.DbFieldName} FROM ( SELECT coalesce({mult}{prefix}.{res.DbFieldName}, 0) AS {res.DbFieldName}\r\nUNION ALL SELECT {res.DbFieldName} FROM {metadata.ViewTableName}" +
                                  (dims.Any() ? $" WHERE {equals}" : string.Empty) + "))";
            }
            else if (metadata.IsPrice)
            {
                // Price summaries are rebuilt rather than added to. The old row for these
                // dimensions is deleted first, then the price at the latest DateTime is looked up
                // in the register.
                // With no dimension fields the summary holds a single row, so the WHERE, the
                // GROUP BY and the dimension lists are left out rather than left empty, and the
                // VALUES list starts at the first price without a separator.
                var where = dims.Any() ? $" WHERE {equals}" : string.Empty;
                // Runs before REPLACE, so the row with these dimensions is always written fresh.
                delPriceOld = $"DELETE FROM {metadata.ViewTableName}{where};";
                indexFields += ", MaxDate";
                // Joins v1 and v2 on every dimension with the same null-safe rule as equals.
                var eqObj = string.Concat(dims.Select(d => $" AND (v1.{d} = v2.{d} OR v1.{d} IS NULL AND v2.{d} IS NULL)").ToArray());
                foreach (var res in metadata.ResourceFields)
                    viewFields += $", (SELECT Max(v1.{res.DbFieldName}) FROM {metadata.TableName} v1 " +
                                  $"JOIN (SELECT {string.Concat(dims.Select(d => d + ", ").ToArray())}Max(DateTime) as MaxDate FROM {metadata.TableName}{where} " +
                                  (dims.Any() ? $"GROUP BY {string.Join(", ", dims.ToArray())}" : string.Empty) + ") v2 " +
                                  $"ON v1.DateTime = v2.MaxDate{eqObj}" + ")";
                // MaxDate records that latest DateTime itself.
                viewFields += $", (SELECT Max(DateTime) as MaxDate FROM {metadata.TableName}{where})";
                // Removes the leading ", " left when there are no dimension values before the
                // prices.
                viewFields = viewFields.TrimStart(',', ' ');
            }

            // Trigger body order: delete the price row, REPLACE the summary row, then delete the
            // stale rest row. REPLACE INTO overwrites a row that clashes on a unique key.
            script = $"CREATE TRIGGER {trigger} AFTER {verb} ON {metadata.TableName}\r\nFOR EACH ROW\r\nBEGIN\r\n\t{delPriceOld}" +
                     $"\r\n\tREPLACE INTO {metadata.ViewTableName} ({indexFields}) VALUES ({viewFields});{delRestOld}\r\nEND;";
            da.Execute(script);
        }

        /// <summary>
        /// Maps a field type to the SQLite type name that TranslateToSqlType reads back, e.g. Byte
        /// gives smallint and reads back as SmallInt. For a rest register, a decimal with scale 2
        /// gives "numeric(38, 2)".
        /// </summary>
        private string GetSqlType(Field field, bool isRestReg)
        {
            string type;
            switch (field.TypeId)
            {
                case FieldTypeId.Int16:
                case FieldTypeId.Byte:
                case FieldTypeId.PeriodIndex:
                    type = "smallint";
                    break;

                case FieldTypeId.Int64:
                    type = "bigint";
                    break;

                case FieldTypeId.Boolean:
                    type = "boolean";
                    break;

                case FieldTypeId.Domain:
                case FieldTypeId.Int32:
                case FieldTypeId.LinkToDictionary:
                case FieldTypeId.TypeId:
                case FieldTypeId.RelatedTypeId:
                    type = "integer";
                    break;

                case FieldTypeId.Decimal:
                    var field2 = (DecimalField)field;
                    type = $"numeric({(isRestReg ? 38 : field2.Precision)}, {field2.Scale})";
                    break;

                case FieldTypeId.DateTime:
                    type = "timestamp";
                    break;

                case FieldTypeId.String:
                    var len = ((StringField)field).MaxLength;
                    // A MaxLength of 0 or less means unbounded text.
                    type = len > 0 ? $"varchar({len})" : "text";
                    break;

                case FieldTypeId.Binary:
                    type = "blob";
                    break;

                case FieldTypeId.Guid:
                case FieldTypeId.LinkToDocument:
                case FieldTypeId.LinkToAnyDocument:
                case FieldTypeId.StructId:
                case FieldTypeId.MetaId:
                    type = "uuid";
                    break;

                default:
                    throw new PrisanixException($"Unknow field type: name = {field.FieldName}, type = {field.TypeId}");
            }

            return type;
        }

        /// <summary>
        /// With forDeclare, only name and type are returned. Otherwise nullability is added, plus "
        /// default 0" when requested and the field needs it, e.g. "Qty integer not null default 0".
        /// </summary>
        public override string GetColumnSql(Field field, bool isRestReg, bool forDeclare, bool withDefault)
        {
            var type = GetSqlType(field, isRestReg);
            var ret = field.DbFieldName + " " + type;
            if (!forDeclare)
            {
                ret += field.AllowNull ? " null" : " not null";
                if (withDefault && IsDefConstrRequired(field))
                    ret += " default 0";
            }

            return ret;
        }

        protected override string GetUpdateColumnSql(BaseMetadata metadata, Field field)
        {
            // Produces one string of chained ALTER statements, always using non-rest precision for
            // decimals.
            var ret = $"alter table {metadata.TableName} alter column {field.DbFieldName} type {GetSqlType(field, false)};";
            if (field.AllowNull)
                ret += $"alter table {metadata.TableName} alter column {field.DbFieldName} drop not null;";
            else
                ret += $"alter table {metadata.TableName} alter column {field.DbFieldName} set not null;";

            return ret;
        }

        protected override void TruncateColumn(BaseMetadata metadata, Field field)
        {
            var da = GetDataAccessor(metadata.IsSecondDb);
            // Keeps the first MaxLength characters; MaxLength 10 gives "substr(Name, 1, 10)". The
            // field is cast to StringField.
            var script = string.Format("update {0} set {1} = substr({1}, 1, {2})", metadata.TableName, field.DbFieldName, ((StringField)field).MaxLength);
            da.Execute(script);
        }

        protected override void UpdateColumn(DatabaseAccessor da, BaseMetadata metadata, Field field)
        {
            var indexes = GetIndexes(GetDataAccessor(metadata.IsSecondDb), metadata.TableName);
            var isRestReg = metadata is RestRegisterMetadata;
            var script = GetDataAccessor(metadata.IsSecondDb).ExecuteScalar("select sql from sqlite_master where type='table' and name=@table", metadata.TableName).ToString();
            script = EscapeNumerics(script);
            var table = script.Remove(script.Length - 1).Replace("CREATE TABLE " + metadata.TableName + " (", string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            // Removes clauses that name only this column in parentheses, such as "FOREIGN KEY (F)
            // REFERENCES T(Id)".
            table = table.Where(p => !p.Contains("(" + field.DbFieldName + ")")).ToList();
            // Every entry containing the column name followed by a space is replaced with the
            // definition built from the current field metadata, default included.
            table = table.Select(p => p.Contains(field.DbFieldName + " ") ? GetColumnSql(field, isRestReg, false, true) : p).ToList();
            script = "CREATE TABLE " + metadata.TableName + " (" + string.Join(", ", table.ToArray()) + ")";
            script = UnescapeNumerics(script);
            GetDataAccessor(metadata.IsSecondDb).Execute(script.Replace("CREATE", "CREATE TEMPORARY").Replace(metadata.TableName, metadata.TableName + "_backup"));
            // Columns present in the new script are copied. Values pass through SQLite's type
            // affinity for the new declared type.
            var columns = GetFieldsByScript(script, metadata.Fields);
            GetDataAccessor(metadata.IsSecondDb).Execute($"INSERT INTO {metadata.TableName}_backup ({columns}) SELECT {columns} FROM {metadata.TableName};");
            GetDataAccessor(metadata.IsSecondDb).Execute("DROP TABLE " + metadata.TableName + ";");
            GetDataAccessor(metadata.IsSecondDb).Execute(script);
            GetDataAccessor(metadata.IsSecondDb).Execute($"INSERT INTO {metadata.TableName} ({columns}) SELECT {columns} FROM {metadata.TableName}_backup;");
            GetDataAccessor(metadata.IsSecondDb).Execute("DROP TABLE " + metadata.TableName + "_backup;");
            foreach (var index in indexes)
                this.AddIndex(GetDataAccessor(metadata.IsSecondDb), metadata.TableName, index);
        }
    }
}
