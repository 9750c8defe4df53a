/*
 * Brings the physical schema of one or two databases into line with the application metadata.
 * GetChanges reads tables, columns, indexes and primary keys through the abstract per-dialect
 * readers, compares each metadata object with them and keeps the resulting action list in Changes.
 * ApplyChanges must be called afterwards on the same instance: it creates missing databases, adds
 * tables, runs the other actions inside transactions on both accessors, commits, drops obsolete
 * tables and stores the metadata hash. FastCheckDatabase uses that stored hash to skip the
 * per-table comparison when nothing changed, and the lock methods share rows in the aux_locks
 * table.
 */
using System.Data.Common;
using Prisanix.Core;
using Prisanix.Database;
using Prisanix.Database.Config;
using Prisanix.Database.Metadata;
using Prisanix.Log;
using Prisanix.Metadata;
using Prisanix.Metadata.Fields;
using Prisanix.Users;

namespace Prisanix.Server.Database
{
	/// <summary>
	/// Конфигуратор базы данных для серверной платформы
	/// </summary>
	public abstract class ServerConfigurator : Configurator
	{
		/// <summary>
		/// Serves as the lock name written to aux_locks and as the name of the context through
		/// which ApplyChanges creates the administrator user.
		/// </summary>
		public static readonly string ConfiguratorContextName = "Configurator";

		#region Properties
		
		/// <summary>
		/// Доступ к базе данных основной информационной базы
		/// </summary>
		protected DatabaseAccessor DatabaseAccessor { get; set; }
		
		/// <summary>
		/// Доступ к базе данных системной информационной базы 
		/// </summary>
		protected DatabaseAccessor SecondDatabaseAccessor { get; set; }

		/// <summary>
		/// True when both connection strings are equal. Both accessors then reach one database, so
		/// databases are created once, transactions are opened once, and type changes and table
		/// drops for the second database are skipped.
		/// </summary>
		protected bool IsSingleDb { get; set; }

		/// <summary>
		/// Строка подключения основной информационной базы
		/// </summary>
		protected string ConnString { get; set; }
		
		/// <summary>
		/// Строка подключения системной информационной базы
		/// </summary>
		protected string ConnStringSecond { get; set; }
		
		/// <summary>
		/// Метаданные приложения
		/// </summary>
		protected IAppMetadata AppMetadata { get; set; }

		/// <summary>
		/// Filled by GetChanges and read by ApplyChanges without a null check, so GetChanges must
		/// run first; ApplyChanges sets it back to null when it succeeds.
		/// </summary>
		protected List<BaseConfiguratorAction> Changes { get; set; }
		
		/// <summary>
		/// Признак добавления описания в базу данных
		/// </summary>
		protected bool AllowDescription { get; set; }
		
		/// <summary>
		/// Признак принудительного обновления всех триггеров
		/// </summary>
		protected bool ForceUpdateTriggers { get; set; }

		/// <summary>
		/// Признак того, что столбец должен быть перезаполнен
		/// </summary>
		protected bool ForceColumnRecreate { get; set; }
		
		#endregion

		/// <summary>
		/// The constructor does not assign DatabaseAccessor or SecondDatabaseAccessor; every method
		/// that touches a database needs them set before it is called.
		/// </summary>
		protected ServerConfigurator(string connStr, string connStrSecond, IAppMetadata metadata)
		{
			AllowDescription = true;
			// методанные для серверной платформы
			ConnString = connStr;
			ConnStringSecond = connStrSecond;
			// Plain string equality, so two strings that reach the same database but are written
			// differently count as two databases.
			IsSingleDb = ConnString == ConnStringSecond;
			AppMetadata = metadata;
			// The built-in system objects come first and the application objects follow;
			// GetChanges walks this list in order, and that order decides the order of the actions
			// it produces.
			AllMetadata = new List<BaseMetadata>
				{
					new EventMetadata(),
					new NumeratorMetadata(),
					new SequenceBoundaryMetadata(),
					new LockMetadata(),
					new LogMetadata(),
					new SourceMetadata(),
					new AuditMetadata(),
					new ParamMetadata(),
					new WizardsMetadata(),
					new ModulesMetadata(),
					new ConfigMetadata() 
				};
			// Domain objects are left out, so no table is compared or created for them here.
			AllMetadata.AddRange(metadata.All.Where(m => !(m is DomainMetadata)));
		}

		/// <summary>
		/// Any exception from the query counts as an empty database, a failed connection included,
		/// since there is no way to tell the cases apart here.
		/// </summary>
		public override bool IsEmptyDatabase() 
		{ 
			// Built only to get the users table and code column names for the probe query.
			var users = new UserMetadata(string.Empty);
			try
			{
				DatabaseAccessor.ExecuteToList($"SELECT {users.CodeField} FROM {users.TableName}");
				return false;
			}
			catch
			{
				return true;
			}
		}
		
		
		#region Configurator

		#region Read Database

		/// <summary>
		/// Per-dialect readers of the existing schema that GetChanges and FastCheckMetadata compare
		/// against metadata.
		/// </summary>
		protected abstract List<TableInfo> GetTables(DatabaseAccessor da);
		protected abstract List<IndexInfo> GetIndexes(DatabaseAccessor da, string table);
		protected abstract List<ColumnInfo> GetColumns(DatabaseAccessor da, string tableName);
		protected abstract List<string> GetPrimaryColumns(DatabaseAccessor da, string tableName);

		#endregion

		#region Create database

		/// <summary>
		/// Returns one column definition; AddTable drops empty results, and IsColumnsEquals calls
		/// it with withDefault false to build a trial ALTER COLUMN.
		/// </summary>
		public abstract string GetColumnSql(Field field, bool isRestReg, bool forDeclare, bool withDefault);
		protected abstract string GetUpdateColumnSql(BaseMetadata metadata, Field field);
		protected abstract void AddIndex(DatabaseAccessor da, string tableName, IndexInfo index);

		protected abstract void AddPrimaryKey(BaseMetadata metadata);

		/// <summary>
		/// Находит первичный ключ в таблице и удаляет его
		/// </summary>
		protected abstract void DeletePrimaryKey(DatabaseAccessor da, string tableName);

		protected abstract void UpdateExtendedProperties(DatabaseAccessor da, string tblName, string colName,
			Dictionary<string, string> keyValue);

		/// <summary>
		/// The one-argument overload calls this twice, once with isInsert true and once with false.
		/// </summary>
		protected abstract void UpdateTriggers(RegisterMetadata metadata, bool isInsert);

		/// <summary>
		/// Hooks for dialects with user-defined table types; by default no type actions are
		/// produced and none exist.
		/// </summary>
		protected virtual void AppendTypeChanges(List<BaseConfiguratorAction> changes, bool isSecondDb) { }
		protected virtual bool HaveType(DatabaseAccessor da, string name) { return false; }
		protected virtual void CreateTableType(DatabaseAccessor da, string name, string sqlType) { }

