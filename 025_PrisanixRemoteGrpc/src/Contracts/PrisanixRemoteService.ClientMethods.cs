#pragma warning disable 0414, 1591, 8981
#region Designer generated code

using grpc = global::Grpc.Core;
using scg = global::System.Collections.Generic;
using stt = global::System.Threading.Tasks;

namespace Prisanix.Remote.Grpc.Contracts
{
    public static partial class PrisanixRemoteService
    {
      public partial class PrisanixRemoteServiceClient : grpc::ClientBase<PrisanixRemoteServiceClient>
      {
        #region Service Client method

        /// <summary>
        /// Starts an asynchronous fetch keyed by a protobuf StringValue wrapper and returns at
        /// once; the BytesResponse arrives later through the returned call. A null deadline means
        /// the call has no time limit, and the default token means it cannot be cancelled from the
        /// caller's side.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        public virtual grpc::AsyncUnaryCall<global::Prisanix.Remote.Grpc.Contracts.BytesResponse> GetResourceAsBytesAsync(global::Google.Protobuf.WellKnownTypes.StringValue request, grpc::Metadata? headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default)
        {
            // Building CallOptions is the only work done here. All transport behavior sits in the
            // CallOptions overload, so overriding that single virtual overload changes both entry
            // points for this RPC, which is how a subclass such as a test double can intercept
            // calls.
            return GetResourceAsBytesAsync(request, new grpc::CallOptions(headers: headers, deadline: deadline, cancellationToken: cancellationToken));
        }

        /// <summary>
        /// The null second argument to AsyncUnaryCall is the host override; leaving it null sends
        /// the call to the target the channel was created for. Failures such as an exceeded
        /// deadline or a server error are not thrown from this method; they surface as RpcException
        /// when the response or status is awaited.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        public virtual grpc::AsyncUnaryCall<global::Prisanix.Remote.Grpc.Contracts.BytesResponse> GetResourceAsBytesAsync(global::Google.Protobuf.WellKnownTypes.StringValue request, grpc::CallOptions options)
        {
            // The returned AsyncUnaryCall should be disposed once the caller is finished with it.
            // If the call has not yet completed, disposing it requests cancellation, which ends
            // any pending response or header reads.
            return CallInvoker.AsyncUnaryCall(__Method_GetResourceAsBytes, null, options, request);
        }

        /// <summary>
        /// Synchronous Write: the calling thread blocks until the server replies or the call fails.
        /// The reply is Empty and carries no data, so a normal return is the only signal of
        /// success.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        public virtual global::Google.Protobuf.WellKnownTypes.Empty Write(global::Prisanix.Remote.Grpc.Contracts.WriteRequest request, grpc::Metadata? headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default)
        {
            // Example: passing deadline DateTime.UtcNow.AddSeconds(5) yields CallOptions whose
            // Deadline is that instant. If the server has not answered by then, the blocking call
            // throws RpcException with status DeadlineExceeded instead of waiting longer.
            return Write(request, new grpc::CallOptions(headers: headers, deadline: deadline, cancellationToken: cancellationToken));
        }

        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        public virtual global::Google.Protobuf.WellKnownTypes.Empty Write(global::Prisanix.Remote.Grpc.Contracts.WriteRequest request, grpc::CallOptions options)
        {
            // BlockingUnaryCall turns any non-OK status into an RpcException thrown on this
            // thread. A caller on a UI or request-handling thread therefore holds that thread for
            // the whole round trip.
            return CallInvoker.BlockingUnaryCall(__Method_Write, null, options, request);
        }

