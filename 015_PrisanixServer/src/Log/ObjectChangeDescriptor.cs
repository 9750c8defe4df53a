/*
 * Derives the code and description logged for a changed object from its concrete type. Constants
 * get an empty code and their metadata name; dictionaries get their numeric code; documents get
 * their code and ToString text; attachments get their owner field's value. For a dictionary with
 * code 42 named Goods, Code is "42" and Description is "Goods, 42".
 */
using System.Globalization;
using Prisanix.Core;
using Prisanix.Objects;

namespace Prisanix.Server.Log;

/// <summary>
/// Code and description pair filled by TryDescribe; the default value holds null strings.
/// </summary>
internal readonly struct ObjectChangeInfo
{
	public ObjectChangeInfo(string code, string description)
	{
		Code = code;
		Description = description;
	}

	public string Code { get; }
	public string Description { get; }
}

// Computes the object code and description for change logging. Pure domain logic;
// turning the result into a log "Object: " message is the consumer's concern.
internal static class ObjectChangeDescriptor
{
	// Returns false when the object type has no defined mapping (including null) - that
	// is a normal "not recognized" signal, not an error, so no exception is thrown.
	public static bool TryDescribe(KAppContext context, Prisanix.Core.BaseObject? obj, out ObjectChangeInfo info)
	{
		info = default;

		if (obj == null)
		{
			return false;
		}

		switch (obj)
		{
		case ConstantsObject constObj:
			info = new ObjectChangeInfo(string.Empty, constObj.MetaData.ObjectName);
			return true;
		case DictionaryObject dictObj:
		{
			var code = dictObj.Code.ToString(CultureInfo.InvariantCulture);
			info = new ObjectChangeInfo(code, dictObj.MetaData.ObjectName + ", " + code);
			return true;
		}
		case DocumentObject docObj:
			info = new ObjectChangeInfo(docObj.Code.ToString(), docObj.ToString()!);
			return true;
		case AttachmentObject attObj:
		{
			// The code is the owner field's value, and the description puts the localized
			// #Attachment text before the attachment name.
			var code = attObj[attObj.MetaData.OwnerField].GetValue()!.ToString()!;
			var description = context.Localization.GetLocalString("#Attachment") + " - " + attObj.Name;

			info = new ObjectChangeInfo(code, description);
			return true;
		}
		default:
			return false;
		}
	}
}