		/// <summary>
		/// Creates the table and then, in order, writes column descriptions, writes the table
		/// properties, adds indexes with at least one field, adds the primary key and fills a price
		/// register. Foreign keys are not added here; AppendMetadataChanges queues separate
		/// ForeignKeyAdd actions for a new table.
		/// </summary>
		protected virtual void AddTable(BaseMetadata metadata)
		{
			var isRestReg = metadata is RestRegisterMetadata;
			var fieldSql = metadata.Fields.Select(x => GetColumnSql(x, isRestReg, false, true)).Where(x => !string.IsNullOrEmpty(x)).ToArray();
			var sql = $"create table {metadata.TableName} ({string.Join(", ", fieldSql)})";
			var da = GetDataAccessor(metadata.IsSecondDb);
			da.Execute(sql);
			foreach (var field in metadata.Fields)
			{
				// A null column is fine here because the Description flag alone never reads it
				// inside UpdateColumn.
				UpdateColumn(metadata, field, null, ColumnModifications.Description);
			}
			// Writes the Description and ObjectType properties that GetChanges later reads back to
			// recognise the table as its own.
			UpdateTable(metadata);

			foreach (var index in metadata.GetAllIndexes().Where(i => i.Fields.Count > 0))
			{
				AddIndex(GetDataAccessor(metadata.IsSecondDb), metadata.TableName, index);
			}

			AddPrimaryKey(metadata);

			// A price register table is filled from its source register right after creation, so
			// existing register rows are reflected at once.
			if (metadata is PriceRegisterMetadata regMetadata)
			{
				FillPriceRegister(regMetadata);
			}
		}

		/// <summary>
		/// Example with dimension Item and resource Price: INSERT INTO t (MaxDate, Item, Price)
		/// SELECT MaxDate, Item, Max(Price) FROM (SELECT v2.MaxDate, v1.Item, v1.Price FROM src v1
		/// JOIN (SELECT Max(DateTime) as MaxDate, Item FROM src GROUP BY Item) v2 ON v1.DateTime =
		/// v2.MaxDate AND (...Item null-safe match...)) t GROUP BY MaxDate, Item. Union lists a
		/// field that is both dimension and resource only once.
		/// </summary>
		internal static string GetFillPriceRegisterSql(PriceRegisterMetadata regMetadata)
		{
			// The price register keeps only the latest row per dimension combination. Inner group:
			// Max(DateTime) per dimensions. That result is joined back on date and dimensions,
			// with NULL matching NULL, and ties on the same date collapse to Max of each resource.
			// Without dimensions the dimension lists and the inner GROUP BY are left out.
			return $"INSERT INTO {regMetadata.TableName} (MaxDate, {string.Join(", ", regMetadata.DimensionFields.Union(regMetadata.ResourceFields).Select(f => f.DbFieldName).ToArray())})" +
			       $" SELECT MaxDate{string.Concat(regMetadata.DimensionFields.Select(f => ", " + f.DbFieldName).ToArray())}," +
			       $" {string.Join(", ", regMetadata.ResourceFields.Select(f => "Max(" + f.DbFieldName + ")").ToArray())} FROM (" +
			       $" SELECT v2.MaxDate, {string.Join(", ", regMetadata.DimensionFields.Union(regMetadata.ResourceFields).Select(f => "v1." + f.DbFieldName).ToArray())} FROM {regMetadata.RegisterMetadata.TableName} v1" +
			       $" JOIN (SELECT Max(DateTime) as MaxDate{string.Concat(regMetadata.DimensionFields.Where(f => f.FieldName != "MaxDate").Select(f => ", " + f.DbFieldName).ToArray())} FROM {regMetadata.RegisterMetadata.TableName}{(regMetadata.DimensionFields.Any() ? " GROUP BY " + string.Join(", ", regMetadata.DimensionFields.Select(f => f.DbFieldName).ToArray()) : string.Empty)}) v2" + 
			       $" ON v1.DateTime = v2.MaxDate{string.Concat(regMetadata.DimensionFields.Select(f => $" AND (v1.{f.DbFieldName} = v2.{f.DbFieldName} OR v1.{f.DbFieldName} IS NULL AND v2.{f.DbFieldName} IS NULL)").ToArray())}" + 
			       $") t GROUP BY MaxDate{string.Concat(regMetadata.DimensionFields.Select(f => ", " + f.DbFieldName).ToArray())}";
		}

		/// <summary>
		/// Sums every resource per combination of dimensions and keeps only groups where at least
		/// one sum is nonzero. Example with dimension Item and resource Qty: rows (A, 5), (A, -5),
		/// (B, 3) give the single row (B, 3).
		/// </summary>
		internal static string GetFillRestRegisterSql(RestRegisterMetadata regMetadata)
		{
			var reg = regMetadata.RegisterMetadata;
			return "INSERT INTO " + regMetadata.TableName + " (" + string.Join(", ", reg.DimensionFields.Select(f => f.DbFieldName).ToArray()) + ", " + string.Join(", ", reg.ResourceFields.Select(f => f.DbFieldName).ToArray()) + ")" +
			       " SELECT " + string.Join(", ", reg.DimensionFields.Select(f => f.DbFieldName).ToArray()) + ", " + string.Join(", ", reg.ResourceFields.Select(f => "SUM(" + f.DbFieldName + ")").ToArray()) +
			       " FROM " + reg.TableName +
			       " GROUP BY " + string.Join(", ", reg.DimensionFields.Select(f => f.DbFieldName).ToArray()) +
			       " HAVING " + string.Join(" OR ", reg.ResourceFields.Select(f => "SUM(" + f.DbFieldName + ") <> 0").ToArray());
		}

		/// <summary>
		/// Runs on the accessor of the register's own database, which may be the second one.
		/// </summary>
		protected void FillPriceRegister(PriceRegisterMetadata regMetadata)
		{
			var sql = GetFillPriceRegisterSql(regMetadata);
			var da = GetDataAccessor(regMetadata.IsSecondDb);
			da.Execute(sql);
		}

		/// <summary>
		/// Used only for deferred drops, which ApplyChanges runs after commit and retries when a
		/// drop fails.
		/// </summary>
		protected virtual void DeleteTable(DatabaseAccessor da, string name)
		{
			da.Execute("drop table " + name);
		}

		/// <summary>
		/// Stores the object name as the description and the full CLR type name as ObjectType.
		/// GetChanges compares both with the values it reads back: a different type makes it drop
		/// and re-create the table, and an unmatched table that still has a type gets dropped.
		/// </summary>
		protected virtual void UpdateTable(BaseMetadata metadata)
		{
			UpdateExtendedProperties(GetDataAccessor(metadata.IsSecondDb), metadata.TableName, null, 
				new Dictionary<string, string> { { "MS_Description", metadata.ObjectName }, {"ObjectType", metadata.GetType().ToString()} });
		}
		
		/// <summary>
		/// The index name is bracket-quoted; the table name is used as given.
		/// </summary>
		protected virtual void DeleteIndex(DatabaseAccessor da, string tableName, string indexName)
		{
			var sql = "drop index [" + indexName + "] on " + tableName;
			da.Execute(sql);
		}
		
		/// <summary>
		/// Cuts stored strings to the new length before the column is narrowed. The cast to
		/// StringField holds because UpdateColumn only calls this for string fields. Example:
		/// MaxLength 50 keeps characters 1 through 50 of every value.
		/// </summary>
		protected virtual void TruncateColumn(BaseMetadata metadata, Field field)
		{
			var da = GetDataAccessor(metadata.IsSecondDb);
			var sql = string.Format("update {0} set {1} = substring({1}, 1, {2})", metadata.TableName, field.DbFieldName, ((StringField)field).MaxLength);
			da.Execute(sql);
		}
		
