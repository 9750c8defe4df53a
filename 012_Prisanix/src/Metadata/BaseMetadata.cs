using System.Data;
using System.Text.Json.Serialization;
using Prisanix.Core;
using Prisanix.Database;
using Prisanix.Database.Config;
using Prisanix.Metadata.Fields;
using Prisanix.Users;

namespace Prisanix.Metadata;

/// <summary>
/// Базовый класс метаданных объектов приложения.
/// </summary>
[Serializable]
public abstract class BaseMetadata
{
    /// <summary>
    /// One lock shared by all metadata instances, so building any lookup briefly blocks the others.
    /// </summary>
    [JsonIgnore] private static readonly object SynchRoot = new();

    /// <summary>
    /// Словарь полей для быстрого доступа к полю объекта.
    /// </summary>
    [NonSerialized]
    [JsonIgnore]
    private volatile Dictionary<string, Field>? _fastFields; // быстрый словарь, используемый внутри объекта базы

    /// <summary>
    /// Pазметка колонок объекта из базы данных. Используется для объемной вставки.
    /// </summary>
    [field: NonSerialized]
    [JsonIgnore]
    public DataTable SchemaTable { get; protected set; }

    /// <summary>
    /// Ключевые поля. 
    /// </summary>
    [JsonIgnore]
    public IEnumerable<Field> PrimaryKey => Fields.Where(f => f.HasTag(Field.PrimaryKeyTagName)).ToList();

    /// <summary>
    /// Признак использования объемной вставки.
    /// </summary>
    [JsonInclude] public bool CanUseBulkCopy { get; set; }

    /// <summary>
    /// Имя таблицы в БД, где хранятся данные объекта приложения.
    /// </summary>
    [JsonInclude] public string TableName { get; protected set; }

    /// <summary>
    /// Имя объекта приложения. 
    /// </summary>
    [JsonInclude] public string ObjectName { get; protected set; }

    /// <summary>
    /// Представление в утилите конфигурирования на локальном языке.
    /// </summary>
    [JsonInclude] public string LocalName { get; protected set; }

    /// <summary>
    /// Имя контекста приложения.
    /// </summary>
    [JsonInclude] protected string AppContextName { get; private set; }

    /// <summary>
    /// Флаг, показывающий, что метаданные лежат во второй базе.
    /// </summary>
    [JsonInclude] public bool IsSecondDb { get; protected set; }

    /// <summary>
    /// Поля объекта приложения.
    /// </summary>
    [JsonInclude] public IReadOnlyList<Field> Fields { get; private set; }

    /// <summary>
    /// Индексы объекта приложения.
    /// </summary>
    [JsonInclude] public IReadOnlyList<IndexInfo> Indexes { get; private set; }

    /// <summary>
    /// Конструктор.
    /// </summary>
    /// <param name="objectName">Имя объекта приложения.</param>
    /// <param name="localName">Представление в утилите конфигурирования но локальном языке.</param>
    /// <param name="appContextName">Имя контекста приложения.</param>
    /// <param name="tableName">имя таблицы в БД.</param>
    /// <param name="canUseBulkCopy">признак использования объемной вставки данных.</param>
    /// <param name="isSecondDb">признак расположения таблиц объекта на дополнительной БД.</param>
    /// <param name="fields">Поля объекта приложения.</param>
    /// <param name="indexes">Индексы объекта приложения.</param>
    [JsonConstructor]
    protected BaseMetadata(
        string objectName,
        string localName,
        string appContextName,
        string tableName = null,
        bool canUseBulkCopy = false,
        bool isSecondDb = false,
        IReadOnlyList<Field> fields = null,
        IReadOnlyList<IndexInfo> indexes = null)
    {
        // The lists are copied into new List instances because AddField, AddIndex and ClearFields
        // cast back to List and change them in place.
        Fields = fields?.ToList() ?? new List<Field>();
        Indexes = indexes?.ToList() ?? new List<IndexInfo>();
        AppContextName = appContextName;
        ObjectName = objectName;
        TableName = tableName;
        // A missing local name falls back to the object name.
        LocalName = localName ?? objectName;
        CanUseBulkCopy = canUseBulkCopy;
        IsSecondDb = isSecondDb;
    }

    /// <summary>
    /// Конструктор метаданных системной таблицы, не привязанной к контексту приложения.
    /// </summary>
    protected BaseMetadata(string objectName, string localName = null)
        : this(objectName, localName, null)
    {
    }

