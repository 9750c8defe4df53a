/*
 * Shared gRPC constants: a 16 MiB (16777216-byte) message cap and a metadata key.
 */
namespace Prisanix.Remote.Grpc;

public static class GrpcPrisanixLimits
{
    public const int MaxMessageSize = 16777216;
    public const string UserMetadataKey = "prisanix-user";
}
