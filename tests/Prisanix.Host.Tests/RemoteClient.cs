using System.Collections.Concurrent;
using Prisanix;
using Prisanix.Remote.Abstractions;
using Prisanix.Remote.Grpc;

namespace Prisanix.Host.Tests;

/// <summary>A remote client of the host: 025's connection, with the events it receives.</summary>
public sealed class RemoteClient : IPrisanixServiceCallback, IDisposable
{
    private readonly GrpcPrisanixRemoteConnection _connection;

    public BlockingCollection<byte[]> Events { get; } = new();

    static RemoteClient()
    {
        _ = KApp.Context; // a client program's first use of KApp sets up the serializer
    }

    public RemoteClient(int port)
    {
        _connection = new GrpcPrisanixRemoteConnection("127.0.0.1", port, Guid.NewGuid(), this, () => null, null, null);
    }

    public T Call<T>(Func<IPrisanixServiceFacade, T> action) => _connection.Execute(action);

    public void RaiseEvent(byte[] data) => Events.Add(data);

    public void Dispose() => _connection.Dispose();
}
