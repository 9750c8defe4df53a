/*
 * Declares the aux_sequence_boundary table. Each row is keyed by RegisterName plus DimensionKey
 * and stores the edge date, the document that sets that edge, and an optional BrokenFrom date.
 * Unlike most of the other metadata classes, every field here takes a caption and a LocalName
 * resource key under #SystemFields, and the table itself has one.
 */
using Prisanix.Metadata;
using Prisanix.Metadata.Fields;
using System.Text.Json.Serialization;

namespace Prisanix.Database.Metadata
{
    /// <summary>
    /// Метаданные таблицы границ последовательностей регистров.
    /// Для каждой комбинации регистра и ключа измерений хранит самую позднюю
    /// дату среди всех зафиксированных документов — "граница" последовательности.
    /// </summary>
    public class SequenceBoundaryMetadata : BaseMetadata
    {
        /// <summary>
        /// Конструктор
        /// </summary>
        public SequenceBoundaryMetadata() : base("SequenceBoundary", "#SystemFields/SequenceBoundary")
        {
            TableName = "aux_sequence_boundary";

            // RegisterName allows 128 characters, and DimensionKey (below) allows only 64, so both
            // must fit these limits to serve as the key.
            AddField(
                new StringField("RegisterName", "Регистр", string.Empty, 128, false)
                {
                    SystemDefined = true,
                    AllowNull = false,
                    LocalName = "#SystemFields/SequenceRegister"
                }).AddTag(Field.PrimaryKeyTagName, 0);

            AddField(
                new StringField("DimensionKey", "Ключ измерений", string.Empty, 64, false)
                {
                    SystemDefined = true,
                    AllowNull = false,
                    LocalName = "#SystemFields/SequenceDimensionKey"
                }).AddTag(Field.PrimaryKeyTagName, 0);

            AddField(
                new DateTimeField("EdgeDateTime", "Граница", string.Empty, false)
                {
                    SystemDefined = true,
                    AllowNull = false,
                    LocalName = "#SystemFields/SequenceEdge"
                });

            // EdgeDoc is required alongside EdgeDateTime, so every row that has an edge date also
            // names a document.
            AddField(
                new GuidField("EdgeDoc", "Документ границы", string.Empty, false)
                {
                    SystemDefined = true,
                    AllowNull = false,
                    LocalName = "#SystemFields/SequenceEdgeDoc"
                });

            // BrokenFrom is the only nullable column, so a row can exist without any break date.
            AddField(
                new DateTimeField("BrokenFrom", "Нарушена с", string.Empty, false)
                {
                    SystemDefined = true,
                    AllowNull = true,
                    LocalName = "#SystemFields/SequenceBrokenFrom"
                });
        }
    }
}
