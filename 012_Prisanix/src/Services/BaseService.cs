/*
 * Gives every service a shared base that builds method call contexts from the service's metadata,
 * runs calls through the service manager, and offers helpers for reports, queries, logging and
 * localization. CreateContext finds the method by Name or SystemName and creates one typed field
 * per declared parameter. It fills those fields with defaults from the parameter metadata or from
 * repository constants, then applies the name/value pairs the caller passed. Each Invoke and
 * InvokeAsync overload ends in Manager.Invoke or Manager.InvokeAsync, and LastResult keeps the
 * latest completed result. Nearly every helper reads AppContext, so AppContext must be set before
 * use; three plain data classes at the end carry command, result and event fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CellReport;
using Prisanix.Core;
using Prisanix.Log;
using Prisanix.Objects;
using Prisanix.Query;
using Prisanix.UI;

namespace Prisanix.Services
{
    /// <summary>
    /// Абстрактный класс для описания сервисов
    /// </summary>
    public abstract class BaseService
    {
        /// <summary>
        /// Копировать ли лог так же и в консоль
        /// </summary>
        protected Boolean CopyLogToConsole { get; set; }
        
        /// <summary>
        /// Metadata for this service. CreateContext and InvokeInternal search its Methods by Name
        /// or SystemName, and its Name labels log entries and error messages.
        /// </summary>
        public ServiceMetadata MetaData { get; set; }
        
        /// <summary>
        /// Контекст приложения 
        /// </summary>
        public KAppContext AppContext { get; set; }
        
        /// <summary>
        /// Менеджер сервисов
        /// </summary>
        public ServiceManager Manager { get; set; }
        
        /// <summary>
        /// Holds the result of the latest synchronous Invoke, or of the latest asynchronous call
        /// whose task ran to completion. A faulted or canceled task leaves it unchanged, and
        /// overlapping async calls overwrite it in the order they finish.
        /// </summary>
        public MethodContext LastResult { get; private set; }


        #region Методы обращения к контексту выполнения
        /// <summary>
        /// Контекст выполнения
        /// </summary>
        public MethodContext Context
        {
            // Returns the application context's current execution context, not a context made by
            // CreateContext. The report and logging helpers below read DocObject, DictObject,
            // Reports, PrintReports and Console from it.
            get { return this.AppContext.ExecutionContext; }
        }

        public MethodContext CreateContext(String methodName)
        {
            return CreateContext(methodName, null);
        }
        
        /// <summary>
        /// Builds a new MethodContext for the named method and stamps it with the application
        /// context's Id and Name. For each parameter, caller values override a metadata Default,
        /// and a metadata Default is chosen over a constant default. Example: a parameter with
        /// Default 0 that the caller also sets to 5 ends with 5.
        /// </summary>
        public MethodContext CreateContext(String methodName, object parameters)
        {
            MethodContext result = new MethodContext();
            result.AppContextId = AppContext.Id;
            result.AppContextName = AppContext.Name;

            // A requested name matches either the display Name or the SystemName taken from the
            // reflected method, so both spellings reach the same metadata. When more than one
            // entry matches, the first one wins.
            ServiceMethodMetadata method = MetaData.Methods.FirstOrDefault(m => (m.Name == methodName || m.SystemName == methodName));
            if (method != null)
            {
                if (method.Params.Any())
                {
                    // Constants are loaded once per call, before the loop, and only parameters
                    // that name a DefaultFromConstant read them.
                    ConstantsObject constants = AppContext.Repository.GetConstants();
                    
                    foreach (ServiceMethodParamMetadata param in method.Params)
                    {
                        // A parameter whose Type has no case in CreateFieldByParam yields null and
                        // is skipped, so the context gets no property for it and gets no default.
                        Prisanix.Metadata.Fields.Field field = CreateFieldByParam(param, AppContext);
                        if (field != null)
                        {
                            result.AddProperty(field);
            
                            if (param.Default != null)
                            {
                                // A DateTime default is applied only when it is a DateForGenerate,
                                // which DateHelper turns into a concrete date. Any other default
                                // object on a DateTime parameter is not applied.
                                if (field.TypeId == Prisanix.Metadata.Fields.FieldTypeId.DateTime)
                                {
                                    if (param.Default is DateForGenerate)
                                    {
                                        DateForGenerate date = (DateForGenerate) (param.Default);
                                        result[param.Name].SetValue(Prisanix.Core.DateHelper.GetDate(date));
                                    }
                                }
                                else
                                {
                                    result[param.Name].SetValue(param.Default);    
                                }
                            }
                            else
                            {
                                // A constant default is used only when Default is null, so Default
                                // takes precedence over DefaultFromConstant.
                                if (!String.IsNullOrEmpty(param.DefaultFromConstant))
                                {
                                    result[param.Name].SetValue(constants[param.DefaultFromConstant].GetValue());
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                // An unknown method name stops the call here, before metadata or caller values are
                // attached.
                throw new PrisanixException("Method not found. Method: " + methodName + ", Service: " + MetaData.Name);
            }

            result.MetaData = method;
            
            // Caller values are applied last, so they overwrite any default set above.
            if (parameters != null)
            {
                // The loop reads the array as alternating name and value entries: index 0 names a
                // property and index 1 is its value, index 2 names the next property, and so on.
                object[] pairs = Utils.GetNameValueParamsArray(parameters);
                for (int i = 0; i < pairs.Length; i = i + 2)
                {
                    result[pairs[i].ToString()].SetValue(pairs[i + 1]);
                }
            }
            return result;
        }
        
        /// <summary>
        /// Maps a parameter's FieldTypeId to a new field, passing the parameter's Name as both name
        /// arguments. Decimal uses Precision and Scale, String uses MaxLength, and the domain,
        /// dictionary and document link types use ObjectName plus the context's Name. Any type
        /// without a case returns null.
        /// </summary>
        public static Prisanix.Metadata.Fields.Field CreateFieldByParam(ServiceMethodParamMetadata param, KAppContext context)
        {
            Prisanix.Metadata.Fields.Field result = null;
            switch (param.Type)
            {
                case Prisanix.Metadata.Fields.FieldTypeId.Unknown:
                    result = new Prisanix.Metadata.Fields.ObjectField(param.Name, param.Name);
                    break;
                case Prisanix.Metadata.Fields.FieldTypeId.Byte:
                    result = new Prisanix.Metadata.Fields.ByteField(param.Name, param.Name, String.Empty, false);
                    break;
                case Prisanix.Metadata.Fields.FieldTypeId.Int16:
                    result = new Prisanix.Metadata.Fields.SmallIntField(param.Name, param.Name, String.Empty, false);
                    break;
                case Prisanix.Metadata.Fields.FieldTypeId.Int32:
                    result = new Prisanix.Metadata.Fields.IntField(param.Name, param.Name, String.Empty, false);
                    break;
                    case Prisanix.Metadata.Fields.FieldTypeId.Int64:
                    result = new Prisanix.Metadata.Fields.LongField(param.Name, param.Name, String.Empty, false);
                    break;
                case Prisanix.Metadata.Fields.FieldTypeId.Decimal:
                    result = new Prisanix.Metadata.Fields.DecimalField(param.Name, param.Name, String.Empty, param.Precision, param.Scale, false);
                    break;
                case Prisanix.Metadata.Fields.FieldTypeId.DateTime:
                    result = new Prisanix.Metadata.Fields.DateTimeField(param.Name, param.Name, String.Empty, false);
                    break;
                case Prisanix.Metadata.Fields.FieldTypeId.Boolean:
                    result = new Prisanix.Metadata.Fields.BooleanField(param.Name, param.Name, String.Empty, false);
                    break;
                case Prisanix.Metadata.Fields.FieldTypeId.String:
                    result = new Prisanix.Metadata.Fields.StringField(param.Name, param.Name, String.Empty, param.MaxLength, false);
                    break;
                case Prisanix.Metadata.Fields.FieldTypeId.Binary:
                    result = new Prisanix.Metadata.Fields.BinaryField(param.Name, param.Name, String.Empty);
                    break;
                case Prisanix.Metadata.Fields.FieldTypeId.Domain:
                    result = new Prisanix.Metadata.Fields.DomainField(param.Name, param.Name, String.Empty, param.ObjectName, context.Name, false);
                    break;
                case Prisanix.Metadata.Fields.FieldTypeId.LinkToDictionary:
                    result = new Prisanix.Metadata.Fields.DictionaryField(param.Name, param.Name, String.Empty, param.ObjectName, context.Name, false);
                    break;
                // CommonDocument and LinkToAnyDocument both pass an empty object name where
                // LinkToDocument passes param.ObjectName.
                case Prisanix.Metadata.Fields.FieldTypeId.CommonDocument:
                case Prisanix.Metadata.Fields.FieldTypeId.LinkToAnyDocument:
                    result = new Prisanix.Metadata.Fields.DocumentField(param.Name, param.Name, String.Empty, String.Empty, context.Name, false);
                    break;
                case Prisanix.Metadata.Fields.FieldTypeId.LinkToDocument:
                    result = new Prisanix.Metadata.Fields.DocumentField(param.Name, param.Name, String.Empty, param.ObjectName, context.Name, false);
                    break;
                case Prisanix.Metadata.Fields.FieldTypeId.LinksToDictionaries:
                    result = new Prisanix.Metadata.Fields.DictionariesLinksField(param.Name, param.Name);
                    break;
            }
            return result;
        }
        #endregion


        #region Методы вызова сервисов
        /// <summary>
        /// Wraps this service in a proxy of type T through ServiceProxy.Decorate.
        /// ServiceManager.GetService&lt;T&gt; hands out services this way.
        /// </summary>
        public T ToProxy<T>()
        {
            return ServiceProxy.Decorate<T>(this);
        }

        /// <summary>
        /// Starts the call through the manager and returns at once. The continuation runs on the
        /// default task scheduler and stores the result in LastResult only when the task ran to
        /// completion.
        /// </summary>
        public virtual void InvokeAsync(MethodContext context)
        {
            Manager.InvokeAsync(this, context).ContinueWith(
                (task => { if (task.Status == TaskStatus.RanToCompletion) LastResult = task.Result; }),
                TaskScheduler.Default);
        }

        public virtual MethodContext Invoke(MethodContext context)
        {
            return Invoke(context, false);
        }

        /// <summary>
        /// With async true, the caller gets back the same context it passed in, not the call's
        /// result; the result reaches LastResult later, if the task completes. With async false,
        /// the manager runs the call with its async flag off, and the result is both stored and
        /// returned.
        /// </summary>
        public virtual MethodContext Invoke(MethodContext context, bool async)
        {
            if (async)
            {
                InvokeAsync(context);
                return context;
            }
            return LastResult = Manager.Invoke(this, context, false);
        }

        public void InvokeAsync(String methodName, object parameters)
        {
            InvokeInternal(true, methodName, parameters);
        }

        public MethodContext Invoke(String methodName, object parameters)
        {
            return InvokeInternal(false, methodName, parameters);
        }

        /// <summary>
        /// The method name is checked before the context is built, so an unknown name on this path
        /// fails with this message instead of the one from CreateContext.
        /// </summary>
        private MethodContext InvokeInternal(bool async, String methodName, object parameters)
        {
            if (MetaData.Methods.FirstOrDefault(m => (m.Name == methodName || m.SystemName == methodName)) != null)
            {
                return Invoke(CreateContext(methodName, parameters), async);
            }
            else
            {
                throw new PrisanixException("Service '" + MetaData.Name + "'. Method '" + methodName + "' not found.");
            }
        }

        /// <summary>
        /// Runs the method synchronously using only its default values. The InvokeAsync(String)
        /// overload below starts it asynchronously and discards the returned context.
        /// </summary>
        public MethodContext Invoke(String method)
        {
            return Invoke(CreateContext(method, null));
        }

        public void InvokeAsync(String method)
        {
            Invoke(CreateContext(method, null), true);
        }
        #endregion

        #region Методы создания отчетов
        /// <summary>
        /// Both report creators build the report the same way and differ only in which list of the
        /// execution context receives it; MethodContext keeps those lists per context Id.
        /// </summary>
        public ReportDocument CreateReport(String reportName)
        {
            ReportDocument result = CreateReportInternal(reportName);
            // отчет можно создать/открыть на клиенте
            Context.Reports.Add(result);
            return result;
        }

        public ReportDocument CreatePrintReport(String reportName)
        {
            ReportDocument result = CreateReportInternal(reportName);
            // отчет всегда создается/открывается на сервере
            Context.PrintReports.Add(result);
            return result;
        }
        
        /// <summary>
        /// Loads the report template from application resources by name and hooks two report
        /// events. Constants are read once, here, and the same object is attached on every
        /// SectionAttached. Document and Dictionary are read from Context when the event fires, so
        /// they reflect whatever the execution context holds at that moment.
        /// </summary>
        ReportDocument CreateReportInternal(String reportName)
        {
            var constants = AppContext.Repository.GetConstants();
            ReportDocument report = new ReportDocument(AppContext.Resources.GetResourceAsStream(reportName));
            report.SectionAttached += (s) =>
            {
                report.SetSectionObject("Constants", constants);

                if (Context.DocObject != null)
                    report.SetSectionObject("Document", Context.DocObject);

                if (Context.DictObject != null)
                    report.SetSectionObject("Dictionary", Context.DictObject);
            };
            report.SetDefaultSectionObject += (o) =>
            {
                PropertyObject po = o as PropertyObject;
                // The Services section object gets the default section object when it is a
                // PropertyObject, or null otherwise. It also gets the open document, or the
                // dictionary object when no document is open.
                report.SetSectionObject("Services", new ServicesSectionObject(AppContext, po, Context.DocObject ?? (BaseObject)Context.DictObject));
            };
            return report;
        }
        #endregion
        
        #region Методы создания запросов
        /// <summary>
        /// Query templates are bound to this service's application context and to the given
        /// register name.
        /// </summary>
        public RestQueryTemplate CreateRestQuery(String regName)
        {
            return new RestQueryTemplate(regName, AppContext);
        }

        public TwoDatesRestQueryTemplate CreateTwoDatesRestQuery(String regName)
        {
            return new TwoDatesRestQueryTemplate(regName, AppContext);
        }
        
        public QueryCriteria CreateQueryCriteria(string objName)
        {
            return new QueryCriteria(objName);
        }

        /// <summary>
        /// Both overloads pass the criteria straight to the repository. The generic overload lets
        /// the caller choose the IQueryResult type.
        /// </summary>
        public QueryResult ExecuteQuery(QueryCriteria criteria)
        {
            return AppContext.Repository.ExecuteQuery(criteria);
        }
        
        public TQ ExecuteQuery<TQ>(QueryCriteria criteria) where TQ : IQueryResult
        {
            return AppContext.Repository.ExecuteQuery<TQ>(criteria);
        }
        #endregion
        
        #region Методы записи в лог
        protected void WriteToLog(String message)
        {
            WriteToLog(message, null);
        }

        protected void WriteToLog(String message, AddData data)
        {
            WriteToLog(LogType.Message, message, data);
        }

        /// <summary>
        /// Echoes to the console only when CopyLogToConsole is on and an execution context exists.
        /// Error and Warning use their own console writers, and every other type uses plain Write.
        /// The log entry is written in every case, tagged with the service's metadata name.
        /// </summary>
        protected void WriteToLog(LogType type, String message, AddData data)
        {
            if (CopyLogToConsole && Context != null)
            {
                if (type == LogType.Error)
                    Context.Console.WriteError(message);
                else if (type == LogType.Warning)
                    Context.Console.WriteWarning(message);
                else Context.Console.Write(message);
            }
            
            AppContext.Log.Write(type, MetaData.Name, message, data);
        }

        /// <summary>
        /// Logs the exception message as an Error and attaches the exception itself as extra data.
        /// </summary>
        protected void WriteErrorToLog(Exception ex)
        {
            WriteToLog(LogType.Error, ex.Message, new ExceptionData(ex));
        }
        
        protected void WriteErrorToLog(string message)
        {
            WriteToLog(LogType.Error, message, null);
        }
        #endregion

        #region Методы локализации

        /// <summary>
        /// usePrintCulture is passed unchanged to the localization service, which picks the culture
        /// from it.
        /// </summary>
        protected string GetLocalString(String id, Boolean usePrintCulture = false)
        {
            return AppContext.Localization.GetLocalString(id, usePrintCulture);
        }
        #endregion

        #region Служебные методы
        /// <summary>
        /// Creates an application context by invoking the System service's CreateServerContext
        /// method with the connection string and name, then reads that call's Result property. A
        /// result that is not a KAppContext makes this return null.
        /// </summary>
        protected KAppContext CreateAppContext(String connString, String name)
        {
            var context = AppContext.Services["System"].Invoke("CreateServerContext", new {connString = connString, name = name})["Result"].GetValue();
            return context as KAppContext;
        }
        #endregion

    }

    /// <summary>
    /// Carries a command's id, name, payload and exchange service id, with no behaviour of its own.
    /// </summary>
    public class CommandBridgeData
    {
        public string CommandId { get; set; }
        public string CommandName { get; set; }
        public string CommandData { get; set; }
        public string ExchangeServiceId { get; set; }
    }
    
    /// <summary>
    /// Pairs a command id with its result payload and exchange service id.
    /// </summary>
    public class ResultBridgeData
    {
        public string CommandId { get; set; }
        public string ResultData { get; set; }
        public string ExchangeServiceId { get; set; }
    }
    
    /// <summary>
    /// Holds only an event type.
    /// </summary>
    public class EventBridgeData
    {
        public string EventType { get; set; }
    }
}