		/// <summary>
		/// Applies one set of modification flags, in an order that matters: constraints are dropped
		/// first, strings are truncated before narrowing, then the column is altered, re-created or
		/// given a default, and only then are the description and foreign key added. The column
		/// must be non-null whenever ForeignKeyDelete, TypeUpdate or TypeRecreate is set; the other
		/// flags do not read it.
		/// </summary>
		protected virtual void UpdateColumn(BaseMetadata metadata, Field field, ColumnInfo column, ColumnModifications modifications)
		{
			var da = GetDataAccessor(metadata.IsSecondDb);
			var isAlter = modifications.HasFlag(ColumnModifications.TypeUpdate);
			var isRecreate = modifications.HasFlag(ColumnModifications.TypeRecreate);
			if (modifications.HasFlag(ColumnModifications.ForeignKeyDelete) || isAlter || isRecreate)
			{
				DeleteConstraint(da, metadata.TableName, column.ConstraintName);
				// Cleared so that DeleteColumn on the re-create path does not try to drop the same
				// constraint again.
				column.ConstraintName = null;
			}
			if (modifications.HasFlag(ColumnModifications.Truncate) && field is StringField)
			{
				TruncateColumn(metadata, field);
			}
			if (isAlter)
			{
				UpdateColumn(da, metadata, field);
				// The constraint dropped at the start may have been the default one, so it is
				// added again for types that require one.
				if (IsDefConstrRequired(field))
				{
					AddDefaultConstraint(metadata, field);
				}

			}
			else
			if (isRecreate)
			{
				// Re-creating drops the column with its data; AddColumn then sets numeric columns
				// to 0 and boolean columns to false.
				DeleteColumn(metadata, column);
				AddColumn(metadata, field);
			}
			else if (modifications.HasFlag(ColumnModifications.DefConstrAdd))
			{
				AddDefaultConstraint(metadata, field);
			}
			// AllowDescription also applies here, so AddTable's description calls do nothing when
			// it is off.
			if (modifications.HasFlag(ColumnModifications.Description) && AllowDescription)
			{
				UpdateExtendedProperties(da, metadata.TableName, field.DbFieldName,
					new Dictionary<string, string> { { "MS_Description", field.FieldName } });
			}
			// Added last so the key is created against the final column type.
			if (modifications.HasFlag(ColumnModifications.ForeignKeyAdd))
			{
				AddForeignKey(metadata, field);
			}
		}
		
		/// <summary>
		/// Runs the dialect's ALTER statement built from metadata and field; UpdateColumn(metadata,
		/// ...) adds the constraint handling around it.
		/// </summary>
		protected virtual void UpdateColumn(DatabaseAccessor da, BaseMetadata metadata, Field field)
		{
			var sql = GetUpdateColumnSql(metadata, field);
			da.Execute(sql);
		}

		/// <summary>
		/// A null or empty name means the column has no recorded constraint, so nothing is
		/// executed.
		/// </summary>
		protected virtual void DeleteConstraint(DatabaseAccessor da, string tableName, string constraintName)
		{
			if (string.IsNullOrEmpty(constraintName))
				return;
			var sql = "alter table " + tableName + " drop constraint " + constraintName;
			da.Execute(sql);
		}

		/// <summary>
		/// Names the constraint DF_&lt;table&gt;_&lt;column&gt; with default 0; for table doc_x and
		/// column Amount the name is DF_doc_x_Amount.
		/// </summary>
		protected virtual void AddDefaultConstraint(BaseMetadata metadata, Field field)
		{
			var sql = string.Format("alter table {0} add constraint DF_{0}_{1} default 0 for {1}",
				metadata.TableName, field.DbFieldName);
			var da = GetDataAccessor(metadata.IsSecondDb);
			da.Execute(sql);
		}
		
		/// <summary>
		/// Does nothing when GetFieldRefTable finds no target. The key is created without a name,
		/// so the database chooses one.
		/// </summary>
		protected virtual void AddForeignKey(BaseMetadata metadata, Field field)
		{
			var fieldRefColumn = "";
			var refTableName = GetFieldRefTable(metadata, field, out fieldRefColumn);
			if (string.IsNullOrEmpty(refTableName))
				return;
			var sql = $"alter table {metadata.TableName} add foreign key ({field.DbFieldName}) references {refTableName} ({fieldRefColumn})";
			var da = GetDataAccessor(metadata.IsSecondDb);
			da.Execute(sql);
		}

		/// <summary>
		/// Adds the column, its foreign key and description, then overwrites every existing row:
		/// numeric, date and money types get 0, booleans get false, and all other types keep
		/// whatever the new column holds.
		/// </summary>
		protected virtual void AddColumn(BaseMetadata metadata, Field field)
		{
			var isRestReg = metadata is RestRegisterMetadata;
			var sql = "alter table " + metadata.TableName + " add " + GetColumnSql(field, isRestReg, false, true);
			var da = GetDataAccessor(metadata.IsSecondDb);
			da.Execute(sql);
			AddForeignKey(metadata, field);
			if (AllowDescription)
			{
				UpdateColumn(metadata, field, null, ColumnModifications.Description);
			}
			switch (field.TypeId)
			{
				case FieldTypeId.Number:
				case FieldTypeId.Date:
				case FieldTypeId.Decimal:
				case FieldTypeId.SmallNumber:
				case FieldTypeId.Money:
					// The extra argument supplies the value for the @v parameter, just as false
					// does for @b below.
					da.Execute("UPDATE " + metadata.TableName + " SET " + field.DbFieldName + " = @v", 0);
					break;
				case FieldTypeId.Boolean:
					da.Execute("UPDATE " + metadata.TableName + " SET " + field.DbFieldName + " = @b", false);
					break;
			}
		}

		protected virtual void DeleteColumn(BaseMetadata metadata, ColumnInfo column)
		{
			DeleteConstraint(GetDataAccessor(metadata.IsSecondDb), metadata.TableName, column.ConstraintName);
			var sql = "alter table " + metadata.TableName + " drop column " + column.Name;
			GetDataAccessor(metadata.IsSecondDb).Execute(sql);
		}

		#endregion

		/// <summary>
		/// Returns false when the accessor cannot connect, so callers treat an unreachable database
		/// as having no such table. The name is lowercased before the lookup.
		/// </summary>
		protected virtual bool HaveTable(DatabaseAccessor da, string tableName)
		{
			if (da.CheckConnect() != ConnectionError.None)
				return false;
			var count = da.ExecuteScalar("SELECT COUNT(*) FROM information_schema.tables WHERE table_name = @name", tableName.ToLower()).ToInt32();
			return count > 0;
		}

		/// <summary>
		/// Updates the insert trigger and then the other trigger of the register.
		/// </summary>
		protected virtual void UpdateTriggers(RegisterMetadata metadata)
		{
			UpdateTriggers(metadata, true);
			UpdateTriggers(metadata, false);
		}

		/// <summary>
		/// Every schema operation picks its database with this, using the metadata's IsSecondDb
		/// flag.
		/// </summary>
		public DatabaseAccessor GetDataAccessor(bool isSecondDb)
		{
			return isSecondDb ? SecondDatabaseAccessor : DatabaseAccessor;
		}

		/// <summary>
		/// Any failure, such as a missing aux_constants table, yields null, which makes
		/// FastCheckDatabase fall back to the full comparison.
		/// </summary>
		protected string GetDbMetadataHash()
		{
			try
			{
				return GetDataAccessor(false).ExecuteScalar("select MetadataHash from aux_constants") as string;
			} catch
			{
				return null;
			}
		}