    /// <summary>
    /// Клонирование метаданных.
    /// </summary>
    /// <param name="context">Контекст приложения в котором создаются клоны метаданных.</param>
    public virtual BaseMetadata Clone(KAppContext context)
    {
        // The memberwise copy would share the field list and cached lookup with the source, so
        // both are replaced; indexes stay shared.
        BaseMetadata res = (BaseMetadata)MemberwiseClone();
        res.AppContextName = context.Name;
        res._fastFields = null;
        res.Fields = Fields.Select(f => f.Clone(context)).ToList();
        return res;
    }

    public override string ToString()
    {
        return ObjectName ?? String.Empty;
    }

    /// <summary>
    /// Проверка использования объемной вставки для объекта.
    /// </summary>
    /// <param name="context">Контекст приложения.</param>
    protected void CheckBulkCopy(KAppContext context)
    {
        // Runs only for runtime contexts whose data layer supports bulk copy; otherwise
        // CanUseBulkCopy keeps its current value.
        if (AppContextName is not null && AppContextName != "Configurator" && context.Data.CanUseBulkCopy)
        {
            // пробуем использовать объемную вставку
            CanUseBulkCopy = false;
            SchemaTable = new DataTable(TableName);
            try
            {
                // The false WHERE clause returns no rows, only the column layout; a missing table
                // throws and leaves bulk copy off.
                context.Data.FillTable(SchemaTable, "SELECT * FROM " + TableName + " WHERE 1 = 0");
                CanUseBulkCopy = true;
            }
            catch
            {
            }

            if (CanUseBulkCopy)
            {
                // стоит проверить построенность полей на соответствии объекта БД
                var oldFields = Fields.ToList();
                // Fields are rebuilt in database column order because bulk copy maps values by
                // column position.
                ClearFields();
                foreach (DataColumn column in SchemaTable.Columns)
                {
                    // Names are matched case-insensitively, so "Code" matches a column "CODE".
                    var field = oldFields.FirstOrDefault(f => f.DbFieldName.ToUpper() == column.ColumnName.ToUpper());
                    if (field is not null)
                        AddField(field);
                    else
                    {
                        // не хватает поля в объекте или объект страааашааащий и содержит лишние поля
                        CanUseBulkCopy = false;
                        // On any column without a field, the original fields and their order are
                        // restored.
                        ClearFields();
                        foreach (Field f in oldFields) AddField(f);
                        break; // выходим
                    }
                }

                // Every column matched but the object has extra fields, for example 5 fields
                // against 4 columns, so the original order is restored and bulk copy stays off.
                if (oldFields.Count != Fields.Count())
                {
                    // возможно объект страааашааащий и содержит лишние поля?
                    CanUseBulkCopy = false;
                    ClearFields();
                    foreach (Field f in oldFields) AddField(f);
                }
            }
        }
    }

    /// <summary>
    /// Создать поле объекта по его описанию в контексте приложения.
    /// </summary>
    /// <param name="field">Описание поля.</param>
    /// <param name="contextName">Контекст приложения.</param>
    internal static Field CreateField(FieldDescription field, string contextName)
    {
        // Stays null for any type id not listed, which makes the check below throw.
        Field newField = null;
        switch (field.Type)
        {
            case FieldTypeId.Unknown:
                newField = new ObjectField(field.DBFieldName, field.FieldName);
                break;

            case FieldTypeId.Byte:
                newField = new ByteField(field.DBFieldName, field.FieldName, field.Description, field.ForSelect);
                break;

            case FieldTypeId.Int16:
                newField = new SmallIntField(field.DBFieldName, field.FieldName, field.Description, field.ForSelect);
                break;

            case FieldTypeId.Int32:
                newField = new IntField(field.DBFieldName, field.FieldName, field.Description, field.ForSelect);
                break;

            case FieldTypeId.Int64:
                newField = new LongField(field.DBFieldName, field.FieldName, field.Description, field.ForSelect);
                break;

            case FieldTypeId.Decimal:
                newField = new DecimalField(field.DBFieldName, field.FieldName, field.Description, field.Length,
                    field.Scale, field.ForSelect);
                break;

            case FieldTypeId.DateTime:
                newField = new DateTimeField(field.DBFieldName, field.FieldName, field.Description, field.ForSelect);
                break;

            case FieldTypeId.Boolean:
                newField = new BooleanField(field.DBFieldName, field.FieldName, field.Description, field.ForSelect);
                break;

            case FieldTypeId.String:
                newField = new StringField(field.DBFieldName, field.FieldName, field.Description, field.Length,
                    field.ForSelect);
                break;

            case FieldTypeId.Binary:
                newField = new BinaryField(field.DBFieldName, field.FieldName, field.Description);
                break;

            case FieldTypeId.Domain:
                newField = new DomainField(field.DBFieldName, field.FieldName, field.Description,
                    field.LinkObjectName, contextName, field.ForSelect);
                break;

            case FieldTypeId.LinkToDictionary:
                newField = new DictionaryField(field.DBFieldName, field.FieldName, field.Description,
                    field.LinkObjectName, contextName, field.ForSelect);
                break;

            // A link to any document is built with an empty target object name.
            case FieldTypeId.LinkToAnyDocument:
                newField = new DocumentField(field.DBFieldName, field.FieldName, field.Description, string.Empty,
                    contextName, field.ForSelect);
                break;

            case FieldTypeId.LinkToDocument:
                newField = new DocumentField(field.DBFieldName, field.FieldName, field.Description,
                    field.LinkObjectName, contextName, field.ForSelect);
                break;

            case FieldTypeId.Guid:
                newField = new GuidField(field.DBFieldName, field.FieldName, field.Description, field.ForSelect);
                break;

            case FieldTypeId.Service:
                newField = new ServiceField(field.DBFieldName, field.FieldName, field.Description, contextName,
                    field.ServiceName, field.MethodName);
                break;
        }

        // The exception message names the interface field, so an error in the description can be
        // found.
        if (newField is null)
            throw new PrisanixException("Unknown field type for '" + field.FieldName + "'");
        newField.LocalName = field.LocalName;
        newField.OnAddScript = field.OnAddScript;
        newField.IsObsolete = field.IsObsolete;

        return newField;
    }

