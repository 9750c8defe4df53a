// Part of the NetSerializer stand-in: reads back what ObjectWriter wrote.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;

namespace NetSerializer
{
    internal sealed class ObjectReader
    {
        /// <summary>Comparers of string keys kept by Dictionary and HashSet; their place + 1 is written.</summary>
        public static readonly StringComparer[] StringComparers =
        {
            StringComparer.Ordinal, StringComparer.OrdinalIgnoreCase, StringComparer.InvariantCulture,
            StringComparer.InvariantCultureIgnoreCase, StringComparer.CurrentCulture, StringComparer.CurrentCultureIgnoreCase,
        };

        public const int CustomComparer = 255;

        public readonly BinaryReader Reader;
        private readonly TypeTable _types;
        private readonly List<object> _objects = new List<object>();

        public ObjectReader(TypeTable types, BinaryReader reader)
        {
            _types = types;
            Reader = reader;
        }

        public int ReadCount()
        {
            int result = 0;
            for (int shift = 0; shift < 35; shift += 7)
            {
                byte part = Reader.ReadByte();
                result |= (part & 0x7F) << shift;
                if ((part & 0x80) == 0)
                    return result;
            }
            throw new SerializationException("Bad length in the serialized data.");
        }

        public object ReadObject()
        {
            byte tag = Reader.ReadByte();
            if (tag == Tag.Null)
                return null;
            // Back references make shared and cyclic references come back as one object.
            // NetSerializer itself does not track references, so it writes each reference as a
            // separate copy.
            if (tag == Tag.Ref)
            {
                int index = ReadCount();
                if (index >= _objects.Count)
                    throw new SerializationException("Bad back reference in the serialized data.");
                return _objects[index];
            }

            var type = _types.ReadType(this, tag);
            int slot = -1;
            if (TypeTable.IsTracked(type))
            {
                slot = _objects.Count;
                _objects.Add(null);
            }
            return ReadValue(type, slot);
        }

        public object ReadMember(Type declared)
        {
            return declared.IsValueType ? ReadValue(declared, -1) : ReadObject();
        }

        private T Keep<T>(int slot, T value)
        {
            if (slot >= 0)
                _objects[slot] = value;
            return value;
        }

        private object ReadValue(Type type, int slot)
        {
            if (type.IsEnum)
                return Enum.ToObject(type, Reader.ReadInt64());

            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Boolean: return Reader.ReadBoolean();
                case TypeCode.Byte: return Reader.ReadByte();
                case TypeCode.SByte: return Reader.ReadSByte();
                case TypeCode.Char: return (char)Reader.ReadUInt16();
                case TypeCode.Int16: return Reader.ReadInt16();
                case TypeCode.UInt16: return Reader.ReadUInt16();
                case TypeCode.Int32: return Reader.ReadInt32();
                case TypeCode.UInt32: return Reader.ReadUInt32();
                case TypeCode.Int64: return Reader.ReadInt64();
                case TypeCode.UInt64: return Reader.ReadUInt64();
                case TypeCode.Single: return Reader.ReadSingle();
                case TypeCode.Double: return Reader.ReadDouble();
                case TypeCode.Decimal: return Reader.ReadDecimal();
                case TypeCode.String: return Reader.ReadString();
                case TypeCode.DateTime: return DateTime.FromBinary(Reader.ReadInt64());
                case TypeCode.DBNull: return DBNull.Value;
            }

            if (type == typeof(object))
                return Keep(slot, new object());
            if (type == typeof(DateTimeOffset))
            {
                long ticks = Reader.ReadInt64();
                return new DateTimeOffset(ticks, new TimeSpan(Reader.ReadInt64()));
            }
            if (type == typeof(TimeSpan))
                return new TimeSpan(Reader.ReadInt64());
            if (type == typeof(Guid))
                return new Guid(Reader.ReadBytes(16));
            if (type == typeof(Type))
                return _types.ReadType(this, Reader.ReadByte());
            if (type.IsArray)
                return ReadArray(type, slot);
            if (type == typeof(Hashtable))
            {
                int count = ReadCount();
                var table = Keep(slot, new Hashtable(count));
                for (int i = 0; i < count; i++)
                {
                    var key = ReadObject();
                    table[key] = ReadObject();
                }
                return table;
            }
            if (type == typeof(ArrayList))
            {
                int count = ReadCount();
                var list = Keep(slot, new ArrayList(count));
                for (int i = 0; i < count; i++)
                    list.Add(ReadObject());
                return list;
            }

