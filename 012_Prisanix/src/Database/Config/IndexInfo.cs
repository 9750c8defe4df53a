using System.Collections.Generic;
using System.Linq;

namespace Prisanix.Database.Config
{
    /// <summary>
    /// Информация об индексе над таблицей
    /// </summary>
    [System.Serializable]
    public class IndexInfo
    {
        /// <summary>
        /// Имя индекса
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Индексируемые поля
        /// </summary>
        public List<string> Fields { get; set; }

        /// <summary>
        /// Кластерный индекс
        /// </summary>
        public bool Clustered { get; set; }

        /// <summary>
        /// Уникальный индекс
        /// </summary>
        public bool Unique { get; set; }

        /// <summary>
        /// Parameterless constructor for serialization; Fields stays null until it is set.
        /// </summary>
        public IndexInfo()
        {
        }

        /// <summary>
        /// Конструктор для однопольного индекса
        /// </summary>
        /// <param name="field"></param>
        /// <param name="clustered"></param>
        /// <param name="unique"></param>
        public IndexInfo(string field, bool clustered = false, bool unique = false) :
            this(new List<string> { field }, clustered, unique)
        {
        }

        /// <summary>
        /// Keeps the caller's list without copying it, so later changes to that list change this
        /// index.
        /// </summary>
        public IndexInfo(List<string> fields, bool clustered = false, bool unique = false)
        {
            Fields = fields;
            Clustered = clustered;
            Unique = unique;
        }

        /// <summary>
        /// Проверяет, входит ли в индекс указанное поле
        /// </summary>
        /// <param name="field"></param>
        /// <returns></returns>
        public bool HasField(string field)
        {
            // Comparison ignores case and uses the current culture's upper-casing; a null Fields
            // list or name throws.
            return Fields.Any(x => x.ToUpper() == field.ToUpper());
        }
    }
}
