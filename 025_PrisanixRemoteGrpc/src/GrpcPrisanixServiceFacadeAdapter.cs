/*
 * Implements the service facade by turning each method into one blocking unary gRPC call.
 * Arguments are packed into request messages, each call carries fresh call options, and reply
 * fields are unpacked into plain .NET values. Byte arrays travel as ByteString through
 * GrpcProtoMapper and GUIDs travel in their string form. Null strings and arrays are sent as empty
 * values because protobuf string fields do not accept null. No state is kept beyond the generated
 * client and the user-code delegate, so every call reflects the current user at the moment it is
 * made.
 */
using Grpc.Core;
using Google.Protobuf.WellKnownTypes;
using Prisanix.Remote.Abstractions;
using Prisanix.Remote.Grpc.Contracts;

namespace Prisanix.Remote.Grpc;

/// <summary>
/// The connection creates one of these for each channel, and a reset discards it together with its
/// client.
/// </summary>
internal sealed class GrpcPrisanixServiceFacadeAdapter : IPrisanixServiceFacade
{
    private readonly PrisanixRemoteService.PrisanixRemoteServiceClient _client;
    private readonly Func<Guid?> _getCurrentUserCode;

    public GrpcPrisanixServiceFacadeAdapter(PrisanixRemoteService.PrisanixRemoteServiceClient client, Func<Guid?> getCurrentUserCode)
    {
        _client = client;
        _getCurrentUserCode = getCurrentUserCode;
    }

    /// <summary>
    /// Registers the given id for notifications. The connection also registers its own client id
    /// when it connects, through the raw client.
    /// </summary>
    public void JoinToNotification(Guid id) { _client.JoinToNotification(new ClientIdRequest { ClientId = id.ToString() }, Options()); }
    public void RaiseEvent(byte[] eventData) { _client.RaiseEvent(new BytesRequest { Data = GrpcProtoMapper.FromBytes(eventData) }, Options()); }
    public string GetContextName() { return _client.GetContextName(new Empty(), Options()).Value; }
    public byte[] GetMetadata() { return GrpcProtoMapper.ToBytes(_client.GetMetadata(new Empty(), Options()).Data); }
    /// <summary>
    /// A reply without a timestamp yields DateTime.MinValue; otherwise the UTC time held by the
    /// Timestamp is returned.
    /// </summary>
    public DateTime GetNowDateTime() { return GrpcProtoMapper.FromTimestamp(_client.GetNowDateTime(new Empty(), Options()).Value); }
    /// <summary>
    /// The numeric value of type is cast straight to the proto enum, so both enums must keep the
    /// same numbers.
    /// </summary>
    public byte[] GetObject(ObjectType type, int? code, Guid? code2, string objectName)
    {
        var request = new GetObjectRequest { Type = (ObjectTypeProto)type, Code = code };
        // A missing Guid is sent as an empty string, which GrpcProtoMapper.ParseGuid reads back as
        // Guid.Empty.
        request.Code2 = code2?.ToString() ?? string.Empty;
        request.ObjectName = objectName ?? string.Empty;
        return GrpcProtoMapper.ToBytes(_client.GetObject(request, Options()).Data);
    }

