/*
 * Renders a receipt through a printable template defined in in-memory configuration and checks the
 * lines it produces. Document metadata and the template share one TestAppContext. A document
 * object is filled with a sum and a cashier name and then generated with one extra value. The test
 * compares each line's text, alignment, target device and separator symbol.
 */
using Prisanix.Core;
using Prisanix.Devices;
using Prisanix.Objects;
using Xunit;

namespace Prisanix.Core.Tests;

[Collection("ParametrizedObject loading")]
public class PrintableTemplateTests
{
    private const string ReceiptObject = @"<Objects>
  <DocumentObjectDescription Name=""Receipt"" LocalName=""Чек"" TableName=""doc_receipt"">
    <FieldDescription FieldName=""Sum"" DBFieldName=""Sum"" Type=""Decimal"" Length=""18"" Scale=""2"" />
    <FieldDescription FieldName=""Cashier"" DBFieldName=""Cashier"" Type=""String"" Length=""64"" />
  </DocumentObjectDescription>
</Objects>";

    /// <summary>
    /// Placeholders: [Field] takes a field's value, [[Field]] comes out as literal text in single
    /// brackets, and {{Name:format}} formats a field or an extra value passed to Generate; the last
    /// line names a field the document does not have.
    /// </summary>
    private const string ReceiptTemplate = @"<Templates>
  <PrintableDocumentStructure CashierName=""[Cashier]"" CashierInn="""" ClientName="""" ClientInn="""" ClientAddress="""">
    <TextDocumentLineStructure Text=""Кассир: [Cashier] [[Sum]]"" Align=""Center"" ForFiscal=""true"" />
    <SeparatorDocumentLineStructure Text=""=-"" />
    <TextDocumentLineStructure Text=""Итого: {{Sum:0.00}} за {{Day:dd.MM.yyyy}}"" />
    <TextDocumentLineStructure Text=""[Absent]"" />
  </PrintableDocumentStructure>
</Templates>";

    [Fact]
    public void Template_RendersFieldsAndFormats()
    {
        var context = new TestAppContext("PrintTest", new Dictionary<string, string>
        {
            ["receipt.object"] = ReceiptObject,
            ["receipt.print"] = ReceiptTemplate,
        });
        var metadata = context.Metadata.Documents.Single(d => d.ObjectName == "Receipt");
        // Both rows are sized by field count, and header fields get their defaults before the two
        // values are set.
        var common = new KDataRow(context.Metadata.CommonDocuments.Fields.Count());
        var header = new KDataRow(metadata.Fields.Count());
        foreach (var field in metadata.Fields)
            field.SetDefault(header);
        // The empty list means the document has no table parts; the template reads only header
        // fields.
        var receipt = new DocumentObject("Receipt", context.Name, common, header, new List<IList<KDataRow>>(), true);
        receipt["Sum"] = 1234.5m;
        receipt["Cashier"] = "Иванова";

        // Day is not a document field; it comes in as an extra value for the {{Day:dd.MM.yyyy}}
        // placeholder.
        var document = new PrintableDocumentTemplate("receipt.print", context, receipt)
            .Generate(DocumentType.Sale, new Dictionary<string, object> { ["Day"] = new DateTime(2026, 3, 8) });

        Assert.Equal("Иванова", document.CashierName);
        var lines = document.Lines.ToList();
        Assert.Equal(3, lines.Count); // the line whose only field has no value is dropped
        var cashier = Assert.IsType<TextDocumentLine>(lines[0]);
        // The cashier's value replaces [Cashier], while [[Sum]] comes out as [Sum] with no sum in
        // it.
        Assert.Equal("Кассир: Иванова [Sum]", cashier.Text);
        Assert.Equal(Align.Center, cashier.Align);
        Assert.Equal(TargetDeviceType.Fiscal, cashier.TargetDevice);
        // The separator's symbol is the first character of its text "=-".
        Assert.Equal('=', Assert.IsType<SeparatorDocumentLine>(lines[1]).Symbol);
        // The sum 1234.5 with format 0.00 gives 1234.50, and the Day value is written as
        // dd.MM.yyyy.
        Assert.Equal("Итого: 1234.50 за 08.03.2026", ((TextDocumentLine)lines[2]).Text);
    }
}