        /// <summary>
        /// Asynchronous counterpart of Write. It uses the same __Method_Write descriptor, so both
        /// forms send identical requests on the wire and differ only in how the caller waits for
        /// the answer.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        public virtual grpc::AsyncUnaryCall<global::Google.Protobuf.WellKnownTypes.Empty> WriteAsync(global::Prisanix.Remote.Grpc.Contracts.WriteRequest request, grpc::Metadata? headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default)
        {
            // Cancelling the token after the call has started ends it with status Cancelled. The
            // caller sees this as an RpcException when awaiting the response, not as a silent
            // completion.
            return WriteAsync(request, new grpc::CallOptions(headers: headers, deadline: deadline, cancellationToken: cancellationToken));
        }

        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        public virtual grpc::AsyncUnaryCall<global::Google.Protobuf.WellKnownTypes.Empty> WriteAsync(global::Prisanix.Remote.Grpc.Contracts.WriteRequest request, grpc::CallOptions options)
        {
            // Awaiting the returned AsyncUnaryCall directly is the same as awaiting its
            // ResponseAsync. Response headers and trailers stay reachable on the same object
            // through ResponseHeadersAsync and GetTrailers.
            return CallInvoker.AsyncUnaryCall(__Method_Write, null, options, request);
        }

        /// <summary>
        /// LoadSources takes the protobuf Empty message, so the request has no parameters, but
        /// callers still pass an Empty instance. Its StringListResponse is the only result type in
        /// this client that is neither BytesResponse nor Empty.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        public virtual global::Prisanix.Remote.Grpc.Contracts.StringListResponse LoadSources(global::Google.Protobuf.WellKnownTypes.Empty request, grpc::Metadata? headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default)
        {
            // Same wrapping pattern as the other methods: headers, deadline and token go into
            // CallOptions, and everything else is left to the CallOptions overload below.
            return LoadSources(request, new grpc::CallOptions(headers: headers, deadline: deadline, cancellationToken: cancellationToken));
        }

        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        public virtual global::Prisanix.Remote.Grpc.Contracts.StringListResponse LoadSources(global::Google.Protobuf.WellKnownTypes.Empty request, grpc::CallOptions options)
        {
            // Blocks until the list arrives. An empty list and a failed call are different
            // outcomes here: an empty list is a normal return, and a failure is an RpcException.
            return CallInvoker.BlockingUnaryCall(__Method_LoadSources, null, options, request);
        }

        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        public virtual grpc::AsyncUnaryCall<global::Prisanix.Remote.Grpc.Contracts.StringListResponse> LoadSourcesAsync(global::Google.Protobuf.WellKnownTypes.Empty request, grpc::Metadata? headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default)
        {
            // Non-blocking form of LoadSources. It returns as soon as the call is started, so
            // errors appear only when the result is awaited.
            return LoadSourcesAsync(request, new grpc::CallOptions(headers: headers, deadline: deadline, cancellationToken: cancellationToken));
        }

        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        public virtual grpc::AsyncUnaryCall<global::Prisanix.Remote.Grpc.Contracts.StringListResponse> LoadSourcesAsync(global::Google.Protobuf.WellKnownTypes.Empty request, grpc::CallOptions options)
        {
            // Shares __Method_LoadSources with the blocking version, so server-side handling is
            // the same whichever form the caller picks.
            return CallInvoker.AsyncUnaryCall(__Method_LoadSources, null, options, request);
        }

