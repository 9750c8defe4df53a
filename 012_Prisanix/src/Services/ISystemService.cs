/*
 * Core system operations: dictionary code changes, deletions and group moves, numerators, and
 * dictionary search. It also covers audit and log settings, event log cleanup, and database
 * backup, restore and shrink.
 */
namespace Prisanix.Services
{
	using System;
	using System.Collections.Generic;
	using Prisanix.Query;
	using Prisanix.UI;

	/// <summary>
	/// Интерфейс функциональности ядра системы
	/// </summary>
	public interface ISystemService
	{
		/// <summary>
		/// Dictionary items are addressed by dictionary name and integer code.
		/// </summary>
		void ChangeDictionaryCode(string dictionaryName, int code, int toCode);

		bool DeleteDictionary(string dictionaryName, int code);

		int GetChildrenMaxLevel(string dictionaryName, int code);

		void MoveGroupTo(string dictionaryName, int code, int toGroup);

		int GetNextNumerator(string numerator);

		void CancelNumerator(string numerator, int value);

		void SetNumerator(string numerator, int value);

		QueryResult SearchInDictionaryList(string dictionaryName, string searchString, IEnumerable<DictionaryListFilterField> filter);

		int GetAuditMode(); // NOTE: Используется числовой параметр т.к. перечисления для Wcf клиента недоступны.
		string[] GetAuditDocuments();
		void SetAuditDocuments(string[] documents);
		void SetAuditMode(int mode);

		int GetLogMode(); // NOTE: Используется числовой параметр т.к. перечисления для Wcf клиента недоступны.
		void SetLogMode(int mode);

		void ClearEventLog(DateTime startDate, DateTime endDate);
		void AutoClearEventLog();
		DateTime GetEventLogMinDate();

		bool CanDoBackup();
		void DoBackup(string path);
		void RestoreBackup(string path);
		void ShrinkDatabase();
		void DoAutoBackup();
		/// <summary>
		/// The second flag chooses which of two database names is returned.
		/// </summary>
		string GetDatabaseName(bool second);
		/// <summary>
		/// Builds a KAppContext from a connection string, work folders and a name.
		/// </summary>
		KAppContext CreateServerContext(string connString, string[] workFolders, string name);
	}
}
