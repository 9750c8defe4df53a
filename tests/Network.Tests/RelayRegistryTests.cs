/*
 * Checks the relay registry: a registered host is found by its id whatever the case, an unknown id
 * finds nothing, and an entry is gone after its TTL. A blank host id is not found afterwards.
 */
using System.Threading;
using Prisanix.Network.Relay;
using Xunit;

namespace Prisanix.Network.Tests
{
    public class RelayRegistryTests
    {
        [Fact]
        public void RegisteredHostIsFoundAndForgottenWhenExpired()
        {
            var registry = new PrisanixRelayRegistry();
            registry.Register(new PrisanixRelayRegistration { HostId = "Shop-1", Server = "127.0.0.1", GrpcPort = 5601, TtlSeconds = 1 });

            var endpoint = registry.Lookup("shop-1");
            Assert.NotNull(endpoint);
            Assert.Equal("127.0.0.1", endpoint.Server);
            Assert.Equal(5601, endpoint.GrpcPort);
            Assert.Null(registry.Lookup("Shop-2"));

            // 1200 ms outlasts the one-second TTL registered above.
            Thread.Sleep(1200);
            Assert.Null(registry.Lookup("Shop-1"));
        }

        [Fact]
        public void RegistrationWithoutHostIdIsIgnored()
        {
            var registry = new PrisanixRelayRegistry();
            registry.Register(new PrisanixRelayRegistration { HostId = " ", Server = "127.0.0.1" });
            Assert.Null(registry.Lookup(" "));
        }
    }
}
