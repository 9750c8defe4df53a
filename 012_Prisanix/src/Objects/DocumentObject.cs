/*
 * Represents a document built from a main data row, an additional data row and one row list per
 * tabular section described by the document metadata. The constructor binds common fields to the
 * main row and document-specific fields to the additional row. It also creates one
 * DocumentTableObject for each metadata table and passes it the document key as owner. Typed
 * properties such as Code, Number and Status read and write the common-metadata fields through the
 * indexer. Setting Code pushes the new key into the additional row and into every table row.
 * GenerateNumber picks a number pattern, expands bracketed placeholders into a prefix and reserves
 * counter values from the system service whenever that prefix changes. Change tracking, acceptance
 * and cloning cover the main row, the additional row and all tables together.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;

using Prisanix.Core;
using Prisanix.Metadata;
using Prisanix.Metadata.Fields;
using Prisanix.Services;

namespace Prisanix.Objects
{
    /// <summary>
    /// Документ
    /// </summary>
    [Serializable]
    public class DocumentObject : BaseObject
    {
        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="objectName">Имя объекта метаданных, на основе которого создается документ</param>
        /// <param name="appContext">Имя контекста приложения</param>
        /// <param name="data">Данные документа полученные из базы данных</param>
        /// <param name="addData">Данные дополнительных полей</param>
        /// <param name="tablesData">Строки каждой таблицы</param>
        /// <param name="isNew">Будет ли создаваться новый документ</param>
        public DocumentObject(string objectName, string appContext, KDataRow data, KDataRow addData, IList<IList<KDataRow>> tablesData, bool isNew)
            : base(objectName, appContext, data, isNew)
        {
            // There must be exactly one row list per metadata table, in the same order, because
            // tablesData[n] is paired with MetaData.Tables[n] below.
            if (tablesData == null || tablesData.Count != MetaData.Tables.Count)
                throw new ArgumentException(nameof(tablesData));

            AdditionRawData = addData ?? throw new ArgumentException(nameof(addData));

            _tables = new List<DocumentTableObject>(MetaData.Tables.Count);

            for (var n = 0; n < MetaData.Tables.Count; n++)
            {
                // Each table gets its position n so it can later resolve its own metadata from the
                // document metadata. It also gets the current Code as the owner key that Add
                // writes into new rows.
                _tables.Add(new DocumentTableObject(objectName, appContext, n, tablesData[n], Code));
            }

        }


        /// <summary>
        /// "Code" yields the document key and "ShowCode" yields null; every other name is handled
        /// by the base class.
        /// </summary>
        protected override object OnGetParamValue(string param)
        {
            switch (param)
            {
                case "Code":
                    return Code;

                case "ShowCode":
                    return null;

                default:
                    return base.OnGetParamValue(param);
            }
        }

        /// <summary>
        /// The register list is not serialized, so after deserialization this field is null until
        /// GetRegisters recreates it.
        /// </summary>
        [NonSerialized]
        private List<RegisterObject> _registers = new List<RegisterObject>();
        
        /// <summary>
        /// Регистры, в которые вносят движения при проведении документа
        /// </summary>
        public IEnumerable<RegisterObject> Registers
        {
            get
            {
                return this.GetRegisters();
            }
        }

        private List<RegisterObject> GetRegisters()
        {
            // Lazily recreates the list after deserialization, so Registers, AddRegister and
            // ClearRegisters never see a null list.
            return _registers ?? (_registers = new List<RegisterObject>());
        }

        protected override IEnumerable<Field> GetFields()
        {
            // Union drops duplicates by the fields' equality, so a field present in both sets is
            // listed once.
            return MetaData.CommonMetaData.Fields.Union(MetaData.Fields);
        }

        /// <summary>
        /// Данные документа, которые заносятся в дополнительную таблицу
        /// </summary>
        protected KDataRow AdditionRawData { get; }

        /// <summary>
        /// Properties are built once. Common fields are backed by RawData and document-specific
        /// fields by AdditionRawData, so a write through a property lands in the row that owns that
        /// field.
        /// </summary>
        protected override void CreateProperties()
        {
            if (!HaveProperties())
            {
                var properties = new List<Property>(MetaData.Fields.Count() + MetaData.CommonMetaData.Fields.Count());

                foreach (var fld in MetaData.CommonMetaData.Fields)
                {
                    properties.Add(new Property(fld, new DataContainer(RawData)));
                }

                foreach (var fld in MetaData.Fields)
                {
                    properties.Add(new Property(fld, new DataContainer(AdditionRawData)));
                }

                Properties = properties;
            }
        }

        /// <summary>
        /// Common metadata is searched first and document fields only when the name is not found
        /// there, so a name known to both resolves to the common field.
        /// </summary>
        protected override Property GetPropertyByAllNamesWithoutException(string name)
        {
            CreateProperties();

            var fld = MetaData.CommonMetaData.GetFieldByAllNames(name);
            if (fld != null)
            {
                return Properties.FirstOrDefault(p => p.Field.Equals(fld));
            } 
            else
            {
                fld = MetaData.GetFieldByAllNames(name);
                if (fld == null)
                    return null;

                return Properties.FirstOrDefault(p => p.Field.Equals(fld));
            }                
        }

        /// <summary>
        /// The metadata cache is not serialized and is re-resolved from the application context on
        /// first use after deserialization.
        /// </summary>
        [NonSerialized]
        private DocumentMetadata _metadata;

        /// <summary>
        /// Метаданные документа
        /// </summary>
        public DocumentMetadata MetaData
        {
            get
            {
                return (DocumentMetadata)GetMetadata();
            }
        }

        protected override BaseMetadata GetMetadata()
        {
            // When no document metadata matches ObjectName the result is null and nothing is
            // cached, so the next call searches again.
            return _metadata ?? (_metadata = KApp.GetContext(AppContext).Metadata.Documents.FirstOrDefault(m => m.ObjectName == ObjectName));
        }

        private List<DocumentTableObject> _tables;

        /// <summary>
        /// Таблицы документа
        /// </summary>
        public ReadOnlyCollection<DocumentTableObject> Tables
        {
            get
            {
                return _tables.AsReadOnly();
            }
        }

        /// <summary>
        /// Ключ документа
        /// </summary>
        public Guid Code
        {
            get
            {
                return (Guid)this[MetaData.CommonMetaData.DocCodeField];
            }
            set
            {
                // The key is kept consistent in the main row and the additional row. It is also
                // written to each table's Owner, used by rows added later, and to the owner field
                // of every existing table row.
                this[MetaData.CommonMetaData.DocCodeField] = value;
                AdditionRawData[MetaData.CommonMetaData.DocCodeField] = value;

                for (int i = 0; i < Tables.Count; i++)
                {
                    Tables[i].Owner = value;
                    // A new iterator starts before the first row, so each Read moves to the next
                    // row until the end.
                    var iterator = Tables[i].CreateIterator();
                    while (iterator.Read())
                    {
                        iterator[Tables[i].MetaData.DocTableOwnerField] = value;
                    }
                }
            }
        }

        /// <summary>
        /// Номер документа
        /// </summary>
        public string Number
        {
            get
            {
                return (string)this[MetaData.CommonMetaData.NumberField];
            }
            set
            {
                this[MetaData.CommonMetaData.NumberField] = value;
            }
        }

        /// <summary>
        /// Указывает, что номер документа установлен вручную
        /// </summary>
        public bool HasCustomNumber
        {
            get
            {
                return (bool)this[MetaData.CommonMetaData.HasCustomNumberField];
            }
            set
            {
                this[MetaData.CommonMetaData.HasCustomNumberField] = value;
            }
        }

        /// <summary>
        /// Статус документа
        /// </summary>
        public DocumentStatus Status
        {
            get
            {
                // The status is stored as an int in the row and converted to the enum here; the
                // setter stores the int form back.
                return (DocumentStatus)(int)this[MetaData.CommonMetaData.StatusField];
            }
            set
            {
                this[MetaData.CommonMetaData.StatusField] = (int)value;
            }
        }

        /// <summary>
        /// Дата документа
        /// </summary>
        public DateTime DocDateTime
        {
            get
            {
                return (DateTime)this[MetaData.CommonMetaData.DocDateTimeField];
            }
            set
            {
                this[MetaData.CommonMetaData.DocDateTimeField] = value;
            }
        }

        /// <summary>
        /// Сумма документа
        /// </summary>
        public decimal Amount
        {
            get
            {
                return (decimal)this[MetaData.CommonMetaData.AmountField];
            }
            set
            {
                this[MetaData.CommonMetaData.AmountField] = value;
            }
        }

        /// <summary>
        /// Автор документа
        /// </summary>
        public Guid Author
        {
            get
            {
                return (Guid)this[MetaData.CommonMetaData.AuthorField];
            }
            set
            {
                this[MetaData.CommonMetaData.AuthorField] = value;
            }
        }

        /// <summary>
        /// Организация документа
        /// </summary>
        public Guid? OrgStruct
        {
            get
            {
                return ToNullableGuid(MetaData.CommonMetaData.OrgStructField);
            }
            set
            {
                this[MetaData.CommonMetaData.OrgStructField] = value;
            }
        }

        /// <summary>
        /// Текстовый номер формата документа(например для исходящих документов при переходе на новый год, например 11-101/12 должен быть первый документ)
        /// </summary>
        public string TypeId
        {
            get
            {
                return (string)this[MetaData.CommonMetaData.TypeIdField];
            }
            set
            {
                this[MetaData.CommonMetaData.TypeIdField] = value;
            }
        }

        /// <summary>
        /// Время последнего обновления объекта
        /// </summary>
        public DateTime? LastUpdate
        {
            get
            {
                // A null value in the field is reported as null instead of being cast.
                if (!this[MetaData.CommonMetaData.LastUpdateField].IsNull())
                    return (DateTime)this[MetaData.CommonMetaData.LastUpdateField];
                else
                    return null;
            }
            set
            {
                this[MetaData.CommonMetaData.LastUpdateField] = value;
            }
        }

        /// <summary>
        /// Получает необработанные дополнительные данные документа
        /// </summary>
        public KDataRow GetAddRawData()
        {
            return AdditionRawData;
        }
        
        public override bool HaveChanges()
        {
            // The document counts as changed if the main row, the additional row or any table
            // reports changes.
            return base.HaveChanges() || AdditionRawData.HaveChanges() || Tables.Any(t => t.HaveChanges());
        }

        public override string ToString()
        {
            return $"{MetaData.ObjectName} {Number} ({DocDateTime})";
        }

        /// <summary>
        /// The hash uses only Code; Equals also compares ObjectName, so objects that are equal
        /// always share a hash.
        /// </summary>
        public override int GetHashCode()
        {
            return Code.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            var d = obj as DocumentObject;
            return d != null && d.MetaData.ObjectName == this.MetaData.ObjectName && d.Code == this.Code;
        }

        internal void AddRegister(RegisterObject reg)
        {
            GetRegisters().Add(reg);
        }

        /// <summary>
        /// Очищает регистры для внесения новых движений при проведение
        /// </summary>
        public void ClearRegisters()
        {
            this.GetRegisters().Clear();
        }

        /// <summary>
        /// Clears the new flag and commits the main row, the additional row and every table, so
        /// HaveChanges returns false afterwards for unchanged data.
        /// </summary>
        public override void AcceptChanges()
        {
            this.IsNew = false;

            RawData.AcceptChanges();
            AdditionRawData.AcceptChanges();
            foreach (var t in Tables)
                t.AcceptChanges();
        }

        public DocumentObject Clone()
        {
            // Empty lists, one per table, satisfy the constructor's count check; the initializer
            // then replaces _tables with clones of the real tables. The numbering state is copied
            // so the clone continues with the same reserved counter, while registers start empty.
            var list = Tables.Select(table => new List<KDataRow>()).Cast<IList<KDataRow>>().ToList();
            return new DocumentObject(ObjectName, AppContext, (KDataRow)RawData.Clone(), (KDataRow)AdditionRawData.Clone(), list, IsNew)
            {
                _tables = Tables.Select(t => t.Clone()).ToList(),
                _lastNumberPrefix = _lastNumberPrefix,
                _lastNumber = _lastNumber,
            };
        }

        /// <summary>
        /// Finds every bracketed placeholder with a non-greedy match, so "[A]-[B]" yields two
        /// matches instead of one. Each match is passed to Utils.NormalizeParamName, and duplicate
        /// names are dropped.
        /// </summary>
        private string[] GetNumberProperties(string pattern)
        {
            List<string> properties = new List<string>();
            
            Regex r = new Regex("\\[(.*?)\\]");
            MatchCollection m = r.Matches(pattern);
            if (m.Count > 0)
            {
                properties.AddRange(m.Cast<object>().Select(m => Utils.NormalizeParamName(m.ToString())));
                properties = properties.Distinct().ToList();
            }

            return properties.ToArray();
        }

        /// <summary>
        /// These hold the counter value and the prefix last reserved from the numerator; zero and
        /// null mean that nothing is known yet.
        /// </summary>
        private int _lastNumber;
        private string _lastNumberPrefix;

        /// <summary>
        /// Scans backwards from the end while the preceding character is a digit. For "INV-0042"
        /// the scan stops before '-' and returns "INV-". The last character always counts toward
        /// the numeric tail, so "123" returns "" and "ABC" returns "AB".
        /// </summary>
        public static string GetNumberPrefix(string number)
        {
            if (string.IsNullOrEmpty(number))
                return null;

            int pStart;
            for (pStart = number.Length - 1; number.Length > 0 && pStart > 0 && char.IsDigit(number[pStart - 1]); pStart--);

            return number.Substring(0, pStart);
        }

        /// <summary>
        /// Converts the tail after the prefix, for example "0042" from "INV-0042", with
        /// DataConverter.ToInt32.
        /// </summary>
        public static int GetNumberDigits(string number)
        {
            if (string.IsNullOrEmpty(number))
                return 0;

            var pLen = GetNumberPrefix(number).Length;
            return Database.DataConverter.ToInt32(number.Substring(pLen, number.Length - pLen));
        }

        /// <summary>
        /// Генерация номера документа.
        /// Если документ имеет установленный пользователем номер, никаких действий не производиться.
        /// </summary>
        public void GenerateNumber()
        {
            // Does nothing when the number was set by hand or when no patterns are defined.
            if (!HasCustomNumber && (MetaData.NumberPatterns?.Any() ?? false))
            {
                // Seeds the state from the stored Number on the first call. A new document keeps a
                // null prefix, so it always requests a counter; an existing one reuses the prefix
                // and digits it already has.
                _lastNumberPrefix = _lastNumberPrefix ?? (IsNew ? null : GetNumberPrefix(Number));
                _lastNumber = _lastNumber == 0 ? GetNumberDigits(Number) : _lastNumber;

                // Выбираем подходящий шаблон генерации префикса номера
                var pattern = MetaData.NumberPatterns.FirstOrDefault();
                // A pattern without dependencies becomes the fallback, with later ones replacing
                // earlier ones, and the scan goes on. The first pattern whose dependencies all
                // match stops the scan. If nothing matches and there is no fallback, the first
                // pattern is used.
                foreach (var tpl in MetaData.NumberPatterns)
                {
                    if (!tpl.DependProperties.Any())
                    {
                        pattern = tpl;
                        continue;
                    }

                    // Each dependency matches when the property value's string form equals the
                    // expected value exactly; a null value compares as null.
                    if (tpl.DependProperties.All(p => p.Value == this[p.Property].GetValue()?.ToString()))
                    {
                        pattern = tpl;
                        break;
                    }
                }
                
                // Заменяем параметры
                string prefix = pattern.Prefix;
                // Each placeholder is replaced by its property value as text, with null becoming
                // an empty string. For example, "[Dep]/" with Dep holding 11 gives "11/".
                foreach (var p in GetNumberProperties(pattern.Prefix))
                    prefix = prefix.Replace("[" + p + "]", (this[p].GetValue() ?? string.Empty).ToString());

                // A counter is only requested when the prefix changes, so regenerating with the
                // same prefix keeps the number already reserved.
                if (prefix != _lastNumberPrefix)
                {
                    // Сохраняем текущий номер в подходящий нумератор и получаем новый для нового префикса
                    var ctx = KApp.GetContext(AppContext);

                    // The previously reserved value is handed back under its old prefix before a
                    // new one is taken.
                    if (_lastNumberPrefix != null && _lastNumber != 0)
                        ctx.Services.GetService<ISystemService>().CancelNumerator(_lastNumberPrefix, _lastNumber);

                    _lastNumber = ctx.Services.GetService<ISystemService>().GetNextNumerator(prefix);
                }

                // Генерируем номер документа
                var number = $"{prefix}{(string.IsNullOrEmpty(pattern.NumberFormat) ? _lastNumber.ToString() : _lastNumber.ToString(pattern.NumberFormat))}";
                // The number is the prefix plus the counter, formatted with NumberFormat when one
                // is given: prefix "INV-", counter 42 and format "0000" give "INV-0042". It is
                // only written when it differs from the current value.
                if (number != this.Number)
                    this.Number = number;

                _lastNumberPrefix = prefix;
            } 
        }
        
        /// <summary>
        /// Hands back the last reserved counter when a prefix is known. The stored prefix and
        /// counter are left unchanged.
        /// </summary>
        public void TryCancelNumber()
        {
            if(_lastNumberPrefix != null)
                KApp.GetContext(AppContext).Services.GetService<ISystemService>().CancelNumerator(_lastNumberPrefix, _lastNumber);
        }

    }
}
