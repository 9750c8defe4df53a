/*
 * One named table of a packet: its field definitions and its rows, both lists starting empty and
 * replaceable.
 */
using Prisanix.Core;
using Prisanix.Metadata.Fields;
using System.Collections.Generic;

namespace Prisanix.Exchange
{
    public class DataPacketTable
    {
        public string Name { get; set; }

        public List<Field> Fields { get; set; } = new List<Field>();

        public List<KDataRow> Rows { get; set; } = new List<KDataRow>();
    }
}
