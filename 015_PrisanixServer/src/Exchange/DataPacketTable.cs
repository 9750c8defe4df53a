using System.Collections.Generic;
using Prisanix.Core;
using Prisanix.Metadata.Fields;

namespace Prisanix.Server.Exchange
{
    /// <summary>
    /// Класс, используемый для передачи данных на клиент и обратно
    /// </summary>
    public class DataPacketTable
    {
        /// <summary>
        /// Имя таблицы
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Набор полей
        /// </summary>
        public List<Field> Fields { get; set; }
        /// <summary>
        /// Набор строк
        /// </summary>
        public List<KDataRow> Rows { get; set; }

        public DataPacketTable()
        {
            // Both lists start empty, never null, so the converter can add fields and rows to a
            // new instance without checks.
            Fields = new List<Field>();
            Rows = new List<KDataRow>();
        }
    }
}