            if (type.IsGenericType)
            {
                var definition = type.GetGenericTypeDefinition();
                var arguments = type.GetGenericArguments();
                if (definition == typeof(Nullable<>))
                    return Reader.ReadBoolean() ? ReadValue(arguments[0], -1) : null;
                if (definition == typeof(KeyValuePair<,>))
                {
                    var key = ReadMember(arguments[0]);
                    var value = ReadMember(arguments[1]);
                    return Activator.CreateInstance(type, key, value);
                }
                if (definition == typeof(Dictionary<,>) || definition == typeof(HashSet<>))
                {
                    var comparer = ReadComparer();
                    var collection = Keep(slot, comparer == null ? Activator.CreateInstance(type) : Activator.CreateInstance(type, comparer));
                    ReadItems(collection, type, arguments, definition == typeof(HashSet<>) ? "Add" : null);
                    return collection;
                }
                if (definition == typeof(List<>) || definition == typeof(SortedDictionary<,>) || definition == typeof(ObservableCollection<>))
                {
                    var collection = Keep(slot, Activator.CreateInstance(type));
                    ReadItems(collection, type, arguments, null);
                    return collection;
                }
                if (definition == typeof(Queue<>))
                {
                    var collection = Keep(slot, Activator.CreateInstance(type));
                    ReadItems(collection, type, arguments, "Enqueue");
                    return collection;
                }
                if (definition == typeof(Stack<>))
                {
                    // Items were written from the top down, so they are pushed back in reverse.
                    var items = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(arguments));
                    var collection = Keep(slot, Activator.CreateInstance(type));
                    ReadItems(items, items.GetType(), arguments, null);
                    var push = type.GetMethod("Push");
                    for (int i = items.Count - 1; i >= 0; i--)
                        push.Invoke(collection, new[] { items[i] });
                    return collection;
                }
                if (definition == typeof(ReadOnlyCollection<>))
                {
                    var items = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(arguments));
                    var collection = Keep(slot, Activator.CreateInstance(type, items));
                    ReadItems(items, items.GetType(), arguments, null);
                    return collection;
                }
            }

            var result = Keep(slot, TypeTable.CreateUninitialized(type));
            if (result is Exception exception)
                ReadException(exception);
            foreach (var field in _types.GetFields(type))
                field.SetValue(result, ReadMember(field.FieldType));
            return result;
        }

        private void ReadException(Exception exception)
        {
            var message = (string)ReadObject();
            var stackTrace = (string)ReadObject();
            var source = (string)ReadObject();
            int hresult = Reader.ReadInt32();
            var inner = (Exception)ReadObject();
            SetExceptionField(exception, "_message", message);
            SetExceptionField(exception, "_remoteStackTraceString", stackTrace == null ? null : stackTrace + Environment.NewLine);
            SetExceptionField(exception, "_source", source);
            SetExceptionField(exception, "_innerException", inner);
            SetExceptionField(exception, "_HResult", hresult);
        }

        private static void SetExceptionField(Exception exception, string name, object value)
        {
            typeof(Exception).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)?.SetValue(exception, value);
        }

        private void ReadItems(object collection, Type type, Type[] arguments, string addMethod)
        {
            int count = ReadCount();
            if (arguments.Length == 2)
            {
                var dictionary = (IDictionary)collection;
                for (int i = 0; i < count; i++)
                {
                    var key = ReadMember(arguments[0]);
                    dictionary.Add(key, ReadMember(arguments[1]));
                }
                return;
            }
            if (addMethod == null)
            {
                var list = (IList)collection;
                for (int i = 0; i < count; i++)
                    list.Add(ReadMember(arguments[0]));
                return;
            }
            var add = type.GetMethod(addMethod, new[] { arguments[0] });
            var parameters = new object[1];
            for (int i = 0; i < count; i++)
            {
                parameters[0] = ReadMember(arguments[0]);
                add.Invoke(collection, parameters);
            }
        }

        private object ReadComparer()
        {
            int code = Reader.ReadByte();
            if (code == 0)
                return null;
            if (code == CustomComparer)
                return ReadObject();
            if (code > StringComparers.Length)
                throw new SerializationException($"Unknown comparer {code}.");
            return StringComparers[code - 1];
        }

        private Array ReadArray(Type type, int slot)
        {
            var elementType = type.GetElementType();
            if (type.IsVector())
            {
                int length = ReadCount();
                if (elementType == typeof(byte))
                {
                    var bytes = Reader.ReadBytes(length);
                    if (bytes.Length != length)
                        throw new EndOfStreamException();
                    return Keep(slot, bytes);
                }
                var vector = Keep(slot, Array.CreateInstance(elementType, length));
                for (int i = 0; i < length; i++)
                    vector.SetValue(ReadMember(elementType), i);
                return vector;
            }

            int rank = type.GetArrayRank();
            var lengths = new int[rank];
            var lowerBounds = new int[rank];
            for (int dimension = 0; dimension < rank; dimension++)
            {
                lengths[dimension] = ReadCount();
                lowerBounds[dimension] = Reader.ReadInt32();
            }
            var array = Keep(slot, Array.CreateInstance(elementType, lengths, lowerBounds));
            if (array.Length == 0)
                return array;
            var indices = (int[])lowerBounds.Clone();
            for (int n = 0; n < array.Length; n++)
            {
                array.SetValue(ReadMember(elementType), indices);
                // Row-major order, the order in which an array enumerates.
                for (int dimension = rank - 1; dimension >= 0; dimension--)
                {
                    if (++indices[dimension] < lowerBounds[dimension] + lengths[dimension])
                        break;
                    indices[dimension] = lowerBounds[dimension];
                }
            }
            return array;
        }
    }
}
