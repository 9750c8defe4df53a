/*
 * Field type for raw byte arrays. Its typed conversions reinterpret the stored bytes. Every
 * conversion goes through ConvertToBytes, which is a plain cast, so the stored value must be a
 * byte array.
 */
using Prisanix.Core;
using Prisanix.Database;
using System;
using System.Text;
using System.Text.Json;

namespace Prisanix.Metadata.Fields;

[Serializable]
public class BinaryField : Field
{
    /// <summary>
    /// The shorter constructors pass 0 here.
    /// </summary>
    public int MaxLength { get; private set; }

    public BinaryField(string dbFieldName, string fieldName) : this(dbFieldName, fieldName, string.Empty, 0)
    {
    }

    public BinaryField(string dbFieldName, string fieldName, string description) : this(dbFieldName, fieldName, description, 0)
    {
    }

    [System.Text.Json.Serialization.JsonConstructor]
    public BinaryField(string dbFieldName, string fieldName, string description, int maxLength)
        : base(dbFieldName, fieldName, description, false, null)
    {
        TypeId = FieldTypeId.Binary;
        SystemType = typeof(byte[]);
        MaxLength = maxLength;
    }

    public override Field Copy(string dbFieldName, string fieldName)
    {
        return new BinaryField(dbFieldName, fieldName, string.Empty);
    }

    public override bool ConvertToBoolean(object data)
    {
        // BitConverter reads from offset 0 in machine byte order. Here only the first byte is
        // checked, and any non-zero byte gives true.
        return BitConverter.ToBoolean(ConvertToBytes(data), 0);
    }

    public override Int32 ConvertToInt32(object data)
    {
        // Reads the first four bytes as an Int32.
        return BitConverter.ToInt32(ConvertToBytes(data), 0);
    }

    public override decimal ConvertToDecimal(object data)
    {
        // Reads eight bytes as a double and then converts it, so the result carries double
        // precision, not decimal precision.
        return Convert.ToDecimal(BitConverter.ToDouble(ConvertToBytes(data), 0));
    }

    public override DateTime ConvertToDateTime(object data)
    {
        throw new PrisanixException("This field can not convert to DateTime");
    }

    public override string ConvertToString(object data, IFormatProvider provider)
    {
        // The bytes are decoded as UTF-8, and the format provider is ignored.
        return Encoding.UTF8.GetString(ConvertToBytes(data));
    }

    public override byte[] ConvertToBytes(object data)
    {
        return (byte[])data;
    }
}
