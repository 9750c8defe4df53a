/*
 * Holds the state of one service method call: parameter values inherited from ExecutionContext,
 * the open dictionary or document, cancel and alert state, objects for the client to open, status
 * messages, and reports to show or print. Each instance gets a new Guid Id in its constructor.
 * That Id keys a process-wide dictionary holding the instance's two report lists, so those lists
 * live outside the instance's own fields. An entry stays in that dictionary until
 * CleanupReportStore runs. Any later use of Reports, PrintReports, OpenReport or PrintReport
 * creates empty lists again for the same Id.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using CellReport;
using Prisanix.Core;
using Prisanix.Events;
using Prisanix.Metadata;
using Prisanix.Metadata.Fields;

namespace Prisanix.Services  
{
    [Serializable]
    public class MethodContext : ExecutionContext
    {
        /// <summary>
        /// One dictionary is shared by all instances. ConcurrentDictionary handles entries being
        /// added and removed from several threads at once.
        /// </summary>
        private static readonly ConcurrentDictionary<Guid, (List<ReportDocument> reports, List<ReportDocument> printReports)>
            _reportStore = new();

        public MethodContext()
        {
            this.Console = new UI.Console();
            ObjectsForOpen = new List<BaseObject>();
            ObjectsForOpenModal = new List<BaseObject>();
            
            // Id must be assigned before the store entry below is created, because it is that
            // entry's key.
            Id = Guid.NewGuid();
            
            ReportsData = new List<byte[]>();
            PrintReportsData = new List<byte[]>();
            // Records the name of the machine on which this constructor runs.
            ClientMachineName = Environment.MachineName;
            Devices = new Prisanix.Devices.DevicesContext(new Prisanix.Devices.Device[0]);

            _reportStore.TryAdd(
                Id,
                (new List<ReportDocument>(), new List<ReportDocument>())
            );
        }

        public Guid Id { get; }
        public Guid AppContextId { get; set; }
        public string AppContextName { get; set; }
        public string ClientMachineName { get;}
        public bool IsMobileClient { get; set; }
        
        public ServiceMethodMetadata MetaData { get; set; }
        
        public IList<BaseObject> ObjectsForOpen { get;}
        public IList<BaseObject> ObjectsForOpenModal { get;}
        
        public String AlertMessage { get; private set; }
        public bool NoCache { get; set; }
        public UI.Console Console { get;private set; }
        
        /// <summary>
        /// Copies the value of each parameter declared in this context's MetaData into the
        /// same-named property of toContext, then assigns the open dictionary and document to it.
        /// MetaData must be set. Cancel state, alerts, objects to open and reports are not copied.
        /// </summary>
        public void CopyTo(MethodContext toContext)
        {
            foreach (var param in MetaData.Params)
            {
                toContext[param.Name].SetValue(this[param.Name].GetValue());
            }

            toContext.DictObject = DictObject;
            toContext.DocObject = DocObject;
        }

        /// <summary>
        /// Открытый объект
        /// </summary>
        public Objects.DictionaryObject DictObject { get; set; }
        
        /// <summary>
        /// Открытый объект
        /// </summary>
        public Objects.DocumentObject DocObject { get; set; }

        /// <summary>
        /// Only one alert is kept; a later call replaces the earlier message.
        /// </summary>
        public void Alert(String message)
        {
            AlertMessage = message;
        }

        public void Cancel(String reason)
        {
            Cancel(reason, string.Empty);
        }
        /// <summary>
        /// Marks the call as canceled. Nothing in this class clears the flag, so once set it stays
        /// set for this context.
        /// </summary>
        public void Cancel(String reason, String reasonDetails)
        {
            Canceled = true;
            CancelReason = reason;
            CancelReasonDetails = reasonDetails;
        }

        /// <summary>
        /// Предложить клиенту открыть объект 
        /// </summary>
        public void OpenObject(BaseObject obj)
        {
            OpenObject(obj, false);
        }
        
        /// <summary>
        /// Предложить клиенту открыть объект
        /// </summary>
        public void OpenObject(BaseObject obj, bool modal)
        {
            if (modal)
            {
                ObjectsForOpenModal.Add(obj);
                return;
            } 
            ObjectsForOpen.Add(obj);
        }

        public void WriteStatus(String status)
        {
            WriteStatus(status, 0, 0);
        }
        
        /// <summary>
        /// Raises a status event with progress counters through the application context found by
        /// AppContextName; if no such context is found, nothing is sent. The one-argument overload
        /// passes 0 for both counters.
        /// </summary>
        public void WriteStatus(String status, int progressCurrent, int progressTotal)
        {
            KApp.GetContext(AppContextName)?.Events.RaiseEvent(
                new MessageEventData(this.AppContextId, this.Id, status, progressCurrent, progressTotal));
        }

        public bool Canceled { get; private set; }
        public String CancelReason { get; private set; }
        public String CancelReasonDetails { get; private set; }
        
        /// <summary>
        /// Открыть отчет на клиенте
        /// </summary>
        public void OpenReport(ReportDocument report)
        {
            GetReportStore().reports.Add(report);
        }
        
        /// <summary>
        /// Напечатать отчет на сервере
        /// </summary>
        public void PrintReport(ReportDocument report)
        {
            GetReportStore().printReports.Add(report);
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public IList<Byte[]> ReportsData { get; private set; }
        public IList<ReportDocument> Reports => GetReportStore().reports;
        
        [EditorBrowsable(EditorBrowsableState.Never)]
        public IList<Byte[]> PrintReportsData { get; private set; }
        public IList<ReportDocument> PrintReports => GetReportStore().printReports;

        /// <summary>
        /// Данные с клиента, которые пришли через Events;
        /// В результат не сохраняются
        /// </summary>
        public EventData EventData { get; set; }
        
        /// <summary>
        /// Данные о подключенных устройствах;
        /// В результат не сохраняются
        /// </summary>
        public Prisanix.Devices.DevicesContext Devices { get; set; }

        /// <summary>
        /// Removes this context's report lists from the shared store. Until this runs, the static
        /// dictionary keeps the entry alive for the life of the process.
        /// </summary>
        public void CleanupReportStore()
        {
            _reportStore.TryRemove(Id, out _);
        }

        /// <summary>
        /// GetOrAdd creates empty lists when the entry is missing, so reading Reports after cleanup
        /// returns new empty lists and does not throw.
        /// </summary>
        private (List<ReportDocument> reports, List<ReportDocument> printReports) GetReportStore()
        {
            return _reportStore.GetOrAdd(Id, _ => (new List<ReportDocument>(), new List<ReportDocument>()));
        }
    }
}