		/// <summary>
		/// Updates every row of aux_constants in the main database.
		/// </summary>
		protected void UpdateDbMetadataHash(string hash)
		{
			GetDataAccessor(false).Execute("update aux_constants set MetadataHash = @MetadataHash", hash);
		}
		
		#region Check methods
		
		/// <summary>
		/// Ignores order and case but not repeats: for example ["A","A"] and ["A","B"] match,
		/// because equal counts are compared and then each name of the first list only has to be
		/// found in the second.
		/// </summary>
		protected bool NamesEqual(List<string> list1, List<string> list2)
		{
			return list1.Count == list2.Count && list1.All(x => list2.Any(y => x.ToUpper() == y.ToUpper()));
		}

		/// <summary>
		/// The same hash is stored by ApplyChanges and compared by FastCheckDatabase.
		/// </summary>
		protected string CalcMetadataHash()
		{
			return MetadataHash.Compute(AllMetadata);
		}

		/// <summary>
		/// Chooses between altering a mismatched column in place and re-creating it. The flag
		/// becomes true, which means re-create, when a numeric-family field sits on a column of no
		/// numeric SQL type, when a string field sits on an Image or Binary column or is unlimited
		/// on a non-String column, and always for DateTime, Binary, document, version and keymap
		/// fields. Example: a Number field on a Decimal column gives TypeUpdate.
		/// </summary>
		private ColumnModifications GetTypeModification(Field field, ColumnInfo column)
		{
			bool equals = false;
			switch (field.TypeId)
			{
				case FieldTypeId.Number:
				case FieldTypeId.Decimal:
				case FieldTypeId.Boolean:
				case FieldTypeId.Domain:
				case FieldTypeId.LinkToDictionary:
				case FieldTypeId.SmallNumber:
				case FieldTypeId.Money:
					equals = column.Type != SqlType.Decimal && column.Type != SqlType.Int && column.Type != SqlType.Bigint
					         && column.Type != SqlType.Boolean && column.Type != SqlType.TinyInt;
					break;
				case FieldTypeId.String:
					// Precedence makes this Image, or Binary, or (unlimited length and not
					// String).
					equals = column.Type == SqlType.Image || column.Type == SqlType.Binary || ((StringField)field).MaxLength <= 0
					         && column.Type != SqlType.String;
					break;
				case FieldTypeId.DateTime:
				case FieldTypeId.Binary:
				case FieldTypeId.LinkToDocument:
				case FieldTypeId.Version:
				case FieldTypeId.Keymap:
					equals = true;
					break;
			}
			return !equals ? ColumnModifications.TypeUpdate : ColumnModifications.TypeRecreate;
		}

		/// <summary>
		/// True for non-system fields of the number, date, money and decimal types, which get a
		/// zero default constraint.
		/// </summary>
		protected bool IsDefConstrRequired(Field field)
		{
			return !field.SystemDefined && (field.TypeId == FieldTypeId.SmallNumber || field.TypeId == FieldTypeId.Date ||
			                                field.TypeId == FieldTypeId.Number || field.TypeId == FieldTypeId.Money
			                                || field.TypeId == FieldTypeId.Decimal);
		}
		
		/// <summary>
		/// Asks for a default constraint only when none is recorded and the field is not part of
		/// the primary key. Any recorded constraint name counts, a foreign-key constraint included.
		/// </summary>
		protected ColumnModifications GetDefConstrModification(BaseMetadata metadata, Field field, ColumnInfo column)
		{
			var result = ColumnModifications.None;
			if (IsDefConstrRequired(field) && string.IsNullOrEmpty(column.ConstraintName))
			{
				if (!metadata.PrimaryKey.Contains(field))
					result = ColumnModifications.DefConstrAdd;
			}
			return result;
		}

		/// <summary>
		/// Returns the referenced table and column, or null with a null column. Rest registers
		/// never get foreign keys. A dictionary link is skipped when it is the dictionary's own
		/// code column. A document link with a document name points to that document; without one
		/// it points to the common documents table, unless it is that table's own code column.
		/// </summary>
		protected string GetFieldRefTable(BaseMetadata metadata, Field field, out string fieldRefColumn)
		{
			string refTableName = null;
			fieldRefColumn = null;
			if (metadata is RestRegisterMetadata) return null;

			switch (field.TypeId)
			{
				case FieldTypeId.LinkToDictionary:
					if (!(metadata is DictionaryMetadata && string.Equals(DictionaryMetadata.CodeFieldName, field.DbFieldName,
						    StringComparison.CurrentCultureIgnoreCase)))
					{
						var refTable = AppMetadata.Dictionaries
							.FirstOrDefault(x => x.ObjectName == ((DictionaryField)field).DictionaryName);
						if (refTable != null)
						{
							refTableName = refTable.TableName;
							fieldRefColumn = refTable.CodeField;
						}
					}
					break;
				case FieldTypeId.LinkToDocument:
				case FieldTypeId.Version:
					var docName = ((DocumentField)field).DocumentName;
					if (!string.IsNullOrEmpty(docName))
					{
						var refTable = AppMetadata.Documents.FirstOrDefault(x => x.ObjectName == docName);
						if (refTable != null)
						{
							refTableName = refTable.TableName;
							fieldRefColumn = refTable.DocCodeField;
						}
					}
					else if (!(metadata is CommonDocumentMetadata && field.DbFieldName == AppMetadata.CommonDocuments.DocCodeField))
					{
						var refTable = AppMetadata.CommonDocuments;
						if (refTable != null)
						{
							refTableName = refTable.TableName;
							fieldRefColumn = refTable.DocCodeField;
						}	
					}
					break;
			}
			return refTableName;
		}
		
