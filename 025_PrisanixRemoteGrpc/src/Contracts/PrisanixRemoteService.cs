#pragma warning disable 0414, 1591, 8981
#region Designer generated code

using grpc = global::Grpc.Core;

namespace Prisanix.Remote.Grpc.Contracts {
  public static partial class PrisanixRemoteService
  {
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static void __Helper_SerializeMessage(global::Google.Protobuf.IMessage message, grpc::SerializationContext context)
    {
      #if !GRPC_DISABLE_FAST_SERIALIZATION
      if (message is global::Google.Protobuf.IBufferMessage)
      {
        context.SetPayloadLength(message.CalculateSize());
        global::Google.Protobuf.MessageExtensions.WriteTo(message, context.GetBufferWriter());
        context.Complete();
        return;
      }
      #endif
      context.Complete(global::Google.Protobuf.MessageExtensions.ToByteArray(message));
    }

    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static T __Helper_DeserializeMessage<T>(grpc::DeserializationContext context, global::Google.Protobuf.MessageParser<T> parser) where T : global::Google.Protobuf.IMessage<T>
    {
      #if !GRPC_DISABLE_FAST_SERIALIZATION
      if (__Helper_MessageCache<T>.IsBufferMessage)
      {
        return parser.ParseFrom(context.PayloadAsReadOnlySequence());
      }
      #endif
      return parser.ParseFrom(context.PayloadAsNewBuffer());
    }

    /// <summary>Service descriptor</summary>
    public static global::Google.Protobuf.Reflection.ServiceDescriptor Descriptor
    {
      get { return global::Prisanix.Remote.Grpc.Contracts.PrisanixRemoteReflection.Descriptor.Services[0]; }
    }

    /// <summary>Creates service definition that can be registered with a server</summary>
    /// <param name="serviceImpl">An object implementing the server-side handling logic.</param>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    public static grpc::ServerServiceDefinition BindService(PrisanixRemoteServiceBase serviceImpl)
    {
      return grpc::ServerServiceDefinition.CreateBuilder()
          .AddMethod(__Method_JoinToNotification, serviceImpl.JoinToNotification)
          .AddMethod(__Method_SubscribeEvents, serviceImpl.SubscribeEvents)
          .AddMethod(__Method_RaiseEvent, serviceImpl.RaiseEvent)
          .AddMethod(__Method_GetContextName, serviceImpl.GetContextName)
          .AddMethod(__Method_GetMetadata, serviceImpl.GetMetadata)
          .AddMethod(__Method_GetNowDateTime, serviceImpl.GetNowDateTime)
          .AddMethod(__Method_GetObject, serviceImpl.GetObject)
          .AddMethod(__Method_SaveObject, serviceImpl.SaveObject)
          .AddMethod(__Method_LoadAllDictionaryData, serviceImpl.LoadAllDictionaryData)
          .AddMethod(__Method_ProcessDocumentTo, serviceImpl.ProcessDocumentTo)
          .AddMethod(__Method_GetActualRegisterNames, serviceImpl.GetActualRegisterNames)
          .AddMethod(__Method_FindSequenceDocuments, serviceImpl.FindSequenceDocuments)
          .AddMethod(__Method_ExecuteQuery, serviceImpl.ExecuteQuery)
          .AddMethod(__Method_GetParam, serviceImpl.GetParam)
          .AddMethod(__Method_SetParam, serviceImpl.SetParam)
          .AddMethod(__Method_GetConfigs, serviceImpl.GetConfigs)
          .AddMethod(__Method_SaveConfig, serviceImpl.SaveConfig)
          .AddMethod(__Method_GetAllResourceNames, serviceImpl.GetAllResourceNames)
          .AddMethod(__Method_GetResourceAsBytes, serviceImpl.GetResourceAsBytes)
          .AddMethod(__Method_Write, serviceImpl.Write)
          .AddMethod(__Method_LoadSources, serviceImpl.LoadSources)
          .AddMethod(__Method_LoadLogRecords, serviceImpl.LoadLogRecords)
          .AddMethod(__Method_LoadAuditRecords, serviceImpl.LoadAuditRecords)
          .AddMethod(__Method_GetUsers, serviceImpl.GetUsers)
          .AddMethod(__Method_GetInterfaces, serviceImpl.GetInterfaces)
          .AddMethod(__Method_GetPermissionsSets, serviceImpl.GetPermissionsSets)
          .AddMethod(__Method_GetMarkers, serviceImpl.GetMarkers)
          .AddMethod(__Method_GetRoles, serviceImpl.GetRoles)
          .AddMethod(__Method_GetUserByCode, serviceImpl.GetUserByCode)
          .AddMethod(__Method_UpdateUser, serviceImpl.UpdateUser)
          .AddMethod(__Method_DeleteUser, serviceImpl.DeleteUser)
          .AddMethod(__Method_GetServices, serviceImpl.GetServices)
          .AddMethod(__Method_InvokeService, serviceImpl.InvokeService)
          .AddMethod(__Method_TryLock, serviceImpl.TryLock)
          .AddMethod(__Method_TryLockUser, serviceImpl.TryLockUser)
          .AddMethod(__Method_ReleaseLock, serviceImpl.ReleaseLock)
          .AddMethod(__Method_ClearLocks, serviceImpl.ClearLocks)
          .AddMethod(__Method_UpdateLocks, serviceImpl.UpdateLocks)
          .AddMethod(__Method_FastCheckDatabase, serviceImpl.FastCheckDatabase)
          .AddMethod(__Method_IsDatabaseLocked, serviceImpl.IsDatabaseLocked)
          .AddMethod(__Method_LockDatabase, serviceImpl.LockDatabase)
          .AddMethod(__Method_ReleaseDatabase, serviceImpl.ReleaseDatabase)
          .AddMethod(__Method_GetDatabaseChanges, serviceImpl.GetDatabaseChanges)
          .AddMethod(__Method_ApplyDatabaseChanges, serviceImpl.ApplyDatabaseChanges)
          .AddMethod(__Method_CheckVersion, serviceImpl.CheckVersion)
          .AddMethod(__Method_GetLicenseInfo, serviceImpl.GetLicenseInfo)
          .AddMethod(__Method_InstallLicense, serviceImpl.InstallLicense)
          .AddMethod(__Method_GetInstalledModules, serviceImpl.GetInstalledModules)
          .AddMethod(__Method_InstalledModule, serviceImpl.InstalledModule)
          .AddMethod(__Method_UnInstalledModule, serviceImpl.UnInstalledModule).Build();
    }