    /// <summary>
    /// Добавить индекс к метаданным.
    /// </summary>
    /// <param name="index">Индекс.</param>
    protected void AddIndex(IndexInfo index)
    {
        ((List<IndexInfo>)Indexes).Add(index);
    }

    /// <summary>
    /// Получить все индексы объекта.
    /// </summary>
    public virtual IEnumerable<IndexInfo> GetAllIndexes()
    {
        // Every selectable field that is not part of the key gets its own single-column index on
        // top of the declared ones.
        return Indexes.Concat(Fields.Where(x => x.ForSelect && !PrimaryKey.Contains(x))
            .Select(x => new IndexInfo(x.DbFieldName))).ToList();
    }

    /// <summary>
    /// Добавить поле к метаданным.
    /// </summary>
    /// <param name="field">Поле</param>
    protected Field AddField(Field field)
    {
        // The existing entry is replaced in place so its position in the column order is kept.
        var f = (List<Field>)Fields;
        for (int i = 0; i < f.Count; i++)
        {
            if (f[i].DbFieldName.ToUpper() == field.DbFieldName.ToUpper())
            {
                f[i] = field;
                // Any change to the fields must drop the cached name lookup, or GetFieldByAllNames
                // would return stale fields.
                InvalidateFieldLookup();
                return field;
            }
        }

        f.Add(field);
        InvalidateFieldLookup();
        return field;
    }

    /// <summary>
    /// Отметить поля как первичный ключ.
    /// </summary>
    /// <param name="fieldNames">Имена полей ключа.</param>
    protected void AddPrimaryKeyFields(params string[] fieldNames)
    {
        foreach (var fieldName in fieldNames)
            GetFieldByName(fieldName).AddTag(Field.PrimaryKeyTagName);
    }

    /// <summary>
    /// Сбросить экономный словарь.
    /// </summary>
    protected void InvalidateFieldLookup()
    {
        _fastFields = null;
    }

    /// <summary>
    /// Очистить поля объекта
    /// </summary>
    protected void ClearFields()
    {
        ((List<Field>)Fields).Clear();
    }

    /// <summary>
    /// Получить поле объекта по имени интерфейсного поля.
    /// </summary>
    /// <param name="fieldName">Имя интерфейсного поля.</param>
    public Field GetFieldByName(string fieldName)
    {
        return Fields.FirstOrDefault(f => f.FieldName.ToUpper() == fieldName.ToUpper());
    }

    /// <summary>
    /// Получить поле объекта по сокращенному имени интерфейсного поля.
    /// </summary>
    /// <param name="fieldName">Сокращенное имя интерфейсного поля.</param>
    public Field GetFieldByShortName(string fieldName)
    {
        return Fields.FirstOrDefault(f => f.NoSpaceFieldName.ToUpper() == fieldName.ToUpper());
    }