        /// <summary>
        /// LoadLogRecords has its own LoadLogRecordsRequest type but returns the BytesResponse that
        /// many methods here share. The response type alone therefore does not say what the content
        /// is, and each caller has to decode it according to the method it called.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        public virtual global::Prisanix.Remote.Grpc.Contracts.BytesResponse LoadLogRecords(global::Prisanix.Remote.Grpc.Contracts.LoadLogRecordsRequest request, grpc::Metadata? headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default)
        {
            // Headers given here travel as call metadata alongside the request message. They do
            // not become part of LoadLogRecordsRequest.
            return LoadLogRecords(request, new grpc::CallOptions(headers: headers, deadline: deadline, cancellationToken: cancellationToken));
        }

        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        public virtual global::Prisanix.Remote.Grpc.Contracts.BytesResponse LoadLogRecords(global::Prisanix.Remote.Grpc.Contracts.LoadLogRecordsRequest request, grpc::CallOptions options)
        {
            // Blocking call. With no deadline it waits as long as the server and channel allow, so
            // a large record query can hold the calling thread for a long time.
            return CallInvoker.BlockingUnaryCall(__Method_LoadLogRecords, null, options, request);
        }

        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        public virtual grpc::AsyncUnaryCall<global::Prisanix.Remote.Grpc.Contracts.BytesResponse> LoadLogRecordsAsync(global::Prisanix.Remote.Grpc.Contracts.LoadLogRecordsRequest request, grpc::Metadata? headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default)
        {
            // Supplying a deadline or token here is the only way to bound or abort a slow log
            // query from the client side.
            return LoadLogRecordsAsync(request, new grpc::CallOptions(headers: headers, deadline: deadline, cancellationToken: cancellationToken));
        }

        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        public virtual grpc::AsyncUnaryCall<global::Prisanix.Remote.Grpc.Contracts.BytesResponse> LoadLogRecordsAsync(global::Prisanix.Remote.Grpc.Contracts.LoadLogRecordsRequest request, grpc::CallOptions options)
        {
            // The descriptor __Method_LoadLogRecords fixes the request and response marshallers.
            // Changing the request type in the signature without matching the descriptor would
            // fail at compile time, because AsyncUnaryCall is generic over both.
            return CallInvoker.AsyncUnaryCall(__Method_LoadLogRecords, null, options, request);
        }

        /// <summary>
        /// LoadAuditRecords follows the same shape as LoadLogRecords but takes a distinct
        /// LoadAuditRecordsRequest type. The two queries cannot be mixed up by passing the wrong
        /// request, because the types differ.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        public virtual global::Prisanix.Remote.Grpc.Contracts.BytesResponse LoadAuditRecords(global::Prisanix.Remote.Grpc.Contracts.LoadAuditRecordsRequest request, grpc::Metadata? headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default)
        {
            return LoadAuditRecords(request, new grpc::CallOptions(headers: headers, deadline: deadline, cancellationToken: cancellationToken));
        }

        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        public virtual global::Prisanix.Remote.Grpc.Contracts.BytesResponse LoadAuditRecords(global::Prisanix.Remote.Grpc.Contracts.LoadAuditRecordsRequest request, grpc::CallOptions options)
        {
            // Synchronous audit query. Its result is again a BytesResponse that the caller must
            // interpret.
            return CallInvoker.BlockingUnaryCall(__Method_LoadAuditRecords, null, options, request);
        }

        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        public virtual grpc::AsyncUnaryCall<global::Prisanix.Remote.Grpc.Contracts.BytesResponse> LoadAuditRecordsAsync(global::Prisanix.Remote.Grpc.Contracts.LoadAuditRecordsRequest request, grpc::Metadata? headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default)
        {
            // Convenience async overload that only builds CallOptions and forwards the call.
            return LoadAuditRecordsAsync(request, new grpc::CallOptions(headers: headers, deadline: deadline, cancellationToken: cancellationToken));
        }

        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        public virtual grpc::AsyncUnaryCall<global::Prisanix.Remote.Grpc.Contracts.BytesResponse> LoadAuditRecordsAsync(global::Prisanix.Remote.Grpc.Contracts.LoadAuditRecordsRequest request, grpc::CallOptions options)
        {
            // Returns without waiting. Disposing the returned call before it completes cancels the
            // audit query.
            return CallInvoker.AsyncUnaryCall(__Method_LoadAuditRecords, null, options, request);
        }

