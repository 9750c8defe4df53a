/*
 * Builds the rows a document writes into a register. RawData holds the row being filled, and
 * DataList collects finished rows. AddAction stamps the action on the current row, negates
 * resources for an outcome and then calls AddCurrentRow. That call moves the row into DataList and
 * starts a new row, which carries over dimension and addition values and gets fresh resource
 * defaults. Register objects created for the same register of the same document share one
 * DataList, because the first one is recorded on the document. Values set after the last AddAction
 * stay in RawData and are not in DataList.
 */
using System;
using System.Linq;
using Prisanix;
using Prisanix.Metadata;
using Prisanix.Metadata.Fields;
using Prisanix.Core;

namespace Prisanix.Objects
{
    /// <summary>
    /// Представляет объект в программе по работе с регистром "Register"
    /// </summary>
    [Serializable]
    public class RegisterObject : ReaderObject
    {
        /// <summary>
        /// Excluded from serialization and looked up again by GetMetadata.
        /// </summary>
        [NonSerialized]
        private RegisterMetadata _metadata;
        /// <summary>
        /// Документ регистратор
        /// </summary>
        private readonly DocumentObject _doc = null;

        /// <summary>
        /// Создает новый объект
        /// </summary>
        /// <param name="objectName">Имя объекта</param>
        /// <param name="appContext">Контекст</param>
        /// <param name="doc">Документ регистратор</param>
        public RegisterObject(string objectName, string appContext, DocumentObject doc) : base(objectName, appContext, null)
        {
            CreateProperties();
            _doc = doc;
            // A register object with the same name already on the document is reused only for its
            // DataList, so rows from both instances end up in one collection.
            var register = _doc?.Registers.FirstOrDefault(r => r.MetaData.ObjectName == ObjectName);
            if(register != null)
            {
                DataList = register.DataList;
            }
            else
            {
                // Only the first instance for a register is recorded on the document.
                doc?.AddRegister(this);
            }
            // Starts the first working row; when there is no previous row, nothing is added to
            // DataList.
            AddCurrentRow();
        }

        /// <summary>
        /// Регистрируемый объект
        /// </summary>
        public DocumentObject Document
        {
            get
            {
                return _doc;
            }
        }

        /// <summary>
        /// Добавляет текущее состояние в заготовку для записи в регистр
        /// </summary>
        private void AddCurrentRow()
        {
            // The previous row is kept so that its changed dimension and addition values can be
            // copied into the new one.
            var oldData = RawData;
            RawData = new KDataRow(MetaData.Fields.Count());
            if(oldData != null)
            {
                foreach(var fieldName in oldData.GetChangedFields())
                {
                    // Only changed fields that match a dimension or addition field by DbFieldName
                    // (ignoring case) are carried over. For example, if Warehouse (a dimension)
                    // and Quantity (a resource) changed, the new row keeps Warehouse but Quantity
                    // is reset.
                    if(MetaData.DimensionFields.Any(f => f.DbFieldName.Equals(fieldName, StringComparison.OrdinalIgnoreCase)) ||
                       MetaData.AdditionFields.Any(f => f.DbFieldName.Equals(fieldName, StringComparison.OrdinalIgnoreCase)))
                    {
                        RawData[fieldName] = oldData[fieldName];
                    }
                }
                // The finished row goes into DataList whole, with its resources and action.
                DataList.Add(oldData);
            }
            if(_doc != null)
            {
                // Every new row is stamped with the document's code and date, so rows in one list
                // share them.
                RawData[MetaData.DocumentField] = _doc.Code;
                RawData[MetaData.DateTimeField] = _doc.DocDateTime;
            }
            foreach (var field in MetaData.ResourceFields)
            {
                // Resources start from their defaults on every new row.
                field.SetDefault(RawData);
            }
        }

        /// <summary>
        /// Метаданные объекта
        /// </summary>
        public RegisterMetadata MetaData
        {
            get
            {
                return (RegisterMetadata)GetMetadata();
            }
        }

        protected override BaseMetadata GetMetadata()
        {
            // Picks the first register metadata in the context whose ObjectName matches this
            // object's name, and caches it.
            return _metadata ?? (_metadata = KApp.GetContext(AppContext).Metadata.Registers
                                                               .FirstOrDefault(m => m.ObjectName == ObjectName));
        }

        /// <summary>
        /// Добавляет действие, отражаемое в регистре
        /// </summary>
        /// <param name="action"></param>
        public void AddAction(RegisterAction action)
        {
            // The action is stored as a byte in the action field of the current row.
            RawData[MetaData.ActionField] = (byte)action;
            
            // Outcome rows store negated resources, so a quantity of 5 is written as -5. Income
            // rows keep their values.
            if (action == RegisterAction.Outcome)
            {
                foreach (Field resField in MetaData.ResourceFields)
                {
                    switch (resField.TypeId)
                    {
                        case FieldTypeId.Byte:
                            // The value is read as an int, narrowed to byte and subtracted from 0,
                            // so 5 is stored as the int -5.
                            this[resField.FieldName] = (Property)(0 - (byte)(int)this[resField.FieldName]);
                            break;
                        case FieldTypeId.Int16:
                            this[resField.FieldName] = (Property)(0 - (short)(int)this[resField.FieldName]);
                            break;
                        case FieldTypeId.Int32:
                            this[resField.FieldName] = (Property)(0 - (int)this[resField.FieldName]);
                            break;
                        case FieldTypeId.Int64:
                            // Int64 resources are negated with decimal arithmetic, the same as
                            // Decimal ones.
                            this[resField.FieldName] = (Property)(0m - (decimal)this[resField.FieldName]);
                            break;
                        case FieldTypeId.Decimal:
                            this[resField.FieldName] = (Property)(0m - (decimal)this[resField.FieldName]);
                            break;
                    }
                }
            }
            // Each AddAction call therefore adds exactly one row to DataList and leaves a new row
            // open.
            AddCurrentRow();
        }
	}
}
