/*
 * Collects business objects and tables into a packet with a From string and an Id, which travels
 * as JSON. An object can be added alone, or together with the objects it references down to a
 * given depth. In both cases an object equal to one already held is dropped, and referenced
 * objects are placed before the object that points to them. ToJson and ParseJson both go through
 * DataPacketJsonConverter, which uses the application context given to the constructor.
 */
using Prisanix.Core;
using Prisanix.Metadata;
using Prisanix.Metadata.Fields;
using Prisanix.Objects;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Prisanix.Exchange
{
    public class DataPacket
    {
        #region .ctor

        public DataPacket(KAppContext context)
        {
            _context = context;
        }

        #endregion

        #region Properties

        public string From { get; set; }

        public Guid Id { get; set; }

        #endregion

        #region Fields

        private KAppContext _context;
        /// <summary>
        /// Kept in insertion order; ToJson writes this order and ParseJson restores it.
        /// </summary>
        List<BaseObject> _objects = new List<BaseObject>();
        List<DataPacketTable> _tables = new List<DataPacketTable>();

        #endregion

        #region Methods

        public bool IsEmpty()
        {
            return _objects.Count == 0 && _tables.Count == 0;
        }

        public static DataPacket ParseJson(KAppContext context, string json)
        {
            return JsonConvert.DeserializeObject<DataPacket>(json, new DataPacketJsonConverter(context));
        }

        /// <summary>
        /// Walks references depth-first, then adds obj itself. At deepLevel 1, each value of a
        /// dictionary field is added with level 0, which adds just that object. The same goes for
        /// document fields, except those whose DbFieldName is the code name or DocCode, and for
        /// qualifying fields of every table row. A level of 0 or below adds only obj. A null
        /// referenced object ends its branch at the first check.
        /// </summary>
        public void AddObject(BaseObject obj, int deepLevel, KAppContext context)
        {
            if (obj == null)
                return;

            if (context == null)
                throw new ArgumentNullException(nameof(context));

            // First throws when no metadata has the object's ObjectName.
            BaseMetadata meta = context.Metadata.All.First(m => m.ObjectName == obj.ObjectName);
            if (deepLevel > 0)
            {
                var fields = meta.Fields.Where(f => f is DictionaryField || (f is DocumentField && f.DbFieldName != DictionaryMetadata.CodeFieldName && f.DbFieldName != "DocCode"));
                foreach (Field field in fields)
                    this.AddObject(obj[field.FieldName].GetObject(), deepLevel - 1, context);

                if (meta is DocumentMetadata dm)
                {
                    DocumentObject docObj = (DocumentObject)(object)obj;
                    foreach (DocumentTableMetadata tableMetadata in dm.Tables)
                    {
                        fields = tableMetadata.Fields.Where(f => f is DictionaryField || (f is DocumentField && f.DbFieldName != tableMetadata.DocTableOwnerField));
                        foreach (Field field in fields)
                        {
                            // A new iterator is made for each field and rescans all rows, so two
                            // fields over three rows make six recursive calls.
                            DocumentTableIterator tableIterator = docObj.Tables[tableMetadata.Index].CreateIterator();
                            while (tableIterator.Read())
                                this.AddObject(tableIterator[field.FieldName].GetObject(), deepLevel - 1, context);
                        }
                    }
                }
            }

            AddObject(obj);
        }

        public void AddObject(BaseObject obj)
        {
            // A linear Equals scan keeps the list free of duplicates, including those coming from
            // ParseJson.
            if (obj != null && _objects.All(o => !o.Equals(obj)))
                _objects.Add(obj);
        }

        public void AddTable(DataPacketTable table)
        {
            _tables.Add(table);
        }

        public IEnumerable<BaseObject> GetObjects()
        {
            return _objects.AsReadOnly();
        }

        public IEnumerable<DataPacketTable> GetTables()
        {
            return _tables.AsReadOnly();
        }

        public string ToJson()
        {
            var converter = new DataPacketJsonConverter(_context);
            return JsonConvert.SerializeObject(this, converter);
        }

        #endregion
    }
}
