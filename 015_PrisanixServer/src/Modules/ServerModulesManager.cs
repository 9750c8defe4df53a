/*
 * Keeps an in-memory list of the modules stored in the aux_modules table and writes each module's
 * stored zip archive to that module's path on disk. The constructor loads the list once.
 * InstallModule and UnInstallModule change the table inside a transaction and reload the list
 * after commit. CheckOrExtractModules reads every module's archive data, then hands each archive
 * to ModuleArchiveService in parallel and gathers the failures into one exception. Clone builds a
 * manager on another context that shares the archive service and copies this manager's list.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Prisanix.Core;
using Prisanix.Database;
using Prisanix.Modules;
using Prisanix.Server.Modules;
using NLog;

namespace Prisanix.Server.Modules
{
    public class ServerModulesManager : ModulesManager
	{
		private KServerContext _context;
		private readonly ModuleArchiveService _archiveService;
		/// <summary>
		/// A new array is built on each read, so callers cannot change the internal list through
		/// it.
		/// </summary>
		public override Module[] InstalledModules
		{
			get 
			{
				return _modules.ToArray();
			}
		}
		public ServerModulesManager(KServerContext context) : this(context, new ModuleArchiveService())
		{
		}

		List<Module> _modules = [];
		internal ServerModulesManager(KServerContext context, ModuleArchiveService archiveService)
		{
			_context = context ?? throw new ArgumentNullException(nameof(context));
			_archiveService = archiveService ?? throw new ArgumentNullException(nameof(archiveService));

			UpdateModulesList();
		}

		public ServerModulesManager Clone(KServerContext context)
		{
			if (context == null)
			{
				throw new ArgumentNullException(nameof(context));
			}

			// The constructor first loads the list from the new context's database. The
			// initializer then replaces that list with copies of this manager's modules, so the
			// clone holds this manager's modules.
			return new ServerModulesManager(context, _archiveService)
			{
				_modules = _modules.Select(CloneModule).ToList()
			};
		}

		private static Module CloneModule(Module module)
		{
			return new Module(module.Id, module.Name, module.Description, module.Version, module.InstallId);
		}

		private void UpdateModulesList()
		{
			try
			{
				// The list is built in a local and assigned only at the end. When the connection
				// check fails, the list becomes empty. Any exception is logged and also leaves an
				// empty list, so database errors never escape the constructor.
				List<Module> list = [];
				if (_context.Data.CheckConnect() == ConnectionError.None)
				{
					var rowList = _context.Data.ExecuteToList("SELECT * FROM aux_modules");
					foreach (var dr in rowList)
					{
						Module module = new Module(
							DataConverter.ToGuid(dr["id"]),
							DataConverter.ToString(dr["name"]),
							DataConverter.ToString(dr["description"]),
							DataConverter.ToString(dr["version"]),
							DataConverter.ToGuid(dr["installId"]));
						list.Add(module);
					}
				}

				_modules = list;
			}
			catch (Exception ex)
			{
				ErrorLog.Error(ex);
				_modules = [];
			}
		}

		private static readonly Logger ErrorLog = LogManager.GetLogger("Error");

		private byte[] GetModuleData(Guid id)
		{
			return (byte[])_context.Data.ExecuteScalar("SELECT Data FROM aux_modules WHERE Id=@Id", id);
		}

		public void CheckOrExtractModules()
		{
			if (_modules.Count == 0)
			{
				return;
			}

			// Every archive is queried here, on the calling thread, before the parallel loop
			// starts. Only the extraction itself runs concurrently.
			List<(Module Module, byte[] Data)> workItems = _modules
				.Select(module => (module, GetModuleData(module.Id)))
				.ToList();

			// Items are added from several parallel iterations, so a concurrent collection is
			// used.
			ConcurrentQueue<string> errors = new ConcurrentQueue<string>();

			Parallel.ForEach(workItems, workItem =>
			{
				try
				{
					if (workItem.Data == null || workItem.Data.Length == 0)
					{
						throw new PrisanixException("Module archive data is missing.");
					}

					_archiveService.EnsureExtracted(workItem.Data, workItem.Module.GetPath());
				}
				catch (Exception ex)
				{
					ErrorLog.Error(ex);
					_context.Log.WriteError(ex);
					// An exception with exactly this message is logged but kept out of the error
					// list, so it never makes the method throw.
					if (string.Equals(ex.Message, "Cannot find central directory", StringComparison.Ordinal))
					{
						//Module is corrupted. Do nothing
						return;
					}
					errors.Enqueue(workItem.Module.Name + " | " + ex.Message);
				}
			});

			// The method throws only after every module has been tried. The exception holds one
			// "name | message" line per failed module.
			if (!errors.IsEmpty)
			{
				throw new PrisanixModulesException(string.Join(Environment.NewLine, errors));
			}
		}

		public string[] GetModulesPaths()
		{
			try
			{
				// Null is returned both when there are no modules and when building a path throws,
				// never an empty array.
				if (_modules.Count == 0)
				{
					return null;
				}
				return _modules.Select(m => m.GetPath()).ToArray();
			}
			catch (Exception ex)
			{
				ErrorLog.Error(ex);
				_context.Log.WriteError(ex);
				return null;
			}
		}

		public override void InstallModule(Module module, byte[] data)
		{
			if (module == null)
			{
				throw new ArgumentNullException(nameof(module));
			}

			if (data == null)
			{
				throw new ArgumentNullException(nameof(data));
			}

			_context.Data.BeginTransaction();
			try
			{
				// The delete and the insert run in one transaction, so an existing module with the
				// same Id is replaced.
				_context.Data.Execute("DELETE FROM aux_modules WHERE Id=@Id", module.Id);
				_context.Data.Execute("INSERT INTO aux_modules (Id, Name, Description, Version, Data, InstallId) VALUES (@Id, @Name, @Description, @Version, @Data, @InstallId)",
					module.Id, module.Name, module.Description, module.Version, data, module.InstallId);
				_context.Data.CommitTransaction();
				// UpdateModulesList catches its own exceptions, so a failed reload after commit
				// never reaches the rollback below.
				UpdateModulesList();
			}
			catch (Exception ex)
			{
				_context.Data.RollbackTransaction();
				ErrorLog.Error(ex);
				_context.Log.WriteError(ex);
				throw;
			}
		}

		public override void UnInstallModule(Guid id)
		{
			_context.Data.BeginTransaction();
			try
			{
				_context.Data.Execute("DELETE FROM aux_modules WHERE Id=@Id", id);
				_context.Data.CommitTransaction();
				UpdateModulesList();
			}
			catch (Exception ex)
			{
				_context.Data.RollbackTransaction();
				ErrorLog.Error(ex);
				_context.Log.WriteError(ex);
				throw;
			}
		}
	}
}
