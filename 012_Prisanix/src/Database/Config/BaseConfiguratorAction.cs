/*
 * Describes the schema changes a database configurator can plan, with one class per kind of
 * change. Each class carries the data its change needs and a readable DisplayName. The base class
 * holds the metadata the action applies to and whether it targets the second database. Subclasses
 * that take no metadata pass null and set IsSecondDb themselves.
 */
using Prisanix.Metadata;
using Prisanix.Metadata.Fields;

namespace Prisanix.Database.Config
{
    public abstract class BaseConfiguratorAction
    {
        public bool IsSecondDb { get; set; }

        public BaseMetadata Metadata { get; set; }

        public string DisplayName { get; set; }

        /// <summary>
        /// IsSecondDb is copied from the metadata when one is given; with null it stays false until
        /// a subclass sets it.
        /// </summary>
        protected BaseConfiguratorAction(BaseMetadata metadata)
        {
            Metadata = metadata;
            if (metadata != null)
            {
                IsSecondDb = metadata.IsSecondDb;
            }
        }

        /// <summary>
        /// Object is empty when there is no metadata. Otherwise it is whatever the delegate
        /// returns, or null if the delegate is null. Action is the display name.
        /// </summary>
        public ConfigActionInfo GetInfo(System.Func<BaseMetadata, string> getObjectName)
        {
            return new ConfigActionInfo()
            {
                Object = Metadata == null ? string.Empty : getObjectName?.Invoke(Metadata),
                Action = DisplayName
            };
        }

        /// <summary>
        /// Lets a list of actions show each one by its DisplayName.
        /// </summary>
        public override string ToString()
        {
            return DisplayName;
        }
    }

    public class CreateDatabaseAction : BaseConfiguratorAction
    {
        public string ConnStr { get; set; }

        /// <summary>
        /// DbConnectionStringBuilder parses the string with case-insensitive keys and throws on a
        /// malformed one. The database key is read after attachdbfilename, so it wins when both are
        /// present. "Server=s;Database=Shop" yields "Create database Shop", and with neither key
        /// the name is left blank.
        /// </summary>
        public CreateDatabaseAction(string connStr, bool isSecondDb) : base(null)
        {
            IsSecondDb = isSecondDb;
            ConnStr = connStr;

            var connStrBuilder = new System.Data.Common.DbConnectionStringBuilder()
            {
                ConnectionString = ConnStr
            };

            string database = string.Empty;
            if (connStrBuilder.ContainsKey("attachdbfilename"))
            {
                database = connStrBuilder["attachdbfilename"].ToString();
            }
            if (connStrBuilder.ContainsKey("database"))
            {
                database = connStrBuilder["database"].ToString();
            }

            DisplayName = "Create database " + database;
        }
    }

    public class AddTypeAction : BaseConfiguratorAction
    {
        public string Name { get; set; }

        public string SqlType { get; set; }

        public AddTypeAction(bool isSecondDb, string name, string sqlType) : base(null)
        {
            IsSecondDb = isSecondDb;
            Name = name;
            SqlType = sqlType;
            DisplayName = "Add type " + Name;
        }
    }

    /// <summary>
    /// This action and the metadata-based actions after it read metadata.TableName, so their
    /// metadata must not be null.
    /// </summary>
    public class TableAddAction : BaseConfiguratorAction
    {
        public TableAddAction(BaseMetadata metadata) : base(metadata)
        {
            DisplayName = "Create table " + metadata.TableName;
        }
    }

    public class TableUpdateAction : BaseConfiguratorAction
    {
        public TableUpdateAction(BaseMetadata metadata) : base(metadata)
        {
            DisplayName = "Update table " + metadata.TableName;
        }
    }

    public class TableDeleteAction : BaseConfiguratorAction
    {
        public TableInfo Table { get; set; }

        /// <summary>
        /// Table must not be null, since its Name goes into the display name.
        /// </summary>
        public TableDeleteAction(bool isSecondDb, TableInfo table) : base(null)
        {
            IsSecondDb = isSecondDb;
            Table = table;
            DisplayName = "Drop table " + Table.Name;
        }
    }

    public class ColumnAddAction : BaseConfiguratorAction
    {
        public Field Field { get; set; }

        public ColumnAddAction(BaseMetadata metadata, Field field) : base(metadata)
        {
            Field = field;
            DisplayName = $"Add column ({field.DbFieldName}) to ({metadata.TableName})";
        }
    }

    public class ColumnUpdateAction : BaseConfiguratorAction
    {
        public Field Field { get; set; }

        public ColumnInfo Column { get; set; }

        public ColumnModifications Modifications { get; set; }

        public ColumnUpdateAction(BaseMetadata metadata, Field field, ColumnInfo column, ColumnModifications mods) : base(metadata)
        {
            Field = field;
            Column = column;
            Modifications = mods;
            // mods enters the display name through its string conversion.
            DisplayName = $"Update column {field.DbFieldName} in {metadata.TableName}, changes: {mods}";
        }
    }

    public class ColumnDeleteAction : BaseConfiguratorAction
    {
        public ColumnInfo Column { get; set; }

        public ColumnDeleteAction(BaseMetadata metadata, ColumnInfo column) : base(metadata)
        {
            Column = column;
            DisplayName = "Drop column " + column.Name + " from " + metadata.TableName;
        }
    }

    public class PrimaryKeyAddAction : BaseConfiguratorAction
    {
        public PrimaryKeyAddAction(BaseMetadata metadata) : base(metadata)
        {
            DisplayName = "Add primary key to " + metadata.TableName;
        }
    }

    public class PrimaryKeyDeleteAction : BaseConfiguratorAction
    {
        public PrimaryKeyDeleteAction(BaseMetadata metadata) : base(metadata)
        {
            DisplayName = "Drop primary key from " + metadata.TableName;
        }
    }

    public class IndexAddAction : BaseConfiguratorAction
    {
        public IndexInfo Index { get; set; }

        public IndexAddAction(BaseMetadata metadata, IndexInfo index) : base(metadata)
        {
            Index = index;
            // Indexed columns are joined with commas, so fields A and B on table T give "Add index
            // for A, B in T".
            DisplayName = "Add index for " + string.Join(", ", index.Fields) + " in " + metadata.TableName;
        }
    }

    public class IndexDeleteAction : BaseConfiguratorAction
    {
        public string IndexName { get; set; }

        public IndexDeleteAction(BaseMetadata metadata, string indexName) : base(metadata)
        {
            IndexName = indexName;
            DisplayName = "Drop index " + indexName + " from " + metadata.TableName;
        }
    }

    public class TriggerUpdateAction : BaseConfiguratorAction
    {
        /// <summary>
        /// Accepts only RegisterMetadata, which the base stores as Metadata.
        /// </summary>
        public TriggerUpdateAction(RegisterMetadata metadata) : base(metadata)
        {
            DisplayName = "Update trigger for " + metadata.TableName;
        }
    }
}
