/*
 * A generated gRPC client exposes four unary calls: license install, module listing, module
 * install and module uninstall. Each call has four entry points: blocking and async, each taking
 * either loose headers, deadline and token or a ready CallOptions. The loose overloads only bundle
 * their arguments into CallOptions and forward, so per-call behaviour lives in the CallOptions
 * overloads. Those pass the matching __Method_ descriptor to the base class CallInvoker, which
 * serialises the request and sends it over the channel. The client holds no per-call state, so one
 * instance can issue calls concurrently.
 */
#pragma warning disable 0414, 1591, 8981
#region Designer generated code

using grpcCore = global::Grpc.Core;
using grpcWkt = global::Google.Protobuf.WellKnownTypes;

namespace Prisanix.Remote.Grpc.Contracts {
  public static partial class PrisanixRemoteService
  {
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Generated code.")]
    public partial class PrisanixRemoteServiceClient : grpcCore::ClientBase<PrisanixRemoteServiceClient>
    {
        /// <summary>
        /// Sends the license bytes and blocks the calling thread until a StringValue reply arrives,
        /// the deadline passes or the token cancels; gRPC failures surface as RpcException rather
        /// than as a return value.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        public virtual grpcWkt::StringValue InstallLicense(global::Prisanix.Remote.Grpc.Contracts.BytesRequest request, grpcCore::Metadata? headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default)
        {
            // Null headers add no extra metadata, a null deadline leaves the call unbounded, and
            // the default token never cancels, so a bare call can wait indefinitely.
            return InstallLicense(request, new grpcCore::CallOptions(headers, deadline, cancellationToken));
        }
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        public virtual grpcWkt::StringValue InstallLicense(global::Prisanix.Remote.Grpc.Contracts.BytesRequest request, grpcCore::CallOptions options)
        {
            // The null host argument means the channel's own target is used; BlockingUnaryCall
            // does not return until the unary exchange completes.
            return CallInvoker.BlockingUnaryCall(__Method_InstallLicense, null, options, request);
        }
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        public virtual grpcCore::AsyncUnaryCall<grpcWkt::StringValue> InstallLicenseAsync(global::Prisanix.Remote.Grpc.Contracts.BytesRequest request, grpcCore::Metadata? headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default)
        {
            // Returns as soon as the request is started; the StringValue arrives when the returned
            // AsyncUnaryCall is awaited.
            return InstallLicenseAsync(request, new grpcCore::CallOptions(headers, deadline, cancellationToken));
        }
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        public virtual grpcCore::AsyncUnaryCall<grpcWkt::StringValue> InstallLicenseAsync(global::Prisanix.Remote.Grpc.Contracts.BytesRequest request, grpcCore::CallOptions options)
        {
            // The AsyncUnaryCall should be awaited or disposed, because disposing it before
            // completion cancels the call; response headers and trailers are also read from this
            // object.
            return CallInvoker.AsyncUnaryCall(__Method_InstallLicense, null, options, request);
        }
        /// <summary>
        /// Takes the protobuf Empty message because the call needs no input, and returns the module
        /// list as a BytesResponse whose content this client does not interpret.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        public virtual global::Prisanix.Remote.Grpc.Contracts.BytesResponse GetInstalledModules(grpcWkt::Empty request, grpcCore::Metadata? headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default)
        {
            return GetInstalledModules(request, new grpcCore::CallOptions(headers, deadline, cancellationToken));
        }
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        public virtual global::Prisanix.Remote.Grpc.Contracts.BytesResponse GetInstalledModules(grpcWkt::Empty request, grpcCore::CallOptions options)
        {
            // Same blocking path as InstallLicense, but keyed to the __Method_GetInstalledModules
            // descriptor, which fixes the request and response types for serialisation.
            return CallInvoker.BlockingUnaryCall(__Method_GetInstalledModules, null, options, request);
        }
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        public virtual grpcCore::AsyncUnaryCall<global::Prisanix.Remote.Grpc.Contracts.BytesResponse> GetInstalledModulesAsync(grpcWkt::Empty request, grpcCore::Metadata? headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default)
        {
            return GetInstalledModulesAsync(request, new grpcCore::CallOptions(headers, deadline, cancellationToken));
        }
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        public virtual grpcCore::AsyncUnaryCall<global::Prisanix.Remote.Grpc.Contracts.BytesResponse> GetInstalledModulesAsync(grpcWkt::Empty request, grpcCore::CallOptions options)
        {
            // The async form shares the descriptor with the blocking form, so both reach the same
            // server method.
            return CallInvoker.AsyncUnaryCall(__Method_GetInstalledModules, null, options, request);
        }
        /// <summary>
        /// Returns Empty, so a normal return is the only sign of success; any server-side failure
        /// shows up as an RpcException.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        public virtual grpcWkt::Empty InstalledModule(global::Prisanix.Remote.Grpc.Contracts.InstalledModuleRequest request, grpcCore::Metadata? headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default)
        {
            return InstalledModule(request, new grpcCore::CallOptions(headers, deadline, cancellationToken));
        }
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        public virtual grpcWkt::Empty InstalledModule(global::Prisanix.Remote.Grpc.Contracts.InstalledModuleRequest request, grpcCore::CallOptions options)
        {
            // Blocks until the server acknowledges the module described by the request.
            return CallInvoker.BlockingUnaryCall(__Method_InstalledModule, null, options, request);
        }
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        public virtual grpcCore::AsyncUnaryCall<grpcWkt::Empty> InstalledModuleAsync(global::Prisanix.Remote.Grpc.Contracts.InstalledModuleRequest request, grpcCore::Metadata? headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default)
        {
            return InstalledModuleAsync(request, new grpcCore::CallOptions(headers, deadline, cancellationToken));
        }
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        public virtual grpcCore::AsyncUnaryCall<grpcWkt::Empty> InstalledModuleAsync(global::Prisanix.Remote.Grpc.Contracts.InstalledModuleRequest request, grpcCore::CallOptions options)
        {
            return CallInvoker.AsyncUnaryCall(__Method_InstalledModule, null, options, request);
        }
        /// <summary>
        /// Identifies the module to remove by a GuidRequest instead of the full
        /// InstalledModuleRequest used by InstalledModule.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        public virtual grpcWkt::Empty UnInstalledModule(global::Prisanix.Remote.Grpc.Contracts.GuidRequest request, grpcCore::Metadata? headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default)
        {
            return UnInstalledModule(request, new grpcCore::CallOptions(headers, deadline, cancellationToken));
        }
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        public virtual grpcWkt::Empty UnInstalledModule(global::Prisanix.Remote.Grpc.Contracts.GuidRequest request, grpcCore::CallOptions options)
        {
            // As with InstalledModule, the Empty reply carries no data, so callers learn of
            // failure only through an exception.
            return CallInvoker.BlockingUnaryCall(__Method_UnInstalledModule, null, options, request);
        }
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        public virtual grpcCore::AsyncUnaryCall<grpcWkt::Empty> UnInstalledModuleAsync(global::Prisanix.Remote.Grpc.Contracts.GuidRequest request, grpcCore::Metadata? headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default)
        {
            return UnInstalledModuleAsync(request, new grpcCore::CallOptions(headers, deadline, cancellationToken));
        }
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        public virtual grpcCore::AsyncUnaryCall<grpcWkt::Empty> UnInstalledModuleAsync(global::Prisanix.Remote.Grpc.Contracts.GuidRequest request, grpcCore::CallOptions options)
        {
            // Every async overload in this client ends in CallInvoker.AsyncUnaryCall; only the
            // descriptor and the message types differ.
            return CallInvoker.AsyncUnaryCall(__Method_UnInstalledModule, null, options, request);
        }
        /// <summary>Creates a new instance of client from given <c>ClientBaseConfiguration</c>.</summary>
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        protected override PrisanixRemoteServiceClient NewInstance(ClientBaseConfiguration configuration)
        {
            // ClientBase calls this when deriving a client from altered configuration, for example
            // through WithHost, so the derived client keeps this concrete type.
            return new PrisanixRemoteServiceClient(configuration);
        }
    }
  }
}
#endregion
