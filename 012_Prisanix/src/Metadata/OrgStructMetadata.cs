/*
 * Describes the organisation-structure table. It has a Guid Code primary key, a Guid Parent field,
 * Name, IsCurrent and Deleted flags, and any extra fields from an OrgStructObjectDescription. The
 * appContextName constructor builds these system fields and sets the aux_org_structs table name.
 * The JSON constructor restores saved fields and looks CodeField and NameField up again by name.
 * Static helpers turn a decimal document code into a legacy system number.
 */
using System;
using System.Linq;
using System.Text.Json.Serialization;
using Prisanix.Core;
using Prisanix.Metadata.Fields;
using Prisanix.Database.Config;
using System.Collections.Generic;

namespace Prisanix.Metadata;

[Serializable]
public class OrgStructObjectDescription : ObjectDescription
{
    public OrgStructObjectDescription()
    {
    }

    public OrgStructObjectDescription(IDictionary<string, object> parameters) : base(parameters)
    {
    }
}

[Serializable]
public class OrgStructMetadata : BaseMetadata
{
    public const string CodeFieldName = "Code";
    public const string NameFieldName = "Name";
    public const string ParentFieldName = "Parent";
    public const string IsCurrentFieldName = "IsCurrent";
    public const string DeletedFieldName = "Deleted";

    [JsonIgnore]
    public Field CodeField { get; private set; }

    [JsonIgnore]
    public Field NameField { get; private set; }

    [JsonConstructor]
    public OrgStructMetadata(string objectName, string localName, string appContextName, string tableName, bool canUseBulkCopy, bool isSecondDb,
        IReadOnlyList<Field> fields, IReadOnlyList<IndexInfo> indexes)
        : base(objectName, localName, appContextName, tableName, canUseBulkCopy, isSecondDb, fields, indexes)
    {
        // The fields are found in the restored list rather than created, so both properties point
        // at list members. Either one is whatever GetFieldByAllNames returns when no field
        // matches.
        CodeField = GetFieldByAllNames(CodeFieldName);
        NameField = GetFieldByAllNames(NameFieldName);
    }

    public OrgStructMetadata(string appContextName) : base("Оргструктура", "#OrgStruct/ObjectName", appContextName, null, false, false, null, null)
    {
        TableName = "aux_org_structs";
        IsSecondDb = false;

        CodeField = new GuidField(CodeFieldName, CodeFieldName, false) { SystemDefined = true, AllowNull = false };
        // Code is tagged as primary key with order 0.
        AddField(CodeField).AddTag(Field.PrimaryKeyTagName, 0);

        // Parent is the only Guid field here that allows null.
        AddField(new GuidField(ParentFieldName, ParentFieldName, false) { SystemDefined = true, AllowNull = true });

        NameField = new StringField(NameFieldName, NameFieldName, 256) { SystemDefined = true, LocalName = "#OrgStruct/Name" };
        AddField(NameField);
        AddField(new BooleanField(IsCurrentFieldName, IsCurrentFieldName) { SystemDefined = true, AllowNull = true, LocalName = "#OrgStruct/IsCurrent" });
        AddField(new BooleanField(DeletedFieldName, DeletedFieldName) { SystemDefined = true, AllowNull = true });
    }

    public void UpdateMetadata(OrgStructObjectDescription desc)
    {
        if (desc == null) return;

        if (desc.HaveParam<OrgStructObjectDescription, string>(d => d.TableName))
        {
            TableName = desc.TableName;
        }

        foreach (var field in desc.Fields)
        {
            AddField(CreateField(field, AppContextName));
        }

        // Refreshes the name lookup so that the fields added above can be found by name.
        InvalidateFieldLookup();
    }

    /// <summary>
    /// Returns the first field, in Fields order, whose FieldName, DbFieldName or NoSpaceFieldName
    /// matches one of three legacy spellings, ignoring case. It returns null when no field matches.
    /// </summary>
    public Field GetLegacySystemNumberField()
    {
        string[] names = { "SYSTEM_NUMBER", "SystemNumber", "LegacySystemNumber" };
        return Fields.FirstOrDefault(f => names.Any(n =>
            string.Equals(f.FieldName, n, System.StringComparison.OrdinalIgnoreCase) ||
            string.Equals(f.DbFieldName, n, System.StringComparison.OrdinalIgnoreCase) ||
            string.Equals(f.NoSpaceFieldName, n, System.StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Every field not flagged SystemDefined.
    /// </summary>
    public IEnumerable<Field> AdditionalFields => Fields.Where(f => !f.SystemDefined);

    /// <summary>
    /// Reads the fractional digits as a whole number. The fraction is multiplied by ten up to six
    /// times, and the first near-whole result is returned. Example: 123.45 gives 0.45, which
    /// becomes 4.5 and then 45, so the result is 45. The sign is dropped, so -7.3 gives 3, and a
    /// whole code gives 0.
    /// </summary>
    public static int ExtractLegacySystemNumber(decimal docCode)
    {
        decimal fractional = System.Math.Abs(docCode - System.Math.Truncate(docCode));
        if (fractional == 0) return 0;

        decimal scaled = fractional;
        for (int i = 1; i <= 6; i++)
        {
            scaled *= 10m;
            decimal rounded = System.Math.Round(scaled, 0, System.MidpointRounding.AwayFromZero);
            // The 0.0000001 tolerance accepts results that are whole within that margin.
            if (System.Math.Abs(scaled - rounded) < 0.0000001m)
            {
                return (int)rounded;
            }
        }

        // Reached only when no multiple up to six steps is near-whole. The fraction is then
        // rounded to two digits, so 0.12345678 gives 12.
        return (int)System.Math.Round(fractional * 100m, 0, System.MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// A non-zero integer part wins and is returned without its sign, so 42.7 and -42.7 both give
    /// 42. Only values between -1 and 1 go on to the fractional reading, where 0.15 gives 15.
    /// Values outside the int range throw OverflowException on the cast.
    /// </summary>
    public static int NormalizeLegacySystemNumber(decimal value)
    {
        int integerPart = (int)System.Math.Truncate(value);
        if (integerPart != 0)
        {
            return System.Math.Abs(integerPart);
        }

        return ExtractLegacySystemNumber(value);
    }
}
