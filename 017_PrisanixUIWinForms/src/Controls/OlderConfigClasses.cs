/*
 * Configuration objects for server and client connections and for per-user UI settings, where each
 * property reads and writes a named parameter on the ParametrizedObject base instead of a field.
 * ServerConfig fills defaults in OnLoad and derives work folders either from a separated Configs
 * string or from child objects. It also turns its stored fields into a connection string,
 * decrypting the password on the way. LocalUserParameter is a lazily built, process-wide instance
 * read from and saved to an XML settings file under the user's application data folder. Its load
 * and save failures are absorbed, so Instance never returns null.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Prisanix.Core;
using Prisanix.Devices;

namespace Prisanix.UI.WinForms.Controls
{
    /// <summary>
    /// Common base for server and client configs; Devices lists the DeviceConfig children attached
    /// to it.
    /// </summary>
    [Serializable]
    public class BaseConfig : ParametrizedObject
    {
        public string Name
        {
            get { return GetParameter<string>("Name"); }
            set { SetParameter(value, "Name"); }
        }

        public IEnumerable<DeviceConfig> Devices
        {
            get { return GetChildren<DeviceConfig>(); }
        }
    }

    /// <summary>
    /// One folder entry, either held as a child object of a ServerConfig or built on the fly by
    /// GetWorkFolders from the Configs string.
    /// </summary>
    [Serializable]
    public class WorkFolder : ParametrizedObject
    {
        public string Path
        {
            get { return GetParameter<string>("Path"); }
            set { SetParameter(value, "Path"); }
        }

        public bool Use
        {
            get { return GetParameter<bool>("Use"); }
            set { SetParameter(value, "Use"); }
        }

        public bool AfterModules
        {
            get { return GetParameter<bool>("AfterModules"); }
            set { SetParameter(value, "AfterModules"); }
        }
    }

    [Serializable, ParametrizedAlias("Config")]
    public class ServerConfig : BaseConfig
    {
        /// <summary>
        /// Defaults are filled only for parameters missing from the loaded data, before base
        /// loading runs: UseLogDatabase becomes true, and Configs is copied from the FileName
        /// parameter's string form, so data that has only FileName still yields work folders.
        /// </summary>
        protected override void OnLoad()
        {
            if (!HaveParam("UseLogDatabase"))
            {
                UseLogDatabase = true;
            }
            if (!HaveParam("Configs"))
            {
                Configs = GetParamAsString("FileName");
            }
            base.OnLoad();
        }

        public string Configs
        {
            get { return GetParameter<string>("Configs"); }
            set { SetParameter(value, "Configs"); }
        }

        public IEnumerable<WorkFolder> WorkFolders
        {
            get { return GetChildren<WorkFolder>(); }
        }

        /// <summary>
        /// Uses the Configs string when that parameter exists, otherwise the child WorkFolder
        /// objects. Entries split on ';' or ',' with empty pieces dropped, and a leading '-' marks
        /// an unused folder and is stripped from the path: "a;-b," gives a in use and b not in use.
        /// Folders built this way are new objects that are not added as children, so editing them
        /// leaves Configs unchanged.
        /// </summary>
        public IEnumerable<WorkFolder> GetWorkFolders()
        {
            if (this.HaveParam<ServerConfig, string>(c => c.Configs))
            {
                return
                    Configs.Split(new char[] {';', ','}, StringSplitOptions.RemoveEmptyEntries)
                        .Select(p => new WorkFolder {Use = !p.StartsWith("-"), Path = p.StartsWith("-") ? p.Substring(1) : p})
                        .ToList();
            }
            else
            {
                return WorkFolders;
            }
        }

        public string Provider
        {
            get { return GetParameter<string>("Provider"); }
            set { SetParameter(value, "Provider"); }
        }

        public string SqlServer
        {
            get { return GetParameter<string>("SqlServer"); }
            set { SetParameter(value, "SqlServer"); }
        }

        public string Database
        {
            get { return GetParameter<string>("Database"); }
            set { SetParameter(value, "Database"); }
        }

        public string User
        {
            get { return GetParameter<string>("User"); }
            set { SetParameter(value, "User"); }
        }

        /// <summary>
        /// Holds the encrypted form; GetPlainPassword and SetPlainPassword convert through Utils.
        /// </summary>
        public string Password
        {
            get { return GetParameter<string>("Password"); }
            set { SetParameter(value, "Password"); }
        }

        public bool UseLogDatabase
        {
            get { return GetParameter<bool>("UseLogDatabase"); }
            set { SetParameter(value, "UseLogDatabase"); }
        }

        /// <summary>
        /// An unset or empty stored password gives an empty string without calling Utils.Decrypt.
        /// </summary>
        public string GetPlainPassword()
        {
            if (string.IsNullOrEmpty(Password))
            {
                return string.Empty;
            }
            return Utils.Decrypt(Password);
        }

        public void SetPlainPassword(string password)
        {
            Password = Utils.Encrypt(password);
        }

        /// <summary>
        /// Passes the provider name to the builder and fills server, database, log-database flag,
        /// login and decrypted password from this config's parameters.
        /// </summary>
        public string BuildConnectionString()
        {
            return new Database.ConnectionStringBuilder(Provider)
                {
                    Server = SqlServer,
                    Database = Database,
                    UseLogDatabase = UseLogDatabase,
                    Login = User,
                    Password = GetPlainPassword()
                }.BuildString();
        }
    }

    [Serializable]
    public class ClientConfig : BaseConfig
    {
        public string Server
        {
            get { return GetParameter<string>("Server"); }
            set { SetParameter(value, "Server"); }
        }

        public int Port
        {
            get { return GetParameter<int>("Port"); }
            set { SetParameter(value, "Port"); }
        }
    }

    /// <summary>
    /// Per-user UI preferences shared through the static Instance.
    /// </summary>
    [Serializable]
    public class LocalUserParameter : ParametrizedObject
    {
        private static LocalUserParameter _instance;

        /// <summary>
        /// ShowErrorQuestion and ShowTipPanel default to true when the supplied parameters lack
        /// them.
        /// </summary>
        public LocalUserParameter(Dictionary<string, object> parameters) : base(parameters)
        {
            if (!this.HaveParam<LocalUserParameter, bool>(p => p.ShowErrorQuestion))
            {
                ShowErrorQuestion = true;
            }
            if (!this.HaveParam<LocalUserParameter, bool>(p => p.ShowTipPanel))
            {
                ShowTipPanel = true;
            }
        }

        /// <summary>
        /// Built on first access and then reused. Only the first object read from the store file is
        /// taken; a missing file, an exception while loading or an empty result all lead to a fresh
        /// instance with the constructor defaults.
        /// </summary>
        public static LocalUserParameter Instance
        {
            get
            {
                if (_instance == null)
                {
                    string storeFileName = GetStoreFileName();
                    if (System.IO.File.Exists(storeFileName))
                    {
                        try
                        {
                            _instance = Load<LocalUserParameter>(storeFileName).FirstOrDefault();
                        }
                        catch (Exception) { }
                    }
                    if (_instance == null)
                    {
                        _instance = new LocalUserParameter(new Dictionary<string, object>());
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Builds the path in a subfolder named after the application under the roaming application
        /// data folder, creating that subfolder if needed, so both loading and saving can rely on
        /// it existing.
        /// </summary>
        private static string GetStoreFileName()
        {
            string appDataDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Utils.GetApplicationName());
            if (!System.IO.Directory.Exists(appDataDir))
            {
                System.IO.Directory.CreateDirectory(appDataDir);
            }
            string result = System.IO.Path.Combine(appDataDir, "LocalUserParameters.setting");
            return result;
        }

        /// <summary>
        /// Rewrites the whole settings file from this instance's parameter tree under a
        /// LocalUserParameters root element. Any exception, including one from an unwritable
        /// folder, is caught and dropped, so callers get no signal when nothing was saved.
        /// </summary>
        public void Save()
        {
            try
            {
                string fileName = GetStoreFileName();
                System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                doc.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\" ?><LocalUserParameters />");
                WriteTree(this, doc.DocumentElement);
                // File.Create truncates an existing file, so the new XML fully replaces earlier
                // settings.
                using (System.IO.FileStream fs = System.IO.File.Create(fileName))
                {
                    doc.Save(fs);
                }
            }
            catch (Exception) { }
        }

        public bool RibbonMinimized
        {
            get { return GetParameter<bool>("RibbonMinimized"); }
            set { SetParameter(value, "RibbonMinimized"); }
        }

        public string LastUserName
        {
            get { return GetParameter<string>("LastUserName"); }
            set { SetParameter(value, "LastUserName"); }
        }

        public int LastConfigIndex
        {
            get { return GetParameter<int>("LastConfigIndex"); }
            set { SetParameter(value, "LastConfigIndex"); }
        }

        public bool ShowErrorQuestion
        {
            get { return GetParameter<bool>("ShowErrorQuestion"); }
            set { SetParameter(value, "ShowErrorQuestion"); }
        }

        public bool ShowTipPanel
        {
            get { return GetParameter<bool>("ShowTipPanel"); }
            set { SetParameter(value, "ShowTipPanel"); }
        }
    }

    /// <summary>
    /// Name and password pair held as parameters; it uses GetParam and SetParam, which take the
    /// parameter name first, instead of the GetParameter and SetParameter pair used above.
    /// </summary>
    [Serializable]
    public class StoredUser : ParametrizedObject
    {
        public StoredUser(Dictionary<string, object> parameters)
            : base(parameters)
        { }

        public string StoredUserName
        {
            get { return GetParam<string>("StoredUserName"); }
            set { SetParam("StoredUserName", value); }
        }

        public string StoredPassword
        {
            get { return GetParam<string>("StoredPassword"); }
            set { SetParam("StoredPassword", value); }
        }
    }
}
