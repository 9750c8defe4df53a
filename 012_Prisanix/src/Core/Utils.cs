/*
 * Static helpers shared across the program: command-line flag lookup, loading every DLL under a
 * folder to find types with a given attribute, XML node builders, Excel import into a DataTable,
 * zip compression, and two binary formats. Type discovery first records DLL paths in a shared
 * name-to-path map and hooks AppDomain.AssemblyResolve once, so dependencies of scanned assemblies
 * resolve from those folders. The fast binary format wraps NetSerializer and zips large results.
 * InitFastSerialization must run before that format is used. ProcessContextForSend and
 * ProcessContextAfterReceive wrap DataTable and Hashtable values as ToBinary bytes inside a
 * KDataRow and later restore them.
 */
using System.Buffers.Binary;
using System.Collections;
using System.Collections.Concurrent;
using System.Data;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Xml;
using ExcelDataReader;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;
using Prisanix.Events;
using Prisanix.Log;
using Prisanix.Objects;
using Prisanix.Params;
using Prisanix.Query;
using Prisanix.Services;
using Prisanix.UI;
using Prisanix.Users;
using NetSerializer;

namespace Prisanix.Core
{
	public static class Utils
	{
		/// <summary>
		/// Set under DependencySync once ResolveDependencyAssembly is attached to AssemblyResolve,
		/// so the two registration methods together attach it at most once per process.
		/// </summary>
		private static bool _dependencyResolveHooked;
		/// <summary>
		/// Simple names that ResolveDependencyAssembly is loading on the current thread; the field
		/// is null on each new thread, so it is created on first use.
		/// </summary>
		[ThreadStatic] private static HashSet<string> _resolvingDependencies;

		public static bool IsDevelop
		{
			// True when either -develop or -debug appears among the process arguments.
			get { return HaveCommandLineArgument("develop") || HaveCommandLineArgument("debug"); }
		}

