/*
 * Runs a KClientContext against a TestHost in the same process and checks what the client reads
 * and writes through the host's port. The first test compares metadata, the version check, users
 * and a dictionary save round trip with the host's own repository. The second test stops and
 * restarts the host and counts the connection events the client raises. Each test builds its own
 * host and client with using, so both are disposed even when an assertion fails.
 */
using Prisanix.Events;
using Prisanix.Objects;
using Xunit;

namespace Prisanix.Client.Tests;

/// <summary>
/// The client context against a host in the test process. KApp stays on the host's context (the
/// client takes the same name, so objects find their metadata either way).
/// </summary>
[Collection("host")]
public class ClientContextTests
{
    /// <summary>
    /// The version list holds the full name of the assembly that contains KAppContext. Host and
    /// client load that assembly in one process, so CheckVersion is expected to accept it.
    /// </summary>
    private static readonly string[] Version = { typeof(KAppContext).Assembly.FullName };

    [Fact]
    public void ClientReadsMetadataAndSavesDictionaryItems()
    {
        using var host = new TestHost();
        using var client = new KClientContext("127.0.0.1", host.Port);

        Assert.Equal(host.Context.Name, client.Name);
        Assert.NotNull(client.Metadata.GetDictionary("Goods"));
        Assert.True(client.CheckVersion(Version));
        Assert.Contains(client.Users.Users, u => u.IsAdmin());
        // The first user's real name is used, so only the password is wrong and the login must be
        // refused.
        Assert.False(client.Users.Login(client.Users.Users[0].Name, "wrong"));

        var item = client.Repository.CreateDictionaryItem("Goods");
        item.Name = "Tea";
        // SaveChanges returns an event result whose Object is the saved item; its Code is the key
        // the reads below use.
        var saved = (DictionaryObject)((ObjectEventResult)client.Repository.SaveChanges(item)).Object;
        Assert.Equal("Tea", client.Repository.GetDictionaryItem("Goods", saved.Code).Name);

        // The row read above is cached; a second save must not be hidden by it.
        saved.Name = "Green tea";
        client.Repository.SaveChanges(saved);
        Assert.Equal("Green tea", client.Repository.GetDictionaryItem("Goods", saved.Code).Name);
        // Reading through the host's repository as well shows that the change reached the host and
        // is not only held on the client.
        Assert.Equal("Green tea", host.Context.Repository.GetDictionaryItem("Goods", saved.Code).Name);
    }

    [Fact]
    public void LossAndReturnOfTheServerRaiseOneErrorAndOneRestore()
    {
        using var host = new TestHost();
        using var client = new KClientContext("127.0.0.1", host.Port);
        var seen = new Recorder();
        client.Events.AddSubscriber(seen);

        host.Stop();
        // Both calls fail while the host is down, yet the final assertion allows only one
        // ConnectionError for them.
        Assert.ThrowsAny<Exception>(() => client.CheckVersion(Version));
        Assert.ThrowsAny<Exception>(() => client.CheckVersion(Version));
        host.Start();
        // After the restart two successful calls must likewise raise a single ConnectionRestore,
        // after the error.
        Assert.True(client.CheckVersion(Version));
        Assert.True(client.CheckVersion(Version));

        Assert.Equal(new[] { "ConnectionError", "ConnectionRestore" }, seen.Names);
    }

    /// <summary>
    /// Records the names of the two connection events; the lock lets EventReceived and Names run on
    /// different threads.
    /// </summary>
    private sealed class Recorder : IEventSubscriber
    {
        private readonly List<string> _names = new();

        public string[] Names
        {
            // Returns a copy, so the caller never enumerates the list while an event is being
            // added.
            get { lock (_names) return _names.ToArray(); }
        }

        public IEnumerable<string> Events => new[] { "ConnectionError", "ConnectionRestore" };

        public void EventReceived(EventData data)
        {
            lock (_names) _names.Add(data.EventName);
        }
    }
}