		/// <summary>
		/// Returns the flags that bring the column in line with the field. A name mismatch returns
		/// Name alone; FastCheckMetadata relies on that when it tries every column against a field,
		/// since only the column with the matching name can give None.
		/// </summary>
		protected virtual ColumnModifications IsColumnsEquals(BaseMetadata metadata, ColumnInfo column, Field field)
		{
			// сравниваем SQL типы, размерности, признак Null
			var da = GetDataAccessor(metadata.IsSecondDb);
			if (field.DbFieldName.ToUpper() != column.Name.ToUpper())
				return ColumnModifications.Name;
			var modifications = ColumnModifications.None;
			// Description changes are ignored when descriptions are turned off.
			if (field.FieldName.ToUpper() != column.Description.ToUpper() && AllowDescription)
				modifications |= ColumnModifications.Description;
			var isRestReg = metadata is RestRegisterMetadata;
			var compareScaleAndPrecision = false;
			switch (column.Type)
			{
				case SqlType.DateTime:
					if (field.TypeId != FieldTypeId.DateTime)
						modifications |= GetTypeModification(field, column);
					break;
				case SqlType.Decimal:
					if (field.TypeId == FieldTypeId.Decimal)
					{
						// Rest register decimals are compared at precision 38 whatever the field
						// says. Example: a field with precision 18 and scale 2 on a column with
						// precision 20 is re-created, because 18 < 20; on a column with precision
						// 15 it is altered. A change of scale alone also gives TypeUpdate.
						var precision = isRestReg ? 38 : ((DecimalField)field).Precision;
						if (precision != column.Precision || ((DecimalField)field).Scale != column.Scale)
						{
							modifications |= precision < column.Precision
								? ColumnModifications.TypeRecreate
								: ColumnModifications.TypeUpdate;
							// Marks a change of precision or length, which skips the trial alter
							// and does not count as a column change when foreign keys are decided.
							compareScaleAndPrecision = true;
						}
					}
					else
					{
						modifications |= GetTypeModification(field, column);
					}
					break;
				case SqlType.SmallInt:
					if (field.TypeId != FieldTypeId.Date && field.TypeId != FieldTypeId.SmallNumber && field.TypeId != FieldTypeId.Int16 && field.TypeId != FieldTypeId.Byte)
						modifications |= GetTypeModification(field, column);
					break;
				case SqlType.TinyInt:
					if (field.TypeId != FieldTypeId.SmallNumber && field.TypeId != FieldTypeId.Byte)
						modifications |= GetTypeModification(field, column);
					break;
				case SqlType.Bigint:
					if (field.TypeId != FieldTypeId.Money && field.TypeId != FieldTypeId.Int64)
						modifications |= GetTypeModification(field, column);
					break;
				case SqlType.Int:
					if (field.TypeId != FieldTypeId.Number && field.TypeId != FieldTypeId.Int32 && field.TypeId != FieldTypeId.Boolean &&
					    field.TypeId != FieldTypeId.Domain && field.TypeId != FieldTypeId.LinkToDictionary)
						modifications |= GetTypeModification(field, column);
					break;
				case SqlType.Text:
				case SqlType.String:
					if (field.TypeId != FieldTypeId.String)
						modifications |= GetTypeModification(field, column);
					else
					{
						// A String column with a length of 0 or more uses that length; Text or a
						// negative length counts as unlimited. Example: a field of length 50 on a
						// column of length 100 gives Truncate and TypeUpdate; a field of length 0
						// on the same column gives TypeUpdate only.
						var targetLength = column.Type == SqlType.String && column.MaxLength >= 0 ? column.MaxLength : int.MaxValue;
						var maxLength = ((StringField)field).MaxLength;
						if (maxLength <= 0) maxLength = int.MaxValue;
						if (maxLength != targetLength)
						{
							if (maxLength < targetLength)
								modifications |= ColumnModifications.Truncate;
							modifications |= ColumnModifications.TypeUpdate;
							compareScaleAndPrecision = true;
						}
					}
					break;
				case SqlType.Boolean:
					if (field.TypeId != FieldTypeId.Boolean)
						modifications |= GetTypeModification(field, column);
					break;
				case SqlType.Image:
				case SqlType.VarBinary:
				case SqlType.Binary:
					// A shorter positive column length than the field's also counts as a mismatch,
					// which for a Binary field always means re-creation.
					if (field.TypeId != FieldTypeId.Binary || column.MaxLength > 0 && column.MaxLength < ((BinaryField)field).MaxLength)
						modifications |= GetTypeModification(field, column);
					break;
				case SqlType.UniqueIdentifier:
					if (field.TypeId != FieldTypeId.Keymap && field.TypeId != FieldTypeId.Version &&
					    field.TypeId != FieldTypeId.LinkToDocument && field.TypeId != FieldTypeId.Guid && field.TypeId != FieldTypeId.LinkToAnyDocument)
						modifications |= GetTypeModification(field, column);
					break;
				default:
					modifications |= GetTypeModification(field, column);
					break;
			};

			// Tries the ALTER inside a transaction on the accessor returned by Create and always
			// rolls it back, so nothing is kept. If the statement fails, the update becomes a
			// re-create. ForceColumnRecreate turns every such update into a re-create without
			// trying.
			if (modifications.HasFlag(ColumnModifications.TypeUpdate) && !compareScaleAndPrecision && da != null)
			{
				if (ForceColumnRecreate)
				{
					modifications &= ~ColumnModifications.TypeUpdate;
					modifications |= ColumnModifications.TypeRecreate;
				}
				else
				{
					try
					{
						da = da.Create();
						da.BeginTransaction();
						DeleteConstraint(da, metadata.TableName, column.ConstraintName);
						var sql = "alter table " + metadata.TableName + " alter column " +
						          GetColumnSql(field, metadata is RestRegisterMetadata, false, false);
						da.Execute(sql);
						da.RollbackTransaction();
					}
					catch (Exception)
					{
						modifications &= ~ColumnModifications.TypeUpdate;
						modifications |= ColumnModifications.TypeRecreate;
					}
				}
			}
			// Nullability and default constraints are checked only when no type change is pending;
			// a nullability difference is handled as an in-place alter.
			if (!modifications.HasFlag(ColumnModifications.TypeRecreate) && !modifications.HasFlag(ColumnModifications.TypeUpdate))
			{
				if (column.AllowNull != field.AllowNull)
					modifications |= ColumnModifications.TypeUpdate;
				else
					modifications |= GetDefConstrModification(metadata, field, column);
			}

			// A renamed, re-created or plainly altered column loses its foreign key inside
			// UpdateColumn, so the key must be dropped and added again. Precision and length
			// changes alone do not count.
			bool columnChanged = modifications.HasFlag(ColumnModifications.Name)
			                 || modifications.HasFlag(ColumnModifications.TypeRecreate)
			                 || modifications.HasFlag(ColumnModifications.TypeUpdate) && !compareScaleAndPrecision;
			var refTableName = GetFieldRefTable(metadata, field, out var refTableColumn);
			// A reference table on the column, not only a constraint name, is what marks the
			// constraint as a foreign key.
			var columnHaveForeignKey = !string.IsNullOrEmpty(column.ConstraintName) && !string.IsNullOrEmpty(column.ReferenceTable);
			if (columnHaveForeignKey && (columnChanged || string.IsNullOrEmpty(refTableName) ||
			                             refTableName.ToUpper() != column.ReferenceTable.ToUpper()))
				// таблица ссылается на другую таблицу, но такая ссылка не нужна, или ссылается на другую таблицу
				modifications |= ColumnModifications.ForeignKeyDelete;

			// When there is no existing key, short-circuit evaluation keeps ReferenceTable from
			// being read.
			if (!string.IsNullOrEmpty(refTableName) && 
			    (columnChanged || !columnHaveForeignKey || refTableName.ToUpper() != column.ReferenceTable.ToUpper()))
				// таблица тербует ссылки на другую таблицу, но её у неё нет
				modifications |= ColumnModifications.ForeignKeyAdd;

			return modifications;
		}

