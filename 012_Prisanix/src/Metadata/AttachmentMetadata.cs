using System.Collections.Generic;
using System.Text.Json.Serialization;
using Prisanix.Database.Config;
using Prisanix.Metadata.Fields;
using Prisanix.Users;

namespace Prisanix.Metadata;

/// <summary>
/// Метаданные для описания вложений объекта приложения.
/// </summary>
[Serializable]
public class AttachmentMetadata : BaseMetadata
{
    /// <summary>
    /// These names are both the C# field names and the database column names of every attachment
    /// table built by the owner-based constructor; renaming one changes the table layout.
    /// </summary>
    private static readonly string CodeFieldName = "Code";
    private static readonly string NameFieldName = "Name";
    private static readonly string OwnerFieldName = "Owner";
    private static readonly string BodyFieldName = "Body";
    private static readonly string TypeFieldName = "Type";
    private static readonly string LastUpdateFieldName = "LastUpdate";
    private static readonly string DeletedFieldName = "Deleted";
    [JsonIgnore] public string CodeField => CodeFieldName;

    [JsonIgnore] public string NameField => NameFieldName;

    [JsonIgnore] public string OwnerField => OwnerFieldName;

    [JsonIgnore] public string TypeField => TypeFieldName;

    [JsonIgnore] public string BodyField => BodyFieldName;

    [JsonIgnore] public string LastUpdateField => LastUpdateFieldName;

    [JsonIgnore] public string DeletedField => DeletedFieldName;

    /// <summary>
    /// Taken from the description in UpdateMetadata; zero unless a constructor or description sets
    /// it.
    /// </summary>
    [JsonInclude] public int MaxLength { get; private set; }

    /// <summary>
    /// Метаданные таблицы тел вложений, лежащей рядом с таблицей вложений.
    /// </summary>
    [JsonIgnore] public AttachmentBodyMetadata AttachmentBodyMetadata => new AttachmentBodyMetadata(this, AppContextName);

    /// <summary>
    /// Конструктор.
    /// </summary>
    /// <param name="objectName">Имя объекта приложения.</param>
    /// <param name="localName">Представление в утилите конфигурирования но локальном языке.</param>
    /// <param name="appContextName">Имя контекста приложения.</param>
    /// <param name="tableName">Имя таблицы в БД.</param>
    /// <param name="canUseBulkCopy">признак использования объемной вставки данных.</param>
    /// <param name="isSecondDb">признак расположения таблиц объекта на дополнительной БД.</param>
    /// <param name="fields">Поля объекта приложения.</param>
    /// <param name="indexes">Индексы объекта приложения.</param>
    /// <param name="maxLength">Максимальная длина данных.</param>
    [JsonConstructor]
    public AttachmentMetadata(
        string objectName,
        string localName,
        string appContextName,
        string tableName,
        bool canUseBulkCopy,
        bool isSecondDb,
        IReadOnlyList<Field> fields,
        IReadOnlyList<IndexInfo> indexes,
        int maxLength) :
        base(objectName, localName, appContextName, tableName, canUseBulkCopy, isSecondDb, fields, indexes)
    {
        MaxLength = maxLength;
    }

    /// <summary>
    /// Конструктор.
    /// </summary>
    /// <param name="owner">Метаданные объекта к которому относятся вложения.</param>
    /// <param name="contextName">Имя контекста приложения.</param>
    public AttachmentMetadata(BaseMetadata owner, string contextName) :
        base(owner.ObjectName, owner.LocalName, contextName, null)
    {
        // The code column is the primary key and is tagged at position 0, so PrimaryKey and
        // GetAllIndexes treat it as the key rather than as an ordinary selectable field.
        AddField(
                new GuidField(CodeField, "Код", true)
                {
                    SystemDefined = true,
                    AllowNull = false
                }).
            AddTag(Field.PrimaryKeyTagName, 0);

        AddField(new StringField(NameField, "Наименование", string.Empty, 256, true)
        {
            SystemDefined = true
        });

        // A dictionary owner gets a typed link to that dictionary; any other owner gets a document
        // link with an empty target object name.
        if (owner is DictionaryMetadata data)
            AddField(new DictionaryField(OwnerField, "Владелец", "", data.ObjectName, contextName, true)
            {
                SystemDefined = true,
                AllowNull = false
            });
        else
            AddField(new DocumentField(OwnerField, "Владелец", "", "", contextName, true)
            {
                SystemDefined = true,
                AllowNull = false
            });
        // Attachments are looked up by owner, so this index is added explicitly rather than
        // derived from ForSelect.
        AddIndex(new IndexInfo(OwnerField));

        AddField(new StringField(TypeFieldName, "Тип", string.Empty, 32, true)
        {
            SystemDefined = true
        });

        AddField(new BinaryField(BodyFieldName, "Данные", string.Empty)
        {
            SystemDefined = true
        });

        AddField(new DateTimeField(LastUpdateFieldName, "ДатаОбновления", string.Empty, true)
        {
            SystemDefined = true,
            LocalName = "#SystemFields/LastUpdate"
        });

        AddField(new BooleanField(DeletedFieldName, "")
        {
            SystemDefined = true,
            AllowNull = true
        });
        // Set last because the base constructor was given a null table name; an owner table
        // "Orders" yields "Orders_att".
        TableName = owner.TableName + "_att";
    }

    /// <summary>
    /// Обновление метаданных на основании описания.
    /// </summary>
    /// <param name="desc">класс описания метаданных.</param>
    public void UpdateMetadata(AttachmentObjectDescription desc)
    {
        // AddField replaces a field whose database name matches case-insensitively, so a
        // description can override a system field such as Name as well as add new ones.
        foreach (var @field in desc.Fields) AddField(CreateField(field, AppContextName));

        MaxLength = desc.MaxLength;
    }
}
