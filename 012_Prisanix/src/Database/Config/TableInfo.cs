using System;
using System.Collections.Generic;

namespace Prisanix.Database.Config
{
    /// <summary>
    /// Контейнер для информации о таблице базы данных.
    /// </summary>
    public class TableInfo
    {
        /// <summary>
        /// Название таблицы.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Описание таблицы.
        /// </summary>
        public string? Description { get; set; }

        /// <summary>
        /// Тип таблицы.
        /// </summary>
        public string? Type { get; set; }

        /// <summary>
        /// Indexes that already exist on the table; it is not set here and may be null.
        /// </summary>
        public List<IndexInfo> Indexes { get; set; }
    }
}