		/// <summary>
		/// Adds the actions for one metadata object. Objects without fields are skipped. A missing
		/// table gets a TableAddAction plus a ForeignKeyAdd for each linking field, then returns.
		/// An existing table is compared for description and type, indexes, primary key and
		/// columns, and columns the metadata no longer has are deleted.
		/// </summary>
		protected void AppendMetadataChanges(List<BaseConfiguratorAction> changes, List<TableInfo> tables, BaseMetadata metadata)
		{
			if (!metadata.Fields.Any()) return;
			var tableInfo = tables.FirstOrDefault(x => x.Name.Equals(metadata.TableName, StringComparison.OrdinalIgnoreCase));
			var tableExists = tableInfo != null;
			if (tableInfo == null)
				changes.Add(new TableAddAction(metadata));
			var metadataFields = metadata.Fields;
			var metadataIndexes = metadata.GetAllIndexes().ToArray();

			#region Get addtitional information

			if (!tableExists)
			{
				foreach (var field in metadata.Fields)
				{
					var refTable = GetFieldRefTable(metadata, field, out _);
					if (!string.IsNullOrEmpty(refTable))
						changes.Add(new ColumnUpdateAction(metadata, field, new ColumnInfo {Name = field.DbFieldName}, ColumnModifications.ForeignKeyAdd));
				}
				return;
			}

			var tableColumns = GetColumns(GetDataAccessor(metadata.IsSecondDb), metadata.TableName);
			
			#endregion

			#region Check differences

			// A different description or a missing type rewrites the table properties. A different
			// type drops and re-adds the whole table and returns before the table is removed from
			// the list.
			if (AllowDescription)
			{
				// различия в описаниях
				if (metadata.ObjectName.ToUpper() != tableInfo.Description.ToUpper() ||
				    string.IsNullOrEmpty(tableInfo.Type))
				{
					changes.Add(new TableUpdateAction(metadata));
				}
				else if (metadata.GetType().ToString() != tableInfo.Type)
				{
					changes.Add(new TableDeleteAction(metadata.IsSecondDb, tableInfo));
					changes.Add(new TableAddAction(metadata));
					return;
				}
			}
			// Таблицы разных типов одного имени считаются разными
			tables.Remove(tableInfo);

			// An existing index is kept when some metadata index has the same set of fields under
			// any name; every other one is dropped.
			var tableTableIndexes = new List<IndexInfo>();
			foreach (var tableIndex in tableInfo.Indexes)
			{
				if (metadataIndexes.Any(metadataIndex => NamesEqual(tableIndex.Fields, metadataIndex.Fields)))
				{
					tableTableIndexes.Add(tableIndex);
				}
				else
					changes.Add(new IndexDeleteAction(metadata, tableIndex.Name));
			}

			// A table primary key is dropped when the metadata has none or a different set of
			// columns; clearing the list makes the add step near the end re-create it.
			var tablePrimaryKeys = GetPrimaryColumns(GetDataAccessor(metadata.IsSecondDb), metadata.TableName);
			var metadataPrimaryKeys = metadata.PrimaryKey.Select(x => x.DbFieldName).ToList();
			
			if (tablePrimaryKeys.Count > 0)
			{
				if (metadataPrimaryKeys.Count == 0 || !NamesEqual(metadataPrimaryKeys, tablePrimaryKeys))
				{
					changes.Add(new PrimaryKeyDeleteAction(metadata));
					tablePrimaryKeys.Clear();
				}
			}
			
			foreach (var field in metadataFields)
			{
				// нужные, но не существующие в таблице поля - добавляем
				var column = tableColumns.FirstOrDefault(x => x.Name.ToUpper() == field.DbFieldName.ToUpper());
				if (column == null)
				{
					changes.Add(new ColumnAddAction(metadata, field));
				}
				else
				{
					// если отличается тип или размер или признак Nullable - удаляем индексы, в которых участвует данное поле
					var modifications = IsColumnsEquals(metadata, column, field); 
					// если не совпадают, то обновить тип и размер/точность, если размер отличается то удалить все индексы, содержащие это поле
					// если совпадает, то проверить, что в списке новых индексов их нет - удалить их, добавить их
					if (modifications != ColumnModifications.None)
					{
						// Indexes and the primary key containing a changed column are dropped
						// first and taken out of the kept list, so the index and key steps below
						// add them back after the column change.
						if (modifications.HasFlag(ColumnModifications.Name) 
						    || modifications.HasFlag(ColumnModifications.TypeRecreate)
						    || modifications.HasFlag(ColumnModifications.TypeUpdate))
						{
							foreach (var x in tableTableIndexes.Where(x => x.HasField(field.DbFieldName)).ToList())
							{
								changes.Add(new IndexDeleteAction(metadata, x.Name));
								tableTableIndexes.Remove(x);
							}
							if (tablePrimaryKeys.Count > 0 && metadataPrimaryKeys.Contains(field.DbFieldName))
							{
								changes.Add(new PrimaryKeyDeleteAction(metadata));
								tablePrimaryKeys.Clear();
							}
						}
						changes.Add(new ColumnUpdateAction(metadata, field, column, modifications));
					}
					// A matched column is removed from the list, so only columns absent from the
					// metadata remain for deletion.
					foreach (var c in tableColumns.Where(c => c.Name == column.Name).ToArray())
						tableColumns.Remove(c);
				}
			}

			// Adds each metadata index with no kept index over the same fields.
			foreach (var metadataIndex in metadataIndexes)
			{
				if (tableTableIndexes.Any(tableIndex => NamesEqual(tableIndex.Fields, metadataIndex.Fields))) continue;
				changes.Add(new IndexAddAction(metadata, metadataIndex));
			}
			
			if (metadataPrimaryKeys.Count > 0 && tablePrimaryKeys.Count == 0)
			{
				changes.Add(new PrimaryKeyAddAction(metadata));
			}
			
			foreach (var column in tableColumns)
			{
				changes.Add(new ColumnDeleteAction(metadata, column));
			}

			#endregion
		}

		/// <summary>
		/// Starts a fresh action list. Each database that does not answer gets a create action; in
		/// single-database mode both may be queued, and ApplyChanges creates only one. Tables are
		/// read once per database and shared, so when the database is single each matched table
		/// leaves the one shared list. Attachments, document tables and the derived rest or price
		/// register tables are compared as separate objects.
		/// </summary>
		public override List<ConfigActionInfo> GetChanges(KAppContext context)
		{
			Changes = new List<BaseConfiguratorAction>();
			if (GetDataAccessor(false).CheckConnect() != ConnectionError.None)
			{
				Changes.Add(new CreateDatabaseAction(ConnString, false));
			}
			if (GetDataAccessor(true).CheckConnect() != ConnectionError.None)
			{
				Changes.Add(new CreateDatabaseAction(ConnStringSecond, true));
			}
			

			AppendTypeChanges(Changes, false);
			if (!IsSingleDb)
				AppendTypeChanges(Changes, true);


			var tables = GetTables(DatabaseAccessor);
			var systemTables = IsSingleDb ? tables : GetTables(SecondDatabaseAccessor);
			foreach (var item in AllMetadata)
			{
				AppendMetadataChanges(Changes, item.IsSecondDb ? systemTables : tables, item);
				if (item is DictionaryMetadata dictionaryMetadata && dictionaryMetadata.AttachmentMetadata != null)
				{
					AppendMetadataChanges(Changes, item.IsSecondDb ? systemTables : tables,
						dictionaryMetadata.AttachmentMetadata);
				}

				if (item is DocumentMetadata documentMetadata)
				{
					if (documentMetadata.AttachmentMetadata != null)
					{
						AppendMetadataChanges(Changes, item.IsSecondDb ? systemTables : tables,
							documentMetadata.AttachmentMetadata);
					}

					foreach (var tableMetadata in documentMetadata.Tables)
					{
						AppendMetadataChanges(Changes, tableMetadata.IsSecondDb ? systemTables : tables, tableMetadata);
					}
				}

				if (item is RegisterMetadata regMetadata)
				{
					if (regMetadata.IsRest || regMetadata.IsPrice)
					{
						BaseMetadata restRegMetadata;
						// A register that is both rest and price is treated as a rest register.
						if (!regMetadata.IsRest)
						{
							restRegMetadata = new PriceRegisterMetadata(regMetadata);
						}
						else
						{
							restRegMetadata = new RestRegisterMetadata(regMetadata);
						}

						// The count before and after shows whether the derived table needs any
						// change. With ForceUpdateTriggers the trigger is also rebuilt when any
						// queued action targets an object with the register's name.
						var changesCount = Changes.Count;
						AppendMetadataChanges(Changes, restRegMetadata.IsSecondDb ? systemTables: tables, restRegMetadata);
						if (changesCount != Changes.Count || ForceUpdateTriggers &&
						    Changes.Any(c => c.Metadata.ObjectName == item.ObjectName))
						{
							Changes.Add(new TriggerUpdateAction(regMetadata));
						}
					}
				}
			}

			var defaultPrefixes = new[] {"aux_", "lst_", "doc_", "str_", "reg_"};

			// Deletes remaining tables that carry an ObjectType, or, when descriptions are off and
			// no type is ever written, remaining main-database tables with one of the standard
			// prefixes.
			foreach (var tableInfo in tables.Where(x => !string.IsNullOrEmpty(x.Type) ||
			                                            !AllowDescription && 
			                                            defaultPrefixes.Any(p => x.Name.ToLower().StartsWith(p))))
			{
				Changes.Add(new TableDeleteAction(false, tableInfo));
			}

			if (!IsSingleDb)
			{
				// The second database is swept only by type, and only when it differs from the
				// main one.
				foreach (var tableInfo in systemTables.Where(x => !string.IsNullOrEmpty(x.Type)))
				{
					Changes.Add(new TableDeleteAction(true, tableInfo));
				}
			}

			// Names are localized through LocalName and fall back to ObjectName when the context,
			// localization or result is null.
			return Changes.Select(x => x.GetInfo(m => context?.Localization?.GetLocalString(m.LocalName) ?? m.ObjectName)).ToList();
		}

