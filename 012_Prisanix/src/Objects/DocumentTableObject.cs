/*
 * Provides row-level access to a document's tabular section. DocumentTableObject owns the row
 * list, writes the owner key and a 1-based line number into each row and records deletions for
 * change detection. It resolves its metadata from the owning document's metadata by table index.
 * DocumentTableIterator walks that same list by position and exposes the current row's fields
 * through the property machinery, while DocumentTableItem wraps one fixed row. Virtual fields are
 * extra fields that are not in the metadata; they are registered on the table and copied into each
 * iterator. SumBy runs two iterators over the live list to merge rows whose key fields are equal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Prisanix.Core;
using Prisanix.Database;
using Prisanix.Metadata;
using Prisanix.Metadata.Fields;

namespace Prisanix.Objects
{
    /// <summary>
    /// Wraps one row with the table metadata and a copy of the virtual fields taken at
    /// construction, so fields registered on the table later are not seen.
    /// </summary>
    public class DocumentTableItem : PropertyObject
    {
        private readonly DocumentTableMetadata _metadata;

        public DocumentTableItem(DocumentTableMetadata metadata, KDataRow row, IEnumerable<Field> virtualFields) : base(row)
        {
            _metadata = metadata;
            VirtualFields = virtualFields.ToList();
        }


        /// <summary>
        /// Получить метаданные
        /// </summary>
        protected DocumentTableMetadata Metadata
        {
            get { return _metadata; }
        }
        
        protected override IEnumerable<Field> GetFields()
        {
            return _metadata.Fields;
        }

        #region ПОЛЯ 
        
        /// <summary>
        /// Caches properties for virtual fields, created on first request.
        /// </summary>
        protected readonly List<Property> VirtualProperties = new List<Property>();
        protected readonly List<Field> VirtualFields;

        /// <summary>
        /// Returns null only when the name is neither a metadata field nor a virtual field. A
        /// metadata match is taken from Properties; otherwise a virtual property is looked up by
        /// LikeIs, then created and cached on first use.
        /// </summary>
        protected override Property GetPropertyByAllNamesWithoutException(string name)
        {
            CreateProperties();
            
            var fld = _metadata.GetFieldByAllNames(name);
            if (fld == null && !HaveVirtualProperty(name))
                return null;

            var prop = Properties.FirstOrDefault(p => Equals(p.Field, fld));
            if (prop is null)
            {
                // Так как поля могут добавлятся динамически (метод AddVirtualProperty) то они не будут присутствовать в Properties
                prop = VirtualProperties.FirstOrDefault(p => p.Field.LikeIs(name));
                if (prop is null)
                {
                    // The property is bound to this item, not to a raw row, so it reads whatever
                    // row the item currently exposes.
                    prop = new Property(VirtualFields.FirstOrDefault(f => f.LikeIs(name)), this);
                    VirtualProperties.Add(prop);
                }
            }

            return prop;
        }
        #endregion
        
        public bool HaveVirtualProperty(string name)
        {
            return VirtualFields.Any(f => f.LikeIs(name));
        }
    }

    /// <summary>
    /// Итератор таблицы документа
    /// </summary>
    public class DocumentTableIterator : DocumentTableItem
    {
        /// <summary>
        /// This is the table's own row list, not a copy, so rows added or removed through the table
        /// are visible to an iterator that is already open.
        /// </summary>
        private readonly IList<KDataRow> _rows;
        public int Position
        {
            get { return _position; }
            set { _position = value; }
        }

        public int Count
        {
            get { return _rows.Count; }
        }

        /// <summary>
        /// Starts before the first row, so the first Read moves to index 0.
        /// </summary>
        private int _position = -1;
        /// <summary>
        /// The base gets no row; the current row is supplied by GetRawData from the position.
        /// </summary>
        public DocumentTableIterator(DocumentTableMetadata metadata, IList<KDataRow> rows, IEnumerable<Field> virtualFields) : base(metadata, null, virtualFields)
        {
            _rows = rows;
        }
        
        /// <summary>
        /// Читает следующую строку
        /// </summary>
        /// <returns>Истину если удалось прочитать следующую строку.
        /// Ложь когда достигнут конец набора данных</returns>
        public bool Read()
        {
            // Advances first and then checks, so after the last row the position equals Count and
            // Read returns false.
            _position++;
            return _position < _rows.Count;
        }

        /// <summary>
        /// Устанавливает указатель в начало
        /// </summary>
        public void ToBegin()
        {
            _position = -1;
        }

        /// <summary>
        /// Вернуть список доступный как перечисление
        /// </summary>
        public IEnumerable<DocumentTableItem> AsEnumerable()
        {
            // Builds a separate item for every row in a materialized list; the items share the row
            // objects with the table.
            return _rows.Select(t => new DocumentTableItem(Metadata, t, VirtualFields)).ToList();
        }

        /// <summary>
        /// Возвращает необработанные данные
        /// </summary>
        /// <returns></returns>
        public override KDataRow GetRawData()
        {
            // The current row is only valid after Read has returned true.
            return _rows[_position];
        }
    }

    /// <summary>
    /// Таблица документа
    /// </summary>
    [Serializable]
    public class DocumentTableObject : ReaderObject
    {
        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="objectName">Имя объекта метаданных, на основе которого создается таблица</param>
        /// <param name="appContext">Имя контекста приложения</param>
        /// <param name="tableIndex">Индек таблицы в документе</param>
        /// <param name="dataList">Данные строк таблицы</param>
        /// <param name="owner">Ключ документа</param>
        public DocumentTableObject(string objectName, string appContext, int tableIndex, IList<KDataRow> dataList, Guid owner)
            : base(objectName, appContext, dataList)
        {
            // The index is serialized, unlike the metadata cache, so the metadata can be found
            // again after deserialization.
            _tableIndex = tableIndex;
            _owner = owner;
        }

        /// <summary>
        /// Set by Clear and Remove so HaveChanges still reports removed rows, which leave no
        /// changed fields behind.
        /// </summary>
        private bool _wasDelete;

        /// <summary>
        /// The owner key written into rows created by Add; DocumentObject.Code updates it through
        /// Owner.
        /// </summary>
        private Guid _owner;

        internal Guid Owner
        {
            get { return _owner; }
            set
            {
                _owner = value;
            }
        }

        [NonSerialized]
        private DocumentTableMetadata _metadata;

        /// <summary>
        /// Метаданные таблицы
        /// </summary>
        public DocumentTableMetadata MetaData
        {
            get
            {
                return (DocumentTableMetadata)GetMetadata();
            }
        }

        /// <summary>
        /// Finds the document metadata by ObjectName and takes its table at _tableIndex. If no
        /// document matches, the result stays null and nothing is cached.
        /// </summary>
        protected override BaseMetadata GetMetadata()
        {
            if(_metadata == null)
            {
                var doc = KApp.GetContext(AppContext).Metadata.Documents.FirstOrDefault(m => m.ObjectName == ObjectName);
                if(doc != null)
                {
                    _metadata = doc.Tables[_tableIndex];
                }
            }
            return _metadata;
        }

        #region ВИРТУАЛЬНЫЕ ПОЛЯ
        /// <summary>
        /// Виртуальные поля
        /// </summary>
        private readonly List<Field> _virtualFields = new List<Field>();

        /// <summary>
        /// Not serialized; CreateProperties rebuilds it from _virtualFields.
        /// </summary>
        [NonSerialized]
        private List<Property> _virtualProperties;

        /// <summary>
        /// Число индекса таблицы для получения её метаданных 
        /// при десериализации (таблица выступает в роли владельца),
        /// когда сам документ уже десериализован и не может получить метаданные
        /// </summary>
        private readonly int _tableIndex;

        #endregion





        /// <summary>
        /// Создает итератор по строкам таблицы
        /// </summary>
        public DocumentTableIterator CreateIterator()
        {
            // The iterator shares DataList directly, but it takes a copy of the current virtual
            // fields.
            return new DocumentTableIterator(MetaData, DataList, _virtualFields);
        }

        /// <summary>
        /// Суммирует одинаковые записи в таблице, а повторную удаляет
        /// </summary>
        /// <param name="uniqueFields">Множество полей для суммируемых записей</param>
        /// <param name="sumFields">Множество полей для сложения</param>
        /// <returns></returns>
        public int[] SumBy(string[] uniqueFields, string[] sumFields)
        {
            // The outer iterator visits each row and collects its key values. The inner iterator
            // starts at the outer position, so its first Read lands on the next row. Every later
            // row with equal keys has its sum fields added to the outer row and is then removed.
            // For keys A, B, A with sums 1, 2, 3, row 0 becomes 4, row 2 is removed and the result
            // is [0].
            if (uniqueFields == null)
                throw new ArgumentNullException(nameof(uniqueFields));

            if (sumFields == null)
                throw new ArgumentNullException(nameof(sumFields));

            // The selection is saved here and reapplied at the end, after rows have been removed.
            int index = SelectedIndex;
            var changedRows = new List<int>();
            DocumentTableIterator iterator1 = CreateIterator();
            while (iterator1.Read())
            {
                var val1 = new object[uniqueFields.Length];
                for (var i = 0; i < uniqueFields.Length; i++)
                {
                    val1[i] = iterator1[uniqueFields[i]].GetValue();
                }


                DocumentTableIterator iterator2 = CreateIterator();
                // Removals only happen after the outer position, so the outer row's index stays
                // valid throughout.
                iterator2.Position = iterator1.Position;

                while (iterator2.Read())
                {
                    bool isEqual = true;
                    for (int i = 0; i < uniqueFields.Length; i++)
                    {
                        // Two nulls count as equal and a single null counts as different;
                        // otherwise the values are compared with Equals.
                        if (val1[i] == null && iterator2[uniqueFields[i]].IsNull())
                            continue;

                        if (val1[i] == null && !iterator2[uniqueFields[i]].IsNull())
                        {
                            isEqual = false;
                            break;
                        }

                        if (val1[i] != null && iterator2[uniqueFields[i]].IsNull())
                        {
                            isEqual = false;
                            break;
                        }

                        if (!val1[i].Equals(iterator2[uniqueFields[i]].GetValue()))
                        {
                            isEqual = false;
                            break;
                        }
                    }

                    if (isEqual)
                    {
                        var val2 = new decimal[sumFields.Length];
                        for (var i = 0; i < sumFields.Length; i++)
                        {
                            // Both the removed row's values and the outer row's values are
                            // converted to decimal before adding.
                            val2[i] = (decimal)iterator2[sumFields[i]];
                        }
                        for (var i = 0; i < sumFields.Length; i++)
                        {
                            iterator1[sumFields[i]] = (decimal)iterator1[sumFields[i]] + val2[i];
                        }

                        // Remove also renumbers the following rows and sets the deletion flag.
                        this.Remove(iterator2.Position);

                        // Steps back so the next Read lands on the row that moved into the removed
                        // slot.
                        iterator2.Position--;

                        // Each merged outer row is recorded once, in the order of its first merge.
                        if (!changedRows.Contains(iterator1.Position))
                            changedRows.Add(iterator1.Position);
                    }
                }
            }

            // If the saved index is past the new Count, the first merged row is selected, or
            // otherwise the last row. Else the saved index is reapplied; the setter ignores
            // indexes outside the remaining rows.
            if (index > Count)
            {
                // Если суммирование строк и удаление строк приведет к выходу за пределы таблицы,
                // то делаем выделенной ту, на которой произошло суммирование
                if (changedRows.Count > 0)
                {
                    SelectedIndex = changedRows[0];
                }
                else if (Count > 0)
                {
                    SelectedIndex = Count - 1;
                }
            }
            else
            {
                SelectedIndex = index;
            }

            return changedRows.ToArray();
        } 

        /// <summary>
        /// Добавить строку в таблицу
        /// </summary>
        public void Add()
        {
            // Defaults are applied before the row is appended. The line number is the new Count,
            // so with 2 rows the new row gets number 3 and becomes current at position 2.
            var row = new KDataRow(MetaData.Fields.Count());

            foreach (var fld in MetaData.Fields)
            {
                fld.SetDefault(row);
            }

            DataList.Add(row);

            row[MetaData.DocTableOwnerField] = _owner;
            row[MetaData.DocTableNumberField] = (short)DataList.Count();

            ReadPosition = DataList.Count - 1;
        }

        /// <summary>
        /// Очистить таблицу
        /// </summary>
        public void Clear()
        {
            // The setter only accepts indexes inside the remaining rows.
            _wasDelete = true;
            DataList.Clear();

            if (SelectedIndex >= DataList.Count)
                SelectedIndex = DataList.Count - 1;
        }

        /// <summary>
        /// The index must lie within the rows. Every following row's line number drops by one: with
        /// rows numbered 1 to 4, removing index 1 turns rows 3 and 4 into 2 and 3.
        /// </summary>
        public void Remove(int index)
        {
            if (index < 0 || index >= DataList.Count)
                throw new ArgumentException(nameof(index));

            _wasDelete = true;

            DataList.RemoveAt(index);

            // Перенумеруем строки таблицы
            for (int i = index; i < DataList.Count; i++)
            {
                var val = DataConverter.ToInt32(DataList[i][MetaData.DocTableNumberField]);
                DataList[i][MetaData.DocTableNumberField] = (short)(val - 1);
            }

            if (SelectedIndex >= DataList.Count)
                SelectedIndex = DataList.Count - 1;
        }

        /// <summary>
        /// Получает или задает выделенную строку в таблице
        /// </summary>
        public int SelectedIndex
        {
            // Maps onto the base reader position; values outside 0 to Count-1 are ignored.
            get { return ReadPosition; }
            set
            {
                if (value >= 0 && value < DataList.Count)
                    ReadPosition = value;
            }
        }

        /// <summary>
        /// Получить количество строк в таблице
        /// </summary>
        public int Count
        {
            get
            {
                return DataList.Count;
            }
        }

        /// <summary>
        /// Возвращает данные строки по индексу
        /// </summary>
        public KDataRow GetRawData(int index)
        {
            return DataList[index];
        }

        /// <summary>
        /// The line number of the current row.
        /// </summary>
        public short Number
        {
            get
            {
                return (short)(int)this[MetaData.DocTableNumberField];
            }
        }

        /// <summary>
        /// A field is skipped when a registered virtual field already matches its name by LikeIs.
        /// </summary>
        public void AddVirtualProperty(Field field)
        {
            if (!this.HaveVirtualProperty(field.FieldName))
            {
                _virtualFields.Add(field);
            }
        }

        public IEnumerable<Field> GetVirtualFields()
        {
            return _virtualFields;
        }


        public bool HaveVirtualProperty(string name)
        {
            return _virtualFields.Any(f => f.LikeIs(name));
        }

        /// <summary>
        /// The virtual property cache is built once from the fields known at that time; fields
        /// added later get properties on demand in the lookup below.
        /// </summary>
        protected override void CreateProperties()
        {
            base.CreateProperties();
            if (_virtualProperties == null)
                _virtualProperties = _virtualFields.Select(f => new Property(f, this)).ToList();
        }

        /// <summary>
        /// A metadata field is looked up first, then a cached virtual property. A virtual field
        /// without a property gets one created and cached; null is returned when no virtual field
        /// matches.
        /// </summary>
        protected override Property GetPropertyByAllNamesWithoutException(string name)
        {
            CreateProperties();
            
            var fld = this.GetMetadata().GetFieldByAllNames(name);
            if (fld == null && !HaveVirtualProperty(name))
                return null;

            var prop = Properties.FirstOrDefault(p => Equals(p.Field, fld));
            if (prop is null)
            {
                // Так как поля могут добавлятся динамически (метод AddVirtualProperty) то они не будут присутствовать в Properties
                prop = _virtualProperties.FirstOrDefault(p => p.Field.LikeIs(name));
                if (prop is null)
                {
                    fld = _virtualFields.FirstOrDefault(f => f.LikeIs(name));
                    if (fld == null)
                        return null;

                    prop = new Property(fld, this);
                    _virtualProperties.Add(prop);
                }
            }
            return prop;
        }

        /// <summary>
        /// Получает коллекцию имен полей, значения которых были изменены в строке
        /// </summary>
        /// <param name="index">Индекс строки</param>
        public IEnumerable<string> GetChangedFields(int index)
        {
            // Changed column names are kept only when they match a metadata DbFieldName, ignoring
            // case, so unknown or virtual columns are left out.
            return from f in GetRawData(index).GetChangedFields()
                   where MetaData.Fields.Any(field => field.DbFieldName.Equals(f, StringComparison.OrdinalIgnoreCase))
                   select f;
        }

        public override bool HaveChanges()
        {
            // The table is changed if any row was deleted or any row has a changed metadata
            // column.
            return _wasDelete || DataList.Any(r => r.GetChangedFields().Any(f => MetaData.Fields.Any(field => field.DbFieldName.Equals(f, StringComparison.OrdinalIgnoreCase))));
        }

        /// <summary>
        /// Clears the deletion flag and commits every row's changes.
        /// </summary>
        public override void AcceptChanges()
        {
            _wasDelete = false;
            foreach (var row in DataList)
                row.AcceptChanges();
        }

        public DocumentTableObject Clone()
        {
            // Rows are cloned one by one, and the owner, table index and deletion flag are copied.
            // Virtual fields are registered again on the clone and the selection is restored.
            var t = new DocumentTableObject(ObjectName, AppContext, _tableIndex, DataList.Select(r => (KDataRow)r.Clone()).ToList(), _owner)

            {
                _wasDelete = _wasDelete,
            };
            foreach (var field in _virtualFields)
                t.AddVirtualProperty(field);

            t.SelectedIndex = SelectedIndex;
            return t;
        }
    }
}
