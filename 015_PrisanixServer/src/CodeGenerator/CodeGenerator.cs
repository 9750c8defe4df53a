using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Reflection;
#if !NETFRAMEWORK
using System.Runtime.Loader;
#endif
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using CellReport;
using Prisanix.CodeGenerator;
using Prisanix.Core;
using Prisanix.Metadata;
using Prisanix.Metadata.Fields;
using Prisanix.Query;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Emit;
using Microsoft.CodeAnalysis.Text;
using System.Net.Http;

namespace Prisanix.Server.CodeGenerator
{
    public class CodeGenerator
    {
        /// <summary>
        /// Format template for GenerateTypeCore: {0} class name, {1} base type, {2} interface, {3}
        /// members. Literal braces are doubled because the text goes through string.Format.
        /// </summary>
        private const string ScriptTemplate = @"
using System;
using System.Collections.Generic;
using System.Linq;
using Prisanix;
using Prisanix.Core;
using Prisanix.Metadata;
using Prisanix.Metadata.Fields;
using Prisanix.Query;
using Prisanix.Objects;

namespace Prisanix.CodeGenerator
{{
    public class {0} : {1}, {2}
    {{
        {3}
    }} 
}}
";

        public void CompileAssemblyToStream(string fileName, IEnumerable<MetadataReference> references, Stream stream)
        {
            if (string.IsNullOrWhiteSpace(fileName))
                throw new ArgumentException("Source file path is required.", nameof(fileName));

            CompileAssemblyToStream(new[] { fileName }, references, stream);
        }

        /// <summary>
        /// Files are normalized first, so a null, blank-only or missing-file list fails before
        /// anything is parsed. Each tree keeps its full path, so diagnostics name the right file.
        /// </summary>
        public void CompileAssemblyToStream(IEnumerable<string> fileNames, IEnumerable<MetadataReference> references, Stream stream)
        {
            var files = NormalizeFileList(fileNames);

            EmitCompilation(
                files.Select(file => CSharpSyntaxTree.ParseText(File.ReadAllText(file, Encoding.UTF8), path: file)).ToArray(),
                references,
                stream,
                FormatSourcesLabel(files));
        }

        public void CompileDirectoryToStream(
            string directory,
            IEnumerable<MetadataReference> references,
            Stream stream,
            SearchOption searchOption = SearchOption.TopDirectoryOnly)
        {
            CompileAssemblyToStream(GetDirectorySourceFiles(directory, searchOption), references, stream);
        }

        public Assembly CompileAndLoadAssembly(string fileName, IEnumerable<MetadataReference> references)
        {
            if (string.IsNullOrWhiteSpace(fileName))
                throw new ArgumentException("Source file path is required.", nameof(fileName));

            return CompileAndLoadAssembly(new[] { fileName }, references);
        }

        public Assembly CompileAndLoadAssembly(IEnumerable<string> fileNames, IEnumerable<MetadataReference> references)
        {
            // The stream is disposed on return; the loaded assembly does not depend on it
            // afterwards.
            using (var ms = new MemoryStream())
            {
                CompileAssemblyToStream(fileNames, references, ms);
                return LoadAssemblyFromStream(ms);
            }
        }

        public Assembly CompileAndLoadDirectory(string directory, SearchOption searchOption = SearchOption.TopDirectoryOnly)
        {
            return CompileAndLoadAssembly(GetDirectorySourceFiles(directory, searchOption), GetCompilationReferences());
        }

        /// <summary>
        /// A null pathHint falls back to "generated.cs", both for the tree path and for the label
        /// in error messages.
        /// </summary>
        public Assembly CompileAndLoadSource(string sourceCode, IEnumerable<MetadataReference> references, string pathHint = "generated.cs")
        {
            if (sourceCode == null)
                throw new ArgumentNullException(nameof(sourceCode));

            using (var ms = new MemoryStream())
            {
                var tree = CSharpSyntaxTree.ParseText(sourceCode, path: pathHint ?? "generated.cs");
                EmitCompilation(new[] { tree }, references, ms, pathHint ?? "generated.cs");
                return LoadAssemblyFromStream(ms);
            }
        }

