/*
 * Describes the storage schema for attachment bodies. The constructor takes the attachment's
 * object name and local name, derives a table name from it, registers five system-defined fields
 * and makes Code, Owner and Date the composite key. The properties give callers those field names.
 */
using System;
using Prisanix.Metadata.Fields;

namespace Prisanix.Metadata
{
	[Serializable]
	/// <summary>
	/// Контроллер создает и модифицирует модель AttachmentBodyMetadata, сгенерированную компилятором.
	/// </summary>
	public class AttachmentBodyMetadata : BaseMetadata
	{
		private static readonly string CodeFieldName = "Code";
		private static readonly string OwnerFieldName = "Owner";
		private static readonly string DateFieldName = "Date";
		private static readonly string BodyFieldName = "Body";
		private static readonly string TypeFieldName = "Type";

		public AttachmentBodyMetadata(AttachmentMetadata owner, string contextName)
			: base (owner.ObjectName, owner.LocalName, contextName)
		{
			// Example: an owner table named Files gives Files_data, so the bodies get their own
			// table named after the owner's.
			TableName = owner.TableName + "_data";

			AddField(
				new GuidField(CodeField, "Код", true)
				{ SystemDefined = true, AllowNull = false });

			AddField(
				new GuidField(OwnerField, "Владелец", true)
				{ SystemDefined = true, AllowNull = false });

			AddField(
				new StringField(TypeFieldName, "Тип", string.Empty, 32, true)
				{ SystemDefined = true});			
			
			AddField(
				new DateTimeField(DateField, "Дата")
				{ SystemDefined = true, AllowNull = false });


			// Because the key is Code, Owner and Date together, one code and owner can hold
			// several rows that differ by date. Type and Body are not in the key.
			AddPrimaryKeyFields(
				CodeField, 
				OwnerField, 
				DateField);

			AddField(
				new BinaryField(BodyFieldName, "Данные", string.Empty)
				{ SystemDefined = true});
		}

		public string CodeField { get { return CodeFieldName; } }
		public string OwnerField { get { return OwnerFieldName; } }
		public string DateField { get { return DateFieldName; } }
		public string BodyField { get { return BodyFieldName; } }
		public string TypeField { get { return TypeFieldName; } }
	}
}
