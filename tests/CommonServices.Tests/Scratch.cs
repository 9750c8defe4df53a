using Prisanix;
using Prisanix.Objects;
using Xunit;
using Xunit.Abstractions;
namespace CommonServices.Tests;
[Collection("server")]
public class Scratch
{
    readonly ITestOutputHelper _out; public Scratch(ITestOutputHelper o) { _out = o; }
    [Fact]
    public void Dump()
    {
        var context = ServerFixture.Start();
        var cashIn = context.Repository.CreateDocument("Приходный кассовый ордер");
        cashIn.DocDateTime = DateTime.Now; cashIn.Amount = 300m;
        context.Save(cashIn);
        var r = context.Repository.ProcessDocumentTo(cashIn, DocumentStatus.Registered);
        _out.WriteLine("canceled " + r.Canceled);
        foreach (var t in new[]{"reg_cash"})
        foreach (var row in context.Data.ExecuteToList("select * from " + t))
            _out.WriteLine(string.Join(", ", row.GetFields().Select(f => f + "=" + row[f])));
        foreach (var row in context.Data.ExecuteToList("select name, sql from sqlite_master where name like 'reg_goods_rests_view%' or name like '%view%pk%' or (type='index' and tbl_name like 'reg_%_view')"))
            _out.WriteLine(string.Join(", ", row.GetFields().Select(f => f + "=" + row[f])));
    }
}