    /// <summary>Register service method with the service binder with interceptors.</summary>
    /// <param name="serviceBinder">Service methods will be bound by calling <c>AddMethod</c> on this object.</param>
    /// <param name="serviceImpl">An object implementing the server-side handling logic.</param>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    public static void BindService(grpc::ServiceBinderBase serviceBinder, PrisanixRemoteServiceBase serviceImpl)
    {
      serviceBinder.AddMethod(__Method_JoinToNotification, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Prisanix.Remote.Grpc.Contracts.ClientIdRequest, global::Google.Protobuf.WellKnownTypes.Empty>(serviceImpl.JoinToNotification));
      serviceBinder.AddMethod(__Method_SubscribeEvents, serviceImpl == null ? null : new grpc::ServerStreamingServerMethod<global::Prisanix.Remote.Grpc.Contracts.ClientIdRequest, global::Prisanix.Remote.Grpc.Contracts.EventDataMessage>(serviceImpl.SubscribeEvents));
      serviceBinder.AddMethod(__Method_RaiseEvent, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Prisanix.Remote.Grpc.Contracts.BytesRequest, global::Google.Protobuf.WellKnownTypes.Empty>(serviceImpl.RaiseEvent));
      serviceBinder.AddMethod(__Method_GetContextName, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Google.Protobuf.WellKnownTypes.Empty, global::Google.Protobuf.WellKnownTypes.StringValue>(serviceImpl.GetContextName));
      serviceBinder.AddMethod(__Method_GetMetadata, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Google.Protobuf.WellKnownTypes.Empty, global::Prisanix.Remote.Grpc.Contracts.BytesResponse>(serviceImpl.GetMetadata));
      serviceBinder.AddMethod(__Method_GetNowDateTime, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Google.Protobuf.WellKnownTypes.Empty, global::Prisanix.Remote.Grpc.Contracts.DateTimeResponse>(serviceImpl.GetNowDateTime));
      serviceBinder.AddMethod(__Method_GetObject, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Prisanix.Remote.Grpc.Contracts.GetObjectRequest, global::Prisanix.Remote.Grpc.Contracts.BytesResponse>(serviceImpl.GetObject));
      serviceBinder.AddMethod(__Method_SaveObject, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Prisanix.Remote.Grpc.Contracts.BytesRequest, global::Prisanix.Remote.Grpc.Contracts.BytesResponse>(serviceImpl.SaveObject));
      serviceBinder.AddMethod(__Method_LoadAllDictionaryData, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Google.Protobuf.WellKnownTypes.StringValue, global::Prisanix.Remote.Grpc.Contracts.BytesResponse>(serviceImpl.LoadAllDictionaryData));
      serviceBinder.AddMethod(__Method_ProcessDocumentTo, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Prisanix.Remote.Grpc.Contracts.ProcessDocumentToRequest, global::Prisanix.Remote.Grpc.Contracts.BytesResponse>(serviceImpl.ProcessDocumentTo));
      serviceBinder.AddMethod(__Method_GetActualRegisterNames, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Prisanix.Remote.Grpc.Contracts.GuidRequest, global::Prisanix.Remote.Grpc.Contracts.StringListResponse>(serviceImpl.GetActualRegisterNames));
      serviceBinder.AddMethod(__Method_FindSequenceDocuments, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Prisanix.Remote.Grpc.Contracts.FindSequenceDocumentsRequest, global::Prisanix.Remote.Grpc.Contracts.GuidListResponse>(serviceImpl.FindSequenceDocuments));
      serviceBinder.AddMethod(__Method_ExecuteQuery, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Prisanix.Remote.Grpc.Contracts.BytesRequest, global::Prisanix.Remote.Grpc.Contracts.BytesResponse>(serviceImpl.ExecuteQuery));
      serviceBinder.AddMethod(__Method_GetParam, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Prisanix.Remote.Grpc.Contracts.GetParamRequest, global::Prisanix.Remote.Grpc.Contracts.BytesResponse>(serviceImpl.GetParam));
      serviceBinder.AddMethod(__Method_SetParam, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Prisanix.Remote.Grpc.Contracts.SetParamRequest, global::Google.Protobuf.WellKnownTypes.Empty>(serviceImpl.SetParam));
      serviceBinder.AddMethod(__Method_GetConfigs, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Google.Protobuf.WellKnownTypes.StringValue, global::Prisanix.Remote.Grpc.Contracts.BytesResponse>(serviceImpl.GetConfigs));
      serviceBinder.AddMethod(__Method_SaveConfig, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Prisanix.Remote.Grpc.Contracts.SaveConfigRequest, global::Google.Protobuf.WellKnownTypes.Empty>(serviceImpl.SaveConfig));
      serviceBinder.AddMethod(__Method_GetAllResourceNames, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Google.Protobuf.WellKnownTypes.StringValue, global::Prisanix.Remote.Grpc.Contracts.StringListResponse>(serviceImpl.GetAllResourceNames));
      serviceBinder.AddMethod(__Method_GetResourceAsBytes, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Google.Protobuf.WellKnownTypes.StringValue, global::Prisanix.Remote.Grpc.Contracts.BytesResponse>(serviceImpl.GetResourceAsBytes));
      serviceBinder.AddMethod(__Method_Write, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Prisanix.Remote.Grpc.Contracts.WriteRequest, global::Google.Protobuf.WellKnownTypes.Empty>(serviceImpl.Write));
      serviceBinder.AddMethod(__Method_LoadSources, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Google.Protobuf.WellKnownTypes.Empty, global::Prisanix.Remote.Grpc.Contracts.StringListResponse>(serviceImpl.LoadSources));
      serviceBinder.AddMethod(__Method_LoadLogRecords, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Prisanix.Remote.Grpc.Contracts.LoadLogRecordsRequest, global::Prisanix.Remote.Grpc.Contracts.BytesResponse>(serviceImpl.LoadLogRecords));
      serviceBinder.AddMethod(__Method_LoadAuditRecords, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Prisanix.Remote.Grpc.Contracts.LoadAuditRecordsRequest, global::Prisanix.Remote.Grpc.Contracts.BytesResponse>(serviceImpl.LoadAuditRecords));
      serviceBinder.AddMethod(__Method_GetUsers, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Google.Protobuf.WellKnownTypes.Empty, global::Prisanix.Remote.Grpc.Contracts.BytesResponse>(serviceImpl.GetUsers));
      serviceBinder.AddMethod(__Method_GetInterfaces, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Google.Protobuf.WellKnownTypes.Empty, global::Prisanix.Remote.Grpc.Contracts.BytesResponse>(serviceImpl.GetInterfaces));
      serviceBinder.AddMethod(__Method_GetPermissionsSets, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Google.Protobuf.WellKnownTypes.Empty, global::Prisanix.Remote.Grpc.Contracts.BytesResponse>(serviceImpl.GetPermissionsSets));
      serviceBinder.AddMethod(__Method_GetMarkers, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Google.Protobuf.WellKnownTypes.Empty, global::Prisanix.Remote.Grpc.Contracts.BytesResponse>(serviceImpl.GetMarkers));
      serviceBinder.AddMethod(__Method_GetRoles, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Google.Protobuf.WellKnownTypes.Empty, global::Prisanix.Remote.Grpc.Contracts.BytesResponse>(serviceImpl.GetRoles));
      serviceBinder.AddMethod(__Method_GetUserByCode, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Prisanix.Remote.Grpc.Contracts.GuidRequest, global::Prisanix.Remote.Grpc.Contracts.BytesResponse>(serviceImpl.GetUserByCode));
      serviceBinder.AddMethod(__Method_UpdateUser, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Prisanix.Remote.Grpc.Contracts.BytesRequest, global::Google.Protobuf.WellKnownTypes.Empty>(serviceImpl.UpdateUser));
      serviceBinder.AddMethod(__Method_DeleteUser, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Prisanix.Remote.Grpc.Contracts.GuidRequest, global::Google.Protobuf.WellKnownTypes.Empty>(serviceImpl.DeleteUser));
      serviceBinder.AddMethod(__Method_GetServices, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Google.Protobuf.WellKnownTypes.Empty, global::Prisanix.Remote.Grpc.Contracts.BytesResponse>(serviceImpl.GetServices));
      serviceBinder.AddMethod(__Method_InvokeService, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Prisanix.Remote.Grpc.Contracts.BytesRequest, global::Prisanix.Remote.Grpc.Contracts.BytesResponse>(serviceImpl.InvokeService));
      serviceBinder.AddMethod(__Method_TryLock, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Prisanix.Remote.Grpc.Contracts.LockRequest, global::Google.Protobuf.WellKnownTypes.BoolValue>(serviceImpl.TryLock));
      serviceBinder.AddMethod(__Method_TryLockUser, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Prisanix.Remote.Grpc.Contracts.GuidRequest, global::Google.Protobuf.WellKnownTypes.BoolValue>(serviceImpl.TryLockUser));
      serviceBinder.AddMethod(__Method_ReleaseLock, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Prisanix.Remote.Grpc.Contracts.LockRequest, global::Google.Protobuf.WellKnownTypes.Empty>(serviceImpl.ReleaseLock));
      serviceBinder.AddMethod(__Method_ClearLocks, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Prisanix.Remote.Grpc.Contracts.ClearLocksRequest, global::Google.Protobuf.WellKnownTypes.Empty>(serviceImpl.ClearLocks));
      serviceBinder.AddMethod(__Method_UpdateLocks, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Prisanix.Remote.Grpc.Contracts.GuidRequest, global::Google.Protobuf.WellKnownTypes.Empty>(serviceImpl.UpdateLocks));
      serviceBinder.AddMethod(__Method_FastCheckDatabase, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Google.Protobuf.WellKnownTypes.Empty, global::Google.Protobuf.WellKnownTypes.BoolValue>(serviceImpl.FastCheckDatabase));
      serviceBinder.AddMethod(__Method_IsDatabaseLocked, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Prisanix.Remote.Grpc.Contracts.GuidRequest, global::Google.Protobuf.WellKnownTypes.BoolValue>(serviceImpl.IsDatabaseLocked));
      serviceBinder.AddMethod(__Method_LockDatabase, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Prisanix.Remote.Grpc.Contracts.GuidRequest, global::Google.Protobuf.WellKnownTypes.Empty>(serviceImpl.LockDatabase));
      serviceBinder.AddMethod(__Method_ReleaseDatabase, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Prisanix.Remote.Grpc.Contracts.GuidRequest, global::Google.Protobuf.WellKnownTypes.Empty>(serviceImpl.ReleaseDatabase));
      serviceBinder.AddMethod(__Method_GetDatabaseChanges, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Google.Protobuf.WellKnownTypes.Empty, global::Prisanix.Remote.Grpc.Contracts.BytesResponse>(serviceImpl.GetDatabaseChanges));
      serviceBinder.AddMethod(__Method_ApplyDatabaseChanges, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Google.Protobuf.WellKnownTypes.Empty, global::Google.Protobuf.WellKnownTypes.Empty>(serviceImpl.ApplyDatabaseChanges));
      serviceBinder.AddMethod(__Method_CheckVersion, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Prisanix.Remote.Grpc.Contracts.CheckVersionRequest, global::Google.Protobuf.WellKnownTypes.BoolValue>(serviceImpl.CheckVersion));
      serviceBinder.AddMethod(__Method_GetLicenseInfo, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Google.Protobuf.WellKnownTypes.Empty, global::Google.Protobuf.WellKnownTypes.StringValue>(serviceImpl.GetLicenseInfo));
      serviceBinder.AddMethod(__Method_InstallLicense, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Prisanix.Remote.Grpc.Contracts.BytesRequest, global::Google.Protobuf.WellKnownTypes.StringValue>(serviceImpl.InstallLicense));
      serviceBinder.AddMethod(__Method_GetInstalledModules, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Google.Protobuf.WellKnownTypes.Empty, global::Prisanix.Remote.Grpc.Contracts.BytesResponse>(serviceImpl.GetInstalledModules));
      serviceBinder.AddMethod(__Method_InstalledModule, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Prisanix.Remote.Grpc.Contracts.InstalledModuleRequest, global::Google.Protobuf.WellKnownTypes.Empty>(serviceImpl.InstalledModule));
      serviceBinder.AddMethod(__Method_UnInstalledModule, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Prisanix.Remote.Grpc.Contracts.GuidRequest, global::Google.Protobuf.WellKnownTypes.Empty>(serviceImpl.UnInstalledModule));
    }

  }
}
#endregion