        /// <summary>
        /// GetUsers, GetInterfaces, GetPermissionsSets, GetMarkers, GetRoles and GetServices all
        /// take Empty and return BytesResponse. Their signatures are identical, so the compiler
        /// cannot catch a call to the wrong one; only the method descriptor passed to the invoker
        /// tells them apart on the wire.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        public virtual global::Prisanix.Remote.Grpc.Contracts.BytesResponse GetUsers(global::Google.Protobuf.WellKnownTypes.Empty request, grpc::Metadata? headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default)
        {
            return GetUsers(request, new grpc::CallOptions(headers: headers, deadline: deadline, cancellationToken: cancellationToken));
        }

        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        public virtual global::Prisanix.Remote.Grpc.Contracts.BytesResponse GetUsers(global::Google.Protobuf.WellKnownTypes.Empty request, grpc::CallOptions options)
        {
            // Uses __Method_GetUsers. Copying this body for a new RPC without changing the
            // descriptor would silently call GetUsers on the server.
            return CallInvoker.BlockingUnaryCall(__Method_GetUsers, null, options, request);
        }

        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        public virtual grpc::AsyncUnaryCall<global::Prisanix.Remote.Grpc.Contracts.BytesResponse> GetUsersAsync(global::Google.Protobuf.WellKnownTypes.Empty request, grpc::Metadata? headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default)
        {
            // Same wrapping as every other convenience overload; the null-able headers stay null
            // when omitted, and the call then carries no extra metadata.
            return GetUsersAsync(request, new grpc::CallOptions(headers: headers, deadline: deadline, cancellationToken: cancellationToken));
        }

        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        public virtual grpc::AsyncUnaryCall<global::Prisanix.Remote.Grpc.Contracts.BytesResponse> GetUsersAsync(global::Google.Protobuf.WellKnownTypes.Empty request, grpc::CallOptions options)
        {
            // Async form of GetUsers. The BytesResponse is available only after the returned call
            // completes.
            return CallInvoker.AsyncUnaryCall(__Method_GetUsers, null, options, request);
        }

        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        public virtual global::Prisanix.Remote.Grpc.Contracts.BytesResponse GetInterfaces(global::Google.Protobuf.WellKnownTypes.Empty request, grpc::Metadata? headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default)
        {
            return GetInterfaces(request, new grpc::CallOptions(headers: headers, deadline: deadline, cancellationToken: cancellationToken));
        }

        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        public virtual global::Prisanix.Remote.Grpc.Contracts.BytesResponse GetInterfaces(global::Google.Protobuf.WellKnownTypes.Empty request, grpc::CallOptions options)
        {
            // Blocking fetch bound to __Method_GetInterfaces. It has the same Empty-in,
            // BytesResponse-out contract as GetUsers but is routed to a different server method.
            return CallInvoker.BlockingUnaryCall(__Method_GetInterfaces, null, options, request);
        }

        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        public virtual grpc::AsyncUnaryCall<global::Prisanix.Remote.Grpc.Contracts.BytesResponse> GetInterfacesAsync(global::Google.Protobuf.WellKnownTypes.Empty request, grpc::Metadata? headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default)
        {
            return GetInterfacesAsync(request, new grpc::CallOptions(headers: headers, deadline: deadline, cancellationToken: cancellationToken));
        }

        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        public virtual grpc::AsyncUnaryCall<global::Prisanix.Remote.Grpc.Contracts.BytesResponse> GetInterfacesAsync(global::Google.Protobuf.WellKnownTypes.Empty request, grpc::CallOptions options)
        {
            // Non-blocking GetInterfaces; any transport or server error is deferred until the
            // result is awaited.
            return CallInvoker.AsyncUnaryCall(__Method_GetInterfaces, null, options, request);
        }

        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        public virtual global::Prisanix.Remote.Grpc.Contracts.BytesResponse GetPermissionsSets(global::Google.Protobuf.WellKnownTypes.Empty request, grpc::Metadata? headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default)
        {
            return GetPermissionsSets(request, new grpc::CallOptions(headers: headers, deadline: deadline, cancellationToken: cancellationToken));
        }

        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        public virtual global::Prisanix.Remote.Grpc.Contracts.BytesResponse GetPermissionsSets(global::Google.Protobuf.WellKnownTypes.Empty request, grpc::CallOptions options)
        {
            // Blocking call using __Method_GetPermissionsSets. Like the other Empty-request
            // methods, it sends no parameters, so any filtering has to come from the server or
            // from metadata.
            return CallInvoker.BlockingUnaryCall(__Method_GetPermissionsSets, null, options, request);
        }

        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        public virtual grpc::AsyncUnaryCall<global::Prisanix.Remote.Grpc.Contracts.BytesResponse> GetPermissionsSetsAsync(global::Google.Protobuf.WellKnownTypes.Empty request, grpc::Metadata? headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default)
        {
            return GetPermissionsSetsAsync(request, new grpc::CallOptions(headers: headers, deadline: deadline, cancellationToken: cancellationToken));
        }

        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        public virtual grpc::AsyncUnaryCall<global::Prisanix.Remote.Grpc.Contracts.BytesResponse> GetPermissionsSetsAsync(global::Google.Protobuf.WellKnownTypes.Empty request, grpc::CallOptions options)
        {
            // Async counterpart, same descriptor, same response shape.
            return CallInvoker.AsyncUnaryCall(__Method_GetPermissionsSets, null, options, request);
        }

        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        public virtual global::Prisanix.Remote.Grpc.Contracts.BytesResponse GetMarkers(global::Google.Protobuf.WellKnownTypes.Empty request, grpc::Metadata? headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default)
        {
            return GetMarkers(request, new grpc::CallOptions(headers: headers, deadline: deadline, cancellationToken: cancellationToken));
        }

        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        public virtual global::Prisanix.Remote.Grpc.Contracts.BytesResponse GetMarkers(global::Google.Protobuf.WellKnownTypes.Empty request, grpc::CallOptions options)
        {
            // Blocking GetMarkers through __Method_GetMarkers. It follows the same error rules: a
            // non-OK status is thrown as RpcException.
            return CallInvoker.BlockingUnaryCall(__Method_GetMarkers, null, options, request);
        }

        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        public virtual grpc::AsyncUnaryCall<global::Prisanix.Remote.Grpc.Contracts.BytesResponse> GetMarkersAsync(global::Google.Protobuf.WellKnownTypes.Empty request, grpc::Metadata? headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default)
        {
            return GetMarkersAsync(request, new grpc::CallOptions(headers: headers, deadline: deadline, cancellationToken: cancellationToken));
        }

        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        public virtual grpc::AsyncUnaryCall<global::Prisanix.Remote.Grpc.Contracts.BytesResponse> GetMarkersAsync(global::Google.Protobuf.WellKnownTypes.Empty request, grpc::CallOptions options)
        {
            // Async GetMarkers; the caller should dispose the returned call after use.
            return CallInvoker.AsyncUnaryCall(__Method_GetMarkers, null, options, request);
        }

        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        public virtual global::Prisanix.Remote.Grpc.Contracts.BytesResponse GetRoles(global::Google.Protobuf.WellKnownTypes.Empty request, grpc::Metadata? headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default)
        {
            return GetRoles(request, new grpc::CallOptions(headers: headers, deadline: deadline, cancellationToken: cancellationToken));
        }

        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        public virtual global::Prisanix.Remote.Grpc.Contracts.BytesResponse GetRoles(global::Google.Protobuf.WellKnownTypes.Empty request, grpc::CallOptions options)
        {
            // Blocking GetRoles through __Method_GetRoles. The response is a BytesResponse that
            // the caller decodes.
            return CallInvoker.BlockingUnaryCall(__Method_GetRoles, null, options, request);
        }

        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        public virtual grpc::AsyncUnaryCall<global::Prisanix.Remote.Grpc.Contracts.BytesResponse> GetRolesAsync(global::Google.Protobuf.WellKnownTypes.Empty request, grpc::Metadata? headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default)
        {
            return GetRolesAsync(request, new grpc::CallOptions(headers: headers, deadline: deadline, cancellationToken: cancellationToken));
        }

        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        public virtual grpc::AsyncUnaryCall<global::Prisanix.Remote.Grpc.Contracts.BytesResponse> GetRolesAsync(global::Google.Protobuf.WellKnownTypes.Empty request, grpc::CallOptions options)
        {
            // Async GetRoles; same descriptor as the blocking form.
            return CallInvoker.AsyncUnaryCall(__Method_GetRoles, null, options, request);
        }

