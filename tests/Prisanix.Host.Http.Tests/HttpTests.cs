/*
 * Runs one host process per test class, set up by the HttpHost fixture. The fixture writes a
 * Host.setting with an HTTP route bound to HttpTest.Total and a job named AddGood. It starts the
 * service through the admin page and waits until the host output reports its HTTP address. It then
 * connects a client and adds an administrator through it. The tests drive the HTTP pages with
 * cookie-keeping HttpClient instances: they log in and out, post JSON to the configured route, and
 * run the job by name. After running the job they poll the database through the fixture's client
 * until its good appears.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Prisanix;
using Prisanix.Client;
using Prisanix.Host.Tests;
using Prisanix.Objects;
using Prisanix.Query;
using Prisanix.Users;
using Xunit;

namespace Prisanix.Host.Http.Tests;

/// <summary>
/// The host program on SQLite with a Host.setting that names an HTTP route and a job, started
/// through its admin page, its HTTP pages on a free port, and an administrator added through a
/// client (as the users screen does).
/// </summary>
public sealed class HttpHost : IDisposable
{
    public const string AdminName = "webadmin";
    public const string AdminPassword = "secret";

    public HostProcess Host { get; }
    public string HttpUrl { get; }
    public KClientContext Client { get; }

    public HttpHost()
    {
        // The URL is fixed before the host starts because the host learns it only through the
        // environment variable set next.
        HttpUrl = $"http://127.0.0.1:{HostProcess.FreePort()}/";
        // The host process takes this process's environment beside the variables it is given.
        Environment.SetEnvironmentVariable("PRISANIX_HOST_HTTP_URL", HttpUrl);
        Host = HostProcess.Start();
        try
        {
            var port = HostProcess.FreePort();
            var work = Path.Combine(AppContext.BaseDirectory, "work");
            // Configs lists two folders separated by a semicolon: the shared test configuration
            // and the "work" folder beside the test binaries. The HTTP route and the job both name
            // service HttpTest, and the job passes its name parameter to AddGood.
            File.WriteAllText(Host.SettingFile, $"""
                <?xml version="1.0" encoding="utf-8" ?>
                <ParametrizedData>
                  <HostSettings NameSpace="Prisanix.Host.Core" Name="HttpHost" Provider="SQLite" Database="{Path.Combine(Host.Folder, "host.sqlite")}" Port="{port}" Configs="{HostProcess.ConfigFolder};{work}">
                    <HttpSettings NameSpace="Prisanix.Host.Http" Url="/api/total" Method="POST" ContentType="application/json" ServiceName="HttpTest" MethodName="Total" />
                    <JobSettings NameSpace="Prisanix.Host" Name="AddGood" Cron="0 0 0 1 1 ? 2099" ServiceName="HttpTest" MethodName="AddGood">
                      <ServiceParameter Name="name" Value="Made by the job" />
                    </JobSettings>
                  </HostSettings>
                </ParametrizedData>
                """);
            var page = Host.Post("start");
            // The HTTP pages fail soft: the host says whether they bound their address.
            var until = DateTime.UtcNow.AddSeconds(10);
            // Polls the output for up to ten seconds in 100 ms steps. The check after the loop
            // throws if the page lacks the started message or the output lacks "HTTP: " followed
            // by this exact URL. A failed bind therefore stops every test in the class, with the
            // page and output in the message.
            while (!Host.Output.Contains("HTTP") && DateTime.UtcNow < until)
                Thread.Sleep(100);
            if (!page.Contains("Сервис запущен.") || !Host.Output.Contains("HTTP: " + HttpUrl))
                throw new Exception(page + Host.Output);
            _ = KApp.Context; // a client program's first use of KApp sets up the serializer
            Client = new KClientContext("127.0.0.1", port);
            KApp.SetDefaultCurrent(Client);
            // The hash is MD5 over the UTF-16 bytes of the password, Base64-encoded. Login posts
            // the plain password, so the host must hash it the same way for this administrator to
            // get in.
            Client.Users.UpdateUser(new User(Client.Metadata.Users.ObjectName, Client.Name)
            {
                Code = Guid.NewGuid(),
                Name = AdminName,
                IsActive = true,
                RoleCode = Guid.Empty, // the administrators' role
                PasswordHash = Convert.ToBase64String(MD5.Create().ComputeHash(Encoding.Unicode.GetBytes(AdminPassword)))
            });
        }
        catch
        {
            // A constructor that throws leaves no fixture object to dispose, so the host process
            // is stopped here before rethrowing.
            Host.Dispose();
            throw;
        }
    }

    public void Dispose()
    {
        Client?.Dispose();
        Host.Dispose();
    }
}

public class HttpTests : IClassFixture<HttpHost>
{
    private readonly HttpHost _host;

    public HttpTests(HttpHost host)
    {
        _host = host;
    }

    /// <summary>
    /// Each test gets its own cookie container, so a login in one test never carries a session into
    /// another. The base address ends in a slash, so relative paths such as "login" resolve under
    /// the host URL.
    /// </summary>
    private HttpClient NewBrowser() => new(new HttpClientHandler { CookieContainer = new CookieContainer() }) { BaseAddress = new Uri(_host.HttpUrl) };

    /// <summary>
    /// Blocks on Result for both the post and the body. It returns the page HTML whether or not the
    /// login succeeded, and callers tell the two apart by the heading.
    /// </summary>
    private static string Login(HttpClient browser, string password) =>
        browser.PostAsync("login", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["Username"] = HttpHost.AdminName,
            ["Password"] = password
        })).Result.Content.ReadAsStringAsync().Result;

    [Fact]
    public void AnAdministratorLogsInToThePagesAndOutAgain()
    {
        using var browser = NewBrowser();
        Assert.Contains("<h1>Вход</h1>", browser.GetStringAsync("").Result);

        var refused = Login(browser, "wrong");
        Assert.Contains("Неверное имя пользователя или пароль.", refused);
        // After a refused login the session is still anonymous, so a protected page answers with
        // the login page.
        Assert.Contains("<h1>Вход</h1>", browser.GetStringAsync("Security").Result);

        Assert.Contains("<h1>Prisanix.Host</h1>", Login(browser, HttpHost.AdminPassword));
        Assert.Contains("<h1>Безопасность</h1>", browser.GetStringAsync("Security").Result);

        // The logout answer is itself the login page, and a later request for another page is
        // refused too, so the cookie no longer grants access.
        Assert.Contains("<h1>Вход</h1>", browser.GetStringAsync("logout").Result);
        Assert.Contains("<h1>Вход</h1>", browser.GetStringAsync("Media").Result);
    }

    [Fact]
    public void AServiceMethodAnswersItsRouteFromTheSettings()
    {
        using var browser = NewBrowser();

        // The route matches POST on /api/total from the settings. For a = 2 and b = 3.5, Total
        // must answer 5.5 in a JSON property named total.
        var response = browser.PostAsync("api/total", new StringContent("{\"a\": 2, \"b\": 3.5}", Encoding.UTF8, "application/json")).Result;

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("application/json", response.Content.Headers.ContentType!.MediaType);
        using var json = JsonDocument.Parse(response.Content.ReadAsStringAsync().Result);
        Assert.Equal(5.5m, json.RootElement.GetProperty("total").GetDecimal());
    }

    [Fact]
    public void AJobRunsByItsName()
    {
        using var browser = NewBrowser();
        // An unknown job name gives 404 and a known one gives 200. The response does not wait for
        // the job to finish, which is why the test polls afterwards.
        Assert.Equal(HttpStatusCode.NotFound, browser.GetAsync("api/RunJob/NoSuchJob").Result.StatusCode);

        Assert.Equal(HttpStatusCode.OK, browser.GetAsync("api/RunJob/AddGood").Result.StatusCode);

        // Waits up to 20 seconds in 200 ms steps. On timeout the failure message carries the host
        // output.
        var until = DateTime.UtcNow.AddSeconds(20);
        while (!GoodExists("Made by the job"))
        {
            Assert.True(DateTime.UtcNow < until, "The job did not add its good.\n" + _host.Host.Output);
            Thread.Sleep(200);
        }
    }

    private bool GoodExists(string name) =>
        _host.Client.Repository.ExecuteQuery(new QueryCriteria("Goods").Select("Name").Where("[Name] = @name", name)).Read();
}
