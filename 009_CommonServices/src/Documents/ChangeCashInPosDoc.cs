/*
 * When a cash-change document for a cash register is registered, adds one action to the "Деньги
 * ККМ" register for the document amount. The action copies the register and shift from the
 * document and takes its direction from the document's operation field.
 */
using Prisanix.Core;
using Prisanix.Events;
using Prisanix.Metadata.Fields;
using Prisanix.Objects;
using Prisanix.Services;


namespace CommonServices.Documents
{
    [Service(DocName)]
    public class ChangeCashInPosDoc : BaseService
    {
        #region private

        /// <summary>
        /// Serves both as the service name and as the filter for ProcessDocument events.
        /// </summary>
        public const string DocName = "Изменение наличных в ККМ";

        #endregion // private
        #region events

        [Event("ProcessDocument")]
        [ServiceMethod]
        public void ProcessDocument(MethodContext context)
        {
            ProcessDocumentEventData data = context.EventData as ProcessDocumentEventData;
            if (data?.Document.ObjectName != DocName)
                return;

            DocumentObject doc = data.Document;
            // Only a first transition into Registered with a positive amount writes the action; a
            // zero or negative amount registers with no action and no error.
            if (doc.Status != DocumentStatus.Registered && data.ToStatus == DocumentStatus.Registered && doc.Amount > 0)
            {
                // The stored operation value is cast straight to RegisterAction, so it must hold
                // that enum's numeric value.
                var operation = (RegisterAction)(int)doc["Операция"];

                RegisterObject moneysReg = base.AppContext.Repository.CreateRegisterActions("Деньги ККМ", doc);
                moneysReg["ККМ"] = doc["ККМ"];
                moneysReg["Смена"] = doc["Смена"];
                // The register's operation code is 12 for Income and 13 for any other action.
                moneysReg["Операция"] = operation == RegisterAction.Income ? 12 : 13;
                moneysReg["Тип оплаты"] = 0; //наличные

                moneysReg["Сумма"] = doc.Amount;
                moneysReg.AddAction(operation);
            }
        }

        #endregion // events
    }
}
