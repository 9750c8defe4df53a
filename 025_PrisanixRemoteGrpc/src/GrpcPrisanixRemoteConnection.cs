/*
 * Keeps one lazily built gRPC channel to the remote service and runs facade calls through it.
 * Execute calls EnsureConnected, which under a lock builds the channel, client and adapter, starts
 * a background reader that feeds streamed server events to the callback, and registers for
 * notifications. ResetConnection tears all of this down so that the next Execute rebuilds it. It
 * runs after an Unavailable error, when the event stream ends by itself, and on Dispose. A null
 * _adapter marks the disconnected state.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using Grpc.Core;
using Grpc.Net.Client;
using Prisanix.Remote.Abstractions;
using Prisanix.Remote.Grpc.Contracts;

namespace Prisanix.Remote.Grpc;

public sealed class GrpcPrisanixRemoteConnection : IPrisanixRemoteConnection
{
    private readonly string _host;
    private readonly int _port;
    private readonly Guid _clientId;
    private readonly IPrisanixServiceCallback _callback;
    private readonly Func<Guid?> _getCurrentUserCode;
    private readonly Action _onConnectionRestore;
    private readonly Action _onConnectionError;
    /// <summary>
    /// Guards all connection fields. Monitor locks are reentrant, so ReadEvents can call
    /// ResetConnection while already holding this lock.
    /// </summary>
    private readonly object _syncRoot = new();
    private GrpcChannel? _channel;
    private PrisanixRemoteService.PrisanixRemoteServiceClient? _client;
    private GrpcPrisanixServiceFacadeAdapter? _adapter;
    private CancellationTokenSource? _eventsCts;
    private Task? _eventsTask;

    public GrpcPrisanixRemoteConnection(
        string host,
        int port,
        Guid clientId,
        IPrisanixServiceCallback callback,
        Func<Guid?> getCurrentUserCode,
        Action onConnectionRestore,
        Action onConnectionError)
    {
        _host = host;
        _port = port;
        _clientId = clientId;
        _callback = callback;
        _getCurrentUserCode = getCurrentUserCode;
        _onConnectionRestore = onConnectionRestore;
        _onConnectionError = onConnectionError;
    }

    /// <summary>
    /// Calls the restore callback after every success. On Unavailable, the connection is rebuilt
    /// and the call is retried once with isReconnect set. A second Unavailable, or any other error,
    /// calls the error callback and rethrows, so the action may run twice.
    /// </summary>
    public TResult Execute<TResult>(Func<IPrisanixServiceFacade, TResult> action, bool isReconnect = false)
    {
        try
        {
            EnsureConnected();
            var result = action(_adapter!);
            _onConnectionRestore?.Invoke();
            return result;
        }
        catch (RpcException ex) when (ex.StatusCode == StatusCode.Unavailable && !isReconnect)
        {
            ResetConnection();
            return Execute(action, isReconnect: true);
        }
        catch (RpcException)
        {
            _onConnectionError?.Invoke();
            throw;
        }
        catch (Exception)
        {
            _onConnectionError?.Invoke();
            throw;
        }
    }

    private void EnsureConnected()
    {
        // Unlocked fast path. The check repeats inside the lock so that racing threads build only
        // one channel.
        if (_adapter != null)
            return;

        lock (_syncRoot)
        {
            if (_adapter != null)
                return;

            AppContext.SetSwitch("System.Net.Http.SocketsHttpHandler.Http2UnencryptedSupport", true);

            SocketsHttpHandler? httpHandler = null;
            // Only Android gets a handler that dials sockets itself; on other platforms the
            // handler stays null.
            if (OperatingSystem.IsAndroid())
                httpHandler = CreateAndroidHttpHandler();
            try
            {
                _channel = GrpcChannel.ForAddress(ResolveAddress(_host, _port), new GrpcChannelOptions
                {
                    HttpHandler = httpHandler!,
                    Credentials = ChannelCredentials.Insecure,
                    MaxReceiveMessageSize = GrpcPrisanixLimits.MaxMessageSize,
                    MaxSendMessageSize = GrpcPrisanixLimits.MaxMessageSize
                });
            }
            catch
            {
                httpHandler?.Dispose();
                throw;
            }

            _client = new PrisanixRemoteService.PrisanixRemoteServiceClient(_channel);
            _adapter = new GrpcPrisanixServiceFacadeAdapter(_client, _getCurrentUserCode);
            _eventsCts = new CancellationTokenSource();
            // Cancelling _eventsCts in ResetConnection ends this background reader.
            _eventsTask = Task.Run(() => ReadEvents(_eventsCts.Token));
            _client.JoinToNotification(new ClientIdRequest { ClientId = _clientId.ToString() });
        }
    }

    /// <summary>
    /// Forwards each streamed event payload to the callback as bytes. Cancellation counts as a
    /// normal stop, and other failures call the error callback. If the stream ended while this
    /// connection's token was still live, the server closed or broke it, so the connection is reset
    /// and the next Execute reconnects.
    /// </summary>
    private async Task ReadEvents(CancellationToken cancellationToken)
    {
        try
        {
            using var call = _client!.SubscribeEvents(new ClientIdRequest { ClientId = _clientId.ToString() }, cancellationToken: cancellationToken);
            while (await call.ResponseStream.MoveNext(cancellationToken).ConfigureAwait(false))
            {
                var message = call.ResponseStream.Current;
                _callback?.RaiseEvent(GrpcProtoMapper.ToBytes(message.Data));
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (RpcException ex) when (ex.StatusCode == StatusCode.Cancelled)
        {
        }
        catch (Exception)
        {
            _onConnectionError?.Invoke();
        }

        lock (_syncRoot)
        {
            // A cancelled token means ResetConnection already ran for this connection, and
            // resetting again could tear down a newer one.
            if (!cancellationToken.IsCancellationRequested)
                ResetConnection();
        }
    }

    private void ResetConnection()
    {
        lock (_syncRoot)
        {
            _adapter = null;
            _eventsCts?.Cancel();
            _eventsCts?.Dispose();
            _eventsCts = null;
            _eventsTask = null;
            _client = null;
            ShutdownChannel();
        }
    }

    /// <summary>
    /// Errors from Dispose are ignored, and _channel is cleared either way.
    /// </summary>
    private void ShutdownChannel()
    {
        if (_channel == null)
            return;

        try
        {
            _channel.Dispose();
        }
        catch
        {
        }
        finally
        {
            _channel = null;
        }
    }

    private static string ResolveHost(string host)
    {
        if (string.IsNullOrWhiteSpace(host) || host == "+")
            return "127.0.0.1";
        return host;
    }

    private static string ResolveAddress(string host, int port)
    {
        return $"http://{ResolveHost(host)}:{port}";
    }

    private static SocketsHttpHandler CreateAndroidHttpHandler()
    {
        return new SocketsHttpHandler
        {
            EnableMultipleHttp2Connections = true,
            ConnectCallback = ConnectAndroidSocket
        };
    }

    private static async ValueTask<Stream> ConnectAndroidSocket(SocketsHttpConnectionContext context, CancellationToken cancellationToken)
    {
        var endpoint = context.DnsEndPoint;
        var addresses = await Dns.GetHostAddressesAsync(endpoint.Host, cancellationToken).ConfigureAwait(false);
        Exception? lastError = null;

        for (var pass = 0; pass < 2; pass++)
        {
            var wantIpv4 = pass == 0;
            foreach (var address in addresses)
            {
                var family = address.AddressFamily == AddressFamily.InterNetwork;
                if (family != wantIpv4)
                    continue;

                var socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp)
                {
                    NoDelay = true
                };

                try
                {
                    if (address.AddressFamily == AddressFamily.InterNetworkV6)
                    {
                        try
                        {
                            // IPv6 sockets are made IPv6-only, and a platform that refuses the
                            // option is ignored.
                            socket.DualMode = false;
                        }
                        catch (SocketException)
                        {
                        }
                    }

                    await socket.ConnectAsync(new IPEndPoint(address, endpoint.Port), cancellationToken).ConfigureAwait(false);
                    // The stream owns the socket, so disposing the stream closes it.
                    return new NetworkStream(socket, ownsSocket: true);
                }
                catch (Exception ex)
                {
                    lastError = ex;
                    socket.Dispose();
                }
            }
        }

        throw lastError ?? new SocketException((int)SocketError.HostNotFound);
    }

    public void Dispose()
    {
        ResetConnection();
    }
}
