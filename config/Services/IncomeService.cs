// The service of the Income document of the demo configuration: posting writes each line to the
// Stock register, AddLine adds a line to the table part, StockOf reads the quantity of a good from
// that register, and Print fills the Income.tcr report template with the document.
using System;
using System.Linq;
using CellReport;
using Prisanix.Events;
using Prisanix.Objects;
using Prisanix.Query;
using Prisanix.Services;

namespace Demo
{
    [Service("Income")]
    public class IncomeService : BaseService
    {
        [Event("ProcessDocument"), ServiceMethod]
        public void ProcessDocument(MethodContext context)
        {
            ProcessDocumentEventData data = context.EventData as ProcessDocumentEventData;
            if (data == null || data.Document.ObjectName != "Income") return;
            if (data.ToStatus != DocumentStatus.Registered) return;
            DocumentObject doc = data.Document;
            if (doc.Tables[0].Count == 0)
            {
                context.Cancel("The document has no lines.");
                return;
            }
            RegisterObject reg = AppContext.Repository.CreateRegisterActions("Stock", doc);
            DocumentTableIterator iter = doc.Tables[0].CreateIterator();
            while (iter.Read())
            {
                reg["Good"] = iter["Good"];
                reg["Quantity"] = iter["Quantity"];
                reg.AddAction(RegisterAction.Income);
            }
        }

        // The table part's add sequence: the good and quantity that the form asked for become a new line.
        [ServiceMethod]
        public void AddLine(int newGood, decimal newQuantity)
        {
            DocumentTableObject table = Context.DocObject.Tables[0];
            table.Add();
            table["Good"] = newGood;
            table["Quantity"] = newQuantity;
        }

        [ServiceMethod]
        public void StockOf(int good, out decimal quantity)
        {
            QueryResult result = ExecuteQuery(new QueryCriteria("Stock").Sum("Quantity", "Total").Where("[Good] = @good", good));
            quantity = result.Read() && result["Total"] != null && !(result["Total"] is DBNull) ? Convert.ToDecimal(result["Total"]) : 0m;
        }

        [ServiceMethod]
        public void Print(MethodContext context)
        {
            DocumentObject doc = context.DocObject;
            if (doc == null) return;
            ReportDocument report = CreateReport("Income.tcr");
            report.AddSection("Header");
            report.SetSectionObject(doc);
            foreach (DocumentTableItem row in doc.Tables[0].CreateIterator().AsEnumerable())
            {
                report.AddSection("Line");
                report.SetSectionObject(row);
            }
        }
    }
}
