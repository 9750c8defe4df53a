/*
 * Forwards service event notifications onto a gRPC server stream. Each byte payload is written as
 * an EventDataMessage, and the raising thread blocks until the write completes.
 */
using Grpc.Core;
using Prisanix.Remote.Abstractions;
using Prisanix.Remote.Grpc.Contracts;

namespace Prisanix.Remote.Grpc;

internal sealed class GrpcStreamNotificationCallback : IPrisanixServiceCallback
{
    private readonly IServerStreamWriter<EventDataMessage> _stream;
    private readonly CancellationToken _cancellationToken;

    public GrpcStreamNotificationCallback(
        IServerStreamWriter<EventDataMessage> stream,
        CancellationToken cancellationToken)
    {
        _stream = stream;
        _cancellationToken = cancellationToken;
    }

    public void RaiseEvent(byte[] data)
    {
        // Once the call is cancelled, events are dropped without writing.
        if (_cancellationToken.IsCancellationRequested)
            return;

        try
        {
            _stream.WriteAsync(new EventDataMessage { Data = GrpcProtoMapper.FromBytes(data) })
                .GetAwaiter()
                .GetResult();
        }
        catch (Exception ex) when (IsStreamClosed(ex))
        {
            // Stream-ul a fost închis.
        }
    }

    /// <summary>
    /// Matches exceptions whose type name contains RpcException, plus ObjectDisposedException. Any
    /// other write failure propagates to whoever called RaiseEvent.
    /// </summary>
    private static bool IsStreamClosed(Exception ex) =>
        ex.GetType().FullName?.Contains("RpcException", StringComparison.Ordinal) == true
        || ex is ObjectDisposedException;
}
