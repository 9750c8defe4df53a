using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
#if NETFRAMEWORK
using System.ServiceModel;
using System.ServiceModel.Description;
#endif
using CellReport.Core;
using Prisanix.Core;
using Prisanix.Database;
using Prisanix.Events;
using Prisanix.Host.Core;
using Prisanix.Log;
using Prisanix.Metadata;
using Prisanix.Modules;
using Prisanix.Objects;
using Prisanix.Query;
using Prisanix.Remote.Abstractions;
using Prisanix.Server.Database;
using Prisanix.Server.Licensing;
using Prisanix.Server.Services;
using Prisanix.Server.Users;
using Prisanix.Services;
using Prisanix.Users;
using NLog;
using ServerUsersManager = Prisanix.Server.Users.ServerUsersManager;

namespace Prisanix.Host.Services;

#if NETFRAMEWORK
[ServiceBehavior(InstanceContextMode = InstanceContextMode.Single,
    UseSynchronizationContext = false,
    ConcurrencyMode = ConcurrencyMode.Multiple,
    IncludeExceptionDetailInFaults = true)]
#endif
public class PrisanixService : IPrisanixServiceFacadeHost
{
    private static Logger TraceLog = LogManager.GetLogger("Trace");
    private static Logger ErrorLog = LogManager.GetLogger("Error");

#if NETFRAMEWORK
    public ServiceHost Start(string host, int port)
    {
        var uri = new Uri(string.Format("net.tcp://{0}:{1}/", host, port));
        var serviceHost = new ServiceHost(this, uri);

        var wsBinding = new NetTcpBinding()
        {
            MaxReceivedMessageSize = 6553600,
            ReaderQuotas =
            {
                MaxArrayLength = 6553600
            },
            SendTimeout = new TimeSpan(240, 0, 0),
            ReceiveTimeout = new TimeSpan(240, 0, 0),
            Security =
            {
                Mode = SecurityMode.None
            }
        };
        serviceHost.AddServiceEndpoint(typeof(IPrisanixServiceFacade), wsBinding, "");
        var smb = serviceHost.Description.Behaviors.Find<ServiceMetadataBehavior>() ?? new ServiceMetadataBehavior();
        smb.MetadataExporter.PolicyVersion = PolicyVersion.Policy15;
        serviceHost.Description.Behaviors.Add(smb);
        serviceHost.AddServiceEndpoint("IMetadataExchange", MetadataExchangeBindings.CreateMexTcpBinding(), "mex");
        serviceHost.Open();
        return serviceHost;
    }

    private static T GetHeader<T>(string name)
    {
        var headerIndex = OperationContext.Current.IncomingMessageHeaders.FindHeader(name, "http://Prisanix.Headers");
        if (headerIndex < 0)
            return default(T);
        return OperationContext.Current.IncomingMessageHeaders.GetHeader<T>(headerIndex);
    }
#endif

