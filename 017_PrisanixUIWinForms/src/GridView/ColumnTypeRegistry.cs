using Prisanix.Metadata.Fields;
using System;
using System.Collections.Generic;

namespace Prisanix.UI.WinForms.GridView
{
    /// <summary>Реестр кешированных типов колонок таблицы с единой точкой управления временем жизни.</summary>
    /// <remarks>
    /// Гарантирует, что у каждой таблицы создается не более одного объекта каждого типа колонки,
    /// и что при освобождении реестра все колонки освобождаются через IDisposable.
    /// </remarks>
    internal sealed class ColumnTypeRegistry : IDisposable
    {
        /// <summary>
        /// Keyed by the column type plus its parameters, never by field name, so fields of the same
        /// type share one object.
        /// </summary>
        private readonly Dictionary<string, BaseColumn> _cache = new Dictionary<string, BaseColumn>();

        private bool _disposed;

        /// <summary>Возвращает кешированную колонку для поля <paramref name="property"/> или создает новую.</summary>
        /// <param name="property">Свойство объекта, для которого нужна колонка.</param>
        /// <param name="host">Таблица.</param>
        /// <param name="dataEditor">Редактор данных.</param>
        /// <param name="fieldName">Имя поля.</param>
        /// <returns>Колонка; null для полей, не поддерживаемых в GridView.</returns>
        public BaseColumn GetOrCreate(Prisanix.Core.Property property, GridView host, IDataEditor dataEditor, string fieldName)
        {
            // A property with no field metadata gets no column and nothing is cached.
            if (property?.Field == null)
            {
                return null;
            }

            var key = BuildKey(property.Field);
            if (_cache.TryGetValue(key, out var cached))
            {
                // A shared column keeps only the host, editor and field name of the latest caller,
                // so callers must use it before asking for the next field.
                cached.Host = host;
                cached.DataEditor = dataEditor;
                cached.FieldName = fieldName;
                return cached;
            }

            // Unsupported types return null and are not cached, so each request for them builds
            // nothing again.
            var column = CreateColumn(property.Field, host, dataEditor, fieldName);
            if (column != null)
            {
                _cache[key] = column;
            }

            return column;
        }

        /// <summary>Строит ключ кеша для типа поля.</summary>
        /// <param name="field">Поле метаданных.</param>
        /// <returns>Строковый ключ типа колонки.</returns>
        private static string BuildKey(Field field)
        {
            switch (field.TypeId)
            {
                case FieldTypeId.Decimal:
                    // The scale is part of the key: Decimal with scale 2 and with scale 4 give
                    // "Decimal:2" and "Decimal:4", two separate columns.
                    return $"Decimal:{((DecimalField)field).Scale}";
                case FieldTypeId.LinkToDictionary:
                    var dictionaryField = (DictionaryField)field;
                    // A dictionary field bound to the code column is shown as a whole number, so
                    // it shares the "Decimal:0" key with the column built for it.
                    return dictionaryField.DbFieldName == Prisanix.Metadata.DictionaryMetadata.CodeFieldName
                        ? "Decimal:0"
                        : $"Dict:{dictionaryField.DictionaryName}";
                case FieldTypeId.Domain:
                    return $"Domain:{((DomainField)field).DomainName}";
                case FieldTypeId.Guid:
                    return "Guid"; // Колонка не зависит от состояния, можно шерить.
                case FieldTypeId.String:
                    return $"String:{((StringField)field).MaxLength}";
                default:
                    // Byte, Integer, Int64 and Short each get their own key here even though
                    // CreateColumn builds the same DecimalColumn with scale 0 for them.
                    return field.TypeId.ToString();
            }
        }

        /// <summary>Создает новую колонку по типу метаданных.</summary>
        /// <param name="field">Поле метаданных.</param>
        /// <param name="host">Таблица.</param>
        /// <param name="dataEditor">Редактор данных.</param>
        /// <param name="fieldName">Имя поля.</param>
        /// <returns>Созданная колонка или null, если тип не поддерживается.</returns>
        private static BaseColumn CreateColumn(Field field, GridView host, IDataEditor dataEditor, string fieldName)
        {
            switch (field.TypeId)
            {
                case FieldTypeId.Byte:
                case FieldTypeId.Int32:
                case FieldTypeId.Int64:
                case FieldTypeId.Int16:
                    return new DecimalColumn { Host = host, DataEditor = dataEditor, DecimalScale = 0, FieldName = fieldName };
                case FieldTypeId.Decimal:
                    return new DecimalColumn { Host = host, DataEditor = dataEditor, DecimalScale = ((DecimalField)field).Scale, FieldName = fieldName };
                case FieldTypeId.DateTime:
                    return new DateTimeColumn { Host = host, DataEditor = dataEditor, FieldName = fieldName };
                case FieldTypeId.Boolean:
                    return new CheckBoxColumn { Host = host, DataEditor = dataEditor, FieldName = fieldName };
                case FieldTypeId.LinkToDictionary:
                    var dictionaryField = (DictionaryField)field;
                    // This test must match the one in BuildKey, or a cached column of the wrong
                    // kind would be handed out.
                    if (dictionaryField.DbFieldName == Prisanix.Metadata.DictionaryMetadata.CodeFieldName)
                    {
                        return new DecimalColumn { Host = host, DataEditor = dataEditor, DecimalScale = 0, FieldName = fieldName };
                    }

                    return new LinkToDictionaryColumn { Host = host, DataEditor = dataEditor, DictionaryName = dictionaryField.DictionaryName, FieldName = fieldName };
                case FieldTypeId.Domain:
                    var domainField = (DomainField)field;
                    return new ComboBoxColumn { Host = host, DataEditor = dataEditor, DomainName = domainField.DomainName, FieldName = fieldName };
                case FieldTypeId.Guid:
                    return new TextColumn { Host = host, DataEditor = dataEditor, FieldName = fieldName, MaxLength = 37 };
                case FieldTypeId.String:
                    return new TextColumn { Host = host, DataEditor = dataEditor, FieldName = fieldName, MaxLength = ((StringField)field).MaxLength };
                default:
                    return null;
            }
        }

        /// <summary>Освобождает все колонки, накопленные в реестре.</summary>
        public void Dispose()
        {
            // Repeated calls do nothing, so the columns are disposed only once.
            if (_disposed)
            {
                return;
            }

            foreach (var column in _cache.Values)
            {
                column?.Dispose();
            }

            _cache.Clear();
            _disposed = true;
        }
    }
}
