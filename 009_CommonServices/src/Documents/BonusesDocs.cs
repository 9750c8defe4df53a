/*
 * Writes a bonus document into the "Бонусы" register when it moves into Registered. One action is
 * added per document, using the absolute document amount as bonuses, with the sign choosing income
 * or outcome. A missing contractor returns error text that cancels the change.
 */
using Prisanix.Core;
using Prisanix.Events;
using Prisanix.Metadata.Fields;
using Prisanix.Objects;
using Prisanix.Query;
using Prisanix.Services;
using System;
using System.Linq;
using System.Text;

namespace CommonServices.Documents
{
    [Service]
    public class BonusesDocs : BaseService
    {
        #region private
        /// <summary>
        /// Names of the documents this service handles; a null object name is not contained, so a
        /// missing payload returns early.
        /// </summary>
        private readonly string[] _docNames = new string[] { "Начисление бонусов" };
        #endregion // private

        #region events

        [Event("ProcessDocument")]
        [ServiceMethod]
        public void ProcessDocument(MethodContext context)
        {
            var data = context.EventData as ProcessDocumentEventData;
            if (!_docNames.Contains(data?.Document.ObjectName))
                return;

            if (data.ToStatus == DocumentStatus.Registered && data.Document.Status != DocumentStatus.Registered)
            {
                string error = Register(data.Document);
                if (!string.IsNullOrEmpty(error))
                    context.Cancel(error);
            }
        }

        #endregion // events

        #region service methods

        /// <summary>
        /// Returns the accumulated error text, empty when valid. The action is built even without a
        /// contractor, and the caller cancels on non-empty text.
        /// </summary>
        private string Register(DocumentObject doc)
        {
            StringBuilder error = new StringBuilder();

            Property contractorTbl = doc["Контрагент"];
            if (contractorTbl.IsNull())
                error.AppendLine("Необходимо указать контрагента.");

            var bonusesRegAction = base.AppContext.Repository.CreateRegisterActions("Бонусы", doc);
            bonusesRegAction["Покупатель"] = contractorTbl;
            bonusesRegAction["Операция"] = 0;
            bonusesRegAction["Бонусы"] = Math.Abs(doc.Amount);
            bonusesRegAction["Сумма покупок"] = 0m;
            // A positive amount adds bonuses, while zero or negative goes to Outcome; an amount of
            // -25 writes 25 bonuses as Outcome.
            bonusesRegAction.AddAction(doc.Amount > 0 ? RegisterAction.Income : RegisterAction.Outcome);

            return error.ToString();
        }

        #endregion // service methods
    }
}
