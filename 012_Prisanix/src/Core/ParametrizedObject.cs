/*
 * Keeps a tree of objects, each holding a string-keyed bag of parameters and a list of child
 * objects, and converts that tree to and from XML. Writing walks the tree depth first: simple
 * parameter values become attributes, and other values become XmlSerializer text inside CDATA
 * under an element named by the key. Reading maps each element name to a ParametrizedObject
 * subclass, found by reflection in assemblies marked with HaveParametrizedObjectAttribute. A type
 * matches by class name or ParametrizedAliasAttribute, optionally narrowed by a NameSpace
 * attribute, and is then filled with parameters and children before OnLoad runs. Scanned
 * assemblies and their type lists are cached in static fields, and the assembly cache is dropped
 * whenever a new assembly loads.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

[assembly: Prisanix.Core.HaveParametrizedObject]

namespace Prisanix.Core;

/// <summary>
/// Only assemblies carrying this attribute are searched when an XML element name is resolved to a
/// type.
/// </summary>
[AttributeUsage(AttributeTargets.Assembly, Inherited = false, AllowMultiple = true)]
public sealed class HaveParametrizedObjectAttribute : Attribute
{
}

[AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = true)]
public sealed class ParametrizedAliasAttribute : Attribute
{
	/// <summary>
	/// Compared for equality with an element name, so one class can be read from several element
	/// names.
	/// </summary>
	public string Name { get; }

	public ParametrizedAliasAttribute(string name)
	{
		Name = name;
	}
}

[Serializable]
public class ParametrizedObject
{
	/// <summary>
	/// Null means the next lookup rescans the AppDomain; volatile so a reset from the AssemblyLoad
	/// handler is seen by other threads.
	/// </summary>
	private static volatile Assembly[] _actualAssemblies;

	/// <summary>
	/// Keyed by assembly FullName; holds that assembly's ParametrizedObject subclasses, or an empty
	/// array if GetTypes threw.
	/// </summary>
	private static readonly Dictionary<string, Type[]> AssemblyTypes;

	/// <summary>
	/// Per-type cache of alias attributes, so reflection runs once per type.
	/// </summary>
	private static readonly Dictionary<Type, ParametrizedAliasAttribute[]> TypesAttributes;

	public IList<ParametrizedObject> ChildObjects { get; set; } = new List<ParametrizedObject>();

	public IDictionary<string, object> Parameters => _parameters;

	private Dictionary<string, object> _parameters;

	static ParametrizedObject()
	{
		_actualAssemblies = null;
		AssemblyTypes = new Dictionary<string, Type[]>();
		TypesAttributes = new Dictionary<Type, ParametrizedAliasAttribute[]>();
		AppDomain.CurrentDomain.AssemblyLoad += CurrentDomainAssemblyLoad;
	}

	private static void CurrentDomainAssemblyLoad(object sender, AssemblyLoadEventArgs args)
	{
		_actualAssemblies = null;
	}

	public ParametrizedObject()
		: this(new Dictionary<string, object>())
	{
	}

	public ParametrizedObject(IDictionary<string, object> parameters)
	{
		// Descriptions built without parameters (e.g. by the XML loader) start with an empty set.
		_parameters = (Dictionary<string, object>)parameters ?? new Dictionary<string, object>();
	}

	/// <summary>
	/// Called by InitLoad, and by ParseTree once the object has its parameters and children.
	/// </summary>
	protected virtual void OnLoad()
	{
	}

	/// <summary>
	/// Pre-order: the parent's OnLoad runs before its children's. ParseTree calls OnLoad post-order
	/// instead, children first.
	/// </summary>
	public void InitLoad()
	{
		OnLoad();
		foreach (ParametrizedObject childObject in ChildObjects)
		{
			childObject.InitLoad();
		}
	}

	/// <summary>
	/// The clone gets its own parameter dictionary and child list, but values and children are the
	/// same references. Adding or removing children on the clone leaves the original alone, while
	/// editing a shared child affects both.
	/// </summary>
	public ParametrizedObject Clone()
	{
		ParametrizedObject parametrizedObject = (ParametrizedObject)MemberwiseClone();
		Dictionary<string, object> dictionary = new Dictionary<string, object>();
		foreach (KeyValuePair<string, object> parameter in Parameters)
		{
			dictionary[parameter.Key] = parameter.Value;
		}
		parametrizedObject._parameters = dictionary;
		parametrizedObject.ChildObjects = ChildObjects.ToList();
		return parametrizedObject;
	}

	/// <summary>
	/// Children are cloned recursively; parameter values are still shared by reference.
	/// </summary>
	public ParametrizedObject DeepClone()
	{
		ParametrizedObject parametrizedObject = (ParametrizedObject)MemberwiseClone();
		Dictionary<string, object> dictionary = new Dictionary<string, object>();
		foreach (KeyValuePair<string, object> parameter in Parameters)
		{
			dictionary[parameter.Key] = parameter.Value;
		}
		parametrizedObject._parameters = dictionary;
		parametrizedObject.ChildObjects = ChildObjects.Select((ParametrizedObject c) => c.DeepClone()).ToList();
		return parametrizedObject;
	}

	/// <summary>
	/// A null value removes the key, so this method never stores null. A missing key and a null
	/// value read the same way in GetParam.
	/// </summary>
	public void SetParam(string name, object value)
	{
		if (value != null)
		{
			Parameters[name] = value;
		}
		else if (Parameters.ContainsKey(name))
		{
			Parameters.Remove(name);
		}
	}

	public bool HaveParam(string name)
	{
		return Parameters.ContainsKey(name);
	}

	/// <summary>
	/// Missing key or null value yields default(T). An exact runtime type is cast directly.
	/// Otherwise the TypeConverter of T is tried, so the string "42" that ParseTree stores reads
	/// back as int 42, and numeric fallbacks cover the rest. Any exception, including a failed
	/// conversion, also yields default(T), so failure looks the same as absence.
	/// </summary>
	public T GetParam<T>(string name)
	{
		if (Parameters.TryGetValue(name, out var value))
		{
			if (value == null)
			{
				return default(T);
			}
			try
			{
				if (typeof(T) != value.GetType())
				{
					TypeConverter converter = TypeDescriptor.GetConverter(typeof(T));
					if (converter.CanConvertFrom(value.GetType()))
					{
						return (T)converter.ConvertFrom(value);
					}
					// Example: a long 5 read as int gives 5. A long above int.MaxValue makes
					// Convert.ToInt32 throw OverflowException, which the catch turns into 0.
					if (typeof(T) == typeof(int) && (value is decimal || value is float || value is double || value is long))
					{
						return (T)(object)Convert.ToInt32(value);
					}
					if (typeof(T) == typeof(long) && (value is decimal || value is float || value is double || value is int))
					{
						return (T)(object)Convert.ToInt64(value);
					}
					if (typeof(T) == typeof(float) && (value is decimal || value is int || value is double || value is long))
					{
						return (T)(object)Convert.ToSingle(value);
					}
					if (typeof(T) == typeof(double) && (value is decimal || value is float || value is int || value is long))
					{
						return (T)(object)Convert.ToDouble(value);
					}
					if (typeof(T) == typeof(decimal) && (value is int || value is float || value is double || value is long))
					{
						return (T)(object)Convert.ToDecimal(value);
					}
				}
				return (T)value;
			}
			catch
			{
				return default(T);
			}
		}
		return default(T);
	}

	/// <summary>
	/// CallerMemberName makes a property named Width read the key "Width", so subclasses can back
	/// properties with the parameter bag.
	/// </summary>
	protected T GetParameter<T>([CallerMemberName] string parameterName = null)
	{
		return GetParam<T>(parameterName);
	}

	protected void SetParameter(object value, [CallerMemberName] string parameterName = null)
	{
		SetParam(parameterName, value);
	}

	/// <summary>
	/// Uses the value's own converter, so an enum gives its name and a Guid its standard text. A
	/// missing key returns null.
	/// </summary>
	public string GetParamAsString(string name)
	{
		if (Parameters.TryGetValue(name, out var value))
		{
			TypeConverter converter = TypeDescriptor.GetConverter(value.GetType());
			if (converter.CanConvertTo(typeof(string)))
			{
				return (string)converter.ConvertTo(value, typeof(string));
			}
			return (string)value;
		}
		return null;
	}

	/// <summary>
	/// Filters by runtime type, so subclasses of T are included, in list order.
	/// </summary>
	public IEnumerable<T> GetChildren<T>() where T : ParametrizedObject
	{
		return ChildObjects.OfType<T>();
	}

	/// <summary>
	/// Snapshots the matching children with ToList before removing them, because the list cannot
	/// change while it is enumerated. New items go at the end, and other children keep their order.
	/// </summary>
	public void SetChildren<T>(IEnumerable<T> newItems) where T : ParametrizedObject
	{
		foreach (T item in ChildObjects.OfType<T>().ToList())
		{
			ChildObjects.Remove(item);
		}
		foreach (T newItem in newItems)
		{
			ChildObjects.Add(newItem);
		}
	}

	/// <summary>
	/// A read that also writes: when no child of type T exists, a new one is created and attached.
	/// </summary>
	public T GetOne<T>() where T : ParametrizedObject, new()
	{
		T one = GetChildren<T>().FirstOrDefault();
		if (one == null)
		{
			one = new T();
			ChildObjects.Add(one);
		}
		return one;
	}

	/// <summary>
	/// Passing null only removes the existing children of type T.
	/// </summary>
	public void SetOne<T>(T one) where T : ParametrizedObject
	{
		foreach (T item in GetChildren<T>().ToList())
		{
			ChildObjects.Remove(item);
		}
		if (one != null)
		{
			ChildObjects.Add(one);
		}
	}

	/// <summary>
	/// A null or empty nameSpace accepts every namespace; otherwise only types in exactly that
	/// namespace match. Within each type the class name is tested before aliases, and the first
	/// match in assembly and type order wins.
	/// </summary>
	private static Type GetType(XmlNode node, string nameSpace)
	{
		Assembly[] array = _actualAssemblies ?? AppDomain.CurrentDomain.GetAssemblies().Where((Assembly a) => a.GetCustomAttributes(typeof(HaveParametrizedObjectAttribute), inherit: false).Any()).ToArray();
		_actualAssemblies = array;
		Assembly[] array2 = array;
		foreach (Assembly assembly in array2)
		{
			try
			{
				if (!AssemblyTypes.TryGetValue(assembly.FullName, out var value))
				{
					try
					{
						value = assembly.GetTypes().Where((Type t) => t.IsSubclassOf(typeof(ParametrizedObject))).ToArray();
						AssemblyTypes.Add(assembly.FullName, value);
					}
					catch
					{
						// A failing assembly is cached as empty so its GetTypes is not retried on
						// every lookup.
						AssemblyTypes[assembly.FullName] = new Type[0];
						continue;
					}
				}
				Type[] array3 = value;
				foreach (Type type in array3)
				{
					if (!(type.Namespace != nameSpace && !string.IsNullOrEmpty(nameSpace)))
					{
						if (type.Name == node.Name)
						{
							return type;
						}
						if (!TypesAttributes.TryGetValue(type, out var value2))
						{
							value2 = (from a in type.GetCustomAttributes(typeof(ParametrizedAliasAttribute), inherit: false)
								select (ParametrizedAliasAttribute)a).ToArray();
							TypesAttributes[type] = value2;
						}
						if (value2.Any((ParametrizedAliasAttribute a) => a.Name == node.Name))
						{
							return type;
						}
					}
				}
			}
			catch (Exception)
			{
			}
		}
		return null;
	}

	/// <summary>
	/// A missing file yields an empty list, but malformed XML still throws from XmlDocument.Load.
	/// </summary>
	public static IList<T> Load<T>(string fileName) where T : ParametrizedObject
	{
		if (File.Exists(fileName))
		{
			using FileStream stream = File.OpenRead(fileName);
			return LoadFromStream<T>(stream);
		}
		return new List<T>();
	}

	public void Save(string fileName)
	{
		File.WriteAllText(fileName, WriteTree(this));
	}

	/// <summary>
	/// Nested elements carry no NameSpace attribute; on reading they inherit the namespace passed
	/// down from the nearest ancestor that had one.
	/// </summary>
	public static void WriteTree(ParametrizedObject obj, XmlNode parent)
	{
		if (obj != null)
		{
			string name = obj.GetType().Name;
			XmlElement xmlElement = Utils.CreateElement(parent, name);
			WriteParameters(obj, xmlElement);
			foreach (ParametrizedObject childObject in obj.ChildObjects)
			{
				WriteTree(childObject, xmlElement);
			}
		}
	}

	/// <summary>
	/// The object is wrapped in a ParametrizedData root. ParseDoc reads the root's children, so
	/// Save output loads back through Load&lt;T&gt;.
	/// </summary>
	public static string WriteTree(ParametrizedObject obj)
	{
		if (obj == null)
		{
			return null;
		}
		Type type = obj.GetType();
		XmlDocument xmlDocument = new XmlDocument();
		xmlDocument.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\" ?><ParametrizedData />");
		XmlElement xmlElement = xmlDocument.CreateElement(type.Name);
		xmlDocument.DocumentElement?.AppendChild(xmlElement);
		Utils.CreateAttribute(xmlElement, "NameSpace", type.Namespace);
		WriteParameters(obj, xmlElement);
		foreach (ParametrizedObject childObject in obj.ChildObjects)
		{
			WriteTree(childObject, xmlElement);
		}
		return xmlDocument.OuterXml;
	}

	/// <summary>
	/// Enums are checked first because Type.GetTypeCode of an enum gives its underlying integer
	/// code. The complex path records the enum type so it can be rebuilt. Values whose TypeCode is
	/// neither listed nor Object write nothing.
	/// </summary>
	private static void WriteParameters(ParametrizedObject obj, XmlElement element)
	{
		foreach (KeyValuePair<string, object> parameter in obj.Parameters)
		{
			if (parameter.Value != null)
			{
				if (parameter.Value is Enum)
				{
					WriteComplexType(parameter, element);
					continue;
				}
				switch (Type.GetTypeCode(parameter.Value.GetType()))
				{
				case TypeCode.Boolean:
				case TypeCode.Char:
				case TypeCode.Byte:
				case TypeCode.SByte:
				case TypeCode.Int16:
				case TypeCode.UInt16:
				case TypeCode.Int32:
				case TypeCode.UInt32:
				case TypeCode.Int64:
				case TypeCode.UInt64:
				case TypeCode.Single:
				case TypeCode.Double:
				case TypeCode.Decimal:
				case TypeCode.DateTime:
				case TypeCode.String:
					Utils.CreateAttribute(element, parameter.Key, obj.GetParamAsString(parameter.Key));
					break;
				case TypeCode.Object:
					// Guid has TypeCode.Object but is written as text; it reads back as a string,
					// and GetParam<Guid> converts it through the Guid converter.
					if (parameter.Value is Guid)
					{
						Utils.CreateAttribute(element, parameter.Key, obj.GetParamAsString(parameter.Key));
					}
					else
					{
						WriteComplexType(parameter, element);
					}
					break;
				}
			}
		}
	}

	/// <summary>
	/// Names beginning with "System" are written as FullName, and any other type is written
	/// assembly-qualified so the reader can find its assembly.
	/// </summary>
	private static void WriteComplexType(KeyValuePair<string, object> item, XmlElement element)
	{
		XmlElement xmlElement = Utils.CreateElement(element, item.Key);
		if (item.Value.GetType().FullName.StartsWith("System"))
		{
			Utils.CreateAttribute(xmlElement, "Type", item.Value.GetType().FullName);
		}
		else
		{
			Utils.CreateAttribute(xmlElement, "Type", item.Value.GetType().AssemblyQualifiedName);
		}
		XmlSerializer xmlSerializer = new XmlSerializer(item.Value.GetType());
		StringWriter stringWriter = new StringWriter(new StringBuilder());
		xmlSerializer.Serialize(stringWriter, item.Value);
		if (element.OwnerDocument != null)
		{
			XmlCDataSection newChild = element.OwnerDocument.CreateCDataSection(stringWriter.ToString());
			xmlElement.AppendChild(newChild);
		}
	}

	/// <summary>
	/// The NameSpace attribute of the root applies to all top-level elements. Elements that fail to
	/// parse or are not T are dropped without error.
	/// </summary>
	public static IList<T> ParseDoc<T>(XmlDocument doc) where T : ParametrizedObject
	{
		List<T> list = new List<T>();
		if (doc.DocumentElement != null)
		{
			string nameSpace = null;
			if (doc.DocumentElement.Attributes["NameSpace"] != null)
			{
				nameSpace = doc.DocumentElement.Attributes["NameSpace"].Value;
			}
			foreach (XmlNode childNode in doc.DocumentElement.ChildNodes)
			{
				if (!(childNode is XmlComment))
				{
					T val = ParseTree(childNode, nameSpace) as T;
					if (val != null)
					{
						list.Add(val);
					}
				}
			}
		}
		return list;
	}

	/// <summary>
	/// The document element itself is parsed. For Save output that is ParametrizedData, which
	/// matches no type and has one child, so the branch at 453 descends to the saved object.
	/// </summary>
	public static ParametrizedObject ParseTree(string xml)
	{
		XmlDocument xmlDocument = new XmlDocument();
		xmlDocument.LoadXml(xml);
		return ParseTree(xmlDocument.DocumentElement);
	}

	public static ParametrizedObject ParseTree(XmlNode node)
	{
		return ParseTree(node, null);
	}

	private static ParametrizedObject ParseTree(XmlNode node, string nameSpace)
	{
		if (node.Attributes != null && node.Attributes["NameSpace"] != null)
		{
			nameSpace = node.Attributes["NameSpace"].Value;
		}
		Type type = GetType(node, nameSpace);
		try
		{
			// An unknown element with exactly one child node is treated as a wrapper and skipped
			// through. An unknown element with several children gives null.
			if ((object)type == null && node.ChildNodes.Count == 1)
			{
				return ParseTree(node.ChildNodes[0], nameSpace);
			}
			if ((object)type != null && type.IsSubclassOf(typeof(ParametrizedObject)))
			{
				// A parameterless constructor is preferred; otherwise the type must accept an
				// empty parameter dictionary.
				ParametrizedObject parametrizedObject = ((!type.GetConstructors().Any((System.Reflection.ConstructorInfo c) => c.GetParameters().Length == 0)) ? (Activator.CreateInstance(type, new Dictionary<string, object>()) as ParametrizedObject) : (Activator.CreateInstance(type) as ParametrizedObject));
				if (parametrizedObject == null)
				{
					return null;
				}
				List<ParametrizedObject> list = new List<ParametrizedObject>();
				if (node.Attributes != null)
				{
					foreach (XmlNode attribute in node.Attributes)
					{
						// Every attribute, NameSpace included, becomes a string parameter; typed
						// reads depend on the converters in GetParam.
						parametrizedObject.SetParam(attribute.Name, attribute.Value);
					}
				}
				foreach (XmlNode childNode in node.ChildNodes)
				{
					// Text nodes have no Attributes collection, so loose text directly under an
					// object element is ignored.
					if (childNode is XmlComment || childNode.Attributes == null)
					{
						continue;
					}
					// Example: <Title>abc</Title> with no attributes sets parameter Title to
					// "abc". An empty element with no attributes falls through to the child-object
					// branch.
					if (childNode.Attributes.Count == 0 && childNode.ChildNodes.Count == 1 && (childNode.ChildNodes[0] is XmlText || childNode.ChildNodes[0] is XmlCDataSection))
					{
						parametrizedObject.SetParam(childNode.Name, childNode.InnerText);
					}
					else if (childNode.Attributes["Type"] != null && childNode.ChildNodes.Count == 1 && childNode.ChildNodes[0] is XmlCDataSection)
					{
						// The type and its generic arguments resolve only from the core library and the
						// program's own loaded assemblies (this one and those referencing it), the places
						// of every type WriteComplexType writes here.
						Type type2 = Type.GetType(childNode.Attributes["Type"].Value, (AssemblyName name) => AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault((Assembly a) => a.GetName().Name == name.Name && (a == typeof(object).Assembly || a == typeof(ParametrizedObject).Assembly || a.GetReferencedAssemblies().Any((AssemblyName r) => r.Name == typeof(ParametrizedObject).Assembly.GetName().Name))), null, throwOnError: false);
						// An unresolvable type skips that parameter silently.
						if ((object)type2 != null)
						{
							XmlCDataSection xmlCDataSection = (XmlCDataSection)childNode.ChildNodes[0];
							XmlSerializer xmlSerializer = new XmlSerializer(type2);
							object value = xmlSerializer.Deserialize(new StringReader(xmlCDataSection.Data));
							if (value != null)
							{
								parametrizedObject.SetParam(childNode.Name, value);
							}
						}
					}
					else
					{
						ParametrizedObject parametrizedObject2 = ParseTree(childNode, nameSpace);
						if (parametrizedObject2 != null)
						{
							list.Add(parametrizedObject2);
						}
					}
				}
				foreach (ParametrizedObject item in list)
				{
					parametrizedObject.ChildObjects.Add(item);
				}
				// Children were attached above and have already run their own OnLoad, so the
				// parent sees a complete subtree.
				parametrizedObject.OnLoad();
				return parametrizedObject;
			}
		}
		catch
		{
		}
		return null;
	}

	/// <summary>
	/// The stream is read but not disposed here; the caller keeps ownership.
	/// </summary>
	public static IList<T> LoadFromStream<T>(Stream stream) where T : ParametrizedObject
	{
		XmlDocument xmlDocument = new XmlDocument();
		xmlDocument.Load(stream);
		return ParseDoc<T>(xmlDocument);
	}

	/// <summary>
	/// A null context throws. Each resource matching the pattern is loaded on its own, and a
	/// failing resource is logged when a log exists and skipped, so the rest still load.
	/// </summary>
	public static IList<T> LoadFromResources<T>(KAppContext context, string resourcePattern) where T : ParametrizedObject
	{
		if (context == null)
		{
			throw new ArgumentNullException("context");
		}
		List<T> list = new List<T>();
		foreach (string item in context.Resources.GetAllResourceNames(resourcePattern))
		{
			try
			{
				list.AddRange(LoadFromStream<T>(context.Resources.GetResourceAsStream(item)));
			}
			catch (Exception e)
			{
				context.Log?.WriteError(e);
			}
		}
		return (from o in list
			where (object)o != null
			select o).ToList();
	}
}
