using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Prisanix.Core;
using Prisanix.Devices;
using Prisanix.Devices.PinPad;
using Prisanix.Devices.Printers;
using Prisanix.Devices.Scales;
using Prisanix.UI;

namespace Prisanix.Devices
{
	public class DeviceManager
	{
		public class DeviceInfo
		{
			public Device Device { get; }

			public DeviceConfig Config { get; }

			public DeviceDriverInfo DriverInfo { get; }

			public object SyncLock { get; } = new object();

			public DeviceInfo(DeviceConfig config, DeviceDriverInfo driverInfo)
			{
				Config = config;
				DriverInfo = driverInfo;

				switch (Config.Type)
				{
					case DeviceType.ReceiptPrinter:
					case DeviceType.FiscalPrinter:
					case DeviceType.CustomerDisplay:
					case DeviceType.Turnstile:
						Device = new PrintableDevice
						{
							Id = Config.Id,
							Type = Config.Type.ToString()
						};
						break;

					case DeviceType.BarCodeScaner:
					case DeviceType.Scale:
					case DeviceType.PinPad:
						Device = new Device
						{
							Id = Config.Id,
							Type = Config.Type.ToString()
						};
						break;
				}
			}
		}

		private readonly List<DeviceDriverInfo> _drivers = new List<DeviceDriverInfo>();

		private readonly List<DeviceInfo> _devices = new List<DeviceInfo>();

		/// <summary>
		/// Пути к папкам с драйверами, которые уже загружены — защищают от перезагрузки
		/// при множественных проходах по WorkFolders.
		/// </summary>
		private readonly HashSet<string> _loadedDriverPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

		/// <summary>
		/// Синхронизация доступа к спискам драйверов/устройств.
		/// </summary>
		private readonly object _driversLock = new object();

		/// <summary>
		/// The built-in scanners are added before any folder is read, so a loaded driver with the
		/// same Identifier is skipped.
		/// </summary>
		private DeviceManager()
		{
			_drivers.Add(new DeviceDriverInfo
			{
				DeviceType = DeviceType.BarCodeScaner,
				Identifier = "ComPortScaner",
				Name = "Сканер для COM порта",
				DriverType = null,
				ConfigForm = null,
			});

			_drivers.Add(new DeviceDriverInfo
			{
				DeviceType = DeviceType.BarCodeScaner,
				Identifier = "UsbScaner",
				Name = "USB или Bluetooth сканер",
				DriverType = null,
				ConfigForm = null,
			});

			var path = Utils.GetCommandLineArgument("Drivers");
			// Without a /Drivers argument, the Drivers folder next to this assembly is used.
			if (path == null)
				path = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty, "Drivers");

			LoadDrivers(path);
		}

		/// <summary>
		/// Built once per process, and loading drivers runs inside that build; an exception here
		/// makes the type unusable.
		/// </summary>
		static DeviceManager()
		{
#if !NETFRAMEWORK
			// The drivers speak code page 866 to their devices; .NET Core has it only through this provider.
			System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
#endif
			Instance = new DeviceManager();
		}

		public static DeviceManager Instance { get; }

		/// <summary>
		/// Copies are returned so callers do not see later changes to the list, but the copying
		/// itself takes no lock.
		/// </summary>
		public IEnumerable<DeviceDriverInfo> Drivers => _drivers.ToArray();

		public IEnumerable<Device> Devices => _devices.Select(d => d.Device).ToArray();

		public IEnumerable<DeviceInfo> DevicesInformation => _devices.ToArray();

		/// <summary>
		/// Adds without the duplicate Identifier check used when loading from a folder, and without
		/// the lock.
		/// </summary>
		public void AddDriverrs(IEnumerable<DeviceDriverInfo> drivers)
		{
			_drivers.AddRange(drivers);
		}

