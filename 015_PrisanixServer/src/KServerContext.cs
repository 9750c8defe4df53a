/*
 * Builds the server-side application context in one of two ways. The first way starts from a
 * connection string and work folders and assembles the final folder list, per-thread database
 * accessors, modules, metadata, configurator and managers. The second way clones an existing
 * context: it shares that context's folders, accessors and configurator, rebinds resources,
 * modules, metadata and localization through Clone(this), and creates its own log, lock, services
 * and other managers. Both constructors end the same way: they start the file watchers, rethrow a
 * stored module conflict unless told to skip it, and apply the license. Data and DataSecond
 * resolve per calling thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Prisanix.Core;
using Prisanix.Database;
using Prisanix.Events;
using Prisanix.Localization;
using Prisanix.Log;
using Prisanix.Metadata;
using Prisanix.Modules;
using Prisanix.Resources;
using Prisanix.Server.CodeGenerator;
using Prisanix.Server.Database;
using Prisanix.Server.Events;
using Prisanix.Server.Licensing;
using Prisanix.Server.Log;
using Prisanix.Server.Modules;
using Prisanix.Server.Resources;
using Prisanix.Server.Services;
using Prisanix.Server.Users;
using Prisanix.Services;
using Prisanix.Users;

namespace Prisanix.Server
{
    /// <summary>
    /// Серверный  контекст приложения.
    /// </summary>
    public sealed class KServerContext : KAppContext
    {
        private readonly ServerServiceManager _serviceManager;
        /// <summary>
        /// Creates one ServerDatabaseAccessor per thread on first access. A cloned context is given
        /// this same ThreadLocal, so a thread uses one accessor across the source context and its
        /// clones.
        /// </summary>
        private readonly ThreadLocal<ServerDatabaseAccessor> _threadDataAccessor;
        /// <summary>
        /// Same per-thread scheme for the second accessor, built from the main connection string
        /// together with the log connection string derived from it.
        /// </summary>
        private readonly ThreadLocal<ServerDatabaseAccessor> _threadDataAccessorSecond;
        private readonly ServerConfigurator _configurator;
        private readonly ServerNumerator _numerator;
        private readonly ServerLock _lock;
        private readonly IAppMetadata _appMetadata;
        private readonly ServerRepository _repository;
        private readonly ServerModulesManager _modules;
        /// <summary>
        /// A module conflict caught while the context is built. It is stored so the rest of the
        /// context can be set up first and rethrown at the end, and clones inherit it.
        /// </summary>
        private readonly PrisanixModulesException _modulesException;
        private readonly ServerEventManager _eventManager;
        private readonly ServerLog _log;
        private readonly ServerResourceManager _resources;
        private readonly ServerUsersManager _users;
        /// <summary>
        /// Stays null unless InitFileWatcher meets all of its conditions.
        /// </summary>
        private FileSystemWatcher[] _fileWatchers;

        /// <summary>
        /// Контекст создан из хоста.
        /// </summary>
        public static bool IsHostProcess { get; set; }

        /// <summary>
        /// Конструктор клонирования.
        /// </summary>
        /// <param name="context">Контекст - источник данных для клонирования.</param>
        /// <param name="name">Имя контекста.</param>
        /// <param name="skipModulesException">Пропустить ошибку конфликта модулей для возможности загрузить метаданные 
        /// для использования модулем разрешения конфликтов.</param>
        public KServerContext(KServerContext context, string name, bool skipModulesException = false)
        {
            Name = name;
            InitialWorkFolders = context.InitialWorkFolders;
            WorkFolders = context.WorkFolders;
            CodeGenerator = context.CodeGenerator;
            // Resources, modules, metadata and localization go through Clone(this) against the new
            // context. Folders, code generator, accessors and configurator are assigned by
            // reference and are shared with the source.
            _resources = context._resources.Clone(this);
            _threadDataAccessor = context._threadDataAccessor;
            _threadDataAccessorSecond = context._threadDataAccessorSecond;
            // The log, numerator, lock, services, repository, events and users are built new for
            // this context instead of being taken from the source.
            _log = new ServerLog(this);
            _modules = context._modules.Clone(this);
            _modulesException = context._modulesException;
            _numerator = new ServerNumerator(this);
            _lock = new ServerLock(this);
            _appMetadata = context.Metadata.Clone(this);
            _configurator = context._configurator;
            _serviceManager = new ServerServiceManager(this, false);
            _repository = new ServerRepository(this);
            _eventManager = new ServerEventManager(this);
            _users = new ServerUsersManager(this);
            ConnectionInfo = context.ConnectionInfo;
            Localization = context.Localization.Clone(this);
            InitFileWatcher();
            
            // Every field is set before this check. When skipModulesException is true, the
            // half-conflicted context can still be used to load metadata.
            if (_modulesException != null && !skipModulesException)
            {
                throw _modulesException;
            }

            // Runs only when no conflict is thrown, so a context that throws here never reaches
            // licensing.
            ServerLicense.Apply(this);
        }

        /// <summary>
        /// Конструктор.
        /// </summary>
        /// <param name="connStr">Строка соединения.</param>
        /// <param name="name">Имя контекста.</param>
        /// <param name="skipModulesException">Пропустить ошибку конфликта модулей для возможности загрузить метаданные 
        /// для использования модулем разрешения конфликтов.</param>
        public KServerContext(string connStr, WorkFolder[] workFolders, string name, bool skipModulesException = false)
        {
            InitialWorkFolders = workFolders;
            // The log connection string is derived up front so that both ThreadLocal factories
            // below can capture it.
            var connStrSecond = ServerDatabaseAccessor.GetLogConnString(connStr);
            CodeGenerator = new CodeGenerator.CodeGenerator();
            Name = name;
            List<string> services = new List<string>();
            if (workFolders != null)
            {
                // Only folders with Use set count, and each must exist on disk or construction
                // stops with a localized error. Folders marked AfterModules are held back here so
                // they can be appended after the module paths.
                foreach (var item in workFolders.Where(f => f.Use))
                {
                    string path = item.Path.GetFullPath();
                    if ((path != null) && !Directory.Exists(path))
                    {
                        throw new PrisanixException(LocalizationManager.GetDefaultLocalString("#DatabaseConfig/ConfigFolderError").Format(path));
                    }

                    if (!item.AfterModules)
                    {
                        services.Add(path);
                    }
                }
            }

            // The final order is user folders not marked AfterModules, then module paths, then
            // AfterModules folders. Union keeps the first occurrence of a duplicate: user folder
            // A, module path B and after-folder C give [A, B, C], and a module path equal to A
            // stays once at the front.
            WorkFolders = services.ToArray();
            var serverName = ServerDatabaseAccessor.GetServerName(connStr);
            var dataBaseName = ServerDatabaseAccessor.GetDataBaseName(connStr);
            _resources = new ServerResourceManager(this);

            // The lambdas run on the first Data or DataSecond access from each thread, so no
            // accessor is created here.
            _threadDataAccessor = new ThreadLocal<ServerDatabaseAccessor>(() => ServerDatabaseAccessor.CreateAccessor(connStr));
            _threadDataAccessorSecond = new ThreadLocal<ServerDatabaseAccessor>(() => ServerDatabaseAccessor.CreateLogAccessor(connStr, connStrSecond));
            _log = new ServerLog(this);

            _modules = new ServerModulesManager(this);
            // Only PrisanixModulesException is caught and stored so the constructor can finish.
            // Any other exception propagates at once.
            try
            {
                _modules.CheckOrExtractModules();
            }
            catch (PrisanixModulesException ex)
            {
                _modulesException = ex;
            }

            // Module paths are still read after a stored conflict. A null result adds nothing.
            var modulesPaths = _modules.GetModulesPaths();
            if (modulesPaths != null)
            {
                WorkFolders = WorkFolders.Union(modulesPaths).ToArray();
            }

            if (workFolders != null)
            {
                WorkFolders = WorkFolders.Union(
                    workFolders.Where(f => (f.Use) && (f.AfterModules)).Select(f => f.Path.GetFullPath())).ToArray();
            }

            _numerator = new ServerNumerator(this);
            _lock = new ServerLock(this);

            // Metadata is built only after WorkFolders and the modules are settled.
            _appMetadata = new AppMetadata(Name);
            ((AppMetadata)_appMetadata).FillFromContext(this);
            // The configurator takes both connection strings and the metadata, so it has to come
            // after the metadata.
            _configurator = ServerDatabaseAccessor.CreateConfigurator(connStr, connStrSecond, _appMetadata);

            _serviceManager = new ServerServiceManager(this, false);
            _repository = new ServerRepository(this);
            _eventManager = new ServerEventManager(this);
            _users = new ServerUsersManager(this);

            // Reading Data here creates the calling thread's accessor. For SQLite the connection
            // text leaves out the server name, and for other providers it includes it.
            if (Data.Name == "SQLite")
            {
                ConnectionInfo = $"{LocalizationManager.GetDefaultLocalString("#Database")}: '{dataBaseName}' {LocalizationManager.GetDefaultLocalString("#DatabaseConfig/ConfigFolders")}: '{string.Join(";", WorkFolders)}'";
            }
            else
            {
                ConnectionInfo = $"{LocalizationManager.GetDefaultLocalString("#DatabaseConfig/Server")}: '{serverName}' {LocalizationManager.GetDefaultLocalString("#Database")}: '{dataBaseName}' {LocalizationManager.GetDefaultLocalString("#DatabaseConfig/ConfigFolders")}: '{string.Join(";", WorkFolders)}'";
            }

            // Fails only when there is at least one folder and every folder has no files at any
            // depth, so an empty folder list passes. With folders [A, B], where A is empty and B
            // holds one file, the check passes.
            if (WorkFolders.Any() && WorkFolders.All(f => !Directory.GetFiles(f, "*.*", SearchOption.AllDirectories).Any()))
            {
                throw new PrisanixException(LocalizationManager.GetDefaultLocalString("#DatabaseConfig/ConfigFolderEmptyError"));   
            }
            
            Localization = new LocalizationManager(this);
            InitFileWatcher();
            
            if (_modulesException != null && !skipModulesException)
            {
                throw _modulesException;
            }

            ServerLicense.Apply(this);
        }

        /// <summary>
        /// Watchers start only when there are folders, the context is not the configurator's own
        /// context and Utils.IsDevelop is true. In every other case _fileWatchers stays null.
        /// </summary>
        private void InitFileWatcher()
        {
            if (WorkFolders.Any() && Name != ServerConfigurator.ConfiguratorContextName && Utils.IsDevelop)
            {
                _fileWatchers = WorkFolders.Select(w =>
                {
                    FileSystemWatcher watcher = new FileSystemWatcher(w)
                    {
                        IncludeSubdirectories = true,
                        NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite | NotifyFilters.LastAccess,
                    };
                    watcher.Created += OnFileWatcherEvent;
                    watcher.Changed += OnFileWatcherEvent;
                    watcher.Deleted += OnFileWatcherEvent;
                    // Handlers are attached before raising is enabled, so no early event is
                    // missed.
                    watcher.EnableRaisingEvents = true;
                    return watcher;
                }).ToArray();
            }
        }

        /// <summary>
        /// Runs on the watcher's thread. A created, changed or deleted file whose extension is
        /// .form in any letter case reloads the forms, and every other file is ignored.
        /// </summary>
        private void OnFileWatcherEvent(object sender, FileSystemEventArgs fileSystemEventArgs)
        {
            if (Path.GetExtension(fileSystemEventArgs.Name)?.ToLower() == ".form")
            {
                _appMetadata.ReloadForms(this);
            }
        }

        /// <summary>
        /// Начальные (пользовательские) рабочие каталоги.
        /// </summary>
        public WorkFolder[] InitialWorkFolders { get; }

        /// <summary>
        /// Рабочие каталоги.
        /// </summary>
        public string[] WorkFolders { get; }

        /// <summary>
        /// Метаданные.
        /// </summary>
        public override IAppMetadata Metadata => _appMetadata;

        /// <summary>
        /// Сервисы.
        /// </summary>
        public override ServiceManager Services => _serviceManager;

        /// <summary>
        /// Доступ к данным.
        /// </summary>
        public override DatabaseAccessor Data => _threadDataAccessor.Value;

        /// <summary>
        /// Второй доступ к данным.
        /// </summary>
        public override DatabaseAccessor DataSecond => _threadDataAccessorSecond.Value;
        
        /// <summary>
        /// Конфигуратор.
        /// </summary>
        public override Configurator Configurator => _configurator;

        /// <summary>
        /// Нумератор.
        /// </summary>
        public override Numerator Numerator => _numerator;

        /// <summary>
        /// Управление блокировками.
        /// </summary>
        public override Lock Lock => _lock;

        /// <summary>
        /// Репозиторий (доступ к файлам конфигурации).
        /// </summary>
        public override Repository Repository => _repository;

        /// <summary>
        /// Менеджер модулей.
        /// </summary>
        public override ModulesManager Modules => _modules;

        /// <summary>
        /// Менеджер событий.
        /// </summary>
        public override EventManager Events => _eventManager;

        /// <summary>
        /// Журнал событий.
        /// </summary>
        public override Prisanix.Log.Log Log => _log;
        
        /// <summary>
        /// Менеджер ресурсов.
        /// </summary>
        public override ResourceManager Resources => _resources;

        /// <summary>
        /// Менеджер пользователей.
        /// </summary>
        public override UsersManager Users => _users;

        /// <summary>
        /// Текущие дата и время.
        /// </summary>
        public override DateTime NowDateTime
        {
            // In the host process the local machine clock is used. Everywhere else the time comes
            // from the current thread's database accessor and is converted to local time when it
            // is UTC.
            get
            {
                var dt = DateTime.Now;
                if (!IsHostProcess)
                {
                    var serverTime = ((ServerDatabaseAccessor)Data).GetServerDateTime();
                    dt = serverTime.Kind == DateTimeKind.Utc ? serverTime.ToLocalTime() : serverTime;
                }

                // SqlDateTime rounds to its 1/300-second steps, so a time ending in .0042 s comes
                // back ending in .003 s. It throws for dates outside its 1753–9999 range.
                return new System.Data.SqlTypes.SqlDateTime(dt).Value;
            }
        }

        /// <summary>
        /// Генератор кода.
        /// </summary>
        public CodeGenerator.CodeGenerator CodeGenerator { get; }
        
        /// <summary>
        /// Является ли контекст серверным.
        /// </summary>
        public override bool IsServerContext => true;

        /// <summary>
        /// Проверить версии контекста.
        /// </summary>
        /// <param name="versions">Проверяемые версии.</param>
        /// <returns>Флаг успешности проверки.</returns>
        public override bool CheckVersion(string[] versions)
        {
            // The expected list has exactly one entry, the full name of the assembly that defines
            // KAppContext. The check passes only when versions has one element and that element
            // equals the name ignoring case; ["a", "b"] fails on length alone.
            var serverVersions = new[] { typeof(KAppContext).Assembly.FullName };
            if (versions.Length != serverVersions.Length)
            {
                return false;
            }

            return !versions.Where((t, i) => !t.Equals(serverVersions[i], StringComparison.InvariantCultureIgnoreCase))
                .Any();
        }
        
        /// <inheritdoc />
        public override void Dispose()
        {
            // Disposes the watchers only when they were created, then the event manager.
            if (_fileWatchers != null)
            {
                foreach (var fileWatcher in _fileWatchers)
                {
                    fileWatcher.Dispose();
                }
            }
            
            _eventManager?.Dispose();
        }
    }
}