        /// <summary>
        /// Cache keyed by interface type only: a later call with the same interface but a different
        /// base type gets the type built for the first base type.
        /// </summary>
        private readonly ConcurrentDictionary<Type, Type> _compiledTypes = new ConcurrentDictionary<Type, Type>();

        public Type GenerateType(Type interfaceType, Type baseType)
        {
            if (interfaceType == null)
                throw new ArgumentNullException(nameof(interfaceType));
            if (baseType == null)
                throw new ArgumentNullException(nameof(baseType));

            // GetOrAdd may run the factory more than once under a race, so an interface can be
            // compiled and loaded twice, with only one result kept.
            return _compiledTypes.GetOrAdd(interfaceType, _ => GenerateTypeCore(interfaceType, baseType));
        }

        private Type GenerateTypeCore(Type interfaceType, Type baseType)
        {
            // A fresh GUID gives each generated class a unique name, so repeated generation never
            // collides inside the default load context.
            var className = "GeneratedType" + Guid.NewGuid().ToString("N");

            var propertiesSb = new StringBuilder();
            // Only QueryResult bases get a constructor forwarding to the base one, plus an
            // AsEnumerable that wraps each row in a single-row instance of the generated class.
            if (baseType == typeof(QueryResult))
            {
                propertiesSb.Append("public " + className + "(string appContext, IList<KDataRow> rows, IEnumerable<Field> fields, Field currField): base(appContext, rows, fields, currField) {}");
                propertiesSb.AppendLine();
                propertiesSb.AppendFormat(@"
                    public new IEnumerable<{0}> AsEnumerable()
                    {{
                        CreateProperties();
                        return GetRows().Select(t => {{ var res = new {1}(AppContext, new List<KDataRow> {{ t }}, Properties.Select(p => p.Field).ToList(), CurrField); res.Read(); return res; }}).ToList();
                    }}
                    ", FormatTypeName(interfaceType), className);
            }

            foreach (var p in interfaceType.GetProperties())
            {
                propertiesSb.AppendLine("");
                propertiesSb.Append("public ");
                propertiesSb.Append(FormatTypeName(p.PropertyType));
                propertiesSb.Append(" ");
                propertiesSb.Append(p.Name);
                propertiesSb.Append(" {");
                var propertyName = p.Name;
                // A FieldAttribute overrides the indexer key; without it the property name itself
                // is the key.
                var atts = p.GetCustomAttributes(typeof(FieldAttribute), false);
                if (atts.Any())
                    propertyName = ((FieldAttribute)atts[0]).Name;
                if (p.CanRead)
                {
                    // The getter casts the indexer result to the property type, so a stored value
                    // of another type fails at runtime, not at compile time.
                    propertiesSb.Append(" get{ return (");
                    propertiesSb.Append(FormatTypeName(p.PropertyType));
                    propertiesSb.Append(")this[\"");
                    propertiesSb.Append(propertyName);
                    propertiesSb.Append("\"]; }");
                }
                if (p.CanWrite)
                {
                    propertiesSb.Append(" set{ this[\"");
                    propertiesSb.Append(propertyName);
                    propertiesSb.Append("\"] = value; }");
                }
                propertiesSb.Append("}");
            }

            var script = string.Format(ScriptTemplate, className, FormatTypeName(baseType), FormatTypeName(interfaceType), propertiesSb);

            // The interface's and base type's assemblies are added so the generated source can
            // resolve the interface, the base type and the property types.
            var references = GetCompilationReferences()
                .Concat(new[]
                {
                    MetadataReference.CreateFromFile(interfaceType.GetTypeInfo().Assembly.Location),
                    MetadataReference.CreateFromFile(baseType.GetTypeInfo().Assembly.Location)
                })
                .ToArray();

            var assembly = CompileAndLoadSource(script, references, className + ".cs");
            var result = assembly.GetType("Prisanix.CodeGenerator." + className);
            if (result == null)
                throw new InvalidOperationException($"Generated type 'Prisanix.CodeGenerator.{className}' was not found in compiled assembly.");
            return result;
        }

        /// <summary>
        /// Default reference set: core runtime assemblies found next to the one holding object,
        /// plus the data, XML, HTTP, cryptography and application assemblies that generated and
        /// compiled code may use.
        /// </summary>
        public static MetadataReference[] GetCompilationReferences()
        {
            var result = new[]
            {
                MetadataReference.CreateFromFile(typeof(object).GetTypeInfo().Assembly.Location),
#if NETFRAMEWORK
                // On .NET Framework (Mono) these two are facades in the Facades folder beside mscorlib.
                MetadataReference.CreateFromFile(Path.Combine(Path.GetDirectoryName(typeof(object).GetTypeInfo().Assembly.Location), "Facades", "System.Runtime.dll")),
                MetadataReference.CreateFromFile(Path.Combine(Path.GetDirectoryName(typeof(object).GetTypeInfo().Assembly.Location), "Facades", "System.Collections.dll")),
#else
                MetadataReference.CreateFromFile(Path.Combine(Path.GetDirectoryName(typeof(object).GetTypeInfo().Assembly.Location), "System.Runtime.dll")),
                MetadataReference.CreateFromFile(Path.Combine(Path.GetDirectoryName(typeof(object).GetTypeInfo().Assembly.Location), "System.Collections.dll")),
#endif
                MetadataReference.CreateFromFile(typeof(Enumerable).GetTypeInfo().Assembly.Location),
                MetadataReference.CreateFromFile(typeof(System.Linq.Expressions.Expression).GetTypeInfo().Assembly.Location),
                MetadataReference.CreateFromFile(typeof(System.ComponentModel.IListSource).GetTypeInfo().Assembly.Location),
                MetadataReference.CreateFromFile(Assembly.GetExecutingAssembly().Location),
                MetadataReference.CreateFromFile(typeof(System.Data.DataTable).GetTypeInfo().Assembly.Location),
                MetadataReference.CreateFromFile(typeof(DataAdapter).GetTypeInfo().Assembly.Location),
                MetadataReference.CreateFromFile(typeof(ISectionObject).GetTypeInfo().Assembly.Location),
                MetadataReference.CreateFromFile(typeof(KDataRow).GetTypeInfo().Assembly.Location),
                MetadataReference.CreateFromFile(typeof(HttpClient).GetTypeInfo().Assembly.Location),
                MetadataReference.CreateFromFile(typeof(DataTable).GetTypeInfo().Assembly.Location),
                MetadataReference.CreateFromFile(typeof(DataTableExtensions).GetTypeInfo().Assembly.Location),
                MetadataReference.CreateFromFile(typeof(XmlDocument).GetTypeInfo().Assembly.Location),
                MetadataReference.CreateFromFile(typeof(XDocument).GetTypeInfo().Assembly.Location),
                MetadataReference.CreateFromFile(typeof(MD5).GetTypeInfo().Assembly.Location)
            };
            return result;
        }

        private static void EmitCompilation(SyntaxTree[] syntaxTrees, IEnumerable<MetadataReference> references, Stream stream, string sourcesLabel)
        {
            if (stream == null)
                throw new ArgumentNullException(nameof(stream));
            if (!stream.CanWrite)
                throw new ArgumentException("Stream must be writable.", nameof(stream));

            // A null reference list means no references, and null entries are dropped.
            var metadataReferences = (references ?? Enumerable.Empty<MetadataReference>())
                .Where(r => r != null)
                .ToArray();

            // Each compilation gets a random assembly name, so loading several into the default
            // context does not clash on identity.
            var compilation = CSharpCompilation.Create(
                Guid.NewGuid().ToString("N"),
                syntaxTrees,
                metadataReferences,
                new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));

            var result = compilation.Emit(stream);
            ThrowExceptionIfCompilationFailure(result, sourcesLabel);
        }