		/// <summary>
		/// Загрузка драйверов из папки. Уже загруженная папка повторно не читается,
		/// драйверы с уже известным Identifier не добавляются.
		/// </summary>
		public void LoadDrivers(string path)
		{
			if (string.IsNullOrWhiteSpace(path))
				return;

			string fullPath;
			try
			{
				fullPath = Path.GetFullPath(path);
			}
			catch (Exception)
			{
				return;
			}

			if (!Directory.Exists(fullPath))
				return;

			lock (_driversLock)
			{
				// Add returns false for a folder already loaded, with case ignored, so each folder
				// is read at most once.
				if (!_loadedDriverPaths.Add(fullPath))
					return;

				LoadDriversFromDirectory(fullPath);
			}
		}

		/// <summary>
		/// Ищет каталог с драйверами по нескольким кандидат-путям — параметр /Drivers,
		/// каталог настроек, каталог приложения, текущий каталог и пути из WorkFolders —
		/// и загружает драйверы из первого найденного. Если каталог не найден, ничего не загружается.
		/// </summary>
		/// <param name="workFolderPaths">Пути из WorkFolders (могут быть относительными).</param>
		/// <param name="baseDirectory">Каталог настроек, служит якорем для относительных путей.</param>
		public void EnsureDrivers(IEnumerable<string> workFolderPaths, string baseDirectory)
		{
			var anchors = new List<string>();
			var commandLine = Utils.GetCommandLineArgument("Drivers");
			if (!string.IsNullOrEmpty(commandLine))
				anchors.Add(commandLine);
			if (!string.IsNullOrEmpty(baseDirectory))
				anchors.Add(baseDirectory);
			// Anchors are tried in order and the first one that finds a folder wins, so /Drivers
			// and the settings folder come first.
			anchors.Add(AppContext.BaseDirectory);
			anchors.Add(Environment.CurrentDirectory);

			if (workFolderPaths != null)
			{
				foreach (var folder in workFolderPaths)
				{
					if (string.IsNullOrWhiteSpace(folder))
						continue;

					if (Path.IsPathRooted(folder))
					{
						anchors.Add(folder);
					}
					else
					{
						// A relative path is tried both against the settings folder and as it
						// stands, against the current folder.
						if (!string.IsNullOrEmpty(baseDirectory))
						{
							try
							{
								anchors.Add(Path.GetFullPath(Path.Combine(baseDirectory, folder)));
							}
							catch (Exception)
							{
								// Игнорируем некорректные пути.
							}
						}
						anchors.Add(folder);
					}
				}
			}

			var driversPath = ResolveDriversDirectory(anchors);
			if (!string.IsNullOrEmpty(driversPath))
				LoadDrivers(driversPath);
		}

		/// <summary>
		/// Ищет каталог с драйверами, начиная с якорей переданных путей:
		/// для файлов берётся родительская папка, далее вверх по цепочке проверяются
		/// вложенная папка «Drivers», сама папка с именем «Drivers» и папка «Base\Drivers».
		/// </summary>
		public static string ResolveDriversDirectory(IEnumerable<string> anchors)
		{
			if (anchors == null)
				return null;

			foreach (var anchor in anchors)
			{
				var candidate = FindDriversNear(anchor);
				if (!string.IsNullOrEmpty(candidate))
					return candidate;
			}

			return null;
		}

		private static string FindDriversNear(string anchor)
		{
			if (string.IsNullOrWhiteSpace(anchor))
				return null;

			string fullPath;
			try
			{
				fullPath = Path.GetFullPath(anchor);
			}
			catch (Exception)
			{
				return null;
			}

			// Якорь может указывать на файл — берём его каталог; для папки используем её саму.
			if (File.Exists(fullPath))
				fullPath = Path.GetDirectoryName(fullPath);

			if (string.IsNullOrEmpty(fullPath) || !Directory.Exists(fullPath))
				return null;

			// Поднимаемся вверх, пытаясь найти каталог с драйверами в текущем
			// и вышестоящих каталогах.
			var directory = new DirectoryInfo(fullPath);
			// Climbs at most 12 levels, or stops at the root, so a deep or unusual tree cannot
			// make it walk without end.
			for (var level = 0; directory != null && level < 12; level++, directory = directory.Parent)
			{
				var candidate = Path.Combine(directory.FullName, "Drivers");
				if (IsDriversFolder(candidate))
					return Path.GetFullPath(candidate);

				// Covers an anchor that is itself a Drivers folder.
				if (string.Equals(directory.Name, "Drivers", StringComparison.OrdinalIgnoreCase) &&
				    IsDriversFolder(directory.FullName))
				{
					return directory.FullName;
				}

				var baseCandidate = Path.Combine(directory.FullName, "Base", "Drivers");
				if (IsDriversFolder(baseCandidate))
					return Path.GetFullPath(baseCandidate);
			}

			return null;
		}