        /// <summary>
        /// GetUserByCode takes a GuidRequest, the same request type DeleteUser uses. Swapping these
        /// two calls would type-check but hit a different server method.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        public virtual global::Prisanix.Remote.Grpc.Contracts.BytesResponse GetUserByCode(global::Prisanix.Remote.Grpc.Contracts.GuidRequest request, grpc::Metadata? headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default)
        {
            return GetUserByCode(request, new grpc::CallOptions(headers: headers, deadline: deadline, cancellationToken: cancellationToken));
        }

        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        public virtual global::Prisanix.Remote.Grpc.Contracts.BytesResponse GetUserByCode(global::Prisanix.Remote.Grpc.Contracts.GuidRequest request, grpc::CallOptions options)
        {
            // Blocking lookup by GuidRequest. The result comes back as a BytesResponse, like the
            // bulk GetUsers call.
            return CallInvoker.BlockingUnaryCall(__Method_GetUserByCode, null, options, request);
        }

        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        public virtual grpc::AsyncUnaryCall<global::Prisanix.Remote.Grpc.Contracts.BytesResponse> GetUserByCodeAsync(global::Prisanix.Remote.Grpc.Contracts.GuidRequest request, grpc::Metadata? headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default)
        {
            return GetUserByCodeAsync(request, new grpc::CallOptions(headers: headers, deadline: deadline, cancellationToken: cancellationToken));
        }

        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        public virtual grpc::AsyncUnaryCall<global::Prisanix.Remote.Grpc.Contracts.BytesResponse> GetUserByCodeAsync(global::Prisanix.Remote.Grpc.Contracts.GuidRequest request, grpc::CallOptions options)
        {
            // Async lookup through __Method_GetUserByCode; errors surface when awaited.
            return CallInvoker.AsyncUnaryCall(__Method_GetUserByCode, null, options, request);
        }

