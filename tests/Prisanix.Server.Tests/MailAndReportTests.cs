/*
 * Covers mail sending, an auto report and a dictionary code change. The mail test starts a local
 * aiosmtpd server that keeps each message in a maildir, and writes mail settings, a role and user
 * e-mail entries into a copied work folder. It then sends mail to plain addresses, to a role and
 * to a user, and compares subject and recipient pairs read back from the maildir. The report test
 * saves auto-report parameters as the Options screen does and runs the on-closing schedule,
 * expecting a non-empty xlsx file. The last test moves a Goods item to code 77 on SQLite.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Prisanix.Params;
using Prisanix.Query;
using Prisanix.Services;
using Prisanix.UI;
using Prisanix.Users;
using Xunit;

namespace Prisanix.Server.Tests;

[Collection("server")]
public class MailAndReportTests
{
    [Fact]
    public void SendsMailToAddressesARoleAndAUser()
    {
        var (smtp, port, mailDir) = StartSmtpServer();
        var folder = ServerFixture.CopyConfig();
        var stock = Guid.NewGuid();
        // The work folder's mail settings, a role, and the users' addresses.
        File.WriteAllText(Path.Combine(folder, "mail.setting"),
            $"<Settings NameSpace=\"Prisanix.Server.Services\"><SmtpClientOptions Host=\"127.0.0.1\" Port=\"{port}\" From=\"erp@shop.test\" /></Settings>");
        File.WriteAllText(Path.Combine(folder, "stock.role"), $"<Roles><Role Code=\"{stock}\" Name=\"Stock\" /></Roles>");
        File.WriteAllText(Path.Combine(folder, "staff.user"), "<Users>" +
            "<UserDescription Name=\"Anna\"><UserExtData Key=\"EMail\" Data=\"anna@shop.test\" /></UserDescription>" +
            "<UserDescription Name=\"Boris\"><UserExtData Key=\"EMail\" Data=\"boris@shop.test\" /></UserDescription></Users>");
        var attachment = Path.Combine(folder, "Income.tcr");
        var context = ServerFixture.Start(ServerFixture.NewSqliteConnectionString(), folder);
        // Both users get the role from stock.role, so mail to the role named Stock is expected to
        // reach both addresses given in staff.user.
        foreach (var name in new[] { "Anna", "Boris" })
            context.Users.UpdateUser(new User(context.Metadata.Users.ObjectName, context.Name) { Code = Guid.NewGuid(), Name = name, IsActive = true, RoleCode = stock });
        var system = context.Services.GetService("SystemService");

        // The expectation below holds one message per address, so the two addresses separated by
        // ';' are expected as two separate deliveries.
        system.Invoke("SendMail", new { Subject = "Stock", Body = "Low", Attachments = attachment, ToMail = "a@shop.test;b@shop.test" });
        system.Invoke("SendMail", new { Subject = "Role", ToRole = "Stock" });
        system.Invoke("SendMail", new { Subject = "User", ToUser = "Boris" });

        // The server is stopped before reading, and the Mailbox handler keeps each accepted
        // message as a file under new.
        smtp.Kill();

        var sent = Directory.GetFiles(Path.Combine(mailDir, "new")).Select(File.ReadAllText).ToList();
        // The pairs are sorted so the order in which files are listed does not matter.
        Assert.Equal(new[] { "Role:anna@shop.test", "Role:boris@shop.test", "Stock:a@shop.test", "Stock:b@shop.test", "User:boris@shop.test" },
            sent.Select(m => Header(m, "Subject") + ":" + Header(m, "X-RcptTo")).OrderBy(m => m));
        // The attachment is recognised by its file name in the message's MIME part.
        Assert.Contains(sent, m => Header(m, "Subject") == "Stock" && m.Contains("name=Income.tcr"));
    }

    /// <summary>
    /// Returns the text after "Name: " on the first line with that prefix, trimmed so a trailing \r
    /// from CRLF line ends is dropped. First throws if the header is absent, which fails the test.
    /// </summary>
    private static string Header(string message, string name) =>
        message.Split('\n').First(l => l.StartsWith(name + ": ")).Substring(name.Length + 2).Trim();

    /// <summary>Debian's python3-aiosmtpd on a free port, keeping what it receives in a maildir.</summary>
    private static (Process, int, string) StartSmtpServer()
    {
        // Port 0 lets the OS pick a free port, and the listener is stopped so the SMTP process can
        // bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var mailDir = Path.Combine(Path.GetTempPath(), "prisanix-mail-" + Guid.NewGuid().ToString("N"));
        var process = Process.Start("/usr/bin/python3", $"-m aiosmtpd -n -l 127.0.0.1:{port} -c aiosmtpd.handlers.Mailbox {mailDir}");
        // The Python process starts listening some time after Process.Start returns, so this
        // retries a TCP connect for up to 20 seconds and fails the test if none succeeds.
        Assert.True(SpinWait.SpinUntil(() =>
        {
            try { using var client = new TcpClient("127.0.0.1", port); return true; }
            catch (SocketException) { return false; }
        }, TimeSpan.FromSeconds(20)));
        return (process, port, mailDir);
    }

    [Fact]
    public void AnAutoReportSavedByTheOptionsScreenWritesItsFile()
    {
        var context = ServerFixture.Start(ServerFixture.NewSqliteConnectionString());
        var good = context.Repository.CreateDictionaryItem("Goods");
        good.Name = "Nails";
        context.Repository.SaveChanges(good);
        var output = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "prisanix-reports-" + Guid.NewGuid().ToString("N"))).FullName;
        // As the Options screen's AutoReportForm saves it: the report form's context, holding the params of
        // the form's service method (017's BaseForm.ProcessParameters), as parameters.
        var form = new FormContext(context, null) { IsAutoReportPreview = true };
        // The form gets one property per parameter of ReportEngine's Run method, so the saved
        // parameters have the fields that method reads.
        foreach (var param in context.Services.GetService("ReportEngine").CreateContext("Run").MetaData.Params)
            form.AddProperty(BaseService.CreateFieldByParam(param, context));
        var parameters = new ReportParameter();
        form.ToParametrizedObject(parameters);
        var report = new ReportStartParameters { Id = "1", Name = "Prices", ReportName = "GoodsPrices", Folder = output, ReportParameters = parameters };
        // BeforeApplicationClosing marks the report for the run that CheckScheduleOnClosing
        // performs below.
        report.Schedule.BeforeApplicationClosing = true;
        var all = new AutoReportsParameters();
        all.SetChildren(new[] { report });
        context.Repository.SaveConfig("AutoReportsParameters", "autoreports", all);

        context.Services.GetService("AutoReportsService").ToProxy<IAutoReportsService>().CheckScheduleOnClosing();

        // FileInfo.Length throws when the file is missing, so a report that was never written also
        // fails here.
        Assert.True(new FileInfo(Path.Combine(output, "Prices.xlsx")).Length > 0);
    }

    [Fact]
    public void ANewDictionaryCodeSurvivesOnSqlite()
    {
        var context = ServerFixture.Start(ServerFixture.NewSqliteConnectionString());
        var good = context.Repository.CreateDictionaryItem("Goods");
        good.Name = "Nails";
        context.Repository.SaveChanges(good);

        context.Services.GetService("SystemService").ToProxy<ISystemService>().ChangeDictionaryCode("Goods", good.Code, 77);

        Assert.Equal("Nails", context.Repository.GetDictionaryItem("Goods", 77)?.Name);
        // A query over all codes that returns exactly one row, 77, shows the item was moved rather
        // than copied.
        var codes = context.Repository.ExecuteQuery(new QueryCriteria("Goods").Select("Code"));
        Assert.True(codes.Read());
        Assert.Equal(77, Convert.ToInt32(codes["Code"]));
        Assert.False(codes.Read());
    }
}