    public byte[] SaveObject(byte[] objectData) { return GrpcProtoMapper.ToBytes(_client.SaveObject(new BytesRequest { Data = GrpcProtoMapper.FromBytes(objectData) }, Options()).Data); }
    /// <summary>
    /// dictName and the other string arguments fall back to empty strings before being set, because
    /// protobuf setters reject null.
    /// </summary>
    public byte[] LoadAllDictionaryData(string dictName) { return GrpcProtoMapper.ToBytes(_client.LoadAllDictionaryData(new StringValue { Value = dictName ?? string.Empty }, Options()).Data); }
    public byte[] ProcessDocumentTo(byte[] docData, int toStatus, bool checkSequence) { return GrpcProtoMapper.ToBytes(_client.ProcessDocumentTo(new ProcessDocumentToRequest { DocData = GrpcProtoMapper.FromBytes(docData), ToStatus = toStatus, CheckSequence = checkSequence }, Options()).Data); }
    /// <summary>
    /// ToArray copies the repeated reply field into a new array, so callers can change the result
    /// freely.
    /// </summary>
    public string[] GetActualRegisterNames(Guid docCode) { return _client.GetActualRegisterNames(new GuidRequest { Value = docCode.ToString() }, Options()).Items.ToArray(); }
    /// <summary>
    /// Each returned string is parsed as a Guid. A blank entry becomes Guid.Empty, and malformed
    /// text makes the call throw FormatException.
    /// </summary>
    public Guid[] FindSequenceDocuments(Guid docCode, string regName) { var response = _client.FindSequenceDocuments(new FindSequenceDocumentsRequest { DocCode = docCode.ToString(), RegName = regName ?? string.Empty }, Options()); var items = new Guid[response.Items.Count]; for (var i = 0; i < response.Items.Count; i++) items[i] = GrpcProtoMapper.ParseGuid(response.Items[i]); return items; }
    public byte[] ExecuteQuery(byte[] criteriaData) { return GrpcProtoMapper.ToBytes(_client.ExecuteQuery(new BytesRequest { Data = GrpcProtoMapper.FromBytes(criteriaData) }, Options()).Data); }
    /// <summary>
    /// userCode is sent explicitly in the request body, separately from the current-user header
    /// that Options adds.
    /// </summary>
    public byte[] GetParam(string paramName, Guid userCode, string target) { return GrpcProtoMapper.ToBytes(_client.GetParam(new GetParamRequest { ParamName = paramName ?? string.Empty, UserCode = userCode.ToString(), Target = target ?? string.Empty }, Options()).Data); }
    public void SetParam(string paramName, Guid userCode, string target, byte[] objData) { _client.SetParam(new SetParamRequest { ParamName = paramName ?? string.Empty, UserCode = userCode.ToString(), Target = target ?? string.Empty, ObjData = GrpcProtoMapper.FromBytes(objData) }, Options()); }
    public byte[] GetConfigs(string ext) { return GrpcProtoMapper.ToBytes(_client.GetConfigs(new StringValue { Value = ext ?? string.Empty }, Options()).Data); }
    public void SaveConfig(string code, string ext, byte[] data) { _client.SaveConfig(new SaveConfigRequest { Code = code ?? string.Empty, Ext = ext ?? string.Empty, Data = GrpcProtoMapper.FromBytes(data) }, Options()); }
    public string[] GetAllResourceNames(string resourceNamePattern) { return _client.GetAllResourceNames(new StringValue { Value = resourceNamePattern ?? string.Empty }, Options()).Items.ToArray(); }
    public byte[] GetResourceAsBytes(string resourceName) { return GrpcProtoMapper.ToBytes(_client.GetResourceAsBytes(new StringValue { Value = resourceName ?? string.Empty }, Options()).Data); }
    public void Write(int type, string source, string message, byte[] data) { _client.Write(new WriteRequest { Type = type, Source = source ?? string.Empty, Message = message ?? string.Empty, Data = GrpcProtoMapper.FromBytes(data) }, Options()); }
    /// <summary>
    /// The repeated reply items are copied into a new mutable list.
    /// </summary>
    public List<string> LoadSources() { return new List<string>(_client.LoadSources(new Empty(), Options()).Items); }
    /// <summary>
    /// Both dates are converted to UTC timestamps. A null types list leaves the repeated field
    /// empty instead of throwing, and the text filters become empty strings when null.
    /// </summary>
    public byte[] LoadLogRecords(DateTime start, DateTime end, List<int> types, string source, string keywords, string objCode, string objName, string fieldName) { var request = new LoadLogRecordsRequest { Start = GrpcProtoMapper.ToTimestamp(start), End = GrpcProtoMapper.ToTimestamp(end), Source = source ?? string.Empty, Keywords = keywords ?? string.Empty, ObjCode = objCode ?? string.Empty, ObjName = objName ?? string.Empty, FieldName = fieldName ?? string.Empty }; if (types != null) request.Types_.AddRange(types); return GrpcProtoMapper.ToBytes(_client.LoadLogRecords(request, Options()).Data); }
    public byte[] LoadAuditRecords(Guid id, string fieldName) { return GrpcProtoMapper.ToBytes(_client.LoadAuditRecords(new LoadAuditRecordsRequest { Id = id.ToString(), FieldName = fieldName ?? string.Empty }, Options()).Data); }
    public byte[] GetUsers() { return GrpcProtoMapper.ToBytes(_client.GetUsers(new Empty(), Options()).Data); }
    public byte[] GetInterfaces() { return GrpcProtoMapper.ToBytes(_client.GetInterfaces(new Empty(), Options()).Data); }
    public byte[] GetPermissionsSets() { return GrpcProtoMapper.ToBytes(_client.GetPermissionsSets(new Empty(), Options()).Data); }
    public byte[] GetMarkers() { return GrpcProtoMapper.ToBytes(_client.GetMarkers(new Empty(), Options()).Data); }
    public byte[] GetRoles() { return GrpcProtoMapper.ToBytes(_client.GetRoles(new Empty(), Options()).Data); }
    public byte[] GetUserByCode(Guid code) { return GrpcProtoMapper.ToBytes(_client.GetUserByCode(new GuidRequest { Value = code.ToString() }, Options()).Data); }
    public void UpdateUser(byte[] user) { _client.UpdateUser(new BytesRequest { Data = GrpcProtoMapper.FromBytes(user) }, Options()); }
    public void DeleteUser(Guid userCode) { _client.DeleteUser(new GuidRequest { Value = userCode.ToString() }, Options()); }
    public byte[] GetServices() { return GrpcProtoMapper.ToBytes(_client.GetServices(new Empty(), Options()).Data); }
    public byte[] InvokeService(byte[] data) { return GrpcProtoMapper.ToBytes(_client.InvokeService(new BytesRequest { Data = GrpcProtoMapper.FromBytes(data) }, Options()).Data); }
    /// <summary>
    /// Returns the server's Boolean reply; a failed call throws RpcException rather than returning
    /// false.
    /// </summary>
    public bool TryLock(string objectName, string code) { return _client.TryLock(new LockRequest { ObjectName = objectName ?? string.Empty, Code = code ?? string.Empty }, Options()).Value; }
    public bool TryLockUser(Guid userCode) { return _client.TryLockUser(new GuidRequest { Value = userCode.ToString() }, Options()).Value; }
    public void ReleaseLock(string objectName, string code) { _client.ReleaseLock(new LockRequest { ObjectName = objectName ?? string.Empty, Code = code ?? string.Empty }, Options()); }
    public void ClearLocks(Guid userCode, int seconds) { _client.ClearLocks(new ClearLocksRequest { UserCode = userCode.ToString(), Seconds = seconds }, Options()); }
    public void UpdateLocks(Guid userCode) { _client.UpdateLocks(new GuidRequest { Value = userCode.ToString() }, Options()); }
    public bool FastCheckDatabase() { return _client.FastCheckDatabase(new Empty(), Options()).Value; }
    /// <summary>
    /// The user code goes in the request body, and also in the header when a current user is known.
    /// </summary>
    public bool IsDatabaseLocked(Guid userCode) { return _client.IsDatabaseLocked(new GuidRequest { Value = userCode.ToString() }, Options()).Value; }
    public void LockDatabase(Guid userCode) { _client.LockDatabase(new GuidRequest { Value = userCode.ToString() }, Options()); }
    public void ReleaseDatabase(Guid userCode) { _client.ReleaseDatabase(new GuidRequest { Value = userCode.ToString() }, Options()); }
    public byte[] GetDatabaseChanges() { return GrpcProtoMapper.ToBytes(_client.GetDatabaseChanges(new Empty(), Options()).Data); }
    /// <summary>
    /// Takes and returns nothing, so failure is reported only as an RpcException.
    /// </summary>
    public void ApplyDatabaseChanges() { _client.ApplyDatabaseChanges(new Empty(), Options()); }
    /// <summary>
    /// A null versions array is sent as an empty list, and the collection initializer adds every
    /// entry to the repeated field.
    /// </summary>
    public bool CheckVersion(string[] versions) { return _client.CheckVersion(new CheckVersionRequest { Versions = { versions ?? Array.Empty<string>() } }, Options()).Value; }
    public string GetLicenseInfo() { return _client.GetLicenseInfo(new Empty(), Options()).Value; }
    /// <summary>
    /// licenseXml is sent as raw bytes, and the reply text is returned unchanged.
    /// </summary>
    public string InstallLicense(byte[] licenseXml) { return _client.InstallLicense(new BytesRequest { Data = GrpcProtoMapper.FromBytes(licenseXml) }, Options()).Value; }
    public byte[] GetInstalledModules() { return GrpcProtoMapper.ToBytes(_client.GetInstalledModules(new Empty(), Options()).Data); }
    /// <summary>
    /// Both byte arrays go into one request; either may be null and is then sent as empty.
    /// </summary>
    public void InstalledModule(byte[] module, byte[] data) { _client.InstalledModule(new InstalledModuleRequest { Module = GrpcProtoMapper.FromBytes(module), Data = GrpcProtoMapper.FromBytes(data) }, Options()); }
    public void UnInstalledModule(Guid id) { _client.UnInstalledModule(new GuidRequest { Value = id.ToString() }, Options()); }

    /// <summary>
    /// Builds fresh call options for every request. The current user code is read again each time
    /// and, when present, is sent as the "prisanix-user" header in its Guid string form. When the
    /// delegate returns null, the call carries no user header. No deadline or cancellation token is
    /// set.
    /// </summary>
    private CallOptions Options()
    {
        var metadata = new Metadata();
        var currentUserCode = _getCurrentUserCode();
        if (currentUserCode.HasValue)
            metadata.Add("prisanix-user", currentUserCode.Value.ToString());

        return new CallOptions(metadata);
    }
}