    /// <summary>
    /// Получить поле объекта по имени поля в БД.
    /// </summary>
    /// <param name="fieldName">Имя поля в БД.</param>
    public Field GetFieldByDbName(string fieldName)
    {
        return Fields.FirstOrDefault(f => f.DbFieldName.ToUpper() == fieldName.ToUpper());
    }

    /// <summary>
    /// Получить поле объекта по любому имени.
    /// </summary>
    /// <param name="fieldName">Имя в любом регистре.</param>
    public Field GetFieldByAllNames(string fieldName)
    {
        Field field;
        // Double-checked creation: the second test under the lock stops two threads from both
        // building the dictionary.
        if (_fastFields is null)
        {
            lock (SynchRoot)
            {
                if (_fastFields is null)
                {
                    Dictionary<string, Field> newDic = new();
                    foreach (var f in Fields)
                    {
                        // The first field claiming a name wins, and interface names are added
                        // before database names, so an interface name beats another field's
                        // database name.
                        if (!newDic.ContainsKey(f.FieldName.ToUpper()))
                            newDic.Add(f.FieldName.ToUpper(), f);
                        if (!newDic.ContainsKey(f.DbFieldName.ToUpper()))
                            newDic.Add(f.DbFieldName.ToUpper(), f);
                        if (!newDic.ContainsKey(f.NoSpaceFieldName.ToUpper()))
                            newDic.Add(f.NoSpaceFieldName.ToUpper(), f);
                    }

                    // Published only when complete, so readers never see it half filled.
                    _fastFields = newDic; // add complete, add to field
                }
            }
        }

        fieldName = fieldName.ToUpper();
        _fastFields.TryGetValue(fieldName, out field);
        return field;
    }

    /// <summary>
    /// Получить список полей объекта для пользователя. Объект может содержать поля, которые
    /// пользователь не может видеть.
    /// </summary>
    /// <param name="user">Доменный объект пользователя.</param>
    public IEnumerable<Field> GetReadableFields(User user)
    {
        // Administrators see every field regardless of roles.
        if (user.IsAdmin()) return Fields.ToList();

        var role = KApp.GetContext(AppContextName).Users.UserRoles.FirstOrDefault(r => r == user.Role);
        var perm = role?.Permissions.FirstOrDefault(p => p.ObjectName == ObjectName);
        // Without a per-property permission for this object, the user sees no fields at all.
        if (perm is PropertiesOwnerPermission constPerm)
            return Fields.Where(f =>
            {
                var fieldPerm =
                    constPerm.Properties.FirstOrDefault(cp => cp.Name == f.FieldName);
                // A field is readable only when it is listed and its permission has the Read bit
                // set; an unlisted field is hidden.
                if (fieldPerm is null || (fieldPerm.Type & PropertyPermission.PermissionType.Read) !=
                    PropertyPermission.PermissionType.Read)
                    return false;
                return true;
            });
        return Array.Empty<Field>();
    }

    /// <summary>
    /// Получить список полей объекта для пользователя, которые только для чтения.
    /// Объект может содержать поля, которые пользователь не может видеть.
    /// </summary>
    /// <param name="user">Доменный объект пользователя.</param>
    public IEnumerable<Field> GetReadOnlyFields(User user)
    {
        // Administrators have no read-only fields.
        if (user.IsAdmin()) return Array.Empty<Field>();

        var role = KApp.GetContext(AppContextName).Users.UserRoles.FirstOrDefault(r => r == user.Role);
        var perm = role?.Permissions.FirstOrDefault(p => p.ObjectName == ObjectName);
        if (perm is PropertiesOwnerPermission constPerm)
            return Fields.Where(f =>
            {
                var fieldPerm = constPerm.Properties.FirstOrDefault(cp => cp.Name == f.FieldName);
                // Only listed fields lacking the Edit bit are read-only; an unlisted field is not
                // reported here.
                if (fieldPerm is not null &&
                    (fieldPerm.Type & PropertyPermission.PermissionType.Edit) !=
                    PropertyPermission.PermissionType.Edit)
                    return true;
                return false;
            });
        return Array.Empty<Field>();
    }

    /// <summary>
    /// Two metadata objects are equal when they share the concrete type and object name, whatever
    /// their fields or context.
    /// </summary>
    public override bool Equals(Object obj)
    {
        var data = obj as BaseMetadata;
        return data is not null && GetType() == data.GetType() && data.ObjectName == ObjectName;
    }

    public override int GetHashCode()
    {
        // Throws when ObjectName is null.
        return ObjectName.GetHashCode();
    }
}
