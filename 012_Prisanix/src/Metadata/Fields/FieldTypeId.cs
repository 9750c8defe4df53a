/*
 * Field type identifiers. The values run consecutively from Unknown at 0 to Service at 17. The
 * block starting at Variant begins at 100 and counts up by one, so StringArray is 101.
 */
namespace Prisanix.Metadata.Fields
{
	using System;

	[Serializable]
	public enum FieldTypeId
	{
		/// <summary>
		/// Zero, the default value for an unset field type.
		/// </summary>
		Unknown,

		Int32,
		Int16,
		Decimal,
		DateTime,
		Boolean,
		String,
		Binary,

		Domain,
		
		LinkToDictionary,
		LinkToAnyDocument,
		LinkToDocument,
		LinksToDictionaries,

		SystemObject,
		Byte,
		Int64,
		Guid,
		Service,

		// Types of other versions that 015 names and that no field of this version has.
		Variant = 100, StringArray, CommonDocument, Number, SmallNumber, Money, Date, DateNullable, Time, TimeNullable, DateTimeOffset, Version, Keymap, Attachment, BinaryType, Bitmap, Character, Currency, DataRelation, DataSource, DecimalType, DictionaryRelation, DocumentRef, Double, ExtensionKey, File, Float, ForeignKey, Identity, Image, Latest, MetaId, Object, OwnerKey, PeriodIndex, RelatedTypeId, Rtf, ShortGuid, ShortGuidNullable, ShortNullable, StringType, StructId, Text, TypeId, UniqueKey
	}
}
