/*
 * String constants naming the built-in system events, so that publishers and subscribers use the
 * same spelling. They cover system start, error and update, and object create, get, save and
 * delete with Before and After variants. Each object event has a Full counterpart. Further events
 * cover document processing, service method calls, messages and lock updates.
 */
namespace Prisanix.Events
{
	public static class DefaultEvents
	{
		public const string SystemStart = "SystemStart"; // Вызывается после полной загрузки системы
		public const string SystemError = "SystemError";
		public const string BeforeSystemUpdate = "BeforeSystemUpdate";
		public const string AfterSystemUpdate = "AfterSystemUpdate";
		public const string CreateObject = "CreateObject";
		public const string GetObject = "GetObject";
		public const string BeforeSaveObject = "BeforeSaveObject";
		public const string AfterSaveObject = "AfterSaveObject";
		public const string BeforeDeleteObject = "BeforeDeleteObject";
		public const string AfterDeleteObject = "AfterDeleteObject";

		/// <summary>
		/// These Full-prefixed names match the six object events above one for one.
		/// </summary>
		public const string FullCreateObject = "FullCreateObject";
		public const string FullGetObject = "FullGetObject";
		public const string FullBeforeSaveObject = "FullBeforeSaveObject";
		public const string FullAfterSaveObject = "FullAfterSaveObject";
		public const string FullBeforeDeleteObject = "FullBeforeDeleteObject";
		public const string FullAfterDeleteObject = "FullAfterDeleteObject";

		public const string BeforeProcessDocument = "BeforeProcessDocument";
		public const string ProcessDocument = "ProcessDocument";
		public const string AfterProcessDocument = "AfterProcessDocument";
		public const string BeforeServiceMethod = "BeforeServiceMethod";
		public const string AfterServiceMethod = "AfterServiceMethod";

		public const string EventMessage = "EventMessage";
		public const string UpdateLocks = "UpdateLocks";
	}
}
