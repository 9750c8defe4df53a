/*
 * Converts between the facade's .NET values and protobuf types, turning null or blank input into
 * empty values instead of failing.
 */
namespace Prisanix.Remote.Grpc;

using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Prisanix.Remote.Abstractions;
using Prisanix.Remote.Grpc.Contracts;

public static class GrpcProtoMapper
{
    /// <summary>
    /// Blank text gives Guid.Empty, and any other malformed text makes Guid.Parse throw.
    /// </summary>
    public static Guid ParseGuid(string value) { return string.IsNullOrWhiteSpace(value) ? Guid.Empty : Guid.Parse(value); }
    public static Prisanix.Remote.Abstractions.ObjectType ToObjectType(ObjectTypeProto value) { return (Prisanix.Remote.Abstractions.ObjectType)value; }
    public static byte[] ToBytes(Google.Protobuf.ByteString? value) { return value == null ? Array.Empty<byte>() : value.ToByteArray(); }
    public static ByteString FromBytes(byte[] value) { return ByteString.CopyFrom(value ?? Array.Empty<byte>()); }
    /// <summary>
    /// Non-UTC values are converted first because Timestamp.FromDateTime accepts only UTC, and
    /// Unspecified is treated as local time.
    /// </summary>
    public static Timestamp ToTimestamp(DateTime value) { return Timestamp.FromDateTime(value.Kind == DateTimeKind.Utc ? value : value.ToUniversalTime()); }
    public static DateTime FromTimestamp(Timestamp? value) { return value?.ToDateTime() ?? DateTime.MinValue; }
    public static string ResolveListenHost(string host) { return string.IsNullOrWhiteSpace(host) || host == "+" || host == "*" ? "0.0.0.0" : host; }
}
