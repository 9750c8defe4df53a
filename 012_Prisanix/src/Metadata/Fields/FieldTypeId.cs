namespace Prisanix.Metadata.Fields
{
	using System;

	/// <summary>
	/// Field types. Unknown comes first, so default(FieldTypeId) is Unknown.
	/// </summary>
	[Serializable]
	public enum FieldTypeId
	{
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
		Service
	}
}