    private static void SetUser()
    {
        try
        {
#if NETFRAMEWORK
            var sessionCode = GetHeader<Guid>("Prisanix-User");
#else
            var sessionCode = PrisanixCallContext.CurrentUserCode ?? Guid.Empty;
#endif
            ((ServerUsersManager)KApp.Context.Users).SetCurrentThreadUser(sessionCode);
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex.ToString());
        }
    }

    private static void ClearUser()
    {
        ((ServerUsersManager)KApp.Context.Users).SetCurrentThreadUser(Guid.Empty);
    }

    private static TResult Execute<TResult>(Func<TResult> action)
    {
        try
        {
            SetUser();
            return action.Invoke();
        }
        catch (Exception ex)
        {
            KApp.Context.Log.WriteError(ex);
            Console.WriteLine(ex.ToString());
            throw;
        }
        finally
        {
            ClearUser();
        }
    }
    
    public void JoinToNotification(Guid id)
    {
#if NETFRAMEWORK
        var callback = OperationContext.Current.GetCallbackChannel<IPrisanixServiceCallback>();
        lock (_syncRoot)
        {
            _callbacks[id] = callback;
        }
#endif
    }

    // The gRPC host hands over the callback of each event stream (SubscribeEvents).
    public void RegisterNotificationCallback(Guid id, IPrisanixServiceCallback callback)
    {
        lock (_syncRoot)
        {
            _callbacks[id] = callback;
        }
    }

    public void UnregisterNotificationCallback(Guid id)
    {
        lock (_syncRoot)
        {
            _callbacks.Remove(id);
        }
    }

    private volatile Dictionary<Guid, IPrisanixServiceCallback> _callbacks = new();
    private readonly object _syncRoot = new();

    public void RaiseEvent(byte[] eventData)
    {
        Execute(() =>
        {

            var data = Utils.FromFastBinary<EventData>(eventData);
            if (data == null)
                return false;
            KApp.Context.Events.RaiseEvent(data);

            return true;
        });
    }

    public void NotifyClients(EventData data)
    {
        if (data.EventName == "AfterSaveObject"
            || data.EventName == "UpdateLocks")
        {
            List<IPrisanixServiceCallback> callbacks;
            lock (_syncRoot)
            {
                callbacks = _callbacks.Values.ToList();
            }

            var eventData = Utils.ToFastBinary(data);
            foreach (var callback in callbacks)
            {
                try
                {
                    callback.RaiseEvent(eventData);
                }
#if NETFRAMEWORK
                catch (CommunicationObjectAbortedException e)
                {
                    TraceLog.Trace(e.Message);
                    lock (_syncRoot)
                    {
                        var key = Guid.Empty;
                        foreach (var pair in _callbacks)
                        {
                            if (pair.Value == callback)
                            {
                                key = pair.Key;
                                break;
                            }
                        }

                        if (key != Guid.Empty)
                        {
                            _callbacks.Remove(key);
                        }
                    }
                }
#endif
                catch (Exception ex)
                {
                    ErrorLog.Error(ex);
                }
            }
        }
    }

    #region Server commands

    public string GetContextName()
    {
        return Execute(() => KApp.Context.Name);
    }

    public byte[] GetMetadata()
    {
        return Execute(() => Utils.ToFastBinary(KApp.Context.Metadata));
    }

    public DateTime GetNowDateTime()
    {
        return Execute(() => KApp.Context.NowDateTime);
    }

    public byte[] GetObject(ObjectType type, int? code, Guid? code2, string objectName)
    {
        return Execute(() =>
        {
            switch (type)
            {
                case ObjectType.Constants:
                    {
                        return Utils.ToFastBinary(KApp.Context.Repository.GetConstants());
                    }
                case ObjectType.Dictionary:
                    {
                        return Utils.ToFastBinary(code != null
                            ? KApp.Context.Repository.GetDictionaryItem(objectName, code.Value.ToInt32())
                            : KApp.Context.Repository.CreateDictionaryItem(objectName));
                    }
                case ObjectType.Document:
                    {
                        return Utils.ToFastBinary(code2 != null
                            ? KApp.Context.Repository.GetDocument(code2.Value)
                            : KApp.Context.Repository.CreateDocument(objectName));
                    }
                case ObjectType.DocumentHeader:
                    {
                        DocumentHeaderObject headerObject = null;
                        if (code2 != null)
                            headerObject = KApp.Context.Repository.GetDocumentHeader(code2.Value);
                        return Utils.ToFastBinary(headerObject);
                    }
                case ObjectType.Attachment:
                    {
                        return Utils.ToFastBinary(code2 != null
                            ? KApp.Context.Repository.GetAttachment(objectName, code2.Value)
                            : KApp.Context.Repository.CreateAttachment(objectName));
                    }
                case ObjectType.Attachments:
                    {
                        return Utils.ToFastBinary(code != null
                            ? KApp.Context.Repository.GetAllAttachments(objectName, code.Value)
                            : code2 != null
                                ? KApp.Context.Repository.GetAllAttachments(objectName, code2.Value)
                                : null);
                    }
                case ObjectType.OrgStruct:
                    {
                        return Utils.ToFastBinary(code2 != null
                            ? KApp.Context.Repository.GetOrgStruct(code2.Value)
                            : KApp.Context.Repository.CreateOrgStruct());
                    }
                case ObjectType.CurrentOrgStruct:
                    {
                        return Utils.ToFastBinary(KApp.Context.Repository.GetCurrentOrgStruct());
                    }
            }

            return null;
        });
    }

    public byte[] SaveObject(byte[] objectData)
    {
        return Execute(() =>
        {
            var obj = Utils.FromFastBinary<BaseObject>(objectData);
            if (obj == null)
                return null;
            return Utils.ToFastBinary(KApp.Context.Repository.SaveChanges(obj));
        });
    }

    public byte[] LoadAllDictionaryData(string dictName)
    {
        return Execute(() =>
        {
            var dictionary = KApp.Context.Metadata.Dictionaries.FirstOrDefault(m => m.ObjectName == dictName);
            if (dictionary == null)
                return null;
            var data = KApp.Context.Data.ExecuteToList("SELECT * FROM " + dictionary.TableName);
            if (data == null)
                return null;
            return Utils.ToFastBinary(data);
        });
    }

    #endregion

    #region Business logic

    public byte[] ProcessDocumentTo(byte[] docData, int toStatus, bool checkSequence)
    {
        return Execute(() =>
        {
            var doc = Utils.FromFastBinary<DocumentObject>(docData);
            if (doc == null) return null;
            var result = KApp.Context.Repository.ProcessDocumentTo(doc, (DocumentStatus)toStatus, checkSequence);
            return Utils.ToFastBinary(result);
        });
    }

    public string[] GetActualRegisterNames(Guid docCode)
    {
        return Execute(() => KApp.Context.Repository.GetActualRegisterNames(docCode));
    }

    public Guid[] FindSequenceDocuments(Guid docCode, string regName)
    {
        return Execute(() => KApp.Context.Repository.FindSequenceDocuments(docCode, regName));
    }

    #endregion

    #region Queries

    public byte[] ExecuteQuery(byte[] criteriaData)
    {
        return Execute(() =>
        {
            var criteria = Utils.FromFastBinary<QueryCriteria>(criteriaData);
            if (criteria == null) return null;
            return Utils.ToFastBinary(KApp.Context.Repository.ExecuteQuery(criteria));
        });
    }

    #endregion

    public byte[] GetParam(string paramName, Guid userCode, string target)
    {
        return Execute(() => Utils.ToFastBinary(KApp.Context.Repository.GetParam(paramName, userCode, target)));
    }

    public void SetParam(string paramName, Guid userCode, string target, byte[] objData)
    {
        Execute(() =>
        {
            if (objData != null)
            {
                var obj = Utils.FromFastBinary<ParametrizedObject>(objData);
                if (obj != null)
                    KApp.Context.Repository.SetParam(paramName, userCode, target, obj);
            }
            else
                KApp.Context.Repository.SetParam(paramName, userCode, target, null);

            return true;
        });
    }

    public byte[] GetConfigs(string ext)
    {
        return Execute(() => Utils.ToFastBinary(KApp.Context.Repository.GetConfigs(ext)));
    }

    public void SaveConfig(string code, string ext, byte[] data)
    {
        Execute(() =>
        {
            if (data != null)
            {
                var obj = Utils.FromFastBinary<ParametrizedObject>(data);
                if (obj != null)
                    KApp.Context.Repository.SaveConfig(code, ext, obj);
            }
            else
                KApp.Context.Repository.SaveConfig(code, ext, null);

            return true;
        });
    }

    public string[] GetAllResourceNames(string resourceNamePattern)
    {
        return Execute(() => KApp.Context.Resources.GetAllResourceNames(resourceNamePattern).ToArray());
    }

    public byte[] GetResourceAsBytes(string resourceName)
    {
        return Execute(() => KApp.Context.Resources.GetResourceAsBytes(resourceName));
    }

    public void Write(int type, string source, string message, byte[] data)
    {
        Execute(() =>
        {
            KApp.Context.Log.Write((LogType)type, source, message, Utils.FromFastBinary<AddData>(data));
            return true;
        });
    }

    public List<string> LoadSources()
    {
        return Execute(() => KApp.Context.Log.LoadSources());
    }

    public byte[] LoadLogRecords(DateTime start, DateTime end, List<int> types, string source, string keywords,
        string objCode, string objName, string fieldName)
    {
        return Execute(() => Utils.ToFastBinary(KApp.Context.Log.LoadLogRecords(start, end, types.Select(t => (LogType)t).ToList(),
            source, keywords, objCode, objName, fieldName)));
    }

    public byte[] LoadAuditRecords(Guid id, string fieldName)
    {
        return Execute(() => Utils.ToFastBinary(KApp.Context.Log.LoadAuditRecords(id, fieldName)));
    }

    public byte[] GetUsers()
    {
        return Execute(() => Utils.ToFastBinary(KApp.Context.Users.Users.ToList()));
    }

    public byte[] GetInterfaces()
    {
        return Execute(() => Utils.ToFastBinary(KApp.Context.Users.Interfaces.ToList()));
    }

    public byte[] GetPermissionsSets()
    {
        return Execute(() => Utils.ToFastBinary(KApp.Context.Users.PermissionsSets.ToList()));
    }

    public byte[] GetMarkers()
    {
        return Execute(() => Utils.ToFastBinary(KApp.Context.Users.Markers.ToList()));
    }

    public byte[] GetRoles()
    {
        return Execute(() => Utils.ToFastBinary(KApp.Context.Users.UserRoles.ToList()));
    }

    public byte[] GetUserByCode(Guid code)
    {
        return Execute(() => Utils.ToFastBinary(KApp.Context.Users.GetUserByCode(code)));
    }

    public void UpdateUser(byte[] user)
    {
        Execute(() =>
        {
            KApp.Context.Users.UpdateUser(Utils.FromFastBinary<User>(user));
            KApp.Context.Users.RefreshUsers();
            return true;
        });
    }

    public void DeleteUser(Guid userCode)
    {
        Execute(() =>
        {
            KApp.Context.Users.DeleteUser(userCode);
            KApp.Context.Users.RefreshUsers();
            return true;
        });
    }

    public byte[] GetServices()
    {
        return Execute(() => Utils.ToFastBinary(KApp.Context.Services.ActualServices));
    }

    public byte[] InvokeService(byte[] data)
    {
        var context = Utils.FromFastBinary<MethodContext>(data);
        return Execute(() =>
        {
            Utils.ProcessContextAfterReceive(context);
            var result = KApp.Context.Services[context.MetaData.ServiceName].Invoke(context);
            if (result != null)
            {
                foreach (var report in result.Reports)
                {
                    result.ReportsData.Add(SerializeReport(report));
                }
                foreach (var report in result.PrintReports)
                {
                    result.PrintReportsData.Add(SerializeReport(report));
                }
                result.Reports.Clear();
                result.PrintReports.Clear();
            }

            Utils.ProcessContextForSend(result);
            return Utils.ToFastBinary(result);
        });
    }

    private byte[] SerializeReport(CellReport.ReportDocument document)
    {
        using (var stream = new MemoryStream())
        {
            new CellTemplate(document.Manager).Save(stream, TemplateType.Package);
            return stream.ToArray();
        }
    }

    public bool TryLockUser(Guid userCode)
    {
        return Execute(() => ((ServerLock)KApp.Context.Lock).TryLockUser(userCode, Lock.ClientUserObjectName));
    }

    public bool TryLock(string objectName, string code)
    {
        return Execute(() => KApp.Context.Lock.TryLock(objectName, code));
    }

    public void ReleaseLock(string objectName, string code)
    {
        Execute(() =>
        {
            KApp.Context.Lock.ReleaseLock(objectName, code);
            return true;
        });
    }

    public void ClearLocks(Guid userCode, int seconds)
    {
        Execute(() =>
        {
            if (userCode == Guid.Empty)
            {
                KApp.Context.Lock.ClearLocks(seconds);
            }
            else
            {
                KApp.Context.Lock.ClearLocks(userCode, seconds);
            }

            return true;
        });
    }

    public void UpdateLocks(Guid userCode)
    {
        Execute(() =>
        {
            KApp.Context.Lock.UpdateLocks(userCode);
            return true;
        });
    }

    public bool FastCheckDatabase()
    {
        return Execute(() => KApp.Context.Configurator.FastCheckDatabase());
    }

    public bool IsDatabaseLocked(Guid userCode)
    {
        return Execute(() => KApp.Context.Configurator.IsDatabaseLocked(userCode));
    }

    public void LockDatabase(Guid userCode)
    {
        Execute(() =>
        {
            KApp.Context.Configurator.LockDatabase(userCode);
            return true;
        });

        HostManager.PauseJobs();
    }

    public void ReleaseDatabase(Guid userCode)
    {
        HostManager.ResumeJobs();
        Execute(() =>
        {
            KApp.Context.Configurator.ReleaseDatabase(userCode);
            return true;
        });
    }

    public byte[] GetDatabaseChanges()
    {
        return Execute(() => Utils.ToFastBinary(KApp.Context.Configurator.GetChanges(KApp.Context)));
    }

    public void ApplyDatabaseChanges()
    {
        Execute(() =>
        {
            KApp.Context.Configurator.ApplyChanges(KApp.Context);
            return true;
        });

        HostManager.CreateContext();
    }

    public bool CheckVersion(string[] versions)
    {
        return Execute(() => KApp.Context.CheckVersion(versions));
    }

    public string GetLicenseInfo()
    {
        return Execute(() => Newtonsoft.Json.JsonConvert.SerializeObject(ServerLicense.GetSnapshot(KApp.Context)));
    }

    public string InstallLicense(byte[] licenseXml)
    {
        return Execute(() => Newtonsoft.Json.JsonConvert.SerializeObject(
            ServerLicense.Install(KApp.Context, System.Text.Encoding.UTF8.GetString(licenseXml ?? new byte[0]))));
    }

    public byte[] GetInstalledModules()
    {
        return Execute(() => Utils.ToFastBinary(KApp.Context.Modules.InstalledModules));
    }

    public void InstalledModule(byte[] module, byte[] data)
    {
        Execute(() =>
        {
            var mod = Utils.FromFastBinary<Module>(module);
            KApp.Context.Modules.InstallModule(mod, data);
            return true;
        });
    }

    public void UnInstalledModule(Guid id)
    {
        Execute(() =>
        {
            KApp.Context.Modules.UnInstallModule(id);
            return true;
        });
    }
}