		/// <summary>
		/// Runs the list from GetChanges: databases are created outside any transaction, table
		/// drops are held back, new tables are built before any other action, and the remaining
		/// actions run in list order. Constants and wizard rows are added, then both databases
		/// commit, the result is logged, held-back drops are retried, the hash is stored and an
		/// administrator is created for a new users table.
		/// </summary>
		public override void ApplyChanges(KAppContext context)
		{
			try
			{
				var createsDatabase = Changes.OfType<CreateDatabaseAction>().ToList();
				foreach (var changeTask in createsDatabase)
				{
					// создаем все базы данных
					GetDataAccessor(changeTask.IsSecondDb).CreateDatabase();
					// With a single database one creation is enough, even if both create actions
					// were queued.
					if (IsSingleDb)
						break;
				}
				foreach (var changeTask in createsDatabase)
				{
					Changes.Remove(changeTask);
				}

				DatabaseAccessor.BeginTransaction();
				if (!IsSingleDb)
					SecondDatabaseAccessor.BeginTransaction();
				// таблицы, которые нужно пересоздать (если не получается пересоздать по причине внешних ссылок), выносим за скобки - удаляем в конце транзакции
				var deferredDelete = Changes.Select(c => c as TableDeleteAction).Where(c => c != null).ToList();
				foreach (var item in deferredDelete)
				{
					Changes.Remove(item);
				}

				var tableAdds = Changes.OfType<TableAddAction>().ToList();
				// Exact type match, so types derived from UserMetadata do not trigger creation of
				// the administrator.
				var isUserTable = tableAdds.Any(t => t.Metadata.GetType() == typeof(UserMetadata));
				foreach (var addTask in tableAdds)
				{
					AddTable(addTask.Metadata);
				}

				// Table adds stay in the list but match none of the checks below, so they are not
				// applied twice.
				foreach (var changeTask in Changes)
				{
					if (changeTask is TriggerUpdateAction triggerUpdateAction)
					{
						UpdateTriggers((RegisterMetadata) triggerUpdateAction.Metadata);
					}
					if (changeTask is AddTypeAction typeAction)
					{
						CreateTableType(GetDataAccessor(typeAction.IsSecondDb), typeAction.Name, typeAction.SqlType);
					}
					if (changeTask is IndexDeleteAction indexDeleteAction)
					{
						DeleteIndex(GetDataAccessor(indexDeleteAction.IsSecondDb), indexDeleteAction.Metadata.TableName, indexDeleteAction.IndexName);
					}
					if (changeTask is IndexAddAction indexAddAction)
					{
						AddIndex(GetDataAccessor(indexAddAction.IsSecondDb), indexAddAction.Metadata.TableName, indexAddAction.Index);
					}
					if (changeTask is ColumnAddAction colAddAction)
					{
						AddColumn(colAddAction.Metadata, colAddAction.Field);
						if (colAddAction.Field.OnAddScript != null)
						{
							GetDataAccessor(colAddAction.Metadata.IsSecondDb).Execute(colAddAction.Field.OnAddScript);
						}
					}
					if (changeTask is ColumnDeleteAction deleteColAction)
					{
						DeleteColumn(deleteColAction.Metadata, deleteColAction.Column);
					}
					if (changeTask is ColumnUpdateAction updColAction)
					{
						UpdateColumn(updColAction.Metadata, updColAction.Field, updColAction.Column, updColAction.Modifications);
					}
					if (changeTask is TableUpdateAction updTabAction)
					{
						UpdateTable(updTabAction.Metadata);
					}
					if (changeTask is PrimaryKeyDeleteAction priKeyDelAction)
					{
						DeletePrimaryKey(GetDataAccessor(priKeyDelAction.IsSecondDb), priKeyDelAction.Metadata.TableName);
					}
					if (changeTask is PrimaryKeyAddAction priKeyAction)
					{
						AddPrimaryKey(priKeyAction.Metadata);
					}
				}

				// For a freshly created constants table: insert its single row with a new database
				// code and the minimum closed period, then record every wizard marked for database
				// update. The constructor always puts a WizardsMetadata in AllMetadata, so First
				// finds one.
				var constantsAdds = Changes.OfType<TableAddAction>().Any(t => Equals(t.Metadata, AppMetadata.Constants));
				if (constantsAdds)
				{
					// создать для базы уникальный код
					var dak = GetDataAccessor(AppMetadata.Constants.IsSecondDb);
					dak.Execute("INSERT INTO " + AppMetadata.Constants.TableName +
					            " (DatabaseCode, closed_period) VALUES (@DatabaseCode, @p)", Guid.NewGuid(), DateHelper.MinDateTime);
					// добавить в список ключей мастеров для обновления те, что есть в метаданных
					var wizardTable = AllMetadata.First(m => m is WizardsMetadata);
					foreach (var mid in AppMetadata.Wizards.Where(w => w.ForDatabaseUpdate))
					{
						var dakParam = GetDataAccessor(wizardTable.IsSecondDb);
						dakParam.Execute("INSERT INTO " + wizardTable.TableName + " (Id) VALUES (@id)",
							mid.Id);
					}
				}

				// When the DatabaseCode column was just added to an existing constants table,
				// every row gets one new code.
				if (Changes.OfType<ColumnAddAction>().Any(t => Equals(t.Metadata, AppMetadata.Constants) && t.Field.DbFieldName == "DatabaseCode"))
				{
					// создать для базы уникальный код
					var dak = GetDataAccessor(AppMetadata.Constants.IsSecondDb);
					dak.Execute("UPDATE " + AppMetadata.Constants.TableName +
					            " SET DatabaseCode=@DatabaseCode", Guid.NewGuid());
				}

				// Committing before the drops means a failed drop cannot undo the schema changes
				// already made.
				DatabaseAccessor.CommitTransaction();
				if (!IsSingleDb)
					SecondDatabaseAccessor.CommitTransaction();

				if (constantsAdds)
				{
					context.Log.Write(LogType.Message, Prisanix.Log.Log.SystemSource, context.Localization.GetLocalString("#DatabaseUpdate/CreateComplete"),
						new StringData(string.Empty));
				}
				else
				{
					var changes = Changes.Select(x => x.GetInfo(m => context?.Localization?.GetLocalString(m.LocalName) ?? m.ObjectName)).ToList();
					var changesText = string.Join(Environment.NewLine, changes.Select(c => c.Object + " - " + c.Action).ToArray());
					context.Log.Write(LogType.Message, Prisanix.Log.Log.SystemSource,
						context.Localization.GetLocalString("#DatabaseUpdate/UpdateComplete"),
						new StringData(changesText));
				}

				bool prevTimeDelayed = false;
				// Retries the drops pass after pass, because dropping one table may free another
				// that was referenced. Example: A is referenced by B and the order is [A, B]; pass
				// one fails on A and drops B, pass two drops A. If a whole pass drops nothing, the
				// next failure is rethrown.
				while (deferredDelete.Count > 0)
				{
					var prevCount = deferredDelete.Count;
					// будем пытаться удалить таблицы до тех пор, пока это можно делать
					foreach (var changeTask in deferredDelete.ToList())
					{
						try
						{
							DeleteTable(GetDataAccessor(changeTask.IsSecondDb), changeTask.Table.Name);
							deferredDelete.Remove(changeTask);
						}
						catch (DbException)
						{
							if (prevTimeDelayed)
								throw;
						}
					}
					prevTimeDelayed = prevCount == deferredDelete.Count;
				}

				// Stored only after every drop succeeded, so FastCheckDatabase trusts it only for
				// a fully updated database.
				var hash = CalcMetadataHash();
				UpdateDbMetadataHash(hash);

				// A new users table gets an active administrator with a new code, an empty role
				// and a fixed password hash, saved through the configurator context.
				if (isUserTable)
				{
					var newAdmin = new User(AppMetadata.Users.ObjectName, ConfiguratorContextName)
					{
						Code = Guid.NewGuid(),
						Name = context.Localization.GetLocalString("#Users/Administrator"),
						RoleCode = Guid.Empty,
						PasswordHash = "1B0X6I0KjiXopIuP4TjZxb==",
						IsActive = true
					};
					var ctx = KApp.GetContext(ConfiguratorContextName);
					ctx.Users.UpdateUser(newAdmin);
				}
				
				// Cleared so the same list cannot be applied twice; another run needs GetChanges
				// first.
				Changes = null;
			}
			catch
			{
				// Rolls back both transactions and rethrows whatever went wrong.
				DatabaseAccessor.RollbackTransaction();
				if (!IsSingleDb)
					SecondDatabaseAccessor.RollbackTransaction();
				throw;
			}
		}