        /// <summary>
        /// UpdateUser sends a BytesRequest and gets Empty back. Success is shown only by the
        /// absence of an RpcException, and the call returns no updated data.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        public virtual global::Google.Protobuf.WellKnownTypes.Empty UpdateUser(global::Prisanix.Remote.Grpc.Contracts.BytesRequest request, grpc::Metadata? headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default)
        {
            return UpdateUser(request, new grpc::CallOptions(headers: headers, deadline: deadline, cancellationToken: cancellationToken));
        }

        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        public virtual global::Google.Protobuf.WellKnownTypes.Empty UpdateUser(global::Prisanix.Remote.Grpc.Contracts.BytesRequest request, grpc::CallOptions options)
        {
            // Blocking update. If it throws, this client cannot tell whether the server applied
            // the change before the failure was reported.
            return CallInvoker.BlockingUnaryCall(__Method_UpdateUser, null, options, request);
        }

        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        public virtual grpc::AsyncUnaryCall<global::Google.Protobuf.WellKnownTypes.Empty> UpdateUserAsync(global::Prisanix.Remote.Grpc.Contracts.BytesRequest request, grpc::Metadata? headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default)
        {
            return UpdateUserAsync(request, new grpc::CallOptions(headers: headers, deadline: deadline, cancellationToken: cancellationToken));
        }

        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        public virtual grpc::AsyncUnaryCall<global::Google.Protobuf.WellKnownTypes.Empty> UpdateUserAsync(global::Prisanix.Remote.Grpc.Contracts.BytesRequest request, grpc::CallOptions options)
        {
            // Async update through __Method_UpdateUser. Cancelling it after it has been sent does
            // not undo work the server has already done.
            return CallInvoker.AsyncUnaryCall(__Method_UpdateUser, null, options, request);
        }

