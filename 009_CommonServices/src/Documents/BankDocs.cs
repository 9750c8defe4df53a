using System.Text;
using Prisanix.Core;
using Prisanix.Events;
using Prisanix.Metadata;
using Prisanix.Objects;
using Prisanix.Query;
using Prisanix.Database;
using Prisanix.Services;
using System.Linq;

namespace CommonServices.Documents
{
    /// <summary>
    /// Сервис регистрации объектов банковских операций.
    /// </summary>
    [Service]
    public class BankDocs : BaseService
    {
        private readonly string[] _docNames = {"Входящее платежное поручение", "Исходящее платежное поручение"};

        /// <summary>
        ///     Метод расширений вызывается когда создается новый объект.
        /// </summary>
        /// <param name="context">
        ///     Контекст выполнения метода расширения; содержит объект "Документ",содержацийся в методе расширения, и
        ///     его табличные части.
        /// </param>
        [ServiceMethod]
        public void CreateObject(MethodContext context)
        {
            // New documents default to the account with the smallest code among non-deleted
            // accounts; if there are none the field stays empty.
            QueryCriteria criteria = new QueryCriteria("Счета").Min("Code", "Code").WhereDictNotDeleted();
            QueryResult queryResult = ExecuteQuery(criteria);
            if (queryResult.Read())
                context.DocObject["Счет"] = queryResult["Code"];
        }

        /// <summary>
        ///     Метод расширений вызывается при вводе документа на основании другого документа.
        ///     Вызывается на клиенте и сервере и определен в сервисе базового объекта BaseService.
        ///     В данном случае считывает "сумму" источника ввода.
        /// </summary>
        /// <param name="context">Контекст выполнения метода расширения; содержит параметр "Сумма" и вызывающего объекта.</param>
        /// <exception cref="MetadataException">
        ///     "Отсутствует объект в словаре объектов. ObjectName = '{objectName}'. Code = '{objectCode}'."
        /// </exception>
        [ServiceMethod, Param("EnterOn", Prisanix.Metadata.Fields.FieldTypeId.LinkToAnyDocument), Param("Сумма", Prisanix.Metadata.Fields.FieldTypeId.Decimal, Scale = 2, IsResult = true)]
        public void EnterOn(MethodContext context)
        {
            DocumentObject bill = (DocumentObject)context["EnterOn"];
            // Only the amount is taken from the source document; counterparty and account are not
            // copied.
            context["Сумма"] = bill.Amount;
        }

        [Event("ProcessDocument"), ServiceMethod]
        public void ProcessDocument(MethodContext context)
        {
            ProcessDocumentEventData pde = context.EventData as ProcessDocumentEventData;
            // The null-conditional check makes unrelated events and documents of other types
            // return early.
            if (!_docNames.Contains(pde?.Document.ObjectName)) return; //Если не "Входящее платежное поручение" и не "Исходящее платежное поручение"
            if (pde.ToStatus == DocumentStatus.Registered && pde.Document.Status != DocumentStatus.Registered)
            {
                string errorReason = Register(pde.Document);
                if (!string.IsNullOrEmpty(errorReason))
                    context.Cancel(errorReason);
            }
        }

        private string Register(DocumentObject doc)
        {
            var error = new StringBuilder();
            var bill = doc["Счет"];
            // A missing account is recorded as an error, but entries are still built below; the
            // returned text cancels the posting.
            if (bill.IsNull())
                error.AppendLine("Необходимо указать счет.");
            bool docIsIn = doc.MetaData.ObjectName == "Входящее платежное поручение";
            // One direction is used for both registers: incoming increments, outgoing decrements.
            var action = docIsIn ? RegisterAction.Income : RegisterAction.Outcome;
            var register = AppContext.Repository.CreateRegisterActions("Банк", doc);
            register["Счет"] = bill;
            register["Сумма"] = doc.Amount;
            register["Контрагент"] = doc["Контрагент"];
            register["Статья денег"] = doc["Статья денег"];
            register.AddAction(action);
            // Settlements are written only when a counterparty is set.
            if (!doc["Контрагент"].IsNull())
            {
                register = AppContext.Repository.CreateRegisterActions("Взаиморасчеты", doc);
                register["Контрагент"] = doc["Контрагент"];
                register["Долг фирмы"] = doc.Amount;
                // The settlement operation code is 14 for incoming and 15 for outgoing payments.
                register["Операция"] = docIsIn ? 14 : 15; // Если "Оплата в банке поставщику" или "Оплата в банке покупателем"
                register.AddAction(action);
            }
            return error.ToString();
        }
    }
}
