using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xunit;

namespace DomainVpn.Tests
{
    public class ManagedClientTests
    {
        const string Device = "0123456789abcdef0123456789abcdef";
        readonly FakeTransport transport = new FakeTransport();

        ManagedClient Client(string protocol, Dictionary<string, object> config)
        {
            transport.Config = config;
            return new ManagedClient(new Account { Protocol = protocol, Origin = "https://dns.example", DeviceId = Device, Token = "t", PrivateKey = "AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA=" }, transport);
        }

        static Dictionary<string, object> Dvpn(string node = "nl1", string device = Device, string state = "ready")
        {
            return new Dictionary<string, object> { { "state", state }, { "node_id", node }, { "protocol", "dvpn1" }, { "device_id", device }, { "host", "203.0.113.5" }, { "port", 443 }, { "tunnel_secret", new string('b', 64) } };
        }

        [Fact]
        public async Task ConnectIsSentOnceAndFailuresNameThePreviousNode()
        {
            ManagedClient client = Client("dvpn1", Dvpn());
            string assigned = null; client.Assigned += node => assigned = node;
            await client.Fetch(true);
            client.BeginConnection();
            Profile profile = await client.Fetch(false);
            Assert.Equal("nl1", assigned);
            Assert.Equal("203.0.113.5", profile.Host);
            await client.Fetch(true);
            Assert.Equal(new[] { "/v1/config", "/v1/connect", "/v1/config", "/v1/failure", "/v1/config" }, transport.Calls);
            Assert.Equal("nl1", transport.Bodies["/v1/failure"]["node_id"]);
        }

        [Fact]
        public async Task AssignmentsThatCannotBeUsedAreRefused()
        {
            Assert.Contains("применяет", (await Assert.ThrowsAnyAsync<Exception>(() => Client("dvpn1", Dvpn(state: "pending")).Fetch(false))).Message);
            Assert.Contains("Неизвестное", (await Assert.ThrowsAnyAsync<Exception>(() => Client("dvpn1", Dvpn(state: "busy")).Fetch(false))).Message);
            Assert.Contains("идентификатор", (await Assert.ThrowsAnyAsync<Exception>(() => Client("dvpn1", Dvpn(node: "Node_1")).Fetch(false))).Message);
            Assert.Contains("Несовместимое", (await Assert.ThrowsAnyAsync<Exception>(() => Client("dvpn1", Dvpn(device: new string('c', 32))).Fetch(false))).Message);
        }

        static Dictionary<string, object> Awg(string routes)
        {
            var parameters = new Dictionary<string, object>();
            foreach (string key in new[] { "Jc", "Jmin", "Jmax", "S1", "S2", "H1", "H2", "H3", "H4" }) parameters[key] = key.Length + 3;
            return new Dictionary<string, object> { { "state", "ready" }, { "node_id", "de-2" }, { "address", "10.8.0.2/32" }, { "dns", "1.1.1.1" }, { "mtu", 1380 }, { "params", parameters },
                { "public_key", "AQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQE=" }, { "allowed_ips", routes }, { "host", "Node.Example.org" }, { "port", 51820 } };
        }

        [Fact]
        public async Task AwgAssignmentBecomesAProfile()
        {
            Profile profile = await Client("awg", Awg("0.0.0.0/0, ::/0")).Fetch(false);
            Assert.Equal("node.example.org", profile.Host);
            Assert.Equal(51820, profile.Port);
            Assert.Contains("Jmin = 7", profile.Text);
            Assert.Contains("Endpoint = node.example.org:51820", profile.Text);
            Assert.Contains("полный", (await Assert.ThrowsAnyAsync<Exception>(() => Client("awg", Awg("10.0.0.0/8")).Fetch(false))).Message);
            Assert.Contains("DVPN/1", (await Assert.ThrowsAnyAsync<Exception>(() => Client("dvpn1", Awg("0.0.0.0/0, ::/0")).Fetch(false))).Message);
        }
    }
}