        private static Assembly LoadAssemblyFromStream(MemoryStream ms)
        {
            // The emit left the position at the end; loading reads from the current position, so
            // it must be rewound.
            ms.Seek(0, SeekOrigin.Begin);
            // Assemblies loaded into the default context cannot be unloaded, so every compile
            // stays in memory for the life of the process.
#if NETFRAMEWORK
            return Assembly.Load(ms.ToArray());
#else
            return AssemblyLoadContext.Default.LoadFromStream(ms);
#endif
        }

        private static void ThrowExceptionIfCompilationFailure(EmitResult result, string sourcesLabel)
        {
            if (result.Success)
                return;

            // Only errors and warnings promoted to errors are reported; plain warnings are left
            // out.
            var failures = result.Diagnostics.Where(diagnostic =>
                diagnostic.IsWarningAsError ||
                diagnostic.Severity == DiagnosticSeverity.Error).ToList();

            // Failure without any error diagnostic still throws, just without details.
            if (!failures.Any())
            {
                throw new Exception("Compilation " + Path.GetFileName(sourcesLabel) + " failed.");
            }

            var details = string.Join(Environment.NewLine, failures.Select(FormatDiagnostic));

            throw new Exception($"Compilation {Path.GetFileName(sourcesLabel)} failed:{Environment.NewLine}{details}");
        }

