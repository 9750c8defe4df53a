using System;

namespace Prisanix.Database.Config
{
    /// <summary>
    /// Контейнер для информации о колонке/столбце таблицы базы данных.
    /// </summary>
    public class ColumnInfo
    {
        /// <summary>
        /// Precision and scale used for document link columns: 19 digits with 4 after the point.
        /// </summary>
        public const int DocumentLinkPrecision = 19;
        public const int DocumentLinkScale = 4;
        /// <summary>
        /// 38 is the highest decimal precision SQL Server allows; stock register sums use it.
        /// </summary>
        public const int RestRegDecimalPrecision = 38;

        /// <summary>
        /// Название колонки.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Описание колонки.
        /// </summary>
        public string? Description { get; set; }

        /// <summary>
        /// Тип колонки.
        /// </summary>
        public SqlType Type { get; set; }

        /// <summary>
        /// Максимальная длина колонки.
        /// </summary>
        public int MaxLength { get; set; }

        /// <summary>
        /// Точность колонки.
        /// </summary>
        public int Precision { get; set; }

        /// <summary>
        /// Шкала колонки.
        /// </summary>
        public int Scale { get; set; }

        /// <summary>
        /// Возможно хранение NULL в колонке.
        /// </summary>
        public bool AllowNull { get; set; }

        /// <summary>
        /// Имя ограничения колонки.
        /// </summary>
        public string? ConstraintName { get; set; }

        /// <summary>
        /// Таблица, на которую ссылается колонка.
        /// </summary>
        public string? ReferenceTable { get; set; }
    }
}
