using System;
using Prisanix.Core;

namespace Prisanix.Params;

/// <summary>
/// Settings for automatic database backups.
/// </summary>
[Serializable]
[ParametrizedAlias("AutoBackup")]
public class AutoBackupMetadata : ParametrizedObject
{
	/// <summary>Делать бэкап при открытии базы</summary>
	public bool BackupOnStart
	{
		get { return this.GetParameter<bool>(); }
		set { this.SetParameter(value); }
	}

	/// <summary>Делать бэкап при закрытии базы</summary>
	public bool BackupOnEnd
	{
		get { return this.GetParameter<bool>(); }
		set { this.SetParameter(value); }
	}

	/// <summary>Папка</summary>
	public string Path
	{
		get { return this.GetParameter<string>(); }
		set { this.SetParameter(value); }
	}

	/// <summary>Количество последних копий, которые не надо удалять</summary>
	public int CountForDelete
	{
		get { return this.GetParameter<int>(); }
		set { this.SetParameter(value); }
	}

	/// <summary>Количество в день</summary>
	public int NotMorePerDay
	{
		get { return this.GetParameter<int>(); }
		set { this.SetParameter(value); }
	}

	/// <summary>Делать zip архив с бэкапом</summary>
	public bool Compress
	{
		get { return this.GetParameter<bool>(); }
		set { this.SetParameter(value); }
	}
}
