/*
 * Defines the settings objects for server and client setups, each storing its values as named
 * parameters of a ParametrizedObject through GetParameter and SetParameter. Both config types
 * override OnLoad to fill in defaults only for parameters that are absent, and then call the base
 * load. ServerConfig can also turn a delimited folder list into WorkFolder objects. It builds a
 * database connection string from its fields, decrypting the stored password on the way.
 */
using System.Collections.Generic;
using System.Linq;
using Prisanix.Core;
using Prisanix.Devices;
using Prisanix.Database;
using Prisanix.UI.Abstractions.Settings;

// The settings files (ServerConfig, ClientConfig) are read by ParametrizedObject, which looks for its types only in marked assemblies.
[assembly: HaveParametrizedObject]

namespace Prisanix.UI.WinForms.Controls
{
	[System.Serializable]
	public class BaseConfig : ParametrizedObject
	{
		public string Name
		{
			get => GetParameter<string>();
			set => SetParameter(value);
		}

		/// <summary>
		/// Devices are the DeviceConfig children of this object, so they are not held as a
		/// parameter.
		/// </summary>
		public IEnumerable<DeviceConfig> Devices => GetChildren<DeviceConfig>();
	}

	[System.Serializable]
	public class WorkFolder : ParametrizedObject
	{
		public string Path
		{
			get => GetParameter<string>();
			set => SetParameter(value);
		}

		public bool Use
		{
			get => GetParameter<bool>();
			set => SetParameter(value);
		}

		public bool AfterModules
		{
			get => GetParameter<bool>();
			set => SetParameter(value);
		}
	}

	[System.Serializable]
	[ParametrizedAlias("Config")]
	public class ServerConfig : BaseConfig
	{
		/// <summary>
		/// Defaults are written only when a parameter is missing, so an explicit false is kept.
		/// Configs falls back to the "FileName" parameter.
		/// </summary>
		protected override void OnLoad()
		{
			if (!HaveParam(nameof(UseLogDatabase)))
			{
				UseLogDatabase = true;
			}

			if (!HaveParam(nameof(Configs)))
			{
				Configs = GetParamAsString("FileName");
			}

			base.OnLoad();
		}

		public string Configs
		{
			get => GetParameter<string>();
			set => SetParameter(value);
		}

		public IEnumerable<WorkFolder> WorkFolders => GetChildren<WorkFolder>();

		/// <summary>
		/// When Configs is present, its ';' or ',' separated entries win over the child folders.
		/// For example, "C:\a;-D:\b" gives C:\a with Use true and D:\b with Use false. Empty
		/// entries are dropped, and AfterModules keeps its default.
		/// </summary>
		public IEnumerable<WorkFolder> GetWorkFolders()
		{
			if (HaveParam(nameof(Configs)))
			{
				return Configs
					.Split(new[] { ';', ',' }, System.StringSplitOptions.RemoveEmptyEntries)
					.Select(p => new WorkFolder{
						Use = !p.StartsWith("-"),
						Path = p.StartsWith("-") ? p.Substring(1) : p
					}).ToList();
			}

			return WorkFolders;
		}

		public string Provider
		{
			get => GetParameter<string>();
			set => SetParameter(value);
		}

		public string SqlServer
		{
			get => GetParameter<string>();
			set => SetParameter(value);
		}

		public string Database
		{
			get => GetParameter<string>();
			set => SetParameter(value);
		}

		public string User
		{
			get => GetParameter<string>();
			set => SetParameter(value);
		}

		/// <summary>
		/// Holds the encrypted form; use GetPlainPassword and SetPlainPassword for clear text.
		/// </summary>
		public string Password
		{
			get => GetParameter<string>();
			set => SetParameter(value);
		}

		public bool UseLogDatabase
		{
			get => GetParameter<bool>();
			set => SetParameter(value);
		}

		public string GetPlainPassword()
		{
			// A null or empty value returns empty text without calling Decrypt.
			if (string.IsNullOrEmpty(Password))
			{
				return string.Empty;
			}

			return ConfigPasswordHelper.Decrypt(Password);
		}

		public void SetPlainPassword(string password)
		{
			Password = ConfigPasswordHelper.Encrypt(password);
		}

		/// <summary>
		/// Reads the current property values on every call, so later changes show up in the next
		/// string.
		/// </summary>
		public string BuildConnectionString()
		{
			var builder = new ConnectionStringBuilder(Provider)
			{
				Server = SqlServer,
				Database = Database,
				UseLogDatabase = UseLogDatabase,
				Login = User,
				Password = GetPlainPassword()
			};

			return builder.BuildString();
		}
	}

	[System.Serializable]
	public class ClientConfig : BaseConfig
	{
		/// <summary>
		/// Fills UseGrpc with true and GrpcPort with 5601 only when they are missing from the
		/// loaded settings.
		/// </summary>
		protected override void OnLoad()
		{
			if (!this.HaveParam(s => s.UseGrpc))
			{
				UseGrpc = true;
			}

			if (!this.HaveParam(s => s.GrpcPort))
			{
				GrpcPort = 5601;
			}

			base.OnLoad();
		}

		public string Server
		{
			get => GetParameter<string>();
			set => SetParameter(value);
		}

		public int Port
		{
			get => GetParameter<int>();
			set => SetParameter(value);
		}

		public bool UseRelay
		{
			get => GetParameter<bool>();
			set => SetParameter(value);
		}

		public string RelayUrl
		{
			get => GetParameter<string>();
			set => SetParameter(value);
		}

		public string RelayHostId
		{
			get => GetParameter<string>();
			set => SetParameter(value);
		}

		public bool UseGrpc
		{
			get => GetParameter<bool>();
			set => SetParameter(value);
		}

		public int GrpcPort
		{
			get => GetParameter<int>();
			set => SetParameter(value);
		}
	}
}
