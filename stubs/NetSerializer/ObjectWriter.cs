// Part of the NetSerializer stand-in: writes an object graph.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace NetSerializer
{
    /// <summary>
    /// Writes an object graph to the shared BinaryWriter, tagging each value whose type is not
    /// fixed by its place with a type tag from TypeTable.WriteType and then writing the value
    /// itself. Reference objects are remembered by identity in first-seen order, so an object met
    /// again is written only as the Ref tag plus its index, and the reading side must rebuild
    /// objects in that same order. Members whose declared type is a value type are written without
    /// a tag. Counts and indexes go as 7-bit groups, low bits first, with the high bit marking that
    /// more follow. Types with no built-in case are written field by field by reflection, and a
    /// type that is not serializable throws.
    /// </summary>
    internal sealed class ObjectWriter
    {
        public readonly BinaryWriter Writer;
        private readonly TypeTable _types;
        private readonly Dictionary<object, int> _seen = new Dictionary<object, int>(ReferenceComparer.Instance);

        public ObjectWriter(TypeTable types, BinaryWriter writer)
        {
            _types = types;
            Writer = writer;
        }

        public void WriteCount(int value)
        {
            uint rest = (uint)value;
            while (rest >= 0x80)
            {
                Writer.Write((byte)(rest | 0x80));
                rest >>= 7;
            }
            Writer.Write((byte)rest);
        }

        /// <summary>A value whose type is not known from its place: type tag first, then the value.</summary>
        public void WriteObject(object value)
        {
            if (value == null)
            {
                Writer.Write(Tag.Null);
                return;
            }

            var type = value.GetType();
            if (TypeTable.IsTracked(type))
            {
                if (_seen.TryGetValue(value, out var index))
                {
                    Writer.Write(Tag.Ref);
                    WriteCount(index);
                    return;
                }
                _seen.Add(value, _seen.Count);
            }

            _types.WriteType(this, type);
            WriteValue(type, value);
        }

        /// <summary>A field or element of a declared type: value types go as they are, the rest with a type tag.</summary>
        public void WriteMember(Type declared, object value)
        {
            if (declared.IsValueType)
                WriteValue(declared, value);
            else
                WriteObject(value);
        }

        private void WriteValue(Type type, object value)
        {
            if (type.IsEnum)
            {
                var underlying = Enum.GetUnderlyingType(type);
                Writer.Write(underlying == typeof(ulong) ? unchecked((long)(ulong)value) : Convert.ToInt64(value));
                return;
            }

            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Boolean: Writer.Write((bool)value); return;
                case TypeCode.Byte: Writer.Write((byte)value); return;
                case TypeCode.SByte: Writer.Write((sbyte)value); return;
                case TypeCode.Char: Writer.Write((ushort)(char)value); return;
                case TypeCode.Int16: Writer.Write((short)value); return;
                case TypeCode.UInt16: Writer.Write((ushort)value); return;
                case TypeCode.Int32: Writer.Write((int)value); return;
                case TypeCode.UInt32: Writer.Write((uint)value); return;
                case TypeCode.Int64: Writer.Write((long)value); return;
                case TypeCode.UInt64: Writer.Write((ulong)value); return;
                case TypeCode.Single: Writer.Write((float)value); return;
                case TypeCode.Double: Writer.Write((double)value); return;
                case TypeCode.Decimal: Writer.Write((decimal)value); return;
                case TypeCode.String: Writer.Write((string)value); return;
                case TypeCode.DateTime: Writer.Write(((DateTime)value).ToBinary()); return;
                case TypeCode.DBNull: return;
            }

            if (type == typeof(object))
                return;
            if (type == typeof(DateTimeOffset))
            {
                var offset = (DateTimeOffset)value;
                Writer.Write(offset.Ticks);
                Writer.Write(offset.Offset.Ticks);
                return;
            }
            if (type == typeof(TimeSpan))
            {
                Writer.Write(((TimeSpan)value).Ticks);
                return;
            }
            if (type == typeof(Guid))
            {
                Writer.Write(((Guid)value).ToByteArray());
                return;
            }
            if (value is Type typeValue)
            {
                _types.WriteType(this, typeValue);
                return;
            }
            if (type.IsArray)
            {
                WriteArray((Array)value);
                return;
            }
            if (value is Hashtable hashtable)
            {
                WriteCount(hashtable.Count);
                foreach (DictionaryEntry entry in hashtable)
                {
                    WriteObject(entry.Key);
                    WriteObject(entry.Value);
                }
                return;
            }
            if (type == typeof(ArrayList))
            {
                var list = (ArrayList)value;
                WriteCount(list.Count);
                foreach (var item in list)
                    WriteObject(item);
                return;
            }

            if (type.IsGenericType)
            {
                var definition = type.GetGenericTypeDefinition();
                var arguments = type.GetGenericArguments();
                if (definition == typeof(Nullable<>))
                {
                    Writer.Write(value != null);
                    if (value != null)
                        WriteValue(arguments[0], value);
                    return;
                }
                if (definition == typeof(KeyValuePair<,>))
                {
                    WriteMember(arguments[0], type.GetProperty("Key").GetValue(value, null));
                    WriteMember(arguments[1], type.GetProperty("Value").GetValue(value, null));
                    return;
                }
                if (definition == typeof(Dictionary<,>) || definition == typeof(HashSet<>))
                {
                    WriteComparer(type.GetProperty("Comparer").GetValue(value, null), arguments[0]);
                    WriteItems(type, arguments, (IEnumerable)value);
                    return;
                }
                if (definition == typeof(List<>) || definition == typeof(SortedDictionary<,>) || definition == typeof(Queue<>)
                    || definition == typeof(Stack<>) || definition == typeof(System.Collections.ObjectModel.ObservableCollection<>)
                    || definition == typeof(System.Collections.ObjectModel.ReadOnlyCollection<>))
                {
                    WriteItems(type, arguments, (IEnumerable)value);
                    return;
                }
            }

            if (value is Exception exception)
                WriteException(exception);
            WriteFields(type, value);
        }

        /// <summary>
        /// The private state of Exception differs between frameworks, so its public part goes as values; the
        /// fields of the classes below Exception follow as for any object.
        /// </summary>
        private void WriteException(Exception exception)
        {
            WriteObject(exception.Message);
            WriteObject(exception.StackTrace);
            WriteObject(exception.Source);
            Writer.Write(exception.HResult);
            WriteObject(exception.InnerException);
        }

        private void WriteItems(Type type, Type[] arguments, IEnumerable items)
        {
            var list = new List<object>();
            foreach (var item in items)
                list.Add(item);
            WriteCount(list.Count);
            if (arguments.Length == 2)
            {
                var pairType = typeof(KeyValuePair<,>).MakeGenericType(arguments);
                var key = pairType.GetProperty("Key");
                var value = pairType.GetProperty("Value");
                foreach (var pair in list)
                {
                    WriteMember(arguments[0], key.GetValue(pair, null));
                    WriteMember(arguments[1], value.GetValue(pair, null));
                }
                return;
            }
            foreach (var item in list)
                WriteMember(arguments[0], item);
        }

        private void WriteComparer(object comparer, Type keyType)
        {
            var defaultComparer = typeof(EqualityComparer<>).MakeGenericType(keyType).GetProperty("Default").GetValue(null, null);
            if (comparer == null || ReferenceEquals(comparer, defaultComparer) || comparer.Equals(defaultComparer))
            {
                Writer.Write((byte)0);
                return;
            }
            int index = Array.FindIndex(ObjectReader.StringComparers, c => c.Equals(comparer));
            if (index >= 0)
            {
                Writer.Write((byte)(index + 1));
                return;
            }
            Writer.Write((byte)ObjectReader.CustomComparer);
            WriteObject(comparer);
        }

        private void WriteArray(Array array)
        {
            var elementType = array.GetType().GetElementType();
            if (array.GetType().IsVector())
            {
                WriteCount(array.Length);
                if (elementType == typeof(byte))
                {
                    Writer.Write((byte[])array);
                    return;
                }
            }
            else
            {
                for (int dimension = 0; dimension < array.Rank; dimension++)
                {
                    WriteCount(array.GetLength(dimension));
                    Writer.Write(array.GetLowerBound(dimension));
                }
            }
            foreach (var item in array)
                WriteMember(elementType, item);
        }

        private void WriteFields(Type type, object value)
        {
            if (!TypeTable.CanWriteByReflection(type))
                throw new SerializationException($"Type '{type.FullName}' is not marked as serializable.");
            foreach (var field in _types.GetFields(type))
                WriteMember(field.FieldType, field.GetValue(value));
        }
    }

    internal sealed class ReferenceComparer : IEqualityComparer<object>
    {
        public static readonly ReferenceComparer Instance = new ReferenceComparer();

        public new bool Equals(object x, object y) => ReferenceEquals(x, y);

        public int GetHashCode(object obj) => RuntimeHelpers.GetHashCode(obj);
    }
}
