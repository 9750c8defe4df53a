// Part of the NetSerializer stand-in: the type tags of the format, the registered type numbers and the
// field lists of the types written by reflection.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace NetSerializer
{
    internal static class Tag
    {
        public const byte Null = 0;
        public const byte Ref = 1;
        public const byte Boolean = 2;
        public const byte Byte = 3;
        public const byte SByte = 4;
        public const byte Char = 5;
        public const byte Int16 = 6;
        public const byte UInt16 = 7;
        public const byte Int32 = 8;
        public const byte UInt32 = 9;
        public const byte Int64 = 10;
        public const byte UInt64 = 11;
        public const byte Single = 12;
        public const byte Double = 13;
        public const byte Decimal = 14;
        public const byte String = 15;
        public const byte DateTime = 16;
        public const byte DateTimeOffset = 17;
        public const byte TimeSpan = 18;
        public const byte Guid = 19;
        public const byte DBNull = 20;
        public const byte Object = 21;
        public const byte Type = 22;

        public const byte Array = 30;
        public const byte List = 31;
        public const byte Dictionary = 32;
        public const byte HashSet = 33;
        public const byte KeyValuePair = 34;
        public const byte Nullable = 35;
        public const byte SortedDictionary = 36;
        public const byte Queue = 37;
        public const byte Stack = 38;
        public const byte ObservableCollection = 39;
        public const byte ReadOnlyCollection = 40;
        public const byte Hashtable = 41;
        public const byte ArrayList = 42;

        public const byte Registered = 50;
        public const byte Named = 51;
        public const byte Generic = 52;
    }

    internal sealed class TypeTable
    {
        private static readonly Dictionary<Type, byte> PrimitiveTags = new Dictionary<Type, byte>
        {
            { typeof(bool), Tag.Boolean }, { typeof(byte), Tag.Byte }, { typeof(sbyte), Tag.SByte },
            { typeof(char), Tag.Char }, { typeof(short), Tag.Int16 }, { typeof(ushort), Tag.UInt16 },
            { typeof(int), Tag.Int32 }, { typeof(uint), Tag.UInt32 }, { typeof(long), Tag.Int64 },
            { typeof(ulong), Tag.UInt64 }, { typeof(float), Tag.Single }, { typeof(double), Tag.Double },
            { typeof(decimal), Tag.Decimal }, { typeof(string), Tag.String }, { typeof(DateTime), Tag.DateTime },
            { typeof(DateTimeOffset), Tag.DateTimeOffset }, { typeof(TimeSpan), Tag.TimeSpan },
            { typeof(Guid), Tag.Guid }, { typeof(DBNull), Tag.DBNull }, { typeof(object), Tag.Object },
        };

        private static readonly Dictionary<byte, Type> PrimitiveTypes = PrimitiveTags.ToDictionary(p => p.Value, p => p.Key);

        private static readonly Dictionary<Type, byte> GenericTags = new Dictionary<Type, byte>
        {
            { typeof(List<>), Tag.List }, { typeof(Dictionary<,>), Tag.Dictionary }, { typeof(HashSet<>), Tag.HashSet },
            { typeof(KeyValuePair<,>), Tag.KeyValuePair }, { typeof(Nullable<>), Tag.Nullable },
            { typeof(SortedDictionary<,>), Tag.SortedDictionary }, { typeof(Queue<>), Tag.Queue },
            { typeof(Stack<>), Tag.Stack }, { typeof(ObservableCollection<>), Tag.ObservableCollection },
            { typeof(ReadOnlyCollection<>), Tag.ReadOnlyCollection },
        };

        private static readonly Dictionary<byte, Type> GenericTypes = GenericTags.ToDictionary(p => p.Value, p => p.Key);

        private readonly List<Type> _registered;
        private readonly Dictionary<Type, int> _ids = new Dictionary<Type, int>();
        private readonly ConcurrentDictionary<Type, FieldInfo[]> _fields = new ConcurrentDictionary<Type, FieldInfo[]>();
        private readonly ConcurrentDictionary<string, Type> _named = new ConcurrentDictionary<string, Type>();

        public TypeTable(IEnumerable<Type> rootTypes)
        {
            var found = new HashSet<Type>();
            var pending = new Stack<Type>(rootTypes.Where(t => t != null));
            while (pending.Count > 0)
            {
                var type = pending.Pop();
                if (type.IsGenericTypeDefinition || type.IsGenericParameter || type.IsPointer || type.IsByRef)
                    continue;
                if (type.IsArray)
                {
                    pending.Push(type.GetElementType());
                    continue;
                }
                if (PrimitiveTags.ContainsKey(type) || type == typeof(Hashtable) || type == typeof(ArrayList)
                    || typeof(Type).IsAssignableFrom(type) || typeof(Delegate).IsAssignableFrom(type))
                    continue;
                if (type.IsGenericType && GenericTags.ContainsKey(type.GetGenericTypeDefinition()))
                {
                    foreach (var argument in type.GetGenericArguments())
                        pending.Push(argument);
                    continue;
                }
                if (type.IsInterface || IsFrameworkType(type) || !found.Add(type))
                    continue;
                if (type.IsGenericType)
                    foreach (var argument in type.GetGenericArguments())
                        pending.Push(argument);
                if (!type.IsEnum)
                    foreach (var field in GetFields(type))
                        pending.Push(field.FieldType);
            }

            // The numbers follow the order of names that do not depend on the framework, so that a net48
            // end and a net10.0 end built from the same sources agree.
            _registered = found.OrderBy(NeutralName, StringComparer.Ordinal).ToList();
            for (int i = 0; i < _registered.Count; i++)
                _ids[_registered[i]] = i;
        }

        public static bool IsFrameworkType(Type type)
        {
            var assembly = type.Assembly;
            if (assembly == typeof(object).Assembly)
                return true;
            var name = assembly.GetName().Name;
            return name == "mscorlib" || name == "netstandard" || name == "System" || name.StartsWith("System.", StringComparison.Ordinal)
                   || name.StartsWith("Microsoft.", StringComparison.Ordinal);
        }

        public static string NeutralName(Type type)
        {
            if (type.IsArray)
                return NeutralName(type.GetElementType()) + "[" + new string(',', type.GetArrayRank() - 1) + "]";
            if (type.IsGenericType && !type.IsGenericTypeDefinition)
                return type.GetGenericTypeDefinition().FullName + "[" +
                       string.Join(",", type.GetGenericArguments().Select(NeutralName)) + "]";
            return type.FullName;
        }

        public static bool IsTracked(Type type)
        {
            return !type.IsValueType && type != typeof(string) && type != typeof(DBNull) && !typeof(Type).IsAssignableFrom(type);
        }

        /// <summary>Instance fields written for a type: its class chain (up to Exception), base first, each class by name.</summary>
        public FieldInfo[] GetFields(Type type)
        {
            return _fields.GetOrAdd(type, t =>
            {
                var chain = new List<Type>();
                for (var current = t; current != null && current != typeof(object) && current != typeof(Exception); current = current.BaseType)
                    chain.Insert(0, current);
                return chain.SelectMany(c => c
                        .GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .Where(f => !f.IsNotSerialized && !typeof(Delegate).IsAssignableFrom(f.FieldType) && !f.FieldType.IsPointer)
                        .OrderBy(f => f.Name, StringComparer.Ordinal))
                    .ToArray();
            });
        }

        public bool IsRegistered(Type type)
        {
            return _ids.ContainsKey(type);
        }

        public static bool CanWriteByReflection(Type type)
        {
            return type.IsSerializable || type.IsEnum || type.IsDefined(typeof(SerializableAttribute), false);
        }

        public void WriteType(ObjectWriter writer, Type type)
        {
            if (type.IsEnum == false && PrimitiveTags.TryGetValue(type, out var primitive))
            {
                writer.Writer.Write(primitive);
                return;
            }
            if (typeof(Type).IsAssignableFrom(type))
            {
                writer.Writer.Write(Tag.Type);
                return;
            }
            if (type.IsArray)
            {
                writer.Writer.Write(Tag.Array);
                writer.Writer.Write((byte)(type.IsVector() ? 0 : type.GetArrayRank()));
                WriteType(writer, type.GetElementType());
                return;
            }
            if (type == typeof(Hashtable))
            {
                writer.Writer.Write(Tag.Hashtable);
                return;
            }
            if (type == typeof(ArrayList))
            {
                writer.Writer.Write(Tag.ArrayList);
                return;
            }
            if (type.IsGenericType && GenericTags.TryGetValue(type.GetGenericTypeDefinition(), out var generic))
            {
                writer.Writer.Write(generic);
                foreach (var argument in type.GetGenericArguments())
                    WriteType(writer, argument);
                return;
            }
            if (_ids.TryGetValue(type, out var id))
            {
                writer.Writer.Write(Tag.Registered);
                writer.WriteCount(id);
                return;
            }
            if (type.IsGenericType && !type.IsGenericTypeDefinition)
            {
                writer.Writer.Write(Tag.Generic);
                WriteType(writer, type.GetGenericTypeDefinition());
                var arguments = type.GetGenericArguments();
                writer.WriteCount(arguments.Length);
                foreach (var argument in arguments)
                    WriteType(writer, argument);
                return;
            }
            writer.Writer.Write(Tag.Named);
            writer.Writer.Write(type.FullName + ", " + type.Assembly.GetName().Name);
        }

        public Type ReadType(ObjectReader reader, byte tag)
        {
            if (PrimitiveTypes.TryGetValue(tag, out var primitive))
                return primitive;
            switch (tag)
            {
                case Tag.Type:
                    return typeof(Type);
                case Tag.Array:
                {
                    int rank = reader.Reader.ReadByte();
                    var element = ReadType(reader, reader.Reader.ReadByte());
                    return rank == 0 ? element.MakeArrayType() : element.MakeArrayType(rank);
                }
                case Tag.Hashtable:
                    return typeof(Hashtable);
                case Tag.ArrayList:
                    return typeof(ArrayList);
                case Tag.Registered:
                {
                    int id = reader.ReadCount();
                    if (id >= _registered.Count)
                        throw new SerializationException($"Unknown type number {id}: both ends must register the same types.");
                    return _registered[id];
                }
                case Tag.Generic:
                {
                    var definition = ReadType(reader, reader.Reader.ReadByte());
                    var arguments = new Type[reader.ReadCount()];
                    for (int i = 0; i < arguments.Length; i++)
                        arguments[i] = ReadType(reader, reader.Reader.ReadByte());
                    return definition.MakeGenericType(arguments);
                }
                case Tag.Named:
                    return ResolveName(reader.Reader.ReadString());
            }
            if (GenericTypes.TryGetValue(tag, out var definitionType))
            {
                var arguments = new Type[definitionType.GetGenericArguments().Length];
                for (int i = 0; i < arguments.Length; i++)
                    arguments[i] = ReadType(reader, reader.Reader.ReadByte());
                return definitionType.MakeGenericType(arguments);
            }
            throw new SerializationException($"Unknown type tag {tag}.");
        }

        private Type ResolveName(string name)
        {
            return _named.GetOrAdd(name, n =>
            {
                var type = Type.GetType(n, false);
                if (type != null)
                    return type;
                int comma = n.LastIndexOf(", ", StringComparison.Ordinal);
                var fullName = comma < 0 ? n : n.Substring(0, comma);
                foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    type = assembly.GetType(fullName, false);
                    if (type != null)
                        return type;
                }
                throw new SerializationException($"Type '{n}' was not found.");
            });
        }

        public static object CreateUninitialized(Type type)
        {
#if NETFRAMEWORK
            return FormatterServices.GetUninitializedObject(type);
#else
            return RuntimeHelpers.GetUninitializedObject(type);
#endif
        }
    }

    internal static class TypeExtensions
    {
        public static bool IsVector(this Type type)
        {
            return type.IsArray && type == type.GetElementType().MakeArrayType();
        }
    }
}
