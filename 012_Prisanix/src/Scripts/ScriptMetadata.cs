/*
 * Exposes field and object metadata to scripts through read-only lower-case properties, each read
 * from the wrapped Field or BaseMetadata on access. ScriptMetadata builds new ScriptMetadataField
 * and nested ScriptMetadata wrappers every time fields or tables is read.
 */
using Prisanix.Metadata;
using Prisanix.Metadata.Fields;
using System.Linq;

namespace Prisanix.Scripts;

/// <summary>
/// Презентационный объект поля документа
/// </summary>
public class ScriptMetadataField
{
	private readonly Field _field;

	public ScriptMetadataField(Field field)
	{
		_field = field;
	}
#pragma warning disable CA1707 // Identifiers should not contain underscores
	public string fieldName { get { return _field.FieldName; } }
	public string dbFieldName { get { return _field.DbFieldName; } }
	public string type { get { return _field.TypeId.ToString(); } }
	public bool allowNull { get { return _field.AllowNull; } }
	/// <summary>
	/// Casts to StringField, so reading this on a field of any other type throws
	/// InvalidCastException.
	/// </summary>
	public int maxLength { get { return ((StringField)_field).MaxLength; } }
	public string objName
	{
		get
		{
			// Only dictionary and document reference fields name a target object; any other field
			// gives null.
			if (_field is DictionaryField)
				return ((DictionaryField)_field).DictionaryName;
			if (_field is DocumentField)
				return ((DocumentField)_field).DocumentName;
			return null;
		}
	}
#pragma warning restore CA1707 // Identifiers should not contain underscores
}

/// <summary>
/// Презентационный объект метаданных
/// </summary>
public class ScriptMetadata
{
	private readonly BaseMetadata _metadata;

	public ScriptMetadata(BaseMetadata metadata)
	{
		_metadata = metadata;
	}
#pragma warning disable CA1707 // Identifiers should not contain underscores
	public string tableName { get { return _metadata.TableName; } }
	public string objectName { get { return _metadata.ObjectName; } }
	public string type { get { return _metadata.GetType().Name; } }
	public ScriptMetadataField[] fields { get { return _metadata.Fields.Select(f => new ScriptMetadataField(f)).ToArray(); } }
	/// <summary>
	/// typeId and tables cast to DocumentMetadata, so they work only when the wrapped metadata
	/// describes a document.
	/// </summary>
	public string typeId { get { return ((DocumentMetadata)_metadata).TypeId; } }
	public ScriptMetadata[] tables { get { return ((DocumentMetadata)_metadata).Tables.Select(m => new ScriptMetadata(m)).ToArray(); } }
#pragma warning restore CA1707 // Identifiers should not contain underscores
}
