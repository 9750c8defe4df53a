/*
 * Declares, as static read-only fields of the partial service class, the wire contract for one
 * gRPC service: one marshaller per message type and one method descriptor per remote operation.
 * Each marshaller pairs the class's serialize helper with a deserializer that parses incoming
 * bytes through that message type's protobuf Parser. Each descriptor joins a call type, the shared
 * service name, an operation name and a request and a response marshaller. Static field
 * initializers run in the order they are written, so the service name and every marshaller are set
 * before the descriptors below read them. Of the fifty descriptors, all are unary except
 * SubscribeEvents, where the server streams.
 */
using grpc = global::Grpc.Core;
using google = global::Google.Protobuf.WellKnownTypes;

namespace Prisanix.Remote.Grpc.Contracts
{
    public static partial class PrisanixRemoteService
    {
        /// <summary>
        /// This is the protobuf package plus the service name, and it forms the first half of every
        /// call path, for example "/prisanix.remote.PrisanixRemoteService/GetObject". The server
        /// must register exactly this string, or every call here fails with Unimplemented.
        /// </summary>
        static readonly string __ServiceName = "prisanix.remote.PrisanixRemoteService";

        /// <summary>
        /// Marshaller for ClientIdRequest, used only as the request of JoinToNotification and
        /// SubscribeEvents. The lambda hands ClientIdRequest.Parser to the deserialize helper, so
        /// bytes read here always become that type. These fields must stay above the descriptors: a
        /// descriptor declared earlier in the file would read a marshaller field that has not been
        /// set yet and get null.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        static readonly grpc::Marshaller<ClientIdRequest> __Marshaller_prisanix_remote_ClientIdRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, ClientIdRequest.Parser));
        /// <summary>
        /// Handles google.protobuf.Empty, which has no fields, in both directions. It is the
        /// request of the fifteen operations that take no input, such as GetUsers, and the reply of
        /// the fifteen that return nothing, such as SetParam. ApplyDatabaseChanges uses it on both
        /// sides, so twenty-nine descriptors share this one instance.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        static readonly grpc::Marshaller<google::Empty> __Marshaller_google_protobuf_Empty = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, google::Empty.Parser));
        /// <summary>
        /// Used only as the response of SubscribeEvents. Because that call streams, this marshaller
        /// parses every message the server pushes on the stream, not just a single reply.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        static readonly grpc::Marshaller<global::Prisanix.Remote.Grpc.Contracts.EventDataMessage> __Marshaller_prisanix_remote_EventDataMessage = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Prisanix.Remote.Grpc.Contracts.EventDataMessage.Parser));
        /// <summary>
        /// Shared as the request of six operations: RaiseEvent, SaveObject, ExecuteQuery,
        /// UpdateUser, InvokeService and InstallLicense. Any change to the BytesRequest message
        /// therefore reaches all six at once.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        static readonly grpc::Marshaller<BytesRequest> __Marshaller_prisanix_remote_BytesRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, BytesRequest.Parser));
        /// <summary>
        /// The fully qualified StringValue here is the same type as google::StringValue in the
        /// descriptors, because of the alias at the top of the file. This one instance serves the
        /// string-keyed requests (LoadAllDictionaryData, GetConfigs, GetAllResourceNames,
        /// GetResourceAsBytes) and the string replies (GetContextName, GetLicenseInfo,
        /// InstallLicense).
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        static readonly grpc::Marshaller<global::Google.Protobuf.WellKnownTypes.StringValue> __Marshaller_google_protobuf_StringValue = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Google.Protobuf.WellKnownTypes.StringValue.Parser));
        /// <summary>
        /// Reply marshaller for twenty-one operations, from GetMetadata and GetObject through
        /// GetDatabaseChanges and GetInstalledModules. Changing the BytesResponse message changes
        /// the reply of all of them.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        static readonly grpc::Marshaller<global::Prisanix.Remote.Grpc.Contracts.BytesResponse> __Marshaller_prisanix_remote_BytesResponse = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Prisanix.Remote.Grpc.Contracts.BytesResponse.Parser));
        /// <summary>
        /// Used only by GetNowDateTime, as its reply.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        static readonly grpc::Marshaller<DateTimeResponse> __Marshaller_prisanix_remote_DateTimeResponse = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, DateTimeResponse.Parser));
        /// <summary>
        /// Used only as the request of GetObject.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        static readonly grpc::Marshaller<GetObjectRequest> __Marshaller_prisanix_remote_GetObjectRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, GetObjectRequest.Parser));
        /// <summary>
        /// Used only as the request of ProcessDocumentTo.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        static readonly grpc::Marshaller<ProcessDocumentToRequest> __Marshaller_prisanix_remote_ProcessDocumentToRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, ProcessDocumentToRequest.Parser));
        /// <summary>
        /// Request marshaller for nine operations that take a GuidRequest: GetActualRegisterNames,
        /// GetUserByCode, DeleteUser, TryLockUser, UpdateLocks, IsDatabaseLocked, LockDatabase,
        /// ReleaseDatabase and UnInstalledModule.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        static readonly grpc::Marshaller<GuidRequest> __Marshaller_prisanix_remote_GuidRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, GuidRequest.Parser));
        /// <summary>
        /// Reply marshaller for the three operations that return a StringListResponse:
        /// GetActualRegisterNames, GetAllResourceNames and LoadSources.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        static readonly grpc::Marshaller<StringListResponse> __Marshaller_prisanix_remote_StringListResponse = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, StringListResponse.Parser));
        /// <summary>
        /// Used only as the request of FindSequenceDocuments.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        static readonly grpc::Marshaller<FindSequenceDocumentsRequest> __Marshaller_prisanix_remote_FindSequenceDocumentsRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, FindSequenceDocumentsRequest.Parser));
        /// <summary>
        /// Used only as the reply of FindSequenceDocuments, the single operation whose result is a
        /// GuidListResponse.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        static readonly grpc::Marshaller<GuidListResponse> __Marshaller_prisanix_remote_GuidListResponse = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, GuidListResponse.Parser));
        /// <summary>
        /// Used only as the request of GetParam.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        static readonly grpc::Marshaller<GetParamRequest> __Marshaller_prisanix_remote_GetParamRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, GetParamRequest.Parser));
        /// <summary>
        /// Used only as the request of SetParam; GetParam and SetParam have separate request types
        /// rather than one shared type.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        static readonly grpc::Marshaller<SetParamRequest> __Marshaller_prisanix_remote_SetParamRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, SetParamRequest.Parser));
        /// <summary>
        /// Used only as the request of SaveConfig.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        static readonly grpc::Marshaller<SaveConfigRequest> __Marshaller_prisanix_remote_SaveConfigRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, SaveConfigRequest.Parser));
        /// <summary>
        /// Used only as the request of Write.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        static readonly grpc::Marshaller<WriteRequest> __Marshaller_prisanix_remote_WriteRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, WriteRequest.Parser));
        /// <summary>
        /// Used only as the request of LoadLogRecords.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        static readonly grpc::Marshaller<LoadLogRecordsRequest> __Marshaller_prisanix_remote_LoadLogRecordsRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, LoadLogRecordsRequest.Parser));
        /// <summary>
        /// Used only as the request of LoadAuditRecords, so log and audit queries can carry
        /// different fields even though both reply with BytesResponse.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        static readonly grpc::Marshaller<LoadAuditRecordsRequest> __Marshaller_prisanix_remote_LoadAuditRecordsRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, LoadAuditRecordsRequest.Parser));
        /// <summary>
        /// Shared by TryLock and ReleaseLock, so acquiring and releasing a lock send the same
        /// request shape.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        static readonly grpc::Marshaller<LockRequest> __Marshaller_prisanix_remote_LockRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, LockRequest.Parser));
        /// <summary>
        /// Reply marshaller for TryLock, TryLockUser, FastCheckDatabase, IsDatabaseLocked and
        /// CheckVersion. Under proto3 a false value is the default and is not written, so a false
        /// reply arrives as an empty body and parses back to false.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        static readonly grpc::Marshaller<google::BoolValue> __Marshaller_google_protobuf_BoolValue = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, google::BoolValue.Parser));
        /// <summary>
        /// Used only as the request of ClearLocks.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        static readonly grpc::Marshaller<ClearLocksRequest> __Marshaller_prisanix_remote_ClearLocksRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, ClearLocksRequest.Parser));
        /// <summary>
        /// Used only as the request of CheckVersion.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        static readonly grpc::Marshaller<CheckVersionRequest> __Marshaller_prisanix_remote_CheckVersionRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, CheckVersionRequest.Parser));
        /// <summary>
        /// Used only as the request of InstalledModule; its counterpart UnInstalledModule takes a
        /// GuidRequest instead.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        static readonly grpc::Marshaller<InstalledModuleRequest> __Marshaller_prisanix_remote_InstalledModuleRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, InstalledModuleRequest.Parser));

        /// <summary>
        /// A unary call takes exactly one request and returns exactly one reply. The wire path is
        /// the service name plus this string, here
        /// "/prisanix.remote.PrisanixRemoteService/JoinToNotification". Because the reply is Empty,
        /// only a completed call or an error status tells the caller the outcome.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        static readonly grpc::Method<ClientIdRequest, google::Empty> __Method_JoinToNotification = new grpc::Method<ClientIdRequest, google::Empty>(
            grpc::MethodType.Unary,
            __ServiceName,
            "JoinToNotification",
            __Marshaller_prisanix_remote_ClientIdRequest,
            __Marshaller_google_protobuf_Empty);

        /// <summary>
        /// The only server-streaming descriptor. The client sends one ClientIdRequest, and the
        /// server may write any number of EventDataMessage items before it ends the call. It shares
        /// its request type with JoinToNotification, and the operation name string is the wire
        /// identifier: renaming the field leaves calls working, but changing the string does not.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        static readonly grpc::Method<ClientIdRequest, global::Prisanix.Remote.Grpc.Contracts.EventDataMessage> __Method_SubscribeEvents = new grpc::Method<ClientIdRequest, global::Prisanix.Remote.Grpc.Contracts.EventDataMessage>(
            grpc::MethodType.ServerStreaming,
            __ServiceName,
            "SubscribeEvents",
            __Marshaller_prisanix_remote_ClientIdRequest,
            __Marshaller_prisanix_remote_EventDataMessage);

        /// <summary>
        /// Sends a BytesRequest and gets Empty back, so nothing but the call status reports the
        /// result.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        static readonly grpc::Method<BytesRequest, google::Empty> __Method_RaiseEvent = new grpc::Method<BytesRequest, google::Empty>(
            grpc::MethodType.Unary,
            __ServiceName,
            "RaiseEvent",
            __Marshaller_prisanix_remote_BytesRequest,
            __Marshaller_google_protobuf_Empty);

        /// <summary>
        /// Takes no input and returns a single string wrapped in StringValue. GetLicenseInfo below
        /// has the identical request and reply types.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        static readonly grpc::Method<google::Empty, google::StringValue> __Method_GetContextName = new grpc::Method<google::Empty, google::StringValue>(
            grpc::MethodType.Unary,
            __ServiceName,
            "GetContextName",
            __Marshaller_google_protobuf_Empty,
            __Marshaller_google_protobuf_StringValue);

        /// <summary>
        /// Empty in, BytesResponse out, the same shape as GetUsers, GetInterfaces,
        /// GetPermissionsSets, GetMarkers, GetRoles, GetServices, GetDatabaseChanges and
        /// GetInstalledModules. Since the types of these nine descriptors match, only the name
        /// string tells them apart, and the compiler cannot catch a wrong string here.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        static readonly grpc::Method<google::Empty, global::Prisanix.Remote.Grpc.Contracts.BytesResponse> __Method_GetMetadata = new grpc::Method<google::Empty, global::Prisanix.Remote.Grpc.Contracts.BytesResponse>(
            grpc::MethodType.Unary,
            __ServiceName,
            "GetMetadata",
            __Marshaller_google_protobuf_Empty,
            __Marshaller_prisanix_remote_BytesResponse);

        /// <summary>
        /// Empty in, DateTimeResponse out; the only descriptor that uses the DateTimeResponse
        /// marshaller.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        static readonly grpc::Method<google::Empty, DateTimeResponse> __Method_GetNowDateTime = new grpc::Method<google::Empty, DateTimeResponse>(
            grpc::MethodType.Unary,
            __ServiceName,
            "GetNowDateTime",
            __Marshaller_google_protobuf_Empty,
            __Marshaller_prisanix_remote_DateTimeResponse);

        /// <summary>
        /// Pairs its dedicated GetObjectRequest with the shared BytesResponse reply.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        static readonly grpc::Method<GetObjectRequest, global::Prisanix.Remote.Grpc.Contracts.BytesResponse> __Method_GetObject = new grpc::Method<GetObjectRequest, global::Prisanix.Remote.Grpc.Contracts.BytesResponse>(
            grpc::MethodType.Unary,
            __ServiceName,
            "GetObject",
            __Marshaller_prisanix_remote_GetObjectRequest,
            __Marshaller_prisanix_remote_BytesResponse);

        /// <summary>
        /// BytesRequest in and BytesResponse out, the same typed shape as ExecuteQuery and
        /// InvokeService.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        static readonly grpc::Method<BytesRequest, global::Prisanix.Remote.Grpc.Contracts.BytesResponse> __Method_SaveObject = new grpc::Method<BytesRequest, global::Prisanix.Remote.Grpc.Contracts.BytesResponse>(
            grpc::MethodType.Unary,
            __ServiceName,
            "SaveObject",
            __Marshaller_prisanix_remote_BytesRequest,
            __Marshaller_prisanix_remote_BytesResponse);

        /// <summary>
        /// Keyed by a single string in StringValue and answered with BytesResponse, like GetConfigs
        /// and GetResourceAsBytes.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        static readonly grpc::Method<google::StringValue, global::Prisanix.Remote.Grpc.Contracts.BytesResponse> __Method_LoadAllDictionaryData = new grpc::Method<google::StringValue, global::Prisanix.Remote.Grpc.Contracts.BytesResponse>(
            grpc::MethodType.Unary,
            __ServiceName,
            "LoadAllDictionaryData",
            __Marshaller_google_protobuf_StringValue,
            __Marshaller_prisanix_remote_BytesResponse);

        /// <summary>
        /// Dedicated ProcessDocumentToRequest in, shared BytesResponse out.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        static readonly grpc::Method<ProcessDocumentToRequest, global::Prisanix.Remote.Grpc.Contracts.BytesResponse> __Method_ProcessDocumentTo = new grpc::Method<ProcessDocumentToRequest, global::Prisanix.Remote.Grpc.Contracts.BytesResponse>(
            grpc::MethodType.Unary,
            __ServiceName,
            "ProcessDocumentTo",
            __Marshaller_prisanix_remote_ProcessDocumentToRequest,
            __Marshaller_prisanix_remote_BytesResponse);

        /// <summary>
        /// GuidRequest in and StringListResponse out; the only GuidRequest operation that replies
        /// with a list.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        static readonly grpc::Method<GuidRequest, StringListResponse> __Method_GetActualRegisterNames = new grpc::Method<GuidRequest, StringListResponse>(
            grpc::MethodType.Unary,
            __ServiceName,
            "GetActualRegisterNames",
            __Marshaller_prisanix_remote_GuidRequest,
            __Marshaller_prisanix_remote_StringListResponse);

        /// <summary>
        /// The only user of both the FindSequenceDocumentsRequest and GuidListResponse marshallers.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        static readonly grpc::Method<FindSequenceDocumentsRequest, GuidListResponse> __Method_FindSequenceDocuments = new grpc::Method<FindSequenceDocumentsRequest, GuidListResponse>(
            grpc::MethodType.Unary,
            __ServiceName,
            "FindSequenceDocuments",
            __Marshaller_prisanix_remote_FindSequenceDocumentsRequest,
            __Marshaller_prisanix_remote_GuidListResponse);

        /// <summary>
        /// Same request and reply types as SaveObject and InvokeService; only the name string
        /// routes the call.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        static readonly grpc::Method<BytesRequest, global::Prisanix.Remote.Grpc.Contracts.BytesResponse> __Method_ExecuteQuery = new grpc::Method<BytesRequest, global::Prisanix.Remote.Grpc.Contracts.BytesResponse>(
            grpc::MethodType.Unary,
            __ServiceName,
            "ExecuteQuery",
            __Marshaller_prisanix_remote_BytesRequest,
            __Marshaller_prisanix_remote_BytesResponse);

        /// <summary>
        /// Reads a value with its own request type and returns BytesResponse, while the matching
        /// SetParam below returns Empty.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        static readonly grpc::Method<GetParamRequest, global::Prisanix.Remote.Grpc.Contracts.BytesResponse> __Method_GetParam = new grpc::Method<GetParamRequest, global::Prisanix.Remote.Grpc.Contracts.BytesResponse>(
            grpc::MethodType.Unary,
            __ServiceName,
            "GetParam",
            __Marshaller_prisanix_remote_GetParamRequest,
            __Marshaller_prisanix_remote_BytesResponse);

        /// <summary>
        /// SetParamRequest in and Empty out; a failed write shows only as an error status.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        static readonly grpc::Method<SetParamRequest, google::Empty> __Method_SetParam = new grpc::Method<SetParamRequest, google::Empty>(
            grpc::MethodType.Unary,
            __ServiceName,
            "SetParam",
            __Marshaller_prisanix_remote_SetParamRequest,
            __Marshaller_google_protobuf_Empty);

        /// <summary>
        /// String-keyed request with a BytesResponse reply; writing goes through SaveConfig, which
        /// takes its own request type.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        static readonly grpc::Method<google::StringValue, global::Prisanix.Remote.Grpc.Contracts.BytesResponse> __Method_GetConfigs = new grpc::Method<google::StringValue, global::Prisanix.Remote.Grpc.Contracts.BytesResponse>(
            grpc::MethodType.Unary,
            __ServiceName,
            "GetConfigs",
            __Marshaller_google_protobuf_StringValue,
            __Marshaller_prisanix_remote_BytesResponse);

        /// <summary>
        /// SaveConfigRequest in and Empty out.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        static readonly grpc::Method<SaveConfigRequest, google::Empty> __Method_SaveConfig = new grpc::Method<SaveConfigRequest, google::Empty>(
            grpc::MethodType.Unary,
            __ServiceName,
            "SaveConfig",
            __Marshaller_prisanix_remote_SaveConfigRequest,
            __Marshaller_google_protobuf_Empty);

        /// <summary>
        /// The only StringValue-keyed operation that replies with a StringListResponse rather than
        /// bytes.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        static readonly grpc::Method<google::StringValue, StringListResponse> __Method_GetAllResourceNames = new grpc::Method<google::StringValue, StringListResponse>(
            grpc::MethodType.Unary,
            __ServiceName,
            "GetAllResourceNames",
            __Marshaller_google_protobuf_StringValue,
            __Marshaller_prisanix_remote_StringListResponse);

        /// <summary>
        /// StringValue in and BytesResponse out, the same shape as LoadAllDictionaryData and
        /// GetConfigs.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        static readonly grpc::Method<google::StringValue, global::Prisanix.Remote.Grpc.Contracts.BytesResponse> __Method_GetResourceAsBytes = new grpc::Method<google::StringValue, global::Prisanix.Remote.Grpc.Contracts.BytesResponse>(
            grpc::MethodType.Unary,
            __ServiceName,
            "GetResourceAsBytes",
            __Marshaller_google_protobuf_StringValue,
            __Marshaller_prisanix_remote_BytesResponse);

        /// <summary>
        /// WriteRequest in and Empty out.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        static readonly grpc::Method<WriteRequest, google::Empty> __Method_Write = new grpc::Method<WriteRequest, google::Empty>(
            grpc::MethodType.Unary,
            __ServiceName,
            "Write",
            __Marshaller_prisanix_remote_WriteRequest,
            __Marshaller_google_protobuf_Empty);

        /// <summary>
        /// Takes no input and returns a StringListResponse.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        static readonly grpc::Method<google::Empty, StringListResponse> __Method_LoadSources = new grpc::Method<google::Empty, StringListResponse>(
            grpc::MethodType.Unary,
            __ServiceName,
            "LoadSources",
            __Marshaller_google_protobuf_Empty,
            __Marshaller_prisanix_remote_StringListResponse);

        /// <summary>
        /// Dedicated LoadLogRecordsRequest in, shared BytesResponse out.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        static readonly grpc::Method<LoadLogRecordsRequest, global::Prisanix.Remote.Grpc.Contracts.BytesResponse> __Method_LoadLogRecords = new grpc::Method<LoadLogRecordsRequest, global::Prisanix.Remote.Grpc.Contracts.BytesResponse>(
            grpc::MethodType.Unary,
            __ServiceName,
            "LoadLogRecords",
            __Marshaller_prisanix_remote_LoadLogRecordsRequest,
            __Marshaller_prisanix_remote_BytesResponse);

        /// <summary>
        /// Same reply type as LoadLogRecords, but a separate request type.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        static readonly grpc::Method<LoadAuditRecordsRequest, global::Prisanix.Remote.Grpc.Contracts.BytesResponse> __Method_LoadAuditRecords = new grpc::Method<LoadAuditRecordsRequest, global::Prisanix.Remote.Grpc.Contracts.BytesResponse>(
            grpc::MethodType.Unary,
            __ServiceName,
            "LoadAuditRecords",
            __Marshaller_prisanix_remote_LoadAuditRecordsRequest,
            __Marshaller_prisanix_remote_BytesResponse);

        /// <summary>
        /// No input, BytesResponse out; one of the nine descriptors with this shape.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        static readonly grpc::Method<google::Empty, global::Prisanix.Remote.Grpc.Contracts.BytesResponse> __Method_GetUsers = new grpc::Method<google::Empty, global::Prisanix.Remote.Grpc.Contracts.BytesResponse>(
            grpc::MethodType.Unary,
            __ServiceName,
            "GetUsers",
            __Marshaller_google_protobuf_Empty,
            __Marshaller_prisanix_remote_BytesResponse);

        /// <summary>
        /// No input, BytesResponse out; one of the nine descriptors with this shape.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        static readonly grpc::Method<google::Empty, global::Prisanix.Remote.Grpc.Contracts.BytesResponse> __Method_GetInterfaces = new grpc::Method<google::Empty, global::Prisanix.Remote.Grpc.Contracts.BytesResponse>(
            grpc::MethodType.Unary,
            __ServiceName,
            "GetInterfaces",
            __Marshaller_google_protobuf_Empty,
            __Marshaller_prisanix_remote_BytesResponse);

        /// <summary>
        /// No input, BytesResponse out; one of the nine descriptors with this shape.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        static readonly grpc::Method<google::Empty, global::Prisanix.Remote.Grpc.Contracts.BytesResponse> __Method_GetPermissionsSets = new grpc::Method<google::Empty, global::Prisanix.Remote.Grpc.Contracts.BytesResponse>(
            grpc::MethodType.Unary,
            __ServiceName,
            "GetPermissionsSets",
            __Marshaller_google_protobuf_Empty,
            __Marshaller_prisanix_remote_BytesResponse);

        /// <summary>
        /// No input, BytesResponse out; one of the nine descriptors with this shape.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        static readonly grpc::Method<google::Empty, global::Prisanix.Remote.Grpc.Contracts.BytesResponse> __Method_GetMarkers = new grpc::Method<google::Empty, global::Prisanix.Remote.Grpc.Contracts.BytesResponse>(
            grpc::MethodType.Unary,
            __ServiceName,
            "GetMarkers",
            __Marshaller_google_protobuf_Empty,
            __Marshaller_prisanix_remote_BytesResponse);

        /// <summary>
        /// No input, BytesResponse out; one of the nine descriptors with this shape.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        static readonly grpc::Method<google::Empty, global::Prisanix.Remote.Grpc.Contracts.BytesResponse> __Method_GetRoles = new grpc::Method<google::Empty, global::Prisanix.Remote.Grpc.Contracts.BytesResponse>(
            grpc::MethodType.Unary,
            __ServiceName,
            "GetRoles",
            __Marshaller_google_protobuf_Empty,
            __Marshaller_prisanix_remote_BytesResponse);

        /// <summary>
        /// Looks up by GuidRequest and replies with BytesResponse.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        static readonly grpc::Method<GuidRequest, global::Prisanix.Remote.Grpc.Contracts.BytesResponse> __Method_GetUserByCode = new grpc::Method<GuidRequest, global::Prisanix.Remote.Grpc.Contracts.BytesResponse>(
            grpc::MethodType.Unary,
            __ServiceName,
            "GetUserByCode",
            __Marshaller_prisanix_remote_GuidRequest,
            __Marshaller_prisanix_remote_BytesResponse);

        /// <summary>
        /// BytesRequest in and Empty out.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        static readonly grpc::Method<BytesRequest, google::Empty> __Method_UpdateUser = new grpc::Method<BytesRequest, google::Empty>(
            grpc::MethodType.Unary,
            __ServiceName,
            "UpdateUser",
            __Marshaller_prisanix_remote_BytesRequest,
            __Marshaller_google_protobuf_Empty);

        /// <summary>
        /// GuidRequest in and Empty out, like UpdateLocks, LockDatabase, ReleaseDatabase and
        /// UnInstalledModule.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        static readonly grpc::Method<GuidRequest, google::Empty> __Method_DeleteUser = new grpc::Method<GuidRequest, google::Empty>(
            grpc::MethodType.Unary,
            __ServiceName,
            "DeleteUser",
            __Marshaller_prisanix_remote_GuidRequest,
            __Marshaller_google_protobuf_Empty);

        /// <summary>
        /// No input, BytesResponse out; one of the nine descriptors with this shape.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        static readonly grpc::Method<google::Empty, global::Prisanix.Remote.Grpc.Contracts.BytesResponse> __Method_GetServices = new grpc::Method<google::Empty, global::Prisanix.Remote.Grpc.Contracts.BytesResponse>(
            grpc::MethodType.Unary,
            __ServiceName,
            "GetServices",
            __Marshaller_google_protobuf_Empty,
            __Marshaller_prisanix_remote_BytesResponse);

        /// <summary>
        /// BytesRequest in and BytesResponse out, like SaveObject and ExecuteQuery.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        static readonly grpc::Method<BytesRequest, global::Prisanix.Remote.Grpc.Contracts.BytesResponse> __Method_InvokeService = new grpc::Method<BytesRequest, global::Prisanix.Remote.Grpc.Contracts.BytesResponse>(
            grpc::MethodType.Unary,
            __ServiceName,
            "InvokeService",
            __Marshaller_prisanix_remote_BytesRequest,
            __Marshaller_prisanix_remote_BytesResponse);

        /// <summary>
        /// LockRequest in and BoolValue out, so the result of the attempt comes back in the reply
        /// body. ReleaseLock, by contrast, returns nothing.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        static readonly grpc::Method<LockRequest, google::BoolValue> __Method_TryLock = new grpc::Method<LockRequest, google::BoolValue>(
            grpc::MethodType.Unary,
            __ServiceName,
            "TryLock",
            __Marshaller_prisanix_remote_LockRequest,
            __Marshaller_google_protobuf_BoolValue);

        /// <summary>
        /// Like TryLock it replies with BoolValue, but it takes a GuidRequest instead of a
        /// LockRequest.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        static readonly grpc::Method<GuidRequest, google::BoolValue> __Method_TryLockUser = new grpc::Method<GuidRequest, google::BoolValue>(
            grpc::MethodType.Unary,
            __ServiceName,
            "TryLockUser",
            __Marshaller_prisanix_remote_GuidRequest,
            __Marshaller_google_protobuf_BoolValue);

        /// <summary>
        /// Takes the same LockRequest as TryLock and returns Empty.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        static readonly grpc::Method<LockRequest, google::Empty> __Method_ReleaseLock = new grpc::Method<LockRequest, google::Empty>(
            grpc::MethodType.Unary,
            __ServiceName,
            "ReleaseLock",
            __Marshaller_prisanix_remote_LockRequest,
            __Marshaller_google_protobuf_Empty);

        /// <summary>
        /// Dedicated ClearLocksRequest in and Empty out.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        static readonly grpc::Method<ClearLocksRequest, google::Empty> __Method_ClearLocks = new grpc::Method<ClearLocksRequest, google::Empty>(
            grpc::MethodType.Unary,
            __ServiceName,
            "ClearLocks",
            __Marshaller_prisanix_remote_ClearLocksRequest,
            __Marshaller_google_protobuf_Empty);

        /// <summary>
        /// GuidRequest in and Empty out.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        static readonly grpc::Method<GuidRequest, google::Empty> __Method_UpdateLocks = new grpc::Method<GuidRequest, google::Empty>(
            grpc::MethodType.Unary,
            __ServiceName,
            "UpdateLocks",
            __Marshaller_prisanix_remote_GuidRequest,
            __Marshaller_google_protobuf_Empty);

        /// <summary>
        /// No input and a single BoolValue out.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        static readonly grpc::Method<google::Empty, google::BoolValue> __Method_FastCheckDatabase = new grpc::Method<google::Empty, google::BoolValue>(
            grpc::MethodType.Unary,
            __ServiceName,
            "FastCheckDatabase",
            __Marshaller_google_protobuf_Empty,
            __Marshaller_google_protobuf_BoolValue);

        /// <summary>
        /// GuidRequest in and BoolValue out.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        static readonly grpc::Method<GuidRequest, google::BoolValue> __Method_IsDatabaseLocked = new grpc::Method<GuidRequest, google::BoolValue>(
            grpc::MethodType.Unary,
            __ServiceName,
            "IsDatabaseLocked",
            __Marshaller_prisanix_remote_GuidRequest,
            __Marshaller_google_protobuf_BoolValue);

        /// <summary>
        /// GuidRequest in and Empty out; unlike TryLock, it returns no flag saying whether it
        /// succeeded.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        static readonly grpc::Method<GuidRequest, google::Empty> __Method_LockDatabase = new grpc::Method<GuidRequest, google::Empty>(
            grpc::MethodType.Unary,
            __ServiceName,
            "LockDatabase",
            __Marshaller_prisanix_remote_GuidRequest,
            __Marshaller_google_protobuf_Empty);

        /// <summary>
        /// Same request and reply types as LockDatabase; only the name string separates the two
        /// calls.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        static readonly grpc::Method<GuidRequest, google::Empty> __Method_ReleaseDatabase = new grpc::Method<GuidRequest, google::Empty>(
            grpc::MethodType.Unary,
            __ServiceName,
            "ReleaseDatabase",
            __Marshaller_prisanix_remote_GuidRequest,
            __Marshaller_google_protobuf_Empty);

        /// <summary>
        /// No input, BytesResponse out; one of the nine descriptors with this shape.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        static readonly grpc::Method<google::Empty, global::Prisanix.Remote.Grpc.Contracts.BytesResponse> __Method_GetDatabaseChanges = new grpc::Method<google::Empty, global::Prisanix.Remote.Grpc.Contracts.BytesResponse>(
            grpc::MethodType.Unary,
            __ServiceName,
            "GetDatabaseChanges",
            __Marshaller_google_protobuf_Empty,
            __Marshaller_prisanix_remote_BytesResponse);

        /// <summary>
        /// The only descriptor with Empty on both sides, so neither direction carries a payload.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        static readonly grpc::Method<google::Empty, google::Empty> __Method_ApplyDatabaseChanges = new grpc::Method<google::Empty, google::Empty>(
            grpc::MethodType.Unary,
            __ServiceName,
            "ApplyDatabaseChanges",
            __Marshaller_google_protobuf_Empty,
            __Marshaller_google_protobuf_Empty);

        /// <summary>
        /// Dedicated CheckVersionRequest in and BoolValue out.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        static readonly grpc::Method<CheckVersionRequest, google::BoolValue> __Method_CheckVersion = new grpc::Method<CheckVersionRequest, google::BoolValue>(
            grpc::MethodType.Unary,
            __ServiceName,
            "CheckVersion",
            __Marshaller_prisanix_remote_CheckVersionRequest,
            __Marshaller_google_protobuf_BoolValue);

        /// <summary>
        /// Same request and reply types as GetContextName.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        static readonly grpc::Method<google::Empty, google::StringValue> __Method_GetLicenseInfo = new grpc::Method<google::Empty, google::StringValue>(
            grpc::MethodType.Unary,
            __ServiceName,
            "GetLicenseInfo",
            __Marshaller_google_protobuf_Empty,
            __Marshaller_google_protobuf_StringValue);

        /// <summary>
        /// The only operation that sends a BytesRequest and receives a StringValue.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        static readonly grpc::Method<BytesRequest, google::StringValue> __Method_InstallLicense = new grpc::Method<BytesRequest, google::StringValue>(
            grpc::MethodType.Unary,
            __ServiceName,
            "InstallLicense",
            __Marshaller_prisanix_remote_BytesRequest,
            __Marshaller_google_protobuf_StringValue);

        /// <summary>
        /// No input, BytesResponse out; the last of the nine descriptors with this shape.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        static readonly grpc::Method<google::Empty, global::Prisanix.Remote.Grpc.Contracts.BytesResponse> __Method_GetInstalledModules = new grpc::Method<google::Empty, global::Prisanix.Remote.Grpc.Contracts.BytesResponse>(
            grpc::MethodType.Unary,
            __ServiceName,
            "GetInstalledModules",
            __Marshaller_google_protobuf_Empty,
            __Marshaller_prisanix_remote_BytesResponse);

        /// <summary>
        /// Dedicated InstalledModuleRequest in and Empty out.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        static readonly grpc::Method<InstalledModuleRequest, google::Empty> __Method_InstalledModule = new grpc::Method<InstalledModuleRequest, google::Empty>(
            grpc::MethodType.Unary,
            __ServiceName,
            "InstalledModule",
            __Marshaller_prisanix_remote_InstalledModuleRequest,
            __Marshaller_google_protobuf_Empty);

        /// <summary>
        /// The last descriptor. It takes a GuidRequest rather than the InstalledModuleRequest used
        /// by InstalledModule, and returns Empty.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
        static readonly grpc::Method<GuidRequest, google::Empty> __Method_UnInstalledModule = new grpc::Method<GuidRequest, google::Empty>(
            grpc::MethodType.Unary,
            __ServiceName,
            "UnInstalledModule",
            __Marshaller_prisanix_remote_GuidRequest,
            __Marshaller_google_protobuf_Empty);
    }
}