        private static string FormatDiagnostic(Diagnostic diagnostic)
        {
            var span = diagnostic.Location.GetLineSpan();
            var file = string.IsNullOrEmpty(span.Path)
                ? "<source>"
                : Path.GetFileName(span.Path);
            // Roslyn positions are zero-based; one is added so messages show 1-based line and
            // column.
            var line = span.StartLinePosition.Line + 1;
            var column = span.StartLinePosition.Character + 1;

            return $"{diagnostic.Id}: {diagnostic.GetMessage()} ({file}:{line},{column})";
        }

        private static string[] NormalizeFileList(IEnumerable<string> fileNames)
        {
            // Blank entries are dropped, and paths are made absolute and de-duplicated
            // case-insensitively, so "a.cs" and "A.CS" compile once.
            var files = (fileNames ?? Enumerable.Empty<string>())
                .Where(f => !string.IsNullOrWhiteSpace(f))
                .Select(Path.GetFullPath)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();

            if (files.Length == 0)
                throw new ArgumentException("At least one source file is required.", nameof(fileNames));

            foreach (var file in files)
            {
                if (!File.Exists(file))
                    throw new FileNotFoundException("Source file was not found.", file);
            }

            return files;
        }

        private static string[] GetDirectorySourceFiles(string directory, SearchOption searchOption)
        {
            if (string.IsNullOrWhiteSpace(directory))
                throw new ArgumentException("Directory path is required.", nameof(directory));

            var fullPath = Path.GetFullPath(directory);
            if (!Directory.Exists(fullPath))
                throw new DirectoryNotFoundException($"Source directory was not found: {fullPath}");

            // Files under any obj folder are skipped so build output does not get compiled twice.
            // Sorting keeps input order stable across file-system enumerations.
            var files = Directory.GetFiles(fullPath, "*.cs", searchOption)
                .Where(f => f.Replace('/', '\\').IndexOf("\\obj\\", StringComparison.OrdinalIgnoreCase) < 0)
                .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                .ToArray();

            if (files.Length == 0)
                throw new InvalidOperationException($"No C# source files found in '{fullPath}'.");

            return files;
        }

        /// <summary>
        /// A single file shows its path; more than one shows the first path plus a count, for
        /// example three files give "first.cs (+2 files)".
        /// </summary>
        private static string FormatSourcesLabel(IReadOnlyList<string> files)
        {
            if (files.Count == 1)
                return files[0];
            return $"{files[0]} (+{files.Count - 1} files)";
        }

        /// <summary>
        /// Builds a C# name usable in source: global:: prefix, arity suffix removed, '+' for nested
        /// types turned into '.', generic arguments handled recursively. For example
        /// List&lt;int&gt; becomes
        /// global::System.Collections.Generic.List&lt;global::System.Int32&gt;.
        /// </summary>
        private static string FormatTypeName(Type type)
        {
            if (type == null)
                return "object";
            if (type.IsGenericType)
            {
                var def = type.GetGenericTypeDefinition().FullName;
                var backtick = def?.IndexOf('`') ?? -1;
                var nonGeneric = backtick >= 0 ? def.Substring(0, backtick) : def;
                var args = string.Join(", ", type.GetGenericArguments().Select(FormatTypeName));
                return $"global::{nonGeneric.Replace('+', '.')}<{args}>";
            }
            return "global::" + (type.FullName ?? type.Name).Replace('+', '.');
        }
    }
}
