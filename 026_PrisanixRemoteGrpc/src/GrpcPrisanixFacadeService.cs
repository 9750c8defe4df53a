/*
 * Exposes a facade of Prisanix operations as gRPC endpoints by translating each RPC into one call
 * on an `IPrisanixServiceFacadeHost`. Each unary handler converts protobuf fields with
 * `GrpcProtoMapper`, runs the facade call through `GrpcServerCallScope.Run` with the call context,
 * and wraps the converted result in an already completed task. Missing request strings are
 * replaced by empty strings before they reach the facade. The one streaming endpoint registers a
 * notification callback that writes to the response stream, then holds the call open until the
 * client cancels and unregisters the callback. The facade is the only state, and every handler
 * shares it.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Prisanix.Remote.Abstractions;
using Prisanix.Remote.Grpc.Contracts;

namespace Prisanix.Remote.Grpc
{
    /// <summary>
    /// gRPC adapter for the shared Prisanix service facade.
    /// </summary>
    public sealed class GrpcPrisanixFacadeService : PrisanixRemoteService.PrisanixRemoteServiceBase
    {
        /// <summary>
        /// Set once in the constructor and never null afterwards; every handler and the `Bytes`
        /// helper go through this reference.
        /// </summary>
        private readonly IPrisanixServiceFacadeHost _facade;

        /// <summary>
        /// Initializes a new instance of the <see cref="GrpcPrisanixFacadeService"/> class.
        /// </summary>
        /// <param name="service">A facade wrapping the shared Prisanix service core.</param>
        public GrpcPrisanixFacadeService(IPrisanixServiceFacade service)
        {
            // The facade must also implement IPrisanixServiceFacadeHost. A null argument throws
            // ArgumentNullException, and a facade without the host interface throws
            // ArgumentException, so a bad registration fails when the service is constructed
            // rather than on the first call.
            _facade = (service ?? throw new ArgumentNullException(nameof(service))) as IPrisanixServiceFacadeHost
                ?? throw new ArgumentException("gRPC host requires IPrisanixServiceFacadeHost.", nameof(service));
        }

        /// <summary>
        /// Registers a caller without opening a stream.
        /// </summary>
        /// <param name="request">Client identifier.</param>
        /// <param name="context">gRPC call context.</param>
        /// <returns>A task.</returns>
        public override Task<Empty> JoinToNotification(ClientIdRequest request, ServerCallContext context)
        {
            // Only the facade registration runs here, with no stream attached, unlike
            // `SubscribeEvents`. The `Empty` reply is built only after the facade call returns, so
            // an exception from it leaves the method before any result exists.
            GrpcServerCallScope.Run(context, () => _facade.JoinToNotification(GrpcProtoMapper.ParseGuid(request.ClientId)));
            return Task.FromResult(new Empty());
        }

        /// <summary>
        /// Registers a caller and streams notifications until cancellation.
        /// </summary>
        /// <param name="request">Client identifier.</param>
        /// <param name="responseStream">Server stream writer.</param>
        /// <param name="context">gRPC call context.</param>
        /// <returns>A task.</returns>
        public override async Task SubscribeEvents(
            ClientIdRequest request,
            IServerStreamWriter<EventDataMessage> responseStream,
            ServerCallContext context)
        {
            // The id is parsed before anything is registered. If parsing throws, no callback
            // exists yet and the `finally` block is never reached, so nothing needs undoing.
            var clientId = GrpcProtoMapper.ParseGuid(request.ClientId);
            // The callback gets the response writer together with the call's cancellation token,
            // so the facade can push events into this open RPC.
            var callback = new GrpcStreamNotificationCallback(responseStream, context.CancellationToken);
            // Registration sits outside the `try`, so if it throws,
            // `UnregisterNotificationCallback` is not called for this id.
            _facade.RegisterNotificationCallback(clientId, callback);

            // gRPC completes a server stream once the handler returns, so the handler must stay
            // pending for the callback to keep writing. Waiting on an infinite delay tied to the
            // call token holds the call open without occupying a thread.
            try
            {
                // This wait only ends when the client cancels or the call ends. The resulting
                // `OperationCanceledException` is the normal exit and is swallowed by the empty
                // catch.
                await Task.Delay(Timeout.Infinite, context.CancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                // Runs on cancellation and on any other exception after registration, so the
                // facade is not left holding a callback bound to a finished stream.
                _facade.UnregisterNotificationCallback(clientId);
            }
        }

        /// <summary>
        /// The event payload is passed to the facade as raw bytes, and the reply is always `Empty`.
        /// </summary>
        public override Task<Empty> RaiseEvent(BytesRequest request, ServerCallContext context)
        {
            GrpcServerCallScope.Run(context, () => _facade.RaiseEvent(GrpcProtoMapper.ToBytes(request.Data)));
            return Task.FromResult(new Empty());
        }

        /// <summary>
        /// The facade method is passed as a method group, so `GrpcServerCallScope.Run` invokes it
        /// inside the call scope.
        /// </summary>
        public override Task<StringValue> GetContextName(Empty request, ServerCallContext context)
        {
            return Task.FromResult(new StringValue
            {
                Value = GrpcServerCallScope.Run(context, _facade.GetContextName)
            });
        }

        /// <summary>
        /// The metadata bytes are converted to the protobuf byte field by
        /// `GrpcProtoMapper.FromBytes`.
        /// </summary>
        public override Task<BytesResponse> GetMetadata(Empty request, ServerCallContext context)
        {
            return Task.FromResult(new BytesResponse
            {
                Data = GrpcProtoMapper.FromBytes(GrpcServerCallScope.Run(context, _facade.GetMetadata))
            });
        }

        /// <summary>
        /// The facade's `DateTime` is converted to a protobuf `Timestamp` before being returned.
        /// </summary>
        public override Task<DateTimeResponse> GetNowDateTime(Empty request, ServerCallContext context)
        {
            return Task.FromResult(new DateTimeResponse
            {
                Value = GrpcProtoMapper.ToTimestamp(GrpcServerCallScope.Run(context, _facade.GetNowDateTime))
            });
        }

        /// <summary>
        /// A `Code2` that is empty or only whitespace becomes null instead of being parsed. For
        /// example, "" and "   " both give a null second code, while any other text goes to
        /// `ParseGuid`. A null `ObjectName` becomes an empty string.
        /// </summary>
        public override Task<BytesResponse> GetObject(GetObjectRequest request, ServerCallContext context)
        {
            return Task.FromResult(new BytesResponse
            {
                Data = GrpcProtoMapper.FromBytes(GrpcServerCallScope.Run(context, () => _facade.GetObject(
                    GrpcProtoMapper.ToObjectType(request.Type),
                    request.Code,
                    string.IsNullOrWhiteSpace(request.Code2) ? null : GrpcProtoMapper.ParseGuid(request.Code2),
                    request.ObjectName ?? string.Empty)))
            });
        }

        /// <summary>
        /// Saving sends the serialized object bytes and returns whatever bytes the facade produces.
        /// </summary>
        public override Task<BytesResponse> SaveObject(BytesRequest request, ServerCallContext context)
        {
            return Task.FromResult(new BytesResponse
            {
                Data = GrpcProtoMapper.FromBytes(GrpcServerCallScope.Run(context, () => _facade.SaveObject(GrpcProtoMapper.ToBytes(request.Data))))
            });
        }

        /// <summary>
        /// The `?.` covers a null request message as well as a null value, and both reach the
        /// facade as an empty string.
        /// </summary>
        public override Task<BytesResponse> LoadAllDictionaryData(StringValue request, ServerCallContext context)
        {
            return Task.FromResult(new BytesResponse
            {
                Data = GrpcProtoMapper.FromBytes(GrpcServerCallScope.Run(context, () => _facade.LoadAllDictionaryData(request?.Value ?? string.Empty)))
            });
        }

        /// <summary>
        /// Document bytes, target status and the `CheckSequence` flag are passed through unchanged
        /// apart from the byte conversion.
        /// </summary>
        public override Task<BytesResponse> ProcessDocumentTo(ProcessDocumentToRequest request, ServerCallContext context)
        {
            return Task.FromResult(new BytesResponse
            {
                Data = GrpcProtoMapper.FromBytes(GrpcServerCallScope.Run(context, () => _facade.ProcessDocumentTo(
                    GrpcProtoMapper.ToBytes(request.DocData),
                    request.ToStatus,
                    request.CheckSequence)))
            });
        }

        /// <summary>
        /// The facade's names are copied into a repeated string field by `ToStringList`, which
        /// returns an empty list when the facade returns null.
        /// </summary>
        public override Task<StringListResponse> GetActualRegisterNames(GuidRequest request, ServerCallContext context)
        {
            return Task.FromResult(ToStringList(GrpcServerCallScope.Run(context, () => _facade.GetActualRegisterNames(GrpcProtoMapper.ParseGuid(request.Value)))));
        }

        /// <summary>
        /// The GUIDs found are sent as strings by `ToGuidList`, because the response carries text
        /// items.
        /// </summary>
        public override Task<GuidListResponse> FindSequenceDocuments(FindSequenceDocumentsRequest request, ServerCallContext context)
        {
            return Task.FromResult(ToGuidList(GrpcServerCallScope.Run(context, () => _facade.FindSequenceDocuments(
                GrpcProtoMapper.ParseGuid(request.DocCode),
                request.RegName ?? string.Empty))));
        }

        /// <summary>
        /// The query is passed as opaque bytes, and the result bytes come back unchanged apart from
        /// conversion.
        /// </summary>
        public override Task<BytesResponse> ExecuteQuery(BytesRequest request, ServerCallContext context)
        {
            return Task.FromResult(new BytesResponse
            {
                Data = GrpcProtoMapper.FromBytes(GrpcServerCallScope.Run(context, () => _facade.ExecuteQuery(GrpcProtoMapper.ToBytes(request.Data))))
            });
        }

        /// <summary>
        /// The parameter value is returned as bytes. Null name or target become empty strings, and
        /// the user code is parsed as a GUID.
        /// </summary>
        public override Task<BytesResponse> GetParam(GetParamRequest request, ServerCallContext context)
        {
            return Task.FromResult(new BytesResponse
            {
                Data = GrpcProtoMapper.FromBytes(GrpcServerCallScope.Run(context, () => _facade.GetParam(
                    request.ParamName ?? string.Empty,
                    GrpcProtoMapper.ParseGuid(request.UserCode),
                    request.Target ?? string.Empty)))
            });
        }

        /// <summary>
        /// Mirrors `GetParam` with the same name, user and target handling, plus the object bytes
        /// to store.
        /// </summary>
        public override Task<Empty> SetParam(SetParamRequest request, ServerCallContext context)
        {
            GrpcServerCallScope.Run(context, () => _facade.SetParam(
                request.ParamName ?? string.Empty,
                GrpcProtoMapper.ParseGuid(request.UserCode),
                request.Target ?? string.Empty,
                GrpcProtoMapper.ToBytes(request.ObjData)));
            return Task.FromResult(new Empty());
        }

        /// <summary>
        /// A null request or value becomes an empty string before the configs are looked up.
        /// </summary>
        public override Task<BytesResponse> GetConfigs(StringValue request, ServerCallContext context)
        {
            return Task.FromResult(new BytesResponse
            {
                Data = GrpcProtoMapper.FromBytes(GrpcServerCallScope.Run(context, () => _facade.GetConfigs(request?.Value ?? string.Empty)))
            });
        }

        /// <summary>
        /// Null code or extension become empty strings, and the data is converted from the protobuf
        /// byte field.
        /// </summary>
        public override Task<Empty> SaveConfig(SaveConfigRequest request, ServerCallContext context)
        {
            GrpcServerCallScope.Run(context, () => _facade.SaveConfig(request.Code ?? string.Empty, request.Ext ?? string.Empty, GrpcProtoMapper.ToBytes(request.Data)));
            return Task.FromResult(new Empty());
        }

        /// <summary>
        /// A null result from the facade becomes an empty list response.
        /// </summary>
        public override Task<StringListResponse> GetAllResourceNames(StringValue request, ServerCallContext context)
        {
            return Task.FromResult(ToStringList(GrpcServerCallScope.Run(context, () => _facade.GetAllResourceNames(request?.Value ?? string.Empty))));
        }

        /// <summary>
        /// The resource name comes from the request's string value, defaulting to empty.
        /// </summary>
        public override Task<BytesResponse> GetResourceAsBytes(StringValue request, ServerCallContext context)
        {
            return Task.FromResult(new BytesResponse
            {
                Data = GrpcProtoMapper.FromBytes(GrpcServerCallScope.Run(context, () => _facade.GetResourceAsBytes(request?.Value ?? string.Empty)))
            });
        }

        /// <summary>
        /// The integer `Type` is passed unchanged, while null source and message become empty
        /// strings.
        /// </summary>
        public override Task<Empty> Write(WriteRequest request, ServerCallContext context)
        {
            GrpcServerCallScope.Run(context, () => _facade.Write(request.Type, request.Source ?? string.Empty, request.Message ?? string.Empty, GrpcProtoMapper.ToBytes(request.Data)));
            return Task.FromResult(new Empty());
        }

        /// <summary>
        /// `LoadSources` takes no arguments, so it is passed as a method group and its list is
        /// copied into the response.
        /// </summary>
        public override Task<StringListResponse> LoadSources(Empty request, ServerCallContext context)
        {
            return Task.FromResult(ToStringList(GrpcServerCallScope.Run(context, _facade.LoadSources)));
        }

        /// <summary>
        /// The repeated `Types_` field is copied into a new `List&lt;int&gt;` before the call.
        /// `Start` and `End` are converted from `Timestamp` to the facade's time type, and every
        /// null text filter becomes an empty string.
        /// </summary>
        public override Task<BytesResponse> LoadLogRecords(LoadLogRecordsRequest request, ServerCallContext context)
        {
            return Task.FromResult(new BytesResponse
            {
                Data = GrpcProtoMapper.FromBytes(GrpcServerCallScope.Run(context, () => _facade.LoadLogRecords(
                    GrpcProtoMapper.FromTimestamp(request.Start),
                    GrpcProtoMapper.FromTimestamp(request.End),
                    new List<int>(request.Types_),
                    request.Source ?? string.Empty,
                    request.Keywords ?? string.Empty,
                    request.ObjCode ?? string.Empty,
                    request.ObjName ?? string.Empty,
                    request.FieldName ?? string.Empty)))
            });
        }

        /// <summary>
        /// Audit records are selected by the object id, parsed as a GUID, and a field name that
        /// defaults to empty.
        /// </summary>
        public override Task<BytesResponse> LoadAuditRecords(LoadAuditRecordsRequest request, ServerCallContext context)
        {
            return Task.FromResult(new BytesResponse
            {
                Data = GrpcProtoMapper.FromBytes(GrpcServerCallScope.Run(context, () => _facade.LoadAuditRecords(GrpcProtoMapper.ParseGuid(request.Id), request.FieldName ?? string.Empty)))
            });
        }

        /// <summary>
        /// Parameterless byte-returning facade calls like this one go through the `Bytes` helper to
        /// avoid repeating the response construction.
        /// </summary>
        public override Task<BytesResponse> GetUsers(Empty request, ServerCallContext context)
        {
            return Bytes(_facade.GetUsers, context);
        }

        public override Task<BytesResponse> GetInterfaces(Empty request, ServerCallContext context)
        {
            return Bytes(_facade.GetInterfaces, context);
        }

        public override Task<BytesResponse> GetPermissionsSets(Empty request, ServerCallContext context)
        {
            return Bytes(_facade.GetPermissionsSets, context);
        }

        public override Task<BytesResponse> GetMarkers(Empty request, ServerCallContext context)
        {
            return Bytes(_facade.GetMarkers, context);
        }

        public override Task<BytesResponse> GetRoles(Empty request, ServerCallContext context)
        {
            return Bytes(_facade.GetRoles, context);
        }

        /// <summary>
        /// The user is looked up by a GUID parsed from the request's string value.
        /// </summary>
        public override Task<BytesResponse> GetUserByCode(GuidRequest request, ServerCallContext context)
        {
            return Task.FromResult(new BytesResponse
            {
                Data = GrpcProtoMapper.FromBytes(GrpcServerCallScope.Run(context, () => _facade.GetUserByCode(GrpcProtoMapper.ParseGuid(request.Value))))
            });
        }

        /// <summary>
        /// The user is sent as serialized bytes, and the reply is always `Empty`.
        /// </summary>
        public override Task<Empty> UpdateUser(BytesRequest request, ServerCallContext context)
        {
            GrpcServerCallScope.Run(context, () => _facade.UpdateUser(GrpcProtoMapper.ToBytes(request.Data)));
            return Task.FromResult(new Empty());
        }

        /// <summary>
        /// The user to delete is identified by a GUID parsed from the request.
        /// </summary>
        public override Task<Empty> DeleteUser(GuidRequest request, ServerCallContext context)
        {
            GrpcServerCallScope.Run(context, () => _facade.DeleteUser(GrpcProtoMapper.ParseGuid(request.Value)));
            return Task.FromResult(new Empty());
        }

        public override Task<BytesResponse> GetServices(Empty request, ServerCallContext context)
        {
            return Bytes(_facade.GetServices, context);
        }

        /// <summary>
        /// The invocation request and its result both travel as opaque bytes.
        /// </summary>
        public override Task<BytesResponse> InvokeService(BytesRequest request, ServerCallContext context)
        {
            return Task.FromResult(new BytesResponse
            {
                Data = GrpcProtoMapper.FromBytes(GrpcServerCallScope.Run(context, () => _facade.InvokeService(GrpcProtoMapper.ToBytes(request.Data))))
            });
        }

        /// <summary>
        /// Locks are keyed by object name and code, and null parts become empty strings. The
        /// facade's success flag is returned through `Bool`.
        /// </summary>
        public override Task<BoolValue> TryLock(LockRequest request, ServerCallContext context)
        {
            return Bool(() => _facade.TryLock(request.ObjectName ?? string.Empty, request.Code ?? string.Empty), context);
        }

        /// <summary>
        /// The user lock is keyed by a GUID, and the facade's result is returned as a protobuf
        /// `BoolValue`.
        /// </summary>
        public override Task<BoolValue> TryLockUser(GuidRequest request, ServerCallContext context)
        {
            return Bool(() => _facade.TryLockUser(GrpcProtoMapper.ParseGuid(request.Value)), context);
        }

        /// <summary>
        /// Release uses the same name and code defaults as `TryLock`, so a lock taken with a null
        /// part is released with the same empty string.
        /// </summary>
        public override Task<Empty> ReleaseLock(LockRequest request, ServerCallContext context)
        {
            GrpcServerCallScope.Run(context, () => _facade.ReleaseLock(request.ObjectName ?? string.Empty, request.Code ?? string.Empty));
            return Task.FromResult(new Empty());
        }

        /// <summary>
        /// `Seconds` is passed to the facade unchanged together with the parsed user code.
        /// </summary>
        public override Task<Empty> ClearLocks(ClearLocksRequest request, ServerCallContext context)
        {
            GrpcServerCallScope.Run(context, () => _facade.ClearLocks(GrpcProtoMapper.ParseGuid(request.UserCode), request.Seconds));
            return Task.FromResult(new Empty());
        }

        /// <summary>
        /// Only the user code is sent, parsed as a GUID, and the reply is always `Empty`.
        /// </summary>
        public override Task<Empty> UpdateLocks(GuidRequest request, ServerCallContext context)
        {
            GrpcServerCallScope.Run(context, () => _facade.UpdateLocks(GrpcProtoMapper.ParseGuid(request.Value)));
            return Task.FromResult(new Empty());
        }

        /// <summary>
        /// `FastCheckDatabase` takes no arguments, so it is passed straight to `Bool` as a method
        /// group.
        /// </summary>
        public override Task<BoolValue> FastCheckDatabase(Empty request, ServerCallContext context)
        {
            return Bool(_facade.FastCheckDatabase, context);
        }

        /// <summary>
        /// The check is made for the GUID parsed from the request, and the answer is returned as a
        /// `BoolValue`.
        /// </summary>
        public override Task<BoolValue> IsDatabaseLocked(GuidRequest request, ServerCallContext context)
        {
            return Bool(() => _facade.IsDatabaseLocked(GrpcProtoMapper.ParseGuid(request.Value)), context);
        }

        /// <summary>
        /// `LockDatabase` and `ReleaseDatabase` both take the GUID parsed from the request value.
        /// </summary>
        public override Task<Empty> LockDatabase(GuidRequest request, ServerCallContext context)
        {
            GrpcServerCallScope.Run(context, () => _facade.LockDatabase(GrpcProtoMapper.ParseGuid(request.Value)));
            return Task.FromResult(new Empty());
        }

        public override Task<Empty> ReleaseDatabase(GuidRequest request, ServerCallContext context)
        {
            GrpcServerCallScope.Run(context, () => _facade.ReleaseDatabase(GrpcProtoMapper.ParseGuid(request.Value)));
            return Task.FromResult(new Empty());
        }

        /// <summary>
        /// The pending changes come back as bytes through the `Bytes` helper.
        /// </summary>
        public override Task<BytesResponse> GetDatabaseChanges(Empty request, ServerCallContext context)
        {
            return Bytes(_facade.GetDatabaseChanges, context);
        }

        /// <summary>
        /// `ApplyDatabaseChanges` takes no arguments and returns nothing, so it is passed to `Run`
        /// as an action.
        /// </summary>
        public override Task<Empty> ApplyDatabaseChanges(Empty request, ServerCallContext context)
        {
            GrpcServerCallScope.Run(context, _facade.ApplyDatabaseChanges);
            return Task.FromResult(new Empty());
        }

        /// <summary>
        /// A null request, a null list or an empty list all become an empty array. Otherwise the
        /// repeated field is copied in order, so items "a" and "b" arrive as a two-element array.
        /// </summary>
        public override Task<BoolValue> CheckVersion(CheckVersionRequest request, ServerCallContext context)
        {
            return Bool(() => _facade.CheckVersion(request?.Versions?.Count > 0 ? new List<string>(request.Versions).ToArray() : Array.Empty<string>()), context);
        }

        /// <summary>
        /// A null license text becomes an empty string, because generated protobuf string setters
        /// reject null.
        /// </summary>
        public override Task<StringValue> GetLicenseInfo(Empty request, ServerCallContext context)
        {
            return Task.FromResult(new StringValue
            {
                Value = GrpcServerCallScope.Run(context, _facade.GetLicenseInfo) ?? string.Empty
            });
        }

        /// <summary>
        /// `request?.Data` can pass null to `ToBytes` when the request itself is null. A null
        /// result is mapped to an empty string for the same reason as in `GetLicenseInfo`.
        /// </summary>
        public override Task<StringValue> InstallLicense(BytesRequest request, ServerCallContext context)
        {
            return Task.FromResult(new StringValue
            {
                Value = GrpcServerCallScope.Run(context, () => _facade.InstallLicense(GrpcProtoMapper.ToBytes(request?.Data))) ?? string.Empty
            });
        }

        /// <summary>
        /// The installed module list comes back as bytes through the `Bytes` helper.
        /// </summary>
        public override Task<BytesResponse> GetInstalledModules(Empty request, ServerCallContext context)
        {
            return Bytes(_facade.GetInstalledModules, context);
        }

        /// <summary>
        /// The module and its data are two separate byte fields, and each is converted on its own.
        /// </summary>
        public override Task<Empty> InstalledModule(InstalledModuleRequest request, ServerCallContext context)
        {
            GrpcServerCallScope.Run(context, () => _facade.InstalledModule(GrpcProtoMapper.ToBytes(request.Module), GrpcProtoMapper.ToBytes(request.Data)));
            return Task.FromResult(new Empty());
        }

        /// <summary>
        /// The module to remove is identified by a GUID parsed from the request.
        /// </summary>
        public override Task<Empty> UnInstalledModule(GuidRequest request, ServerCallContext context)
        {
            GrpcServerCallScope.Run(context, () => _facade.UnInstalledModule(GrpcProtoMapper.ParseGuid(request.Value)));
            return Task.FromResult(new Empty());
        }

        /// <summary>
        /// Runs a parameterless byte-returning facade method inside the call scope and wraps the
        /// converted bytes in a completed task.
        /// </summary>
        private Task<BytesResponse> Bytes(Func<byte[]> action, ServerCallContext context)
        {
            return Task.FromResult(new BytesResponse { Data = GrpcProtoMapper.FromBytes(GrpcServerCallScope.Run(context, action)) });
        }

        /// <summary>
        /// The boolean counterpart of `Bytes`. The delegate is invoked inside the call scope, and
        /// its result fills a `BoolValue`.
        /// </summary>
        private static Task<BoolValue> Bool(Func<bool> action, ServerCallContext context)
        {
            return Task.FromResult(new BoolValue { Value = GrpcServerCallScope.Run(context, action) });
        }

        /// <summary>
        /// A null sequence gives an empty list response instead of an exception. Otherwise the
        /// items are added in the order they are enumerated.
        /// </summary>
        private static StringListResponse ToStringList(IEnumerable<string> values)
        {
            var response = new StringListResponse();
            if (values != null)
            {
                response.Items.AddRange(values);
            }
            return response;
        }

        /// <summary>
        /// A null sequence gives an empty response. Otherwise each GUID is written with the default
        /// `ToString` format, 32 hex digits grouped 8-4-4-4-12 with hyphens, in the order they are
        /// enumerated.
        /// </summary>
        private static GuidListResponse ToGuidList(IEnumerable<Guid> values)
        {
            var response = new GuidListResponse();
            if (values == null)
            {
                return response;
            }
            foreach (var value in values)
            {
                response.Items.Add(value.ToString());
            }
            return response;
        }
    }

}
