// Stand-in for the NetSerializer package, which no registry serves.
// Only the members the callers use: new Serializer(IEnumerable<Type>), Serialize(Stream, object), Deserialize(Stream).
// A reflection field serializer: the instance fields of each object (all of its class chain, [NonSerialized]
// left out) are written in a fixed order, every reference value preceded by a type tag. Types of the
// registered list (and the types their fields reach) are written as a number given by their place in the
// sorted list, so both ends of a wire need the same list; other [Serializable] types and enums go by name.
// Framework types (primitives, string, DateTime, decimal, Guid, TimeSpan, DBNull, Type, arrays, List,
// Dictionary, HashSet, Hashtable and a few more collections) have their own encodings.
// Shared references and cycles are kept: an object met again is written as a back reference.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Text;

namespace NetSerializer
{
    public class Serializer
    {
        private readonly TypeTable _types;

        public Serializer(IEnumerable<Type> rootTypes)
        {
            if (rootTypes == null)
                throw new ArgumentNullException(nameof(rootTypes));
            _types = new TypeTable(rootTypes);
        }

        public void Serialize(Stream stream, object ob)
        {
            if (stream == null)
                throw new ArgumentNullException(nameof(stream));
            using (var writer = new BinaryWriter(stream, new UTF8Encoding(false, true), true))
            {
                new ObjectWriter(_types, writer).WriteObject(ob);
                writer.Flush();
            }
        }

        public object Deserialize(Stream stream)
        {
            if (stream == null)
                throw new ArgumentNullException(nameof(stream));
            using (var reader = new BinaryReader(stream, new UTF8Encoding(false, true), true))
            {
                try
                {
                    return new ObjectReader(_types, reader).ReadObject();
                }
                catch (EndOfStreamException ex)
                {
                    throw new SerializationException("Unexpected end of the serialized data.", ex);
                }
            }
        }
    }
}
