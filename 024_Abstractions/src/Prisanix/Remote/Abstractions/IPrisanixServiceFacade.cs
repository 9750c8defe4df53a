/*
 * Declares the operations a client can call on the service, covering objects, documents, queries,
 * parameters, configs, resources, logs, users, locks, database state, licensing and modules. Most
 * inputs and results are byte arrays, so the contract fixes no serialization format and both sides
 * must agree on one. Callers reach an implementation through IPrisanixRemoteConnection.Execute,
 * and IPrisanixRemoteHost.Start serves one.
 */
using System;
using System.Collections.Generic;

namespace Prisanix.Remote.Abstractions
{
	public interface IPrisanixServiceFacade
	{
		void JoinToNotification(Guid id);

		void RaiseEvent(byte[] eventData);

		string GetContextName();

		byte[] GetMetadata();

		DateTime GetNowDateTime();

		/// <summary>
		/// Accepts an optional int code, an optional Guid code2 and a name together, so a caller
		/// can pass whichever identifier suits the ObjectType.
		/// </summary>
		byte[] GetObject(ObjectType type, int? code, Guid? code2, string objectName);

		byte[] SaveObject(byte[] objectData);

		byte[] LoadAllDictionaryData(string dictName);

		byte[] ProcessDocumentTo(byte[] docData, int toStatus, bool checkSequence);

		string[] GetActualRegisterNames(Guid docCode);

		Guid[] FindSequenceDocuments(Guid docCode, string regName);

		byte[] ExecuteQuery(byte[] criteriaData);

		byte[] GetParam(string paramName, Guid userCode, string target);

		void SetParam(string paramName, Guid userCode, string target, byte[] objData);

		byte[] GetConfigs(string ext);

		void SaveConfig(string code, string ext, byte[] data);

		string[] GetAllResourceNames(string resourceNamePattern);

		byte[] GetResourceAsBytes(string resourceName);

		void Write(int type, string source, string message, byte[] data);

		List<string> LoadSources();

		byte[] LoadLogRecords(DateTime start, DateTime end, List<int> types, string source, string keywords, string objCode,
			string objName, string fieldName);

		byte[] LoadAuditRecords(Guid id, string fieldName);

		byte[] GetUsers();

		byte[] GetInterfaces();

		byte[] GetPermissionsSets();

		byte[] GetMarkers();

		byte[] GetRoles();

		byte[] GetUserByCode(Guid code);

		void UpdateUser(byte[] user);

		void DeleteUser(Guid userCode);

		byte[] GetServices();

		byte[] InvokeService(byte[] data);

		/// <summary>
		/// Reports success as a bool; the lock is keyed by the same object name and code pair that
		/// ReleaseLock takes.
		/// </summary>
		bool TryLock(string objectName, string code);

		bool TryLockUser(Guid userCode);

		void ReleaseLock(string objectName, string code);

		void ClearLocks(Guid userCode, int seconds);

		void UpdateLocks(Guid userCode);

		bool FastCheckDatabase();

		bool IsDatabaseLocked(Guid userCode);

		void LockDatabase(Guid userCode);

		void ReleaseDatabase(Guid userCode);

		byte[] GetDatabaseChanges();

		void ApplyDatabaseChanges();

		bool CheckVersion(string[] versions);

		string GetLicenseInfo();

		string InstallLicense(byte[] licenseXml);

		byte[] GetInstalledModules();

		void InstalledModule(byte[] module, byte[] data);
		
		void UnInstalledModule(Guid id);
	}
}
