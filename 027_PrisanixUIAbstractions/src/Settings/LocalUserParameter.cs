/*
 * Keeps per-user UI settings in a lazily loaded singleton backed by an XML file in an
 * application-data folder named after the application. The name comes from the registered
 * resolver, then the "name" command-line argument, then Utils.AppName unless it is empty or the
 * platform's own "Prisanix", then the default. Because the folder is worked out again on every
 * call, the name in effect at that moment decides which file is read or written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Prisanix.Core;

namespace Prisanix.UI.Abstractions.Settings
{
	[Serializable]
	public class LocalUserParameter : ParametrizedObject
	{
		public const string DefaultApplicationName = "Teltaren Торговое место";
		private static LocalUserParameter? _instance;

		/// <summary>
		/// Optional resolver. When set, takes precedence over other sources.
		/// </summary>
		public static Func<string?>? ResolveApplicationName { get; set; }

		/// <summary>
		/// Applies a fallback application name to <see cref="Utils.AppName"/> when neither
		/// the command line nor an explicitly set <see cref="Utils.AppName"/> provide one.
		/// </summary>
		public static void EnsureApplicationName(string defaultApplicationName = DefaultApplicationName)
		{
			// The default replaces AppName only when no name argument is given and AppName is
			// empty or still "Prisanix". An explicit argument then overrides AppName in every
			// case.
			if (string.IsNullOrEmpty(Utils.GetCommandLineArgument("name")) &&
				(string.IsNullOrEmpty(Utils.AppName) || Utils.AppName == "Prisanix"))
			{
				Utils.AppName = defaultApplicationName;
			}

			if (!string.IsNullOrEmpty(Utils.GetCommandLineArgument("name")))
			{
				Utils.AppName = Utils.GetCommandLineArgument("name");
			}

			// After this, file paths always resolve through GetApplicationName with the given
			// default.
			ResolveApplicationName = () => GetApplicationName(defaultApplicationName);
		}

		public static string GetApplicationName(string defaultApplicationName = DefaultApplicationName)
		{
			string? applicationName = Utils.GetCommandLineArgument("name");
			// Only a null argument falls back; an empty "name" argument is not null, so it is
			// returned unchanged.
			if (applicationName == null)
			{
				applicationName = (!string.IsNullOrEmpty(Utils.AppName) && !(Utils.AppName == "Prisanix"))
					? Utils.AppName
					: defaultApplicationName;
			}

			return applicationName;
		}

		public static string GetAppDataDirectory()
		{
			// Creates the folder on first use, so every path getter that passes through here may
			// touch the disk.
			string appDataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ResolveApplicationNameInternal());
			if (!Directory.Exists(appDataDirectory))
				Directory.CreateDirectory(appDataDirectory);
			return appDataDirectory;
		}

		public static string GetStoredUserFileName()
			=> Path.Combine(GetAppDataDirectory(), "StoredUser.settings");

		public LocalUserParameter(Dictionary<string, object?> parameters) : base(parameters)
		{
			// These two flags default to true when the loaded parameters lack them.
			if (!HaveParam("ShowErrorQuestion"))
				ShowErrorQuestion = true;
			if (!HaveParam("ShowTipPanel"))
				ShowTipPanel = true;
		}

		public static LocalUserParameter Instance
		{
			get
			{
				// Loaded once. A missing file, a file that fails to load or a file with no entries
				// yields a fresh instance with defaults, and only the first loaded object is kept.
				if (_instance == null)
				{
					string storeFileName = GetStoreFileName();
					if (File.Exists(storeFileName))
					{
						try
						{
							_instance = Load<LocalUserParameter>(storeFileName).FirstOrDefault();
						}
						catch (Exception)
						{
						}
					}
					if (_instance == null)
					{
						_instance = new LocalUserParameter(new Dictionary<string, object?>());
					}
				}
				return _instance;
			}
		}

		public static string GetStoreFileName()
			=> Path.Combine(GetAppDataDirectory(), "LocalUserParameters.setting");

		private static string ResolveApplicationNameInternal()
		{
			// A non-blank resolver result is trimmed; a null or whitespace result falls back to
			// the command-line and AppName rules.
			string? applicationName = ResolveApplicationName?.Invoke();
			if (!string.IsNullOrWhiteSpace(applicationName))
			{
				return applicationName.Trim();
			}

			return GetApplicationName(DefaultApplicationName);
		}

		public void Save()
		{
			// Rewrites the whole file under a fresh LocalUserParameters root. Any failure is
			// swallowed, so a failed save leaves no trace.
			try
			{
				string storeFileName = GetStoreFileName();
				var document = new XmlDocument();
				document.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\" ?><LocalUserParameters />");
				WriteTree(this, document.DocumentElement);
				using (FileStream stream = File.Create(storeFileName))
				{
					document.Save(stream);
				}
			}
			catch (Exception)
			{
			}
		}

		public bool RibbonMinimized
		{
			get => GetParameter<bool>("RibbonMinimized");
			set => SetParameter(value, "RibbonMinimized");
		}

		public string LastUserName
		{
			get => GetParameter<string>("LastUserName");
			set => SetParameter(value, "LastUserName");
		}

		public int LastConfigIndex
		{
			get => GetParameter<int>("LastConfigIndex");
			set => SetParameter(value, "LastConfigIndex");
		}

		public bool ShowErrorQuestion
		{
			get => GetParameter<bool>("ShowErrorQuestion");
			set => SetParameter(value, "ShowErrorQuestion");
		}

		public bool ShowTipPanel
		{
			get => GetParameter<bool>("ShowTipPanel");
			set => SetParameter(value, "ShowTipPanel");
		}
	}
}
