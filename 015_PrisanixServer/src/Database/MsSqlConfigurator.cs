/*
 * Supplies the SQL Server side of the schema configurator. It reads tables, columns, indexes and
 * primary keys from the system catalogs, and it creates table types, indexes, primary keys,
 * extended properties and register triggers. The constructor builds one accessor per connection
 * string, and GetDataAccessor(isSecondDb) picks between them in later calls. GetTables fetches the
 * table list and then calls GetIndexes once per table. Each trigger builder drops any trigger of
 * the same name before creating its replacement, and it declares its cursor variables through
 * GetColumnSql.
 */
using Prisanix.Core;
using Prisanix.Database;
using Prisanix.Database.Config;
using Prisanix.Database.Metadata;
using Prisanix.Metadata;
using Prisanix.Metadata.Fields;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Prisanix.Server.Database
{
	public class MsSqlConfigurator : ServerConfigurator
	{
		public MsSqlConfigurator(string connStr, string connStrSecond, IAppMetadata metadata)
			: base(connStr, connStrSecond, metadata)
		{
			DatabaseAccessor = new MsSqlDatabaseAccessor(ConnString, autoTransaction: true);
			// In single-database mode both properties hold the same accessor object, so work aimed
			// at the second database runs on the first connection.
			SecondDatabaseAccessor = (IsSingleDb ? DatabaseAccessor : new MsSqlDatabaseAccessor(ConnStringSecond, autoTransaction: true));
		}

		protected override bool HaveType(DatabaseAccessor da, string name)
		{
			// A failed connection reports the type as missing, so AppendTypeChanges will queue an
			// AddTypeAction for it.
			if (da.CheckConnect() != 0)
			{
				return false;
			}
			// The lookup matches sys.types by name only, so a type with this name in any schema
			// counts as present.
			return DataConverter.ToInt32(da.ExecuteScalar("SELECT COUNT(*) FROM sys.types WHERE name=@name", name)) > 0;
		}

		protected override void CreateTableType(DatabaseAccessor da, string name, string sqlType)
		{
			// The table type has a single Value column that is also its primary key, so a
			// table-valued parameter of this type rejects duplicate values.
			da.Execute($"CREATE TYPE {name} AS TABLE (Value {sqlType} PRIMARY KEY (Value));");
		}

		/// <summary>
		/// Only queues an AddTypeAction for each of the five table types that is absent; nothing is
		/// created here. Each type's SQL column type is passed along for CreateTableType.
		/// </summary>
		protected override void AppendTypeChanges(List<BaseConfiguratorAction> changes, bool isSecondDb)
		{
			DatabaseAccessor dataAccessor = GetDataAccessor(isSecondDb);
			string typeName = "StringEnumTypeIndexed";
			if (!HaveType(dataAccessor, typeName))
			{
				changes.Add(new AddTypeAction(isSecondDb, typeName, "nvarchar(2000) NOT NULL"));
			}
			typeName = "IntEnumTypeIndexed";
			if (!HaveType(dataAccessor, typeName))
			{
				changes.Add(new AddTypeAction(isSecondDb, typeName, "INT"));
			}
			typeName = "DecimalEnumTypeIndexed";
			if (!HaveType(dataAccessor, typeName))
			{
				changes.Add(new AddTypeAction(isSecondDb, typeName, "decimal(19,4)"));
			}
			typeName = "DateTimeEnumTypeIndexed";
			if (!HaveType(dataAccessor, typeName))
			{
				changes.Add(new AddTypeAction(isSecondDb, typeName, "datetime"));
			}
			typeName = "GuidEnumTypeIndexed";
			if (!HaveType(dataAccessor, typeName))
			{
				changes.Add(new AddTypeAction(isSecondDb, typeName, "uniqueidentifier"));
			}
		}

		protected override List<TableInfo> GetTables(DatabaseAccessor da)
		{
			// An unreachable database yields an empty table list rather than an error.
			if (da.CheckConnect() != 0)
			{
				return new List<TableInfo>();
			}
			// The extended properties are read at minor_id 0, the table level; MS_Description
			// gives the description and ObjectType gives the type.
			string sql = "select t.name, exd.value as descr, ext.value as objType from sys.tables t\r\n\t\t\t\t\t\tleft outer join sys.extended_properties exd\r\n\t\t\t\t\t\t\ton exd.major_id = t.object_id and exd.minor_id = 0 and exd.name = 'MS_Description'\r\n\t\t\t\t\t\tleft outer join sys.extended_properties ext\r\n\t\t\t\t\t\t\ton ext.major_id = t.object_id and ext.minor_id = 0 and ext.name = 'ObjectType'\r\n\t\t\t\t\t\torder by t.name";
			List<TableInfo> list = (from r in da.ExecuteToList(sql)
				select new TableInfo
				{
					Name = DataConverter.ToString(r["name"]),
					Description = DataConverter.ToString(r["descr"], string.Empty),
					Type = DataConverter.ToString(r["objType"], string.Empty).Replace(".Server", "")
				}).ToList();
			foreach (TableInfo item in list)
			{
				// Runs one extra catalog query per table.
				item.Indexes = GetIndexes(da, item.Name);
			}
			return list;
		}

		protected override List<IndexInfo> GetIndexes(DatabaseAccessor da, string table)
		{
			// Uses the legacy sysindexkeys/sysindexes views and skips indexes whose names match
			// LIKE 'PK_%', which covers the PK_<table> constraints created by AddPrimaryKey.
			string sql = "select o.name indexName, c.name as columnName from sysindexkeys k\r\n\t\t\t\t\t\tjoin sysindexes o on k.id = o.id and k.indid = o.indid\r\n\t\t\t\t\t\tjoin sys.columns c on k.id = c.object_id and k.colid = c.column_id\r\n\t\t\t\t\t\twhere c.object_id = Object_ID(@tableName) and o.name not like 'PK_%'\r\n\t\t\t\t\t\torder by o.name";
			var data = (from r in da.ExecuteToList(sql, table)
				select new
				{
					Index = DataConverter.ToString(r["indexName"]),
					Column = DataConverter.ToString(r["columnName"])
				}).ToArray();
			// Groups the flat rows by index name in first-seen order, and each index keeps its
			// columns in row order. For example, rows (IX_a, c1), (IX_a, c2), (IX_b, c3) become
			// IX_a [c1, c2] and IX_b [c3].
			return (from index in data.Select(x => x.Index).Distinct()
				select new IndexInfo
				{
					Name = index,
					Fields = (from x in data
						where x.Index == index
						select x.Column).ToList()
				}).ToList();
		}

		protected override List<ColumnInfo> GetColumns(DatabaseAccessor da, string tableName)
		{
			// The left joins to sysconstraints can produce more than one row for a column that has
			// several constraints, giving one ColumnInfo per constraint. ref_tbl is filled only
			// when the constraint is a foreign key.
			string sql = "select c.name, c.system_type_id, c.max_length, c.precision, c.scale, ex.value as descr,\r\n\t\t\t\t\t\t\tc.is_nullable, o.name as constr, po.name as ref_tbl\r\n\t\t\t\t\t\tfrom sys.columns c  \r\n\t\t\t\t\t\tleft outer join sys.extended_properties ex \r\n\t\t\t\t\t\t\ton ex.major_id = c.object_id and ex.minor_id = c.column_id and ex.name = 'MS_Description'  \r\n\t\t\t\t\t\tleft join sysconstraints con on (con.id = c.object_id and con.colid = c.column_id)\r\n\t\t\t\t\t\tleft join sysobjects o on con.constid = o.id\r\n\t\t\t\t\t\tleft join sysforeignkeys fk on con.constid = fk.constid\r\n\t\t\t\t\t\tleft join sysobjects po on fk.rkeyid = po.id\r\n\t\t\t\t\t\twhere Object_ID = Object_ID(@tableName)";
			return (from r in da.ExecuteToList(sql, tableName)
				select new ColumnInfo
				{
					Name = DataConverter.ToString(r["name"]),
					Description = DataConverter.ToString(r["descr"], string.Empty),
					Type = (SqlType)DataConverter.ToInt32(r["system_type_id"]),
					MaxLength = DataConverter.ToInt32(r["max_length"]),
					Precision = DataConverter.ToInt32(r["precision"]),
					Scale = DataConverter.ToInt32(r["scale"]),
					AllowNull = DataConverter.ToBoolean(r["is_nullable"]),
					ConstraintName = DataConverter.ToString(r["constr"], string.Empty),
					ReferenceTable = DataConverter.ToString(r["ref_tbl"], string.Empty)
				}).ToList();
		}

		protected override List<string> GetPrimaryColumns(DatabaseAccessor da, string tableName)
		{
			// Returns the columns of the primary-key constraint, or an empty list when the table
			// has none.
			string sql = "select column_name from information_schema.key_column_usage\r\n\t\t\t\t\t\twhere OBJECTPROPERTY(OBJECT_ID(constraint_name), 'IsPrimaryKey') = 1 and table_name = @tableName";
			return (from r in da.ExecuteToList(sql, tableName)
				select DataConverter.ToString(r["column_name"])).ToList();
		}

		protected override void AddIndex(DatabaseAccessor da, string tableName, IndexInfo index)
		{
			// The name ignores index.Name: it is IX or IND plus a fresh GUID with hyphens turned
			// into underscores, so it is a valid unquoted identifier. Each call therefore creates
			// a new index.
			string prefix = (index.Clustered ? "IX" : "IND");
			string separator = "_";
			Guid guid = Guid.NewGuid();
			string indexName = prefix + separator + guid.ToString().Replace("-", "_");
			// For a unique clustered index on A and B this produces "create unique clustered index
			// IX_<guid> on T (A, B)".
			string sql = $"create {(index.Unique ? "unique " : string.Empty)}{(index.Clustered ? "clustered " : string.Empty)}index {indexName} on {tableName} ({string.Join(", ", index.Fields.ToArray())})";
			da.Execute(sql);
		}

		protected override void AddPrimaryKey(BaseMetadata metadata)
		{
			// Does nothing when the metadata declares no key fields.
			if (metadata.PrimaryKey.Any())
			{
				string[] array = metadata.PrimaryKey.Select((Field x) => x.DbFieldName).ToArray();
				// The constraint is named PK_<table>, for example PK_Orders, and it always runs on
				// the database that the metadata belongs to.
				string sql = string.Format("alter table {0} add constraint PK_{0} primary key clustered ({1})", metadata.TableName, string.Join(", ", array));
				GetDataAccessor(metadata.IsSecondDb).Execute(sql);
			}
		}

		protected override void DeletePrimaryKey(DatabaseAccessor da, string tableName)
		{
			// The existing key name is read from sysobjects because a key created outside
			// AddPrimaryKey may not follow the PK_<table> pattern.
			string sql = "select name from sysobjects where xtype = 'PK' and parent_obj = object_id(@tableName)";
			string primaryKeyName = DataConverter.ToString(da.ExecuteToOne(sql, tableName)["name"]);
			if (!string.IsNullOrEmpty(primaryKeyName))
			{
				// The name is bracketed so that key names which are not plain identifiers still
				// parse.
				sql = $"alter table {tableName} drop constraint [{primaryKeyName}]";
				da.Execute(sql);
			}
		}

		protected override void UpdateExtendedProperties(DatabaseAccessor da, string tblName, string colName, Dictionary<string, string> keyValue)
		{
			// Each key/value pair is an upsert: sp_addextendedproperty runs when the property does
			// not exist yet, otherwise sp_updateextendedproperty runs. The schema is always dbo.
			foreach (KeyValuePair<string, string> item in keyValue)
			{
				bool hasColumn = !string.IsNullOrEmpty(colName);
				// With no column name the level-2 arguments are null, so the property attaches to
				// the table itself instead of a column.
				string columnArguments = (hasColumn ? ", 'column', @colName" : ", null, null");
				string propertyArguments = "@propName, @propValue, 'schema', @schema, 'table', @tblName";
				// Slot {1} is appended both to the fn_listextendedproperty call and to the stored
				// procedure calls, so the existence check looks at the same object level that gets
				// written.
				string sql = string.Format("if not exists(select * from fn_listextendedproperty(null, 'schema', @schema, 'table', @tblName{1}) where name = @propName)\r\n\t\t\t\tbegin\r\n\t\t\t\t\texec sys.sp_addextendedproperty {0}{1}\r\n\t\t\t\tend\r\n\t\t\t\telse\r\n\t\t\t\tbegin\r\n\t\t\t\t\texec sys.sp_updateextendedproperty {0}{1}\r\n\t\t\t\tend", propertyArguments, columnArguments);
				// The accessor takes parameters as alternating name/value entries; @colName is
				// appended only when the SQL refers to it.
				List<object> list = new List<object>
				{
					"@propName",
					item.Key,
					"@propValue",
					item.Value,
					"@schema",
					"dbo",
					"@tblName",
					tblName
				};
				if (hasColumn)
				{
					list.Add("@colName");
					list.Add(colName);
				}
				da.Execute(sql, list.ToArray());
			}
		}

		protected override void UpdateTriggers(RegisterMetadata metadata, bool isInsert)
		{
			// The two flags are checked independently, so a register that is both a rest register
			// and a price register goes through both builders.
			if (metadata.IsRest)
			{
				UpdateRestTriggers(metadata, isInsert);
			}
			if (metadata.IsPrice)
			{
				UpdatePriceTriggers(metadata, isInsert);
			}
		}

		private void UpdatePriceTriggers(RegisterMetadata metadata, bool isInsert)
		{
			DatabaseAccessor dataAccessor = GetDataAccessor(metadata.IsSecondDb);
			// Selects the trigger pseudo-table. For table RegPrice on insert, the trigger is named
			// RegPrice_inserted_handler.
			string changedRows = (isInsert ? "inserted" : "deleted");
			string viewTableName = metadata.ViewTableName;
			string triggerName = metadata.TableName + "_" + changedRows + "_handler";
			string triggerEvent = (isInsert ? "insert" : "delete");
			// Dropping first lets the method be called again to rebuild the trigger after the
			// register's fields change.
			string sql = $"if exists (select * from sys.triggers where name = '{triggerName}') drop trigger {triggerName}";
			dataAccessor.Execute(sql);
			string[] dimensionNames = metadata.DimensionFields.Select((Field x) => x.DbFieldName).ToArray();
			string[] resourceNames = metadata.ResourceFields.Select((Field x) => x.DbFieldName).ToArray();
			string dimensionList = string.Join(", ", dimensionNames);
			string resourceList = string.Join(", ", resourceNames);
			// A plain "=" never matches nulls, so the explicit "both null" branch lets a null
			// dimension match a null cursor variable.
			string dimensionFilter = string.Join(" and ", (from x in dimensionNames
				select $"({x} = @{x} or ({x} is null and @{x} is null))").ToArray());
			// forDeclare omits null/default clauses, which variable declarations don't accept.
			// isRestReg makes decimal dimensions declare as decimal(38, scale).
			string variableDeclarations = string.Join(Environment.NewLine, (from x in metadata.DimensionFields
				select "declare @" + GetColumnSql(x, forDeclare: true, isRestReg: true, withDefault: false) + ";").ToArray());
			string variableList = string.Join(", ", (from x in dimensionNames
				select "@" + x).ToArray());
			// AND binds tighter than OR, so each term reads as "equal, or both null".
			string dimensionJoin = string.Join(" AND ", (from d in dimensionNames
				select $"(v1.{d} = v2.{d} OR v1.{d} IS NULL AND v2.{d} IS NULL)").ToArray());
			// Builds an after-insert or after-delete trigger that keeps the latest-price table
			// current. For each distinct dimension combination touched by the statement, the
			// summary row is deleted and rebuilt from the register rows with the greatest
			// DateTime. Max() over the resources picks one value when several rows share that
			// date. The delete runs first, so a combination with no rows left ends up with no
			// summary row. Without dimensions there is one combination, rebuilt without a cursor.
			sql = ((dimensionNames.Length != 0) ? $"create trigger {triggerName} on {metadata.TableName} after {triggerEvent} as\r\nbegin\r\n\r\n\tdeclare changes cursor local fast_forward for\r\n\tselect {dimensionList} from {changedRows} temp\r\n\tgroup by {dimensionList};\r\n\t{variableDeclarations}\r\n\topen changes;\r\n\tfetch next from changes into {variableList};\r\n\twhile @@fetch_status = 0 begin\r\n\t\tdelete from {viewTableName} where {dimensionFilter};\r\n\r\n\t\tinsert into {viewTableName} (MaxDate, {dimensionList}, {resourceList}) \r\n\t\tselect MaxDate, {dimensionList}, {string.Join(", ", resourceNames.Select((string f) => "Max(" + f + ")").ToArray())} from (\r\n\t\tselect v2.MaxDate, {string.Join(", ", dimensionNames.Select((string f) => "v1." + f).ToArray())}, {resourceList} from {metadata.TableName} v1 join\r\n\t\t(select Max(DateTime) as MaxDate, {dimensionList} from {metadata.TableName} where {dimensionFilter} \r\n\t\tgroup by {dimensionList}) v2 on v1.DateTime = v2.MaxDate AND {dimensionJoin}\r\n\t\t) t group by MaxDate, {dimensionList};\r\n\r\n\t\tfetch next from changes into {variableList};\r\n\tend;\r\n\tclose changes;\r\n\tdeallocate changes;\r\nend;" : $"create trigger {triggerName} on {metadata.TableName} after {triggerEvent} as\r\nbegin\r\n\tdelete from {viewTableName};\r\n\r\n\tinsert into {viewTableName} (MaxDate, {resourceList}) \r\n\tselect MaxDate, {string.Join(", ", resourceNames.Select((string f) => "Max(" + f + ")").ToArray())} from (\r\n\tselect v2.MaxDate, {resourceList} from {metadata.TableName} v1 join\r\n\t(select Max(DateTime) as MaxDate from {metadata.TableName}) v2 on v1.DateTime = v2.MaxDate\r\n\t) t group by MaxDate;\r\nend;");
			dataAccessor.Execute(sql);
		}

		private void UpdateRestTriggers(RegisterMetadata metadata, bool isInsert)
		{
			DatabaseAccessor dataAccessor = GetDataAccessor(metadata.IsSecondDb);
			string srcName = (isInsert ? "inserted" : "deleted");
			string dstName = metadata.ViewTableName;
			string triggerName = metadata.TableName + "_" + srcName + "_handler";
			string triggerEvent = (isInsert ? "insert" : "delete");
			string sql = $"if exists (select * from sys.triggers where name = '{triggerName}') drop trigger {triggerName}";
			dataAccessor.Execute(sql);
			// Dimensions come before resources. The declare cursorFields and the fetch cursorFields both depend on
			// this order.
			List<Field> cursorFields = metadata.DimensionFields.Concat(metadata.ResourceFields).ToList();
			// The column lists below rely on DimensionFields and ResourceFields keeping the same
			// order, because the insert column list is paired with the fetched variables.
			List<string> dimensionNames = metadata.DimensionFields.Select((Field x) => x.DbFieldName).ToList();
			List<string> resourceNames = metadata.ResourceFields.Select((Field x) => x.DbFieldName).ToList();
			string dimensionList = string.Join(", ", dimensionNames.ToArray());
			string resourceList = string.Join(", ", resourceNames.ToArray());
			// For each touched dimension combination, the cursor sums the change from the
			// pseudo-table with the current total in the view table. For example, a view row with
			// total 10 plus an inserted -10 gives 0, and that row is then deleted.
			string resourceSums = string.Join(", ", (from x in resourceNames
				select $"sum({x}) as {x}").ToArray());
			string changedDimensions = string.Join(", ", (from x in dimensionNames
				select srcName + "." + x).ToArray());
			string changedResourceSums = string.Join(", ", (from x in resourceNames
				select $"{(isInsert ? string.Empty : "-")}sum(isnull({srcName}.{x}, 0)) as {x}").ToArray());
			string viewDimensions = string.Join(", ", (from x in dimensionNames
				select dstName + "." + x).ToArray());
			// Only view rows whose dimensions match some changed row are included, because the
			// exists filter uses changedRowMatch.
			string viewResourceSums = string.Join(", ", (from x in resourceNames
				select $"sum(isnull({dstName}.{x}, 0)) as {x}").ToArray());
			string changedRowMatch = string.Join(" and ", (from x in dimensionNames
				select $"({srcName}.{x} = {dstName}.{x} or ({srcName}.{x} is null and {dstName}.{x} is null))").ToArray());
			string dimensionFilter = string.Join(" and ", (from x in dimensionNames
				select $"({x} = @{x} or ({x} is null and @{x} is null))").ToArray());
			string variableDeclarations = string.Join(Environment.NewLine, (from x in cursorFields
				select "declare @" + GetColumnSql(x, forDeclare: true, isRestReg: true, withDefault: false) + ";").ToArray());
			string variableList = string.Join(", ", (from x in cursorFields
				select "@" + x.DbFieldName).ToArray());
			// A combination is deleted only when every resource total is zero; otherwise it is
			// updated, or inserted when the update touched no row.
			string allResourcesZero = string.Join(" and ", (from x in resourceNames
				select "@" + x + " = 0").ToArray());
			string resourceAssignments = string.Join(", ", (from x in resourceNames
				select $"{x} = @{x}").ToArray());
			// The dimensionless variant keeps a single total row: the update has no where clause,
			// and an empty view table gets an insert.
			sql = ((dimensionNames.Count != 0) ? $"create trigger {triggerName} on {metadata.TableName} after {triggerEvent} as\r\nbegin\r\n\tdeclare changes cursor local fast_forward for\r\n\tselect {dimensionList}, {resourceSums} from\r\n\t(\r\n\t\tselect {changedDimensions}, {changedResourceSums} from {srcName}\r\n\t\tgroup by {changedDimensions}\r\n\t\tunion all\r\n\t\tselect {viewDimensions}, {viewResourceSums} from {dstName} where exists\r\n\t\t(\r\n\t\t\tselect * from {srcName} where {changedRowMatch}\r\n\t\t)\r\n\t\tgroup by {viewDimensions}\r\n\t) temp\r\n\tgroup by {dimensionList};\r\n\t{variableDeclarations}\r\n\topen changes;\r\n\tfetch next from changes into {variableList};\r\n\twhile @@fetch_status = 0 begin\r\n\t\tif {allResourcesZero}\r\n\t\tbegin\r\n\t\t\tdelete from {dstName} where {dimensionFilter};\r\n\t\tend;\r\n\t\telse\r\n\t\tbegin\r\n\t\t\tupdate {dstName} set {resourceAssignments} where {dimensionFilter};\r\n\t\t\tif @@rowcount = 0\r\n\t\t\tbegin\r\n\t\t\t\tinsert into {dstName} ({dimensionList}, {resourceList}) values ({variableList});\r\n\t\t\tend;\r\n\t\tend;\r\n\t\tfetch next from changes into {variableList};\r\n\tend;\r\n\tclose changes;\r\n\tdeallocate changes;\r\nend;" : $"create trigger {triggerName} on {metadata.TableName} after {triggerEvent} as\r\nbegin\r\n\tdeclare changes cursor local fast_forward for\r\n\tselect {resourceSums} from\r\n\t(\r\n\t\tselect {changedResourceSums} from {srcName}\r\n\t\tunion all\r\n\t\tselect {viewResourceSums} from {dstName} where exists\r\n\t\t(\r\n\t\t\tselect * from {srcName}\r\n\t\t)\r\n\t) temp\r\n\t{variableDeclarations}\r\n\topen changes;\r\n\tfetch next from changes into {variableList};\r\n\twhile @@fetch_status = 0 begin\r\n\t\tif {allResourcesZero}\r\n\t\tbegin\r\n\t\t\tdelete from {dstName};\r\n\t\tend;\r\n\t\telse\r\n\t\tbegin\r\n\t\t\tupdate {dstName} set {resourceAssignments};\r\n\t\t\tif @@rowcount = 0\r\n\t\t\tbegin\r\n\t\t\t\tinsert into {dstName} ({resourceList}) values ({variableList});\r\n\t\t\tend;\r\n\t\tend;\r\n\t\tfetch next from changes into {variableList};\r\n\tend;\r\n\tclose changes;\r\n\tdeallocate changes;\r\nend;");
			dataAccessor.Execute(sql);
		}

		public override string GetColumnSql(Field field, bool isRestReg, bool forDeclare, bool withDefault)
		{
			string sqlType;
			// Maps each field type to a SQL Server column type; any other type throws
			// PrisanixException.
			switch (field.TypeId)
			{
			case FieldTypeId.Byte:
				sqlType = "tinyint";
				break;
			case FieldTypeId.Int64:
				sqlType = "bigint";
				break;
			case FieldTypeId.Boolean:
				sqlType = "bit";
				break;
			case FieldTypeId.Int16:
				sqlType = "smallint";
				break;
			case FieldTypeId.Int32:
			// Domain and Bitmap values are stored as plain int, like Int32.
			case FieldTypeId.Domain:
			case FieldTypeId.Bitmap:
				sqlType = "int";
				break;
			case FieldTypeId.Decimal:
			{
				DecimalField decimalField = (DecimalField)field;
				// Rest registers always use precision 38, the SQL Server maximum, because their
				// view tables and trigger variables hold running totals. Other decimals keep the
				// declared precision, for example decimal(19, 4).
				sqlType = $"decimal({(isRestReg ? 38 : decimalField.Precision)}, {decimalField.Scale})";
				break;
			}
			case FieldTypeId.DateTime:
				sqlType = "datetime";
				break;
			case FieldTypeId.String:
			{
				int maxLength = ((StringField)field).MaxLength;
				// A zero or negative length maps to varchar(max), and any other length maps to
				// varchar(n).
				sqlType = ((maxLength <= 0) ? "varchar(max)" : $"varchar({maxLength})");
				break;
			}
			case FieldTypeId.Binary:
			{
				int maxLength = ((BinaryField)field).MaxLength;
				// Only a length of exactly 0 maps to varbinary(max).
				sqlType = ((maxLength == 0) ? "varbinary(max)" : $"varbinary({maxLength})");
				break;
			}
			case FieldTypeId.LinkToDictionary:
			case FieldTypeId.DataSource:
			case FieldTypeId.File:
				// Dictionary links, data sources and files are all stored as GUIDs.
				sqlType = "uniqueidentifier";
				break;
			default:
				throw new PrisanixException($"Unknow field type: name = {field.FieldName}, type = {field.TypeId}");
			}
			string columnSql = field.DbFieldName + " " + sqlType;
			// Variable declarations get just name and type. Column definitions add nullability
			// and, when requested and IsDefConstrRequired agrees, a " default 0" clause.
			if (!forDeclare)
			{
				columnSql += (field.AllowNull ? " null" : " not null");
				if (withDefault && IsDefConstrRequired(field))
				{
					columnSql += " default 0";
				}
			}
			return columnSql;
		}

		protected override string GetUpdateColumnSql(BaseMetadata metadata, Field field)
		{
			// Altering a column never adds a default. Decimals get precision 38 when the metadata
			// is a RestRegisterMetadata, for example "alter table T alter column Qty decimal(38,
			// 4) not null".
			return "alter table " + metadata.TableName + " alter column " + GetColumnSql(field, metadata is RestRegisterMetadata, forDeclare: false, withDefault: false);
		}
	}
}
