/*
 * Finds classes marked with ServiceAttribute, turns each of their ServiceMethodAttribute methods
 * into ServiceMethodMetadata and registers the result under its service name and its CLR type
 * name. The constructor registers public attributed types found in the work folders and the
 * built-in services at once, then compiles each folder that holds .cs files on a background task
 * and raises compile-complete when that task ends. Calls go Invoke or InvokeAsync, then
 * InvokeCore, then InvokeMethod, which maps context values to plain .NET parameters and copies
 * results back. Two concurrent dictionaries and a volatile flag hold the state that registration
 * writes and lookups read, possibly on different threads. UI attributes on a method can also
 * produce a form.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

using Prisanix.Cache;
using Prisanix.Core;
using Prisanix.Events;
using Prisanix.Log;
using Prisanix.Metadata;
using Prisanix.Metadata.Fields;
using Prisanix.Objects;
using Prisanix.Server.CodeGenerator;
using Prisanix.Server.Database;
using Prisanix.Server.Users;
using Prisanix.Services;
using Prisanix.UI;

namespace Prisanix.Server.Services
{
	public class ServerServiceManager : ServiceManager
	{
		/// <summary>
		/// Keyed by the attribute's Name, or by the type name if it has none, case-insensitively;
		/// registering a second service with the same name replaces the first.
		/// </summary>
		private readonly ConcurrentDictionary<string, ServiceMetadata> _services = new(StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// Maps both the service name and the CLR type name to the service name, e.g. [Service(Name
		/// = "Sales")] on SalesService gives "Sales"→"Sales" and "SalesService"→"Sales".
		/// </summary>
		private readonly ConcurrentDictionary<string, string> _aliases = new(StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// Volatile because the background compile task sets it while other threads read it through
		/// ServicesChanged.
		/// </summary>
		private volatile bool _servicesChanged;

		public KAppContext AppContext { get; }

		public ServerServiceManager(KServerContext context, bool skipUIMetadata = false)
		{
			AppContext = context;
			// The configurator context registers no services at all, but it still raises
			// compile-complete so that signal fires exactly as in the normal path.
			if (context.Name == ServerConfigurator.ConfiguratorContextName)
			{
				RaiseCompileComplete();
				return;
			}

			// A set, so a folder that holds several .cs files is compiled only once.
			var serviceDirectories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

			foreach (var folder in context.WorkFolders)
			{
				foreach (var item in Utils.GetTypesByAttributesFromFolder(folder, typeof(ServiceAttribute), false, true, ["References"]))
				{
					// Only public types are registered from the folder scan.
					if (item.Type.IsPublic)
					{
						AddServiceMetadata(item, skipUIMetadata);
					}
				}

				// Every folder that holds a .cs file, at any depth, is queued for compiling,
				// except paths under obj.
				foreach (var file in Directory.GetFiles(folder, "*.cs", SearchOption.AllDirectories))
				{
					if (IsObjPath(file))
					{
						continue;
					}

					var serviceDirectory = Path.GetDirectoryName(file);
					if (!string.IsNullOrEmpty(serviceDirectory))
					{
						serviceDirectories.Add(serviceDirectory);
					}
				}
			}

			// Built-ins are registered after the folder types, so a folder service with the same
			// name is replaced by the built-in; a compiled service registered later can replace
			// either.
			AddServiceType(typeof(SystemService), skipUIMetadata);
			AddServiceType(typeof(ReportEngineService), skipUIMetadata);
			AddServiceType(typeof(WizardService), skipUIMetadata);
			AddServiceType(typeof(ExchangeService), skipUIMetadata);
			AddServiceType(typeof(AutoReportsService), skipUIMetadata);
			AddServiceType(typeof(DistributableDatabaseService), skipUIMetadata);

			// Fire-and-forget, so the constructor returns before compilation ends; compiled
			// services appear later and set _servicesChanged.
			_ = Task.Run(() =>
			{
				try
				{
					// Sorted so the registration order is the same on every run; when names clash,
					// the later folder wins.
					foreach (var serviceDirectory in serviceDirectories.OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
					{
						// Each folder has its own try, so one failed compile is recorded and
						// logged and the remaining folders are still compiled.
						try
						{
							CompileDirectoryAndAddServiceTypes(serviceDirectory, skipUIMetadata);
						}
						catch (Exception ex)
						{
							AddCompileError(ex);
							AppContext.Log.Write(LogType.Error, Prisanix.Log.Log.SystemSource, "Compilation error", new StringData(ex.ToString()));
						}
					}
				}
				finally
				{
					// In finally, so compile-complete is raised even if the loop itself throws.
					RaiseCompileComplete();
				}
			});
		}

		/// <summary>
		/// Compiles only the top-level .cs files of this folder into one assembly, since subfolders
		/// are queued separately, and registers types that carry ServiceAttribute directly, public
		/// or not.
		/// </summary>
		private void CompileDirectoryAndAddServiceTypes(string directory, bool skipUIMetadata)
		{
			if (ShouldSkipServiceDirectory(directory))
			{
				return;
			}

			var codeGenerator = new CodeGenerator.CodeGenerator();
			var assembly = codeGenerator.CompileAndLoadDirectory(directory, SearchOption.TopDirectoryOnly);
			foreach (var type in assembly.GetTypes())
			{
				if (type.GetCustomAttributes(typeof(ServiceAttribute), false).Length > 0)
				{
					AddServiceType(type, skipUIMetadata);
				}
			}
		}

		/// <summary>
		/// Skips a folder that holds a DLL named after itself (Sales/Sales.dll), or where every .cs
		/// file has a .dll with the same base name (A.cs next to A.dll). A folder with no .cs files
		/// is not skipped.
		/// </summary>
		private static bool ShouldSkipServiceDirectory(string directory)
		{
			var directoryInfo = new DirectoryInfo(directory);
			var dllPath = Path.Combine(directory, directoryInfo.Name + ".dll");
			if (File.Exists(dllPath))
			{
				return true;
			}

			var files = Directory.GetFiles(directory, "*.cs");
			return files.Length > 0 && files.All(file => File.Exists(Path.ChangeExtension(file, ".dll")));
		}

		private static bool IsObjPath(string path)
		{
			// Separators are unified first, so "src/obj/Debug/x.cs" and "src\obj\x.cs" both count
			// as obj paths.
			return path.Replace('/', '\\').IndexOf("\\obj\\", StringComparison.OrdinalIgnoreCase) >= 0;
		}

		public void AddServiceType(Type type, bool skipUIMetadata)
		{
			var serviceAttributes = type.GetCustomAttributes(typeof(ServiceAttribute), false);
			// Types without ServiceAttribute are ignored; only the first attribute is used.
			if (serviceAttributes.Length > 0)
			{
				AddServiceMetadata(new Utils.TypeByAttribute()
				{
					Type = type,
					Attribute = serviceAttributes.FirstOrDefault()
				}, skipUIMetadata);
			}
		}

		private bool TypesAreEqual(Type type1, Type type2)
		{
			// GetElementType also lets arrays and by-ref types match their element type, so
			// DocumentObject[] and a ref or out DocumentObject parameter both match
			// DocumentObject.
			return type1 == type2 || type1.GetElementType() == type2;
		}

		private void AddServiceMetadata(Utils.TypeByAttribute item, bool skipUIMetadata)
		{
			if (item.Attribute is not ServiceAttribute serviceAttribute)
			{
				return;
			}

			var serviceName = serviceAttribute.Name ?? item.Type.Name;
			var methods = new List<ServiceMethodMetadata>();
			// GetMethods returns the public methods, inherited ones included; only those with
			// ServiceMethodAttribute are described.
			foreach (var methodInfo in item.Type.GetMethods())
			{
				var methodAttributes = methodInfo.GetCustomAttributes(typeof(ServiceMethodAttribute), false);
				if (methodAttributes.Length > 0)
				{
					var methodAttribute = methodAttributes[0] as ServiceMethodAttribute;

					var cacheTime = TimeSpan.Zero;
					var dependents = new List<string>();
					// With several CacheResult attributes the last Time wins and all dependencies
					// are collected; TimeSpan.Zero means InvokeCore does not cache.
					foreach (var cacheAttribute in methodInfo.GetCustomAttributes(typeof(CacheResultAttribute), false).Cast<CacheResultAttribute>())
					{
						cacheTime = cacheAttribute.Time;
						if (cacheAttribute.Dependencies != null)
						{
							dependents.AddRange(cacheAttribute.Dependencies);
						}
					}

					var events = methodInfo.GetCustomAttributes(typeof(EventAttribute), false).Cast<EventAttribute>().Select(e => e.Name).ToArray();
					var paramAttributes = new List<ServiceMethodParamMetadata>();

					var paramAttr = methodInfo.GetCustomAttributes(typeof(ParamAttribute), false);
					// Explicit Param attributes replace the signature-derived list entirely; a
					// context-only method without them ends up with no parameters.
					if (paramAttr.Length > 0)
					{
						paramAttributes.AddRange(paramAttr.Cast<ParamAttribute>().Select(paramAttr => new ServiceMethodParamMetadata(paramAttr)));
					}
					else if (IsNativeMethod(methodInfo))
					{
						if (methodInfo.ReturnType != typeof(void))
						{
							// A non-void return becomes an output parameter called "Result", which
							// FillContextResultsFromNativeParameters fills after the call.
							paramAttributes.Add(new ServiceMethodParamMetadata("Result", GetBySystemType(methodInfo.ReturnType), null, null, null, false, true));
						}

						foreach (var parameterInfo in methodInfo.GetParameters())
						{
							var metadataType = GetBySystemType(parameterInfo.ParameterType);
							// out, retval and ref parameters are all marked as outputs.
							var isRetVal = parameterInfo.IsOut || parameterInfo.IsRetval || parameterInfo.ParameterType.IsByRef;

							var objectName = parameterInfo.GetCustomAttributes(typeof(ObjectNameAttribute), false).Cast<ObjectNameAttribute>().FirstOrDefault()?.Name;
							// With an ObjectName, the type found by GetBySystemType is refined by
							// the kind of the named object metadata; the link types apply only
							// when the CLR parameter type matches too.
							if (!string.IsNullOrEmpty(objectName))
							{
								var objMetadata = AppContext.Metadata.All.FirstOrDefault(m => m.ObjectName == objectName);
								if (objMetadata != null)
								{
									if (objMetadata.GetType() == typeof(DomainMetadata))
									{
										metadataType = FieldTypeId.Domain;
									}
									if (objMetadata.GetType() == typeof(DictionaryMetadata) && TypesAreEqual(parameterInfo.ParameterType, typeof(DictionaryObject)))
									{
										metadataType = FieldTypeId.LinkToDictionary;
									}
									if (objMetadata.GetType() == typeof(DocumentMetadata) && TypesAreEqual(parameterInfo.ParameterType, typeof(DocumentObject)))
									{
										metadataType = FieldTypeId.LinkToDocument;
									}
									if (objMetadata.GetType() == typeof(CommonDocumentMetadata) && TypesAreEqual(parameterInfo.ParameterType, typeof(DocumentObject)))
									{
										metadataType = FieldTypeId.CommonDocument;
									}
								}
							}
							else if (TypesAreEqual(parameterInfo.ParameterType, typeof(DocumentObject)))
							{
								metadataType = FieldTypeId.CommonDocument;
							}

							var fromConstantName = parameterInfo.GetCustomAttributes(typeof(FromConstantAttribute), false).Cast<FromConstantAttribute>().FirstOrDefault()?.Name;
							var required = parameterInfo.GetCustomAttributes(typeof(RequiredAttribute), false).Any();
							var defaultDate = parameterInfo.GetCustomAttributes(typeof(DefaultDateAttribute), false).Cast<DefaultDateAttribute>().FirstOrDefault()?.DateDefault;
							// The name gets an upper-case first letter ("startDate" →
							// "StartDate"); later lookups compare names case-insensitively, so it
							// still matches the CLR parameter. A C# default value outranks
							// DefaultDate, and a parameter with neither gets null.
							var paramMetadata = new ServiceMethodParamMetadata(parameterInfo.Name.FirstCharToUpper(), metadataType, objectName, (parameterInfo.HasDefaultValue ? parameterInfo.DefaultValue : (defaultDate.HasValue ? (object)defaultDate.Value : null)), fromConstantName, required, isRetVal);
							// Scale is only read for decimal parameters.
							if (metadataType == FieldTypeId.Decimal)
							{
								var scaleAttribute = parameterInfo.GetCustomAttributes(typeof(ScaleAttribute)).OfType<ScaleAttribute>().FirstOrDefault();
								if (scaleAttribute != null)
								{
									paramMetadata.Scale = scaleAttribute.Scale;
								}
							}
							paramAttributes.Add(paramMetadata);
						}
					}

					if (methodAttribute != null)
					{
						var methodName = methodAttribute.Name ?? methodInfo.Name;
						methods.Add(new ServiceMethodMetadata(serviceName, methodName, cacheTime, dependents.ToArray(), paramAttributes.ToArray(), events)
						{
							MethodInfo = methodInfo,
							AllowRest = methodAttribute.AllowRest,
							AllowPost = methodAttribute.AllowPost,
							AllowGet = methodAttribute.AllowGet,
							ResultMimeType = methodAttribute.ResultMimeType,
							AcceptFormParams = methodAttribute.AcceptFormParams
						});
					}

					// The form is built from the method just added to methods and is registered
					// only if AppContext.Metadata exists.
					if (!skipUIMetadata)
					{
						var uiAttrs = methodInfo.GetCustomAttributes(typeof(UIAttribute), false);
						if (uiAttrs.Length > 0)
						{
							var formMetadata = BuildUiMetadata(methods.Last(), serviceName, uiAttrs);
							AppContext.Metadata?.AddForm(formMetadata as FormMetadata);
						}
					}
				}
			}

			var metadata = new ServiceMetadata(serviceName, methods)
			{
				ServiceType = item.Type
			};

			RegisterService(metadata);
		}

		private void RegisterService(ServiceMetadata metadata)
		{
			_services[metadata.Name] = metadata;
			_aliases[metadata.Name] = metadata.Name;

			var systemName = metadata.ServiceType?.Name;
			if (!string.IsNullOrEmpty(systemName))
			{
				_aliases[systemName] = metadata.Name;
			}

			// Every registration, including those from the background compile, sets the flag that
			// ServicesChanged exposes.
			_servicesChanged = true;
		}

		/// <summary>
		/// Two steps, alias then service, so "salesservice" resolves case-insensitively to "Sales";
		/// a null or empty name returns false.
		/// </summary>
		private bool TryGetServiceMetadata(string name, out ServiceMetadata metadata)
		{
			metadata = null;
			if (string.IsNullOrEmpty(name))
			{
				return false;
			}

			if (!_aliases.TryGetValue(name, out var resolvedName))
			{
				return false;
			}

			return _services.TryGetValue(resolvedName, out metadata);
		}

		private FieldTypeId GetBySystemType(Type type)
		{
			// Nullable and plain forms map to the same id; any other type, float and double
			// included, becomes Object.
			if (type == typeof(int?) || type == typeof(int))
			{
				return FieldTypeId.Int32;
			}
			if (type == typeof(DateTime?) || type == typeof(DateTime))
			{
				return FieldTypeId.DateTime;
			}
			if (type == typeof(byte[]))
			{
				return FieldTypeId.Image;
			}
			if (type == typeof(bool?) || type == typeof(bool))
			{
				return FieldTypeId.Boolean;
			}
			if (type == typeof(byte?) || type == typeof(byte))
			{
				return FieldTypeId.Byte;
			}
			if (type == typeof(decimal?) || type == typeof(decimal))
			{
				return FieldTypeId.Decimal;
			}
			if (type == typeof(Guid?) || type == typeof(Guid))
			{
				return FieldTypeId.Guid;
			}
			if (type == typeof(long?) || type == typeof(long))
			{
				return FieldTypeId.Int64;
			}
			if (type == typeof(string))
			{
				return FieldTypeId.String;
			}
			return FieldTypeId.Object;
		}

		/// <summary>
		/// Layout: row 0 holds the buttons, row 1 the header editors if there are any, and the next
		/// row has group boxes in column 0 and tab pages in column 1, or in column 0 if there are
		/// no groups. Group boxes are placed first so explicit boxes exist before other controls
		/// look up their group; each pass follows Order.
		/// </summary>
		private ControlMetadata BuildUiMetadata(ServiceMethodMetadata method, string serviceName, object[] uiAttrs)
		{
			var result = new ServiceFormMetadata
			{
				Label = method.Name,
				Name = method.Name
			};

			// editors holds the controls of the "Header" group in one row with rising column
			// numbers.
			var editors = new PanelMetadata() { Height = 30 };
			var buttons = new PanelMetadata() { Height = 30 };

			var headerColumnOffset = 0;

			// tabsContainer gets the group boxes and tabsControl gets one tab page per
			// multi-selector.
			var tabsContainer = new PanelMetadata();

			var tabsControl = new TabControlMetadata();
			var groups = new Dictionary<string, ControlMetadata>();
			var groupsRows = new Dictionary<string, int>();

			foreach (var uiAttr in (from a in uiAttrs
									let m = (UIAttribute)a
									where m.ControlType == typeof(GroupBoxMetadata)
									orderby m.Order
									select m))
			{
				// The header column offset is threaded through every AddControls call, so header
				// controls keep counting across both passes.
				headerColumnOffset = AddControls(editors, headerColumnOffset, tabsContainer, tabsControl, groups, groupsRows, uiAttr);
			}

			foreach (var uiAttr in (from a in uiAttrs
									let m = (UIAttribute)a
									where m.ControlType != typeof(GroupBoxMetadata)
									orderby m.Order
									select m))
			{
				headerColumnOffset = AddControls(editors, headerColumnOffset, tabsContainer, tabsControl, groups, groupsRows, uiAttr);
			}

			var rowOffset = 0;
			buttons.Row = rowOffset;
			buttons.Height = 40;
			// The button row spans both columns only when both side areas will be shown.
			if (tabsContainer.Children.Any() && tabsControl.Children.Any())
			{
				buttons.ColSpan = 2;
			}
			result.AddChild(buttons);
			// The default button raises the service action for this method; the second button
			// closes the form.
			var button = new ButtonMetadata()
			{
				Width = 200,
				Column = 0,
				Label = "Выполнить",
				IsDefault = true,
			};
			button.AddEvent(new ControlEventMetadata("Click", new List<ActionMetadata>() { new ServiceActionMetadata() { MethodName = method.Name, ServiceName = serviceName } }));
			buttons.AddChild(button);

			button = new ButtonMetadata()
			{
				Width = 150,
				Column = 1,
				Label = "Закрыть"
			};
			button.AddEvent(new ControlEventMetadata("Click", new List<ActionMetadata>() { new CloseFormActionMetadata() }));
			buttons.AddChild(button);

			// An empty panel takes column 2 of the button row.
			buttons.AddChild(new PanelMetadata() { Column = 2 });

			rowOffset++;

			if (editors.Children.Any())
			{
				editors.Row = rowOffset;
				editors.Column = 0;

				if (tabsContainer.Children.Any() && tabsControl.Children.Any())
				{
					editors.ColSpan = 2;
				}

				rowOffset++;

				// Appends an empty label after the last header cell, e.g. two labelled editors
				// make four children, so it gets column 4.
				editors.AddChild(new LabelMetadata() { Label = string.Empty, Column = editors.Children.Count() });
				result.AddChild(editors);
			}

			var columnOffset = 0;

			// If the groups area exists it takes column 0, which moves the tab control to column
			// 1.
			if (tabsContainer.Children.Any())
			{
				tabsContainer.Column = 0;
				tabsContainer.Row = rowOffset;
				columnOffset++;

				result.AddChild(tabsContainer);
			}

			if (tabsControl.Children.Any())
			{
				tabsControl.Column = columnOffset;
				tabsControl.Row = rowOffset;
				result.AddChild(tabsControl);
			}

			// InitLoad is called only after every child has been added.
			result.InitLoad();

			return result;
		}

		/// <summary>
		/// Creates the control from the attribute, applies its Params and routes it:
		/// multi-selectors to their own tab page on the right, the "Header" group to the header
		/// row, everything else into group boxes on the left. Returns the next free header column;
		/// a type that is not ControlMetadata is skipped and the offset is returned unchanged.
		/// </summary>
		private int AddControls(ControlMetadata headerContainer, int headerColumnOffset, ControlMetadata leftContainer, ControlMetadata rightContainer, Dictionary<string, ControlMetadata> groups, Dictionary<string, int> groupsRows, UIAttribute uiAttr)
		{
			if (Activator.CreateInstance(uiAttr.ControlType) is not ControlMetadata control)
			{
				return headerColumnOffset;
			}

			foreach (var pair in uiAttr.Params)
			{
				control.SetParam(pair.Key, pair.Value);
			}

			if (uiAttr.ControlType == typeof(DictionaryMultiSelectorMetadata))
			{
				var tabPage = new TabPageMetadata()
				{
					Label = control.Label
				};

				tabPage.AddChild(control);

				rightContainer.AddChild(tabPage);
			}
			else
			{
				if (uiAttr.Group == "Header")
				{
					// Header controls get a separate label unless they are a period, a label or
					// have no text; e.g. at offset 0 a labelled editor puts its label in column 0
					// and the control in column 1, and 2 is returned.
					if (!control.Is<DateTimePeriodMetadata>() && !control.Is<LabelMetadata>() && !string.IsNullOrEmpty(control.Label))
					{
						var label = new LabelMetadata()
						{
							Label = control.Label,
							Column = headerColumnOffset
						};
						headerContainer.AddChild(label);
						headerColumnOffset++;
					}

					control.Column = headerColumnOffset;
					headerContainer.AddChild(control);
					headerColumnOffset++;
				}
				else
				{
					var defaultGroup = string.Empty;
					// A null group counts as the "" group. The first plain control in an unknown
					// group creates a GroupBox whose row is the current child count of the left
					// area, with a row counter starting at 0.
					if (!groups.TryGetValue(control.Group ?? defaultGroup, out ControlMetadata group))
					{
						if (!control.Is<GroupBoxMetadata>())
						{
							group = new GroupBoxMetadata()
							{
								Label = control.Group ?? defaultGroup,
								Group = control.Group ?? defaultGroup,
								Row = leftContainer.Children.Count()
							};
							leftContainer.AddChild(group);
							groups.Add(group.Group, group);
							groupsRows.Add(group.Group, 0);
						}
					}

					// Periods, check boxes and radio buttons span both columns of the group and
					// get no separate label.
					if (control.Is<DateTimePeriodMetadata>() || control.Is<CheckBoxMetadata>() || control.Is<RadioButtonMetadata>())
					{
						control.ColSpan = 2;
					}
					else
					{
						if (!control.Is<LabelMetadata>())
						{
							if (control.Is<GroupBoxMetadata>())
							{
								// An explicit group box replaces any box already stored under its
								// group name, resets that group's row counter, takes the group
								// name as label if it has none, and becomes the next row of the
								// left area.
								groups[control.Group] = control;
								groupsRows[control.Group] = 0;
								control.Label ??= control.Group;
								control.Row = leftContainer.Children.Count();
								leftContainer.AddChild(control);
							}
							else
							{
								if (group != null && !string.IsNullOrEmpty(control.Label))
								{
									// The label reads the group's row counter before it is
									// incremented below, so label (column 0) and control (column
									// 1) share a row.
									var label = new LabelMetadata()
									{
										Label = control.Label,
										Row = groupsRows[group.Group],
										Column = 0
									};

									control.Column = 1;

									group.AddChild(label);
								}
							}
						}
					}

					// E.g. the third control in a group gets row 2, and the counter moves on to 3.
					if (!control.Is<GroupBoxMetadata>() && group != null)
					{
						control.Row = groupsRows[group.Group];
						group.AddChild(control);
						groupsRows[group.Group]++;
					}
				}
			}
			return headerColumnOffset;
		}

		/// <summary>
		/// Creates a new instance with the parameterless constructor on every call and sets its
		/// metadata, context and manager; returns null for an unknown name or a type that is not a
		/// BaseService.
		/// </summary>
		public override BaseService GetService(string name)
		{
			if (!TryGetServiceMetadata(name, out var metadata))
			{
				return null;
			}

			if (Activator.CreateInstance(metadata.ServiceType) is BaseService service)
			{
				service.MetaData = metadata;
				service.AppContext = AppContext;
				service.Manager = this;
				return service;
			}

			return null;
		}

		public bool ServicesChanged => _servicesChanged;
		public void ClearChanged() => _servicesChanged = false;

		/// <summary>
		/// Returns a list copy, so callers can enumerate while registrations continue.
		/// </summary>
		public override IEnumerable<ServiceMetadata> ActualServices => _services.Values.ToList();

		/// <summary>
		/// For each declared parameter, a null value is first replaced by the default; only if it
		/// is still null and Required is an exception thrown.
		/// </summary>
		private void ValidateContext(MethodContext context)
		{
			if (context.MetaData == null)
			{
				return;
			}

			foreach (var paramAttr in context.MetaData.Params)
			{
				if (context[paramAttr.Name].GetValue() == null)
				{
					if (paramAttr.Default != null)
					{
						context[paramAttr.Name].SetValue(paramAttr.Default);
					}
				}

				if (context[paramAttr.Name].GetValue() == null && paramAttr.Required)
				{
					throw new PrisanixException("Parameter '" + paramAttr.Name + "' is required.");
				}
			}
		}

		/// <summary>
		/// The instance's own metadata is used when its Name or SystemName matches the service
		/// named in the context; otherwise the name goes through the alias lookup, and an unknown
		/// name throws.
		/// </summary>
		private ServiceMetadata ResolveServiceMetadata(BaseService service, MethodContext context)
		{
			var serviceName = context.MetaData?.ServiceName;
			if (service?.MetaData != null)
			{
				if (string.Equals(service.MetaData.Name, serviceName, StringComparison.OrdinalIgnoreCase) ||
					string.Equals(service.MetaData.SystemName, serviceName, StringComparison.OrdinalIgnoreCase))
				{
					return service.MetaData;
				}
			}

			if (!TryGetServiceMetadata(serviceName, out var metadata) || metadata == null)
			{
				throw new PrisanixException("Service '" + serviceName + "' was not found.");
			}

			return metadata;
		}

		/// <summary>
		/// Only fills a missing MethodInfo, matching the method by Name or SystemName
		/// case-insensitively; it throws if no match has a MethodInfo.
		/// </summary>
		private static void EnsureMethodInfo(ServiceMetadata serviceMetadata, MethodContext context)
		{
			if (context.MetaData.MethodInfo != null)
			{
				return;
			}

			var method = serviceMetadata.Methods.FirstOrDefault(x =>
				string.Equals(x.Name, context.MetaData.Name, StringComparison.OrdinalIgnoreCase) ||
				string.Equals(x.SystemName, context.MetaData.Name, StringComparison.OrdinalIgnoreCase));

			if (method?.MethodInfo == null)
			{
				throw new PrisanixException($"Method '{context.MetaData.Name}' was not found in service '{serviceMetadata.Name}'.");
			}

			context.MetaData.MethodInfo = method.MethodInfo;
		}

		public override MethodContext Invoke(BaseService service, MethodContext context, bool async)
		{
			// Returns the same context at once; the background call fills it in later and nothing
			// here observes its exceptions.
			if (async)
			{
				_ = InvokeAsync(service, context);
				return context;
			}

			try
			{
				return InvokeCore(service, context);
			}
			catch (TargetInvocationException ex)
			{
				// MethodInfo.Invoke wraps the method's own exception, so the inner one is logged,
				// yet the wrapper is what gets rethrown.
				AppContext.Log.WriteError(ex.InnerException ?? ex);
				throw;
			}
			catch (Exception ex)
			{
				AppContext.Log.WriteError(ex);
				throw;
			}
		}

		public override Task<MethodContext> InvokeAsync(BaseService service, MethodContext context)
		{
			var serverContext = AppContext as KServerContext;
			// The user is read on the calling thread, set on the pool thread before the call and
			// reset to Guid.Empty in finally so the thread does not keep it for later work.
			var userCode = serverContext?.Users.CurrentUser?.Code ?? Guid.Empty;

			return Task.Run(() =>
			{
				if (serverContext?.Users is ServerUsersManager usersManager)
				{
					usersManager.SetCurrentThreadUser(userCode);
				}

				try
				{
					return InvokeCore(service, context);
				}
				catch (TargetInvocationException ex)
				{
					AppContext.Log.WriteError(ex.InnerException ?? ex);
					throw;
				}
				catch (Exception ex)
				{
					AppContext.Log.WriteError(ex);
					throw;
				}
				finally
				{
					if (serverContext?.Users is ServerUsersManager manager)
					{
						manager.SetCurrentThreadUser(Guid.Empty);
					}
				}
			});
		}

		private MethodContext InvokeCore(BaseService service, MethodContext context)
		{
			// Defaults and required checks run before the null-metadata exit, and that exit raises
			// no events.
			ValidateContext(context);

			if (context.MetaData == null)
			{
				return context;
			}

			AppContext.Events.RaiseEvent(new ServiceEventData("BeforeServiceMethod", context));

			var serviceMetadata = ResolveServiceMetadata(service, context);
			EnsureMethodInfo(serviceMetadata, context);

			// The execution context is swapped and restored in finally, so after a nested call the
			// caller's context is current again even on failure.
			var parentContext = AppContext.ExecutionContext;
			AppContext.SetExecutionContext(context);
			try
			{
				using (DictionaryObjectCache.Enter())
				{
					// Caches only when CacheTime is non-zero and NoCache is unset. A hit copies
					// the cached context into this one; a miss runs the method and stores this
					// context itself with NoCache reset. AfterServiceMethod is raised only when no
					// exception escapes.
					if (context.MetaData.CacheTime != TimeSpan.Zero && !context.NoCache)
					{
						var cacheKey = new ServiceResultCacheKey(context, Priority.Normal);
						if (AppContext.Cache.Get(cacheKey) is MethodContext cachedResult)
						{
							cachedResult.CopyTo(context);
						}
						else
						{
							InvokeMethod(service, context);
							context.NoCache = false;
							AppContext.Cache.Add(cacheKey, context, context.MetaData.CacheTime);
						}
					}
					else
					{
						InvokeMethod(service, context);
					}
				}
			}
			finally
			{
				AppContext.SetExecutionContext(parentContext);
			}

			AppContext.Events.RaiseEvent(new ServiceEventData("AfterServiceMethod", context));

			return context;
		}

		/// <summary>
		/// Any method whose parameters are not all MethodContext types counts as native:
		/// Run(MethodContext c) is not native, while Sum(int a, int b) and a parameterless Ping()
		/// are.
		/// </summary>
		private bool IsNativeMethod(MethodInfo methodInfo)
		{
			if (methodInfo == null)
			{
				return false;
			}

			if (methodInfo.GetParameters().Length > 0)
			{
				if (methodInfo.GetParameters().All(p => p.ParameterType == typeof(MethodContext) || p.ParameterType.IsSubclassOf(typeof(MethodContext))))
				{
					// Context-only methods are not native; they receive the context itself.
					return false;
				}
			}

			return true;
		}

		private void InvokeMethod(BaseService service, MethodContext context)
		{
			var parameters = new List<object>();

			if (IsNativeMethod(context.MetaData.MethodInfo))
			{
				// Native methods get one argument per CLR parameter, taken from the context;
				// context-only methods get the context as their only argument.
				FillNativeParametersFromContext(context, parameters);
			}
			else
			{
				parameters.Add(context);
			}

			var paramsArray = parameters.ToArray();

			var result = context.MetaData.MethodInfo.Invoke(service, paramsArray);
			// Async methods are waited on here, so the caller blocks until they finish.
			result = UnwrapTaskResult(result);

			if (IsNativeMethod(context.MetaData.MethodInfo))
			{
				FillContextResultsFromNativeParameters(context, paramsArray, result);
			}
		}

		/// <summary>
		/// GetResult rethrows a faulted task's exception. Base types are searched for
		/// Task&lt;T&gt;; a plain Task yields null, as does Task&lt;VoidTaskResult&gt;, the runtime
		/// type of a completed async Task method; otherwise Result is read by reflection.
		/// </summary>
		private static object UnwrapTaskResult(object result)
		{
			if (result is not Task task)
			{
				return result;
			}

			task.GetAwaiter().GetResult();

			var taskType = task.GetType();
			while (taskType != null && !(taskType.IsGenericType && taskType.GetGenericTypeDefinition() == typeof(Task<>)))
			{
				taskType = taskType.BaseType;
			}
			if (taskType == null)
			{
				return null;
			}

			if (taskType.GetGenericArguments()[0].FullName == "System.Threading.Tasks.VoidTaskResult")
			{
				return null;
			}

			return taskType.GetProperty("Result")?.GetValue(task);
		}

		private static void FillContextResultsFromNativeParameters(MethodContext context, object[] paramsArray, object result)
		{
			// The return value goes into "Result" if such a parameter was declared.
			var resultParam = context.MetaData.Params.FirstOrDefault(p => p.Name.Equals("Result", StringComparison.OrdinalIgnoreCase));
			if (resultParam != null)
			{
				context[resultParam.Name].SetValue(result);
			}

			var i = 0;
			foreach (var parameterInfo in context.MetaData.MethodInfo.GetParameters())
			{
				if (parameterInfo.IsOut || parameterInfo.ParameterType.IsByRef)
				{
					var ctxParamMetadata = context.MetaData.Params.FirstOrDefault(p => p.Name.Equals(parameterInfo.Name, StringComparison.OrdinalIgnoreCase));
					if (ctxParamMetadata != null)
					{
						if (ctxParamMetadata.Type == FieldTypeId.LinkToDictionary)
						{
							// Invoke writes out and ref values back into paramsArray, so they are
							// read by position; linked objects are stored as their Code.
							context[ctxParamMetadata.Name].SetValue((paramsArray[i] as DictionaryObject)?.Code);
						}
						else if (ctxParamMetadata.Type == FieldTypeId.LinkToDocument || ctxParamMetadata.Type == FieldTypeId.CommonDocument)
						{
							context[ctxParamMetadata.Name].SetValue((paramsArray[i] as DocumentObject)?.Code);
						}
						else
						{
							context[ctxParamMetadata.Name].SetValue(paramsArray[i]);
						}
					}
				}
				i++;
			}
		}

		/// <summary>
		/// Each non-retval parameter is matched to a context parameter by name. A null value passes
		/// Type.Missing to optional parameters, so Invoke uses their default, and null to the rest;
		/// linked objects are converted explicitly, and unmatched parameters get Type.Missing.
		/// </summary>
		private void FillNativeParametersFromContext(MethodContext context, List<object> parameters)
		{
			foreach (var parameterInfo in context.MetaData.MethodInfo.GetParameters())
			{
				if (!parameterInfo.IsRetval)
				{
					var ctxParamMetadata = context.MetaData.Params.FirstOrDefault(p => p.Name.Equals(parameterInfo.Name, StringComparison.OrdinalIgnoreCase));
					if (ctxParamMetadata != null)
					{
						if (context[ctxParamMetadata.Name].GetValue() == null)
						{
							parameters.Add(parameterInfo.IsOptional ? Type.Missing : null);
						}
						else
						{
							if (ctxParamMetadata.Type == FieldTypeId.LinkToDictionary && TypesAreEqual(parameterInfo.ParameterType, typeof(DictionaryObject)))
							{
								parameters.Add((DictionaryObject)context[ctxParamMetadata.Name]);
							}
							else
							{
								if ((ctxParamMetadata.Type == FieldTypeId.LinkToDocument || ctxParamMetadata.Type == FieldTypeId.CommonDocument) && TypesAreEqual(parameterInfo.ParameterType, typeof(DocumentObject)))
								{
									parameters.Add((DocumentObject)context[ctxParamMetadata.Name]);
								}
								else
								{
									parameters.Add(context[ctxParamMetadata.Name].GetValue());
								}
							}
						}
					}
					else
					{
						parameters.Add(Type.Missing);
					}
				}
			}
		}
	}
}