		public static bool HaveCommandLineArgument(string argName)
		{
			// A missing leading dash is added, so "debug" and "-debug" find the same flag; whole
			// arguments are compared case-insensitively, so "-debugger" does not match "-debug".
			if (!argName.StartsWith("-"))
				argName = "-" + argName;
			return Environment.GetCommandLineArgs().Any(
				a => a.Equals(argName, StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>
		/// Returns the argument that follows the flag: with arguments "app -port 8080", both "port"
		/// and "-PORT" yield "8080"; the result is null when the flag is absent or is the last
		/// argument.
		/// </summary>
		public static string GetCommandLineArgument(string argName)
		{
			if (!argName.StartsWith("-"))
				argName = "-" + argName;
			var argList = Environment.GetCommandLineArgs();
			if (argList.Any(a => a.Equals(argName, StringComparison.OrdinalIgnoreCase)))
			{
				var arg = argList.FirstOrDefault(a => a.Equals(argName, StringComparison.OrdinalIgnoreCase));
				var argIndex = Array.IndexOf(argList, arg);
				if (argIndex >= 0 && argIndex < argList.Length - 1)
					return argList[argIndex + 1];
			}

			return null;
		}

		/// <summary>
		/// Loads every DLL under folder and its subfolders, except Prisanix.dll, CellReport.dll and
		/// files inside any directory named in skipDirectoryNames. Returns one TypeByAttribute per
		/// attributeType instance declared directly on a type. A missing folder yields an empty
		/// list.
		/// </summary>
		public static List<TypeByAttribute> GetTypesByAttributesFromFolder(string folder, Type attributeType, bool loadAsBytes = false,
			bool skipReflectionExceptions = false, IEnumerable<string> skipDirectoryNames = null)
		{
			var result = new List<TypeByAttribute>();
			var skippedAssembly = new HashSet<string>(new[] { "Prisanix.dll", "CellReport.dll" });
			var directoriesToSkip = skipDirectoryNames?.Where(name => !String.IsNullOrEmpty(name)).ToArray() ?? Array.Empty<string>();
			// Registration happens before any LoadFrom so that AssemblyResolve can supply
			// dependencies during GetTypes. DLLs in the top folder and in the named skip
			// directories become resolvable this way, but the skipped ones are never scanned
			// themselves.
			RegisterProbingDirectory(folder);
			RegisterDependencyDirectories(folder, directoriesToSkip);

			if(Directory.Exists(folder))
			{
				var files = Directory.GetFiles(folder, "*.dll", SearchOption.AllDirectories);
				foreach(var file in files)
				{
					try
					{
						if (skippedAssembly.Contains(Path.GetFileName(file)) || IsInsideNamedDirectory(file, directoriesToSkip))
							continue;

						// LoadFrom throws BadImageFormatException for files that are not .NET
						// assemblies, such as native DLLs; these files and NotSupportedException
						// cases are skipped silently, whatever skipReflectionExceptions says.
						Assembly assembly = Assembly.LoadFrom(file);
						CollectTypes(result, attributeType, assembly.GetTypes());
					}
					catch (NotSupportedException)
					{

					}
					catch (BadImageFormatException)
					{

					}
					catch (ReflectionTypeLoadException ex)
					{
						// A partial load still contributes the types that did load. Only when none
						// loaded and skipReflectionExceptions is false is the first loader
						// exception rethrown, wrapped in an ApplicationException, which ends the
						// whole scan.
						CollectTypes(result, attributeType, ex.Types);

						if (!skipReflectionExceptions &&
							(ex.Types == null || ex.Types.All(type => type == null)))
							throw new ApplicationException(ex.Message, ex.LoaderExceptions?.FirstOrDefault());
					}
					catch when (skipReflectionExceptions)
					{
						// This filter catches every other exception type, so with
						// skipReflectionExceptions set one bad file never stops the scan;
						// otherwise the exception propagates to the caller.
						continue;
					}
				}
			}

			return result;
		}

		/// <summary>
		/// Accepts the partly null array from ReflectionTypeLoadException and skips its null slots.
		/// Attributes are read with inherit false, so a subclass of an attributed base is returned
		/// only if it declares the attribute itself. A type carrying two matching attributes adds
		/// two entries.
		/// </summary>
		private static void CollectTypes(List<TypeByAttribute> result, Type attributeType, IEnumerable<Type> types)
		{
			if (types == null)
				return;

			foreach (var type in types)
			{
				if (type == null)
					continue;

				var attributes = type.GetCustomAttributes(attributeType, false);
				if (attributes.Any())
				{
					result.AddRange(attributes.Select(attribute => new TypeByAttribute
					{
						Attribute = attribute,
						Type = type
					}));
				}
			}
		}

		/// <summary>
		/// Maps an assembly's simple name (the file name without .dll, compared case-insensitively)
		/// to its path; registering the same name again overwrites the earlier path. Read and
		/// written only under DependencySync.
		/// </summary>
		private static readonly Dictionary<string, string> DependencyAssemblies = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		private static readonly object DependencySync = new object();

		/// <summary>
		/// Registers only the DLLs directly inside directory, not in its subfolders. A missing or
		/// unreadable directory registers nothing and leaves the handler unhooked.
		/// </summary>
		private static void RegisterProbingDirectory(string directory)
		{
			if (String.IsNullOrEmpty(directory) || !Directory.Exists(directory))
				return;

			string[] files;
			try
			{
				files = Directory.GetFiles(directory, "*.dll");
			}
			catch (IOException)
			{
				return;
			}
			catch (UnauthorizedAccessException)
			{
				return;
			}

			lock (DependencySync)
			{
				foreach (var file in files)
				{
					var assemblyName = Path.GetFileNameWithoutExtension(file);
					// The host assemblies Prisanix, Prisanix.Server and Prisanix.Client are never
					// added to the map, so a copy of them in a scanned folder never answers a
					// request for them.
					if (String.IsNullOrEmpty(assemblyName) ||
						String.Equals(assemblyName, "Prisanix", StringComparison.OrdinalIgnoreCase) ||
						String.Equals(assemblyName, "Prisanix.Server", StringComparison.OrdinalIgnoreCase) ||
						String.Equals(assemblyName, "Prisanix.Client", StringComparison.OrdinalIgnoreCase))
						continue;

					DependencyAssemblies[assemblyName] = file;
				}

				if (_dependencyResolveHooked)
					return;

				AppDomain.CurrentDomain.AssemblyResolve += ResolveDependencyAssembly;
				_dependencyResolveHooked = true;
			}
		}

		/// <summary>
		/// Searches every subdirectory of root, at any depth, for those whose own name matches
		/// directoryNames, and registers the DLLs directly inside each match. Unlike
		/// RegisterProbingDirectory, it does not exclude the host assembly names. An unreadable
		/// match is skipped, and an empty name list does nothing.
		/// </summary>
		private static void RegisterDependencyDirectories(string root, string[] directoryNames)
		{
			if (String.IsNullOrEmpty(root) || directoryNames == null || directoryNames.Length == 0 || !Directory.Exists(root))
				return;

			IEnumerable<string> directories;
			try
			{
				directories = Directory.GetDirectories(root, "*", SearchOption.AllDirectories);
			}
			catch (IOException)
			{
				return;
			}
			catch (UnauthorizedAccessException)
			{
				return;
			}

			foreach (var directory in directories)
			{
				if (directoryNames.Any(name => string.Equals(Path.GetFileName(directory), name, StringComparison.OrdinalIgnoreCase)))
				{
					string[] files;
					try
					{
						files = Directory.GetFiles(directory, "*.dll");
					}
					catch (IOException)
					{
						continue;
					}
					catch (UnauthorizedAccessException)
					{
						continue;
					}

					lock (DependencySync)
					{
						foreach (var file in files)
						{
							var assemblyName = Path.GetFileNameWithoutExtension(file);
							if (!String.IsNullOrEmpty(assemblyName))
								DependencyAssemblies[assemblyName] = file;
						}

						// continue rather than return, because the remaining matching directories
						// still have to be registered.
						if (_dependencyResolveHooked)
							continue;

						AppDomain.CurrentDomain.AssemblyResolve += ResolveDependencyAssembly;
						_dependencyResolveHooked = true;
					}
				}
			}
		}

		/// <summary>
		/// Declines satellite .resources requests. An already loaded assembly with the same simple
		/// name is returned whatever its version; otherwise the path registered for that name is
		/// loaded. A null result leaves the runtime to report its own load failure.
		/// </summary>
		private static Assembly ResolveDependencyAssembly(object sender, ResolveEventArgs args)
		{
			var requested = new AssemblyName(args.Name).Name;
			if (string.IsNullOrEmpty(requested) || requested.EndsWith(".resources", StringComparison.OrdinalIgnoreCase))
				return null;
			var loaded = AppDomain.CurrentDomain.GetAssemblies()
				.FirstOrDefault(assembly => !assembly.IsDynamic && string.Equals(assembly.GetName().Name, requested, StringComparison.OrdinalIgnoreCase));
			if (loaded != null)
				return loaded;

			string path;
			lock (DependencySync)
			{
				if (!DependencyAssemblies.TryGetValue(requested, out path))
					return null;
			}

			// If loading this path triggers another resolve for the same name on this thread, Add
			// fails and the nested request gets null instead of recursing; the finally block
			// clears the mark whether the load succeeded or threw.
			var pending = _resolvingDependencies ?? (_resolvingDependencies = new HashSet<string>(StringComparer.OrdinalIgnoreCase));
			if (!pending.Add(requested))
				return null;

			try
			{
				return Assembly.LoadFrom(path);
			}
			catch (FileNotFoundException)
			{
				return null;
			}
			catch (BadImageFormatException)
			{
				return null;
			}
			catch (FileLoadException)
			{
				return null;
			}
			finally
			{
				pending.Remove(requested);
			}
		}

		/// <summary>
		/// Checks every ancestor directory of filePath, including those above the scanned folder:
		/// with names [deps], "/plugins/a/deps/x.dll" returns true and "/plugins/a/x.dll" returns
		/// false.
		/// </summary>
		private static bool IsInsideNamedDirectory(string filePath, string[] directoryNames)
		{
			if (directoryNames == null || directoryNames.Length == 0 || string.IsNullOrEmpty(filePath))
				return false;

			var directory = Path.GetDirectoryName(filePath);
			while (!string.IsNullOrEmpty(directory))
			{
				var name = Path.GetFileName(directory);
				if (directoryNames.Any(item => string.Equals(item, name, StringComparison.OrdinalIgnoreCase)))
					return true;

				var parent = Path.GetDirectoryName(directory);
				// Ends the walk if a path is its own parent; a null parent past the root ends it
				// through the while condition.
				if (string.Equals(parent, directory, StringComparison.OrdinalIgnoreCase))
					break;
				directory = parent;
			}

			return false;
		}

		/// <summary>
		/// Flattens parameters into alternating name and value entries: new { Id = 5, Name = "x" }
		/// gives ["Id", 5, "Name", "x"]. A KDataRow contributes its fields, any other object its
		/// public properties, and null gives an empty array.
		/// </summary>
		public static object[] GetNameValueParamsArray(object parameters)
		{
			var result = new List<object>();
			if (parameters is KDataRow row)
			{
				foreach (string field in row.GetFields())
				{
					result.Add(field);
					result.Add(row[field]);
				}
			}
			else if (parameters != null)
			{
				foreach (var property in parameters.GetType().GetProperties())
				{
					result.Add(property.Name);
					result.Add(property.GetValue(parameters, null));
				}
			}
			return result.ToArray();
		}

		/// <summary>
		/// Создает новый атрибут дочернего элемента XML-документа.
		/// </summary>
		/// <param name="node">Родительский элемент.</param>
		/// <param name="name">Имя атрибута.</param>
		/// <param name="value">Значение атрибута.</param>
		public static XmlNode CreateAttribute(this XmlNode node, string name, object value)
		{
			// value must not be null, because ToString is called on it.
			return CreateAttribute(node, name, value.ToString());
		}

		public static XmlNode CreateAttribute(this XmlNode node, string name, bool value)
		{
			// Writes booleans as lowercase "true" or "false" instead of the "True" or "False" that
			// bool.ToString returns.
			return CreateAttribute(node, name, value.ToString().ToLower());
		}

		/// <summary>
		/// Does nothing for a node without an owner document, such as the XmlDocument itself. It
		/// returns the given node, not the new attribute, so several attributes can be chained onto
		/// one element.
		/// </summary>
		public static XmlNode CreateAttribute(this XmlNode node, string name, string value)
		{
			if (node.OwnerDocument != null)
			{
				var attribute = node.OwnerDocument.CreateAttribute(name);
				if (node.Attributes != null)
					node.Attributes.Append(attribute);
				attribute.Value = value;
			}
			return node;
		}

		/// <summary>
		/// Создает новый дочерний элемент XML-документа.
		/// </summary>
		/// <param name="node">Родительский элемент.</param>
		/// <param name="name">Имя элемента.</param>
		/// <param name="value">Значение элемента.</param>
		public static XmlElement CreateElement(this XmlNode node, string name, object value)
		{
			return CreateElement(node, name, value.ToString());
		}

		public static XmlElement CreateElement(this XmlNode node, string name, bool value)
		{
			return CreateElement(node, name, value.ToString().ToLower());
		}

		/// <summary>
		/// Returns null and creates nothing when node has no owner document, so it cannot add a
		/// child to an XmlDocument directly.
		/// </summary>
		public static XmlElement CreateElement(this XmlNode node, string name, string value)
		{
			if (node.OwnerDocument != null)
			{
				var element = node.OwnerDocument.CreateElement(name);
				node.AppendChild(element);
				element.InnerText = value;
				return element;
			}
			return null;
		}

		/// <summary>
		/// Создает новый дочерний элемент XML-документа.
		/// </summary>
		/// <param name="node">Родительский элемент.</param>
		/// <param name="name">Имя элемента.</param>
		/// <returns>XmlElement.</returns>
		public static XmlElement CreateElement(this XmlNode node, string name)
		{
			if (node.OwnerDocument != null)
			{
				var element = node.OwnerDocument.CreateElement(name);
				node.AppendChild(element);
				return element;
			}
			return null;
		}

		/// <summary>
		/// Преобразует данные из массива байт в таблицу DataTable.
		/// </summary>
		/// <param name="data">Набор данных.</param>
		/// <returns>Возвращает таблицу DataTable.</returns>
		public static DataTable ParseExcelData(byte[] data)
		{
			// ExcelDataReader reads legacy code pages (1252 and others), which .NET Core has only through this provider.
			Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
			bool isExcel2007;
			// Data that begins with the same two bytes as ZipLeadBytes is read as an Open XML
			// workbook. Anything else, including data of two bytes or fewer, goes to the legacy
			// binary reader.
			isExcel2007 = data.Length > 2 && data[0] == 0x50 && data[1] == 0x4B;

			var dataStream = new MemoryStream(data);
			using (var excelReader = isExcel2007
				? ExcelReaderFactory.CreateOpenXmlReader(dataStream)
				: ExcelReaderFactory.CreateBinaryReader(dataStream))
			{
				var dataSet = excelReader.AsDataSet();
				foreach (DataTable table in dataSet.Tables)
				{
					if (table.Rows.Count > 0)
					{
						foreach (DataColumn column in table.Columns)
						{
							// The first row of each sheet becomes the header. A blank cell keeps
							// the reader's default column name, and repeated headers are made
							// unique, so two "Name" cells give Name and Name1.
							var columnName = table.Rows[0][column].ToString().Trim();
							column.ColumnName = string.IsNullOrEmpty(columnName) ? column.ColumnName : NormalizeColumnName(table, columnName);
						}
						// Delete only marks the row; AcceptChanges removes it, so afterwards row 0
						// is the first data row.
						table.Rows[0].Delete();
						table.AcceptChanges();
					}
				}
				
				// Only the first sheet is returned, or null when the workbook has none; later
				// sheets are processed but discarded.
				if (dataSet.Tables.Count > 0)
					return dataSet.Tables[0];
			}
			
			return null;
		}

		/// <summary>
		/// Appends an increasing counter until the name is free in table: with Name and Name1
		/// already present, "Name" becomes Name2.
		/// </summary>
		private static string NormalizeColumnName(DataTable table, string columnName)
		{
			var resultColumnName = columnName;
			var counter = 1;
			while (table.Columns.Contains(resultColumnName))
			{
				resultColumnName = $"{columnName}{counter}";
				counter++;
			}

			return resultColumnName;
		}

		public static string NormalizeParamName(string param)
		{
			if (param != null && param.Length > 2 && param.StartsWith("[") && param.EndsWith("]"))
				return param.Substring(1, param.Length - 2);
			if (param != null && param.Length > 2 && param.StartsWith("@"))
				return param.Substring(1);
			return param;
		}

		/// <summary>
		/// Сжимает массив байт.
		/// </summary>
		/// <param name="data">Массив, который необходимо сжать.</param>
		/// <returns>Сжатый массив байт.</returns>
		public static byte[] ZipData(byte[] data)
		{
			return ZipData(data, MediumZipLevel);
		}

		/// <summary>
		/// Сжимает массив байт.
		/// </summary>
		/// <param name="data">Массив, который необходимо сжать.</param>
		/// <param name="level">Уровень сжатия. 0 - без сжатия, 3 - среднее, 9 - максимальное.</param>
		/// <returns>Сжатый массив байт.</returns>
		public static byte[] ZipData(byte[] data, int level)
		{
			//Файл в памяти, хранилище для сжатых данных
			var ms = new MemoryStream();
			using (var zos = new ZipOutputStream(ms))
			{
				zos.SetLevel(level);
				var newEntry = new ZipEntry("data");
				zos.PutNextEntry(newEntry);

				// Записываем данные в архив
				zos.Write(data, 0, data.Length);

				zos.CloseEntry();
				// Produces an archive with a single entry named "data"; clearing IsStreamOwner
				// before Close keeps ms open after the zip stream is closed.
				zos.IsStreamOwner = false;
				zos.Close();
			}
			return ms.ToArray();
		}

		/// <summary>
		/// Разжимает данные.
		/// </summary>
		/// <param name="data">Массив, который необходимо разжать.</param>
		/// <returns>Разжатый массив байт.</returns>
		public static byte[] UnZipData(byte[] data)
		{
			// Reads only the first entry into a buffer sized by the length ZipInputStream reports
			// for it, and returns null for an archive with no entries. It pairs with ZipData,
			// whose output always has exactly one entry.
			var zis = new ZipInputStream(new MemoryStream(data));
			if (zis.GetNextEntry() != null)
			{
				var unZippedBuffer = new byte[zis.Length];
				zis.Read(unZippedBuffer, 0, unZippedBuffer.Length);
				return unZippedBuffer;
			}
			return null;
		}

		public static void ZipFiles(string zipFileName, String[] files)
		{
			// Each file is stored under its bare file name, with its size set before writing;
			// IsStreamOwner makes closing the zip stream also close the created file.
			using (var output = new ZipOutputStream(File.Create(zipFileName)))
			{
				output.SetLevel(MediumZipLevel);
				output.IsStreamOwner = true;
				foreach (var fileName in files)
				{
					var fileInfo = new FileInfo(fileName);
					var entry = new ZipEntry(Path.GetFileName(fileName))
					{
						Size = fileInfo.Length
					};
					output.PutNextEntry(entry);

					// Buffer through which StreamUtils.Copy moves each file in 4096-byte chunks.
					var data = new byte[4096];
					using (var fileStream = File.OpenRead(fileName))
					{
						StreamUtils.Copy(fileStream, output, data);
					}
					output.CloseEntry();
				}
				output.Close();
			}
		}

		public static void UnZipFiles(string zipFileName, string targetDir)
		{
			var zip = new FastZip();
			// A null file filter extracts every entry into targetDir.
			zip.ExtractZip(zipFileName, targetDir, null);
		}

		/// <summary>
		/// Supports only DataTable, written as XML with its schema, and Hashtable, written as a
		/// JSON object whose keys are converted with ToString (a null key becomes the empty
		/// string). Null gives null, and any other type throws NotSupportedException.
		/// </summary>
		public static byte[] ToBinary(this object value)
		{
			if (value == null)
				return null;

			if (value is DataTable table)
				return WriteDataTable(table);

			if (value is Hashtable hashtable)
				return JsonSerializer.SerializeToUtf8Bytes(ToStringKeyDictionary(hashtable));

			throw new NotSupportedException("Binary serialization is not supported for type " + value.GetType().FullName + ".");
		}

		/// <summary>
		/// Null or empty data gives null. T must be exactly DataTable or Hashtable; a derived type
		/// throws.
		/// </summary>
		public static T FromBinary<T>(this byte[] data) where T : class
		{
			if (data == null || data.Length == 0)
				return null;

			if (typeof(T) == typeof(DataTable))
				return ReadDataTable(data) as T;

			if (typeof(T) == typeof(Hashtable))
				return ReadHashtable(data) as T;

			throw new NotSupportedException("Binary deserialization is not supported for type " + typeof(T).FullName + ".");
		}

		private static byte[] WriteDataTable(DataTable table)
		{
			// Works on a copy because a DataTable can belong to only one DataSet, so adding the
			// caller's table would fail if it already belongs to one.
			var copy = table.Copy();
			if (String.IsNullOrEmpty(copy.TableName))
				copy.TableName = "Table";

			var dataSet = new DataSet("NewDataSet");
			dataSet.Tables.Add(copy);
			using (var stream = new MemoryStream())
			{
				// WriteSchema stores column types with the rows, so ReadDataTable restores typed
				// columns instead of strings.
				dataSet.WriteXml(stream, XmlWriteMode.WriteSchema);
				return stream.ToArray();
			}
		}

		private static DataTable ReadDataTable(byte[] data)
		{
			using (var stream = new MemoryStream(data))
			{
				var dataSet = new DataSet();
				dataSet.ReadXml(stream);
				if (dataSet.Tables.Count == 0)
					return new DataTable();
				// The copy detaches the result from the temporary DataSet; XML holding no table
				// yields an empty DataTable rather than null.
				return dataSet.Tables[0].Copy();
			}
		}

		private static Hashtable ReadHashtable(byte[] data)
		{
			// Throws NotSupportedException before parsing unless the payload starts with { or [
			// after an optional preamble and whitespace.
			if (!LooksLikeJson(data))
				throw new NotSupportedException("Hashtable payload is not JSON.");

			var values = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(data);
			var result = new Hashtable();
			if (values != null)
			{
				foreach (var item in values)
					result[item.Key] = ConvertJsonElement(item.Value);
			}

			return result;
		}

		private static bool LooksLikeJson(byte[] data)
		{
			var index = SkipPreamble(data);
			return index < data.Length && (data[index] == (byte)'{' || data[index] == (byte)'[');
		}

		/// <summary>
		/// Returns the index of the first byte after an optional three-byte preamble and any
		/// spaces, tabs, CR or LF. For an all-whitespace array it returns data.Length, which
		/// LooksLikeJson treats as not JSON.
		/// </summary>
		private static int SkipPreamble(byte[] data)
		{
			var index = 0;
			if (data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF)
				index = 3;
			while (index < data.Length && (data[index] == ' ' || data[index] == '\t' || data[index] == '\r' || data[index] == '\n'))
				index++;
			return index;
		}

		private static Dictionary<string, object> ToStringKeyDictionary(Hashtable hashtable)
		{
			var result = new Dictionary<string, object>();
			foreach (DictionaryEntry pair in hashtable)
				result[pair.Key?.ToString() ?? string.Empty] = pair.Value;
			return result;
		}

		private static object ConvertJsonElement(JsonElement element)
		{
			switch (element.ValueKind)
			{
			case JsonValueKind.String:
				return element.GetString();
			case JsonValueKind.Number:
				// Numbers become long when they are integral and fit, otherwise decimal: 42 gives
				// 42L and 1.5 gives 1.5m, so an int stored before ToBinary comes back as a long.
				// Nested objects and arrays come back as their raw JSON text.
				return element.TryGetInt64(out var longValue) ? (object)longValue : element.GetDecimal();
			case JsonValueKind.True:
				return true;
			case JsonValueKind.False:
				return false;
			case JsonValueKind.Null:
				return null;
			default:
				return element.GetRawText();
			}
		}

		/// <summary>
		/// Builds the single NetSerializer instance used by ToFastBinary and FromFastBinary. It
		/// must run before either of them, because they use _serializer without checking it. It
		/// registers every [Serializable] type from the listed Prisanix namespaces in KDataRow's
		/// assembly, plus an explicit list of value types, collections and arrays.
		/// </summary>
		public static void InitFastSerialization()
		{
			List<Type> serializedTypes = typeof(KDataRow).Assembly.GetTypes()
				.Where(t => t.FullName.StartsWith("Prisanix.Metadata") ||
				            t.FullName.StartsWith("Prisanix.UI") ||
				            t.FullName.StartsWith("Prisanix.Query") ||
				            t.FullName.StartsWith("Prisanix.Params") ||
				            t.FullName.StartsWith("Prisanix.Log") ||
				            t.FullName.StartsWith("Prisanix.Users") ||
				            t.FullName.StartsWith("Prisanix.Devices"))
				.Where(t => t.GetCustomAttribute(typeof(SerializableAttribute)) != null)
				.ToList();
			
			foreach (Type addSerializedType in new [] {typeof(decimal), typeof(Guid), typeof(DateTime),
				typeof(QueryResult), typeof(KDataRow), typeof(KDataRow.NullValue), typeof(KDataTable), typeof(KDataColumn), typeof(List<KDataColumn>), typeof(List<string>),
				typeof(EventData), typeof(EventResult), typeof(UpdateLockEventData), typeof(ObjectEventResult), typeof(SequenceControlEventResult),
				typeof(ParametrizedObject), typeof(Dictionary<string, object>),
				typeof(ServiceMethodParamMetadata[]), typeof(DateForGenerate), typeof(MethodContext),
				typeof(BaseObject), typeof(ConstantsObject), typeof(DictionaryObject), typeof(DocumentObject),
				typeof(StorageObject),  typeof(DataContainer), typeof(RegisterAction), typeof(DocumentHeaderObject),
				typeof(AttachmentObject), typeof(AttachmentObject[]),
				typeof(OrgStructObject), typeof(Prisanix.Modules.Module), typeof(Prisanix.Modules.Module[]), typeof(List<Byte[]>),
				typeof(List<DateTime>), typeof(List<Guid>), typeof(List<int>), typeof(List<decimal>), typeof(List<object>),
				typeof(List<KDataRow>), typeof(List<Property>),
				typeof(List<BaseObject>), typeof(List<ParametrizedObject>), typeof(List<ObjectEventData>), typeof(List<MessageEventData>),
				typeof(List<Prisanix.Services.ServiceMetadata>), typeof(List<Prisanix.Services.ServiceMethodMetadata>),
				typeof(List<ActionListMetadata>), typeof(List<FormMetadata>), typeof(List<StyleMetadata>), typeof(List<WizardMetadata>),
				typeof(List<Prisanix.Metadata.DictionaryMetadata>), typeof(List<Prisanix.Metadata.DocumentMetadata>), typeof(List<Prisanix.Metadata.DocumentTableMetadata>),
				typeof(List<Prisanix.Metadata.DocumentNumberPattern>), typeof(List<Prisanix.Metadata.DomainMetadata>),
				typeof(List<Prisanix.Metadata.RegisterMetadata>), typeof(List<Prisanix.Metadata.StorageMetadata>),
				typeof(List<Prisanix.Metadata.Fields.FieldTag>), typeof(List<Prisanix.Database.Config.IndexInfo>),
				typeof(List<Prisanix.Modules.Module>), typeof(List<DictionaryListFilterField>),
				typeof(List<JournalFilterField>), typeof(List<User>), typeof(List<UserExtData>), typeof(List<MarkerDescription>),
				typeof(List<Role>), typeof(List<Interface>), typeof(List<PermissionsSet>), typeof(List<Permission>), typeof(List<LogRecord>),
				typeof(List<AuditRecord>), typeof(List<Prisanix.Database.ConfigActionInfo>)
			})
				serializedTypes.Add(addSerializedType);

			// Sorting by full name gives an order that does not depend on GetTypes enumeration;
			// sender and receiver must register the same types in the same order for NetSerializer
			// to agree on them.
			serializedTypes = serializedTypes.OrderBy(t => t.FullName).ToList();
			_serializer = new Serializer(serializedTypes);
		}

		public const int MaxZipLevel = 9;
		public const int MediumZipLevel = 3;

		public const int MinZipBytesCount = 1024; // Минимальное количество байт для сжатия
		/// <summary>
		/// Compared with a payload's first four bytes, read as an Int32 by BitConverter, to tell
		/// zipped fast-binary output from raw serializer output.
		/// </summary>
		private const int ZipLeadBytes = 0x04034b50;

		private static Serializer _serializer;

		/// <summary>
		/// Serializes with _serializer and zips only results longer than MinZipBytesCount: a
		/// 500-byte result is returned as is, while a 2000-byte one becomes a ZipData archive at
		/// zipLevel. Null gives null.
		/// </summary>
		public static byte[] ToFastBinary(this object value, int zipLevel = MediumZipLevel)
		{
			if (value == null)
				return null;

			using (var ms = new MemoryStream())
			{
				_serializer.Serialize(ms, value);
				var result = ms.ToArray();
				if (result.Length > MinZipBytesCount)
					result = ZipData(result, zipLevel);
				return result;
			}
		}

		public static T FromFastBinary<T>(this byte[] data) where T : class
		{
			if (data == null || data.Length == 0)
				return null;
			// Unzipped payloads are passed through unchanged, so both forms from ToFastBinary are
			// accepted; a result that is not a T becomes null through as.
			if(data.Length >= 4 && BitConverter.ToInt32(data, 0) == ZipLeadBytes)
				data = UnZipData(data);
			return _serializer.Deserialize(new MemoryStream(data)) as T;
		}
		
		/// <summary>
		/// DataTable and Hashtable are not in the fast serializer's type list. Each such context
		/// value is therefore replaced by a one-field KDataRow holding its ToBinary bytes under
		/// "table" or "hashtable".
		/// </summary>
		public static void ProcessContextForSend(MethodContext context)
		{
			foreach (string property in context.GetProperyNames())
			{
				if (context[property].GetValue() is DataTable tbl)
				{
					var dataRow = new KDataRow(1);
					dataRow["table"] = tbl.ToBinary();
					context[property].SetValue(dataRow);
				}
				// Re-reads the value, which is already a KDataRow if the step above replaced it,
				// so each property is converted at most once.
				if (context[property].GetValue() is Hashtable table)
				{
					var dataRow = new KDataRow(1);
					dataRow["hashtable"] = table.ToBinary();
					context[property].SetValue(dataRow);	
				}
			}
		}

		/// <summary>
		/// Any KDataRow value whose first field is "table" or "hashtable" is treated as wrapped and
		/// replaced by the decoded DataTable or Hashtable; other KDataRow values are left alone.
		/// </summary>
		public static void ProcessContextAfterReceive(MethodContext context)
		{
			foreach (string property in context.GetProperyNames())
			{
				if (context[property].GetValue() is KDataRow dataRow)
				{
					switch (dataRow.GetFields().FirstOrDefault())
					{
						case "table":
							context[property].SetValue(((byte[]) dataRow["table"]).FromBinary<DataTable>());
							break;
						case "hashtable":
							context[property].SetValue(((byte[])dataRow["hashtable"]).FromBinary<Hashtable>());
							break;
					}
				}
			}
		}

		/// <summary>
		/// "name" becomes "Name"; null and empty strings are returned unchanged.
		/// </summary>
		public static string FirstCharToUpper(this string input)
		{
			if (String.IsNullOrEmpty(input))
				return input;
			return input.First().ToString().ToUpper() + input.Substring(1);
		}

		private static String _appName;
		/// <summary>
		/// Falls back to "Prisanix" while unset; assigning null brings the fallback back.
		/// </summary>
		public static string AppName
		{
			get { return _appName ?? "Prisanix";}
			set { _appName = value; }
		}

		/// <summary>
		/// One result of GetTypesByAttributesFromFolder: an attribute instance that was found and
		/// the type that declares it.
		/// </summary>
		public class TypeByAttribute
		{
			public object Attribute { get; set; }
			public Type Type { get; set; }
		}
	}
}
