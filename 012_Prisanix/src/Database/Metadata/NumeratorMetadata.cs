/*
 * Declares the aux_numerators table, which has one row per numerator NAME (the key, up to 40
 * characters) holding its current CODE value and a LastUpdate time. The column names are exposed
 * through JsonIgnore properties. The constructor uses those same properties, so the strings that
 * queries use stay identical to the declared columns. The columns match what Numerator.Set(name,
 * value, lastUpdate) stores.
 */
using Prisanix.Metadata;
using Prisanix.Metadata.Fields;
using System.Text.Json.Serialization;

namespace Prisanix.Database.Metadata
{
    /// <summary>
    /// Метаданные нумераторов
    /// </summary>
    public class NumeratorMetadata : BaseMetadata
    {
        /// <summary>
        /// Имя поля, которое содержит имя нумератора
        /// </summary>
        [JsonIgnore]
        public string NameField => "NAME";

        /// <summary>
        /// Поле, которое содержит код
        /// </summary>
        [JsonIgnore]
        public string CodeField => "CODE";

        /// <summary>
        /// Поле, которое содержит дату последнего обновления
        /// </summary>
        [JsonIgnore]
        public string LastUpdateField => "LastUpdate";

        /// <summary>
        /// Конструктор
        /// </summary>
        public NumeratorMetadata()
            : base("Numeratros")
        {
            TableName = "aux_numerators";
            // NameField is read inside the constructor; this is valid because the
            // expression-bodied getter uses no instance state.
            AddField(
                new StringField(NameField, string.Empty, 40)
                {
                    SystemDefined = true,
                    AllowNull = false
                }).AddTag(Field.PrimaryKeyTagName, 0);

            // CODE is a 64-bit LongField, matching the long value taken by Numerator.Set.
            AddField(
                new LongField(CodeField, string.Empty)
                {
                    SystemDefined = true,
                    AllowNull = false
                });

            // This overload also takes a caption, a false flag and a LocalName resource key.
            // AllowNull is left unset, unlike NAME and CODE.
            AddField(
                new DateTimeField(LastUpdateField, "ДатаОбновления", string.Empty, false)
                {
                    SystemDefined = true,
                    LocalName = "#SystemFields/LastUpdate"
                });
        }
    }
}