        /// <summary>
        /// DeleteUser takes the same GuidRequest as GetUserByCode and returns Empty, so a normal
        /// return is the only confirmation the caller receives.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        public virtual global::Google.Protobuf.WellKnownTypes.Empty DeleteUser(global::Prisanix.Remote.Grpc.Contracts.GuidRequest request, grpc::Metadata? headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default)
        {
            return DeleteUser(request, new grpc::CallOptions(headers: headers, deadline: deadline, cancellationToken: cancellationToken));
        }

        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        public virtual global::Google.Protobuf.WellKnownTypes.Empty DeleteUser(global::Prisanix.Remote.Grpc.Contracts.GuidRequest request, grpc::CallOptions options)
        {
            // Blocking delete through __Method_DeleteUser; a non-OK status is thrown as
            // RpcException.
            return CallInvoker.BlockingUnaryCall(__Method_DeleteUser, null, options, request);
        }

        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        public virtual grpc::AsyncUnaryCall<global::Google.Protobuf.WellKnownTypes.Empty> DeleteUserAsync(global::Prisanix.Remote.Grpc.Contracts.GuidRequest request, grpc::Metadata? headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default)
        {
            return DeleteUserAsync(request, new grpc::CallOptions(headers: headers, deadline: deadline, cancellationToken: cancellationToken));
        }

        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        public virtual grpc::AsyncUnaryCall<global::Google.Protobuf.WellKnownTypes.Empty> DeleteUserAsync(global::Prisanix.Remote.Grpc.Contracts.GuidRequest request, grpc::CallOptions options)
        {
            // Async delete. The returned call completes with Empty on success.
            return CallInvoker.AsyncUnaryCall(__Method_DeleteUser, null, options, request);
        }

        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        public virtual global::Prisanix.Remote.Grpc.Contracts.BytesResponse GetServices(global::Google.Protobuf.WellKnownTypes.Empty request, grpc::Metadata? headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default)
        {
            return GetServices(request, new grpc::CallOptions(headers: headers, deadline: deadline, cancellationToken: cancellationToken));
        }

        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        public virtual global::Prisanix.Remote.Grpc.Contracts.BytesResponse GetServices(global::Google.Protobuf.WellKnownTypes.Empty request, grpc::CallOptions options)
        {
            // Blocking GetServices through __Method_GetServices; same Empty-in, BytesResponse-out
            // shape as the other listing calls.
            return CallInvoker.BlockingUnaryCall(__Method_GetServices, null, options, request);
        }

        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        public virtual grpc::AsyncUnaryCall<global::Prisanix.Remote.Grpc.Contracts.BytesResponse> GetServicesAsync(global::Google.Protobuf.WellKnownTypes.Empty request, grpc::Metadata? headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default)
        {
            return GetServicesAsync(request, new grpc::CallOptions(headers: headers, deadline: deadline, cancellationToken: cancellationToken));
        }

        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        public virtual grpc::AsyncUnaryCall<global::Prisanix.Remote.Grpc.Contracts.BytesResponse> GetServicesAsync(global::Google.Protobuf.WellKnownTypes.Empty request, grpc::CallOptions options)
        {
            // Async GetServices; returns immediately and yields the BytesResponse once awaited.
            return CallInvoker.AsyncUnaryCall(__Method_GetServices, null, options, request);
        }

        /// <summary>
        /// InvokeService sends a BytesRequest, the same request type UpdateUser uses, but returns a
        /// BytesResponse instead of Empty. Request and response content are opaque at this layer.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        public virtual global::Prisanix.Remote.Grpc.Contracts.BytesResponse InvokeService(global::Prisanix.Remote.Grpc.Contracts.BytesRequest request, grpc::Metadata? headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default)
        {
            return InvokeService(request, new grpc::CallOptions(headers: headers, deadline: deadline, cancellationToken: cancellationToken));
        }

        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        public virtual global::Prisanix.Remote.Grpc.Contracts.BytesResponse InvokeService(global::Prisanix.Remote.Grpc.Contracts.BytesRequest request, grpc::CallOptions options)
        {
            // Blocking invocation through __Method_InvokeService. Like every blocking method here,
            // it holds the calling thread until the reply or an RpcException, bounded only by any
            // deadline or cancellation set in the options.
            return CallInvoker.BlockingUnaryCall(__Method_InvokeService, null, options, request);
        }
        #endregion
      }
    }
}
#endregion