		private static bool IsDriversFolder(string path)
		{
			try
			{
				if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
					return false;

				// Признак каталога с драйверами: есть форма конфигурации и dll, отличная от основных сборок.
				var hasForms = Directory.EnumerateFiles(path, "*.form").Any();
				// The main assemblies do not count, so a folder holding only them is not taken for
				// a drivers folder.
				var hasDrivers = Directory.EnumerateFiles(path, "*.dll").Any(file =>
				{
					var name = Path.GetFileName(file);
					return !string.Equals(name, "Prisanix.dll", StringComparison.OrdinalIgnoreCase) &&
					       !string.Equals(name, "CellReport.dll", StringComparison.OrdinalIgnoreCase);
				});

				return hasForms && hasDrivers;
			}
			catch (Exception)
			{
				return false;
			}
		}

		private void LoadDriversFromDirectory(string path)
		{
			var forms = new List<DeviceConfigFormMetadata>();
			// A form file that fails to load is logged and skipped, so one bad form does not stop
			// the drivers from loading.
			foreach (var file in Directory.GetFiles(path, "*.form"))
			{
				try
				{
					forms.AddRange(ParametrizedObject.Load<DeviceConfigFormMetadata>(file));
				}
				catch (Exception e)
				{
					KApp.Context?.Log?.WriteError(e);
				}
			}
			foreach (var type in Utils.GetTypesByAttributesFromFolder(path, typeof(DeviceDriverAttribute), false, true))
			{
				var attr = (DeviceDriverAttribute)type.Attribute;

				// Drivers with no Identifier are skipped, and when an Identifier repeats, the
				// first one seen wins.
				if (!string.IsNullOrEmpty(attr.Identifier) &&
				    !_drivers.Any(d => string.Equals(d.Identifier, attr.Identifier, StringComparison.OrdinalIgnoreCase)))
				{
					_drivers.Add(new DeviceDriverInfo
					{
						DeviceType = attr.Type,
						Identifier = attr.Identifier,
						Name = attr.Name,
						DriverType = type.Type,
						ConfigForm = forms.FirstOrDefault(f => f.Name == attr.ConfigFormName),
						IsObsolete = attr.IsObsolete,
					});
				}
			}
		}

		public void AddDevices(IEnumerable<DeviceConfig> deviceConfigs)
		{
			foreach (var deviceConfig in deviceConfigs)
			{
				// Matched by an exact, case-sensitive Id; with no match DriverInfo is null and the
				// device is never used.
				_devices.Add(new DeviceInfo(deviceConfig, _drivers.FirstOrDefault(d => d.Identifier == deviceConfig.Id)));
			}
		}

		/// <summary>
		/// Печать документов
		/// </summary>
		/// <param name="context"></param>
		/// <param name="onError"></param>
		/// <returns>true если печать успешна, false если процесс прерван пользователем</returns>
		public bool ProcessPrintableDocuments(DevicesContext context, Func<Exception, ExceptionAction> onError)
		{
			var success = true;
			if (context.Documents.Any())
			{
				var documents = context.Documents.OfType<PrintableDocument>().ToArray();
				// Retry moves i back so the same document is printed again; Ignore, or no handler,
				// moves on to the next.
				for (var i = 0; i < documents.Length; i++)
				{
					var document = documents[i];
					try
					{
						PrintDocument(document);
					}
					catch (Exception e)
					{
						KApp.Context.Log.WriteError(e);
						// With a null handler, the switch gets null, matches no case, and printing
						// continues.
						switch (onError?.Invoke(e))
						{
							case ExceptionAction.Retry:
								i--;
								break;

							case ExceptionAction.Cancel:
								return false;
						}
					}
				}
			}

			return success;
		}

