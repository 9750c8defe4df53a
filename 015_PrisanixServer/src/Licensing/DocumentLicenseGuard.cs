/*
 * Cancels an event result with localized read-only messages when the context is not licensed. It
 * returns true only when it cancelled, and false for a null context or result.
 */
using Prisanix.Events;
using Prisanix.Localization;
using Prisanix.Server;
using Prisanix.Server.Log;

namespace Prisanix.Server.Licensing;

public static class DocumentLicenseGuard
{
	public static bool TryCancel(KAppContext? context, EventResult? result)
	{
		if (context == null || context.IsLicensed || result == null)
		{
			return false;
		}

		result.Cancel(LocalizationManager.GetDefaultLocalString("#License/DocumentsReadOnly"),
			LocalizationManager.GetDefaultLocalString("#License/DocumentsReadOnlyDetails"));

		return true;
	}
}