		/// <summary>
		/// True only when the table exists, every field has a column giving no modifications, the
		/// column and field counts match, and the object is not a common document table. A mismatch
		/// can cost a trial alter inside IsColumnsEquals.
		/// </summary>
		protected virtual bool FastCheckMetadata(BaseMetadata metadata)
		{
			var da = GetDataAccessor(metadata.IsSecondDb);
			if (!HaveTable(da, metadata.TableName))
			{
				return false;
			}

			var columns = GetColumns(da, metadata.TableName);
			return metadata.Fields.All(field => columns.Any(c =>
				IsColumnsEquals(metadata, c, field) == ColumnModifications.None)) &&
			       !(metadata is CommonDocumentMetadata) &&
			       metadata.Fields.Count() == columns.Count;
		}
		
		/// <summary>
		/// Эксперемент по сравнению "физической" базы данных с метаданными без несчетного кол-ва запросов 
		/// </summary>
		/// <returns>true - структура БД и структура метаданных идентичны</returns>
		public override bool FastCheckDatabase()
		{
			// A stored hash equal to the computed one and a reachable second database are enough,
			// except in single-database mode, where the tables of second-database objects must
			// also exist by name.
			var hash = GetDbMetadataHash();
			if (!string.IsNullOrEmpty(hash) && 
			    GetDataAccessor(true).CheckConnect() == ConnectionError.None && hash == CalcMetadataHash())
			{
				if (IsSingleDb)
				{
					var checkTables = AllMetadata.Where(m => m.IsSecondDb).ToList();
					var haveTables = GetTables(GetDataAccessor(true));
					return checkTables.All(t =>
						haveTables.Any(ht => t.TableName.Equals(ht.Name, StringComparison.OrdinalIgnoreCase)));
				}

				return true;
			}

			var result = true;
			// Without a matching hash every object, attachment and document table is checked,
			// stopping at the first failure.
			foreach (var metadata in AllMetadata)
			{
				if (GetDataAccessor(metadata.IsSecondDb).CheckConnect() != ConnectionError.None)
				{
					result = false;
					break;
				}

				if (!FastCheckMetadata(metadata))
				{
					result = false;
					break;
				}

				if (metadata is DictionaryMetadata dictionaryMetadata && 
				    dictionaryMetadata.AttachmentMetadata != null && !FastCheckMetadata(dictionaryMetadata.AttachmentMetadata))
				{
					result = false;
					break;
				}

				if (metadata is DocumentMetadata documentMetadata)
				{
					if (documentMetadata.AttachmentMetadata != null 
					    && !FastCheckMetadata(documentMetadata.AttachmentMetadata))
					{
						result = false;
						break;
					}

					if (documentMetadata.Tables.Any(tableMetadata => !FastCheckMetadata(tableMetadata)))
					{
						result = false;
					}
				}
				// Also stops after a failed document table, whose branch above does not break on
				// its own.
				if (!result)
					break;
			}

			return result;
		}

		/// <summary>
		/// Locked when another user holds a server or client lock, or when any configurator lock
		/// exists, the caller's own included. A missing aux_locks table means not locked.
		/// </summary>
		public override bool IsDatabaseLocked(Guid userCode)
		{
			if (!HaveTable(DatabaseAccessor, "aux_locks"))
				return false;
			var result = DatabaseAccessor.ExecuteScalar("select count(*) from aux_locks where ((name = @sysName1 OR name = @sysName2) and UserCode NOT IN (@userCode)) or name = @configName", 
				Lock.ServerUserObjectName, Lock.ClientUserObjectName, userCode, ConfiguratorContextName).ToInt32();
			return result > 0;
		}

		/// <summary>
		/// Does nothing without aux_locks. The insert lists no columns, so it follows the table's
		/// column order, and the cast needs DatabaseAccessor to be a ServerDatabaseAccessor for the
		/// server time.
		/// </summary>
		public override void LockDatabase(Guid userCode)
		{
			if (!HaveTable(DatabaseAccessor, "aux_locks"))
				return;
			DatabaseAccessor.Execute("insert into aux_locks values (@name, @code, @userCode, @curDate)",
				ConfiguratorContextName, 0, userCode, ((ServerDatabaseAccessor) DatabaseAccessor).GetServerDateTime());
		}

		/// <summary>
		/// Removes only this user's configurator lock and does not check that aux_locks exists.
		/// </summary>
		public override void ReleaseDatabase(Guid userCode)
		{
			DatabaseAccessor.Execute("delete from aux_locks where name = @name and UserCode = @userCode", ConfiguratorContextName, userCode);
		}
		#endregion
		
		#endregion
	}
}