		public decimal TryGetWeight(string message, decimal price, Func<Exception, ExceptionAction> onError)
		{
			// Retries until it succeeds or is cancelled; Ignore and a null handler give 0 instead
			// of retrying.
			while (true)
			{
				try
				{
					return GetWeight(message, price);
				}
				catch (Exception e)
				{
					KApp.Context.Log.WriteError(e);
					switch (onError?.Invoke(e))
					{
						case ExceptionAction.Cancel:
						case ExceptionAction.Ignore:
						case null:
							// Cancel gives 0, the same as having no scale.
							return 0;
					}
				}
			}
		}

		public OperationResult TryProcessPinPad(PinPadOperation operation, decimal amount, string rrn, Func<Exception, ExceptionAction> onError)
		{
			while (true)
			{
				try
				{
					return ProcessPinPad(operation, amount, rrn);
				}
				catch (Exception e)
				{
					KApp.Context.Log.WriteError(e);
					switch (onError?.Invoke(e))
					{
						// A null handler aborts the operation.
						case null:
						case ExceptionAction.Abort:
						case ExceptionAction.Cancel:
							return OperationResult.Abort;

						case ExceptionAction.Ignore:
							return OperationResult.Ignore;
					}
				}
			}
		}

		public void PrintDocument(PrintableDocument document)
		{
			//Печатаем документы
			foreach (var info in _devices.Where(d => d.DriverInfo?.DriverType != null && d.DriverInfo.DriverType.IsSubclassOf(typeof(PrinterDevice))))
			{
				lock (info.SyncLock)
				{
					// A new driver instance is made for each call and disposed in finally; the
					// per-device lock keeps calls to one device in turn.
					var printer = Activator.CreateInstance(info.DriverInfo.DriverType, info.Config) as PrinterDevice;
					try
					{
						printer?.ProcessDocument(document);
					}
					catch (Exception e)
					{
						throw new DeviceException(info.DriverInfo, e.Message, e);
					}
					finally
					{
						printer?.Dispose();
					}
				}
			}
		}

		public decimal GetWeight(string message, decimal price)
		{
			// Only the first scale that can be created is asked for a weight; 0 means there is
			// none.
			foreach (var info in _devices.Where(d => d.DriverInfo?.DriverType != null && d.DriverInfo.DriverType.IsSubclassOf(typeof(ScaleDevice))))
			{
				lock (info.SyncLock)
				{
					var scales = Activator.CreateInstance(info.DriverInfo.DriverType, info.Config) as ScaleDevice;
					if (scales == null)
						continue;
					try
					{
						return scales.GetWeight(message, price);
					}
					catch (Exception e)
					{
						throw new DeviceException(info.DriverInfo, e.Message, e);
					}
					finally
					{
						scales?.Dispose();
					}
				}
			}

			return 0;
		}

		public OperationResult ProcessPinPad(PinPadOperation operation, decimal amount, string rrn)
		{
			// Only the first pin pad is used; null is returned when none is configured.
			foreach (var info in _devices.Where(d => d.DriverInfo?.DriverType != null && d.DriverInfo.DriverType.IsSubclassOf(typeof(PinPadDevice))))
			{
				lock (info.SyncLock)
				{
					var pinPad = Activator.CreateInstance(info.DriverInfo.DriverType, info.Config) as PinPadDevice;
					if (pinPad == null)
						continue;
					try
					{
						switch (operation)
						{
							case PinPadOperation.Pay:
								return pinPad.Pay(amount);
							case PinPadOperation.Refund:
								return pinPad.Refund(amount, rrn);
							case PinPadOperation.CommitTransaction:
								return pinPad.CommitTransaction(amount, rrn);
							case PinPadOperation.CancelTransaction:
								return pinPad.CancelTransaction(amount, rrn);
							case PinPadOperation.CloseDay:
								return pinPad.CloseDay();
							default:
								// This exception is also wrapped into a DeviceException by the
								// catch below.
								throw new PrisanixException("Unknown PinPadOperation" + operation);
						}
					}
					catch (Exception e)
					{
						throw new DeviceException(info.DriverInfo, e.Message, e);
					}
					finally
					{
						pinPad?.Dispose();
					}
				}
			}

			return null;
		}
	}
}
