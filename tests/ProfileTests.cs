using System;
using System.Net;
using Xunit;

namespace DomainVpn.Tests
{
    public class ProfileTests
    {
        const string Interface = "[Interface]\nPrivateKey = AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA=\nAddress = 10.8.0.2/32\nDNS = 1.1.1.1\nJc = 4\n";
        const string Peer = "[Peer]\nPublicKey = AQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQE=\nAllowedIPs = 0.0.0.0/0\nEndpoint = VPN.Node.org.:51820\nPersistentKeepalive = 5\n";

        [Fact]
        public void ParseRewritesTheEndpointAndKeepalive()
        {
            Profile profile = Profile.Parse(Interface + "# note\n" + Peer, null);
            Assert.Equal("vpn.node.org", profile.Host);
            Assert.Equal(51820, profile.Port);
            Assert.Equal("AQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQE=", profile.PublicKey);
            Assert.Contains("Endpoint = vpn.node.org:51820", profile.Text);
            Assert.Contains("PersistentKeepalive = 25", profile.Text);
            Assert.Contains("Endpoint = 198.51.100.7:51820", profile.ForAddress("198.51.100.7"));
            Assert.ThrowsAny<Exception>(() => profile.ForAddress("2001:db8::1"));
        }

        [Fact]
        public void ParseRefusesWhatItCannotCarry()
        {
            foreach (string bad in new[] {
                Interface + "Jc = 5\n" + Peer,
                Interface + "PostUp = calc.exe\n" + Peer,
                Interface + Peer + Peer,
                Interface.Replace("AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA=", "short") + Peer,
                Interface + Peer.Replace("VPN.Node.org.:51820", "vpn.node.org"),
                Interface + Peer.Replace(":51820", ":70000") })
                Assert.ThrowsAny<Exception>(() => Profile.Parse(bad, null));
        }

        [Fact]
        public void SavedProfilesLoadBack()
        {
            Sandbox.Use();
            ProfileStore.Save(Profile.Dvpn("node.org", 443, new string('a', 32), new string('b', 64)));
            Profile dvpn = ProfileStore.Load();
            Assert.Equal("dvpn1", dvpn.Protocol);
            Assert.Equal(new string('b', 64), dvpn.TunnelSecret);
            ProfileStore.Save(Profile.Parse(Interface + Peer, null));
            Assert.Equal("vpn.node.org", ProfileStore.Load().Host);
        }

        [Fact]
        public void DvpnRefusesBadFields()
        {
            string device = new string('a', 32), secret = new string('b', 64);
            Assert.Equal("203.0.113.5", Profile.Dvpn("203.0.113.5", 443, device, secret).Host);
            Assert.Contains("публичный", Assert.ThrowsAny<Exception>(() => Profile.Dvpn("192.168.1.1", 443, device, secret)).Message);
            Assert.ThrowsAny<Exception>(() => Profile.Dvpn("node.org", 0, device, secret));
            Assert.ThrowsAny<Exception>(() => Profile.Dvpn("node.org", 443, device.ToUpperInvariant(), secret));
            Assert.ThrowsAny<Exception>(() => Profile.Dvpn("node.org", 443, device, secret.Substring(1)));
        }

        [Fact]
        public void OnlyPublicIpv4CountsAsPublic()
        {
            foreach (string address in new[] { "0.1.2.3", "10.0.0.1", "127.0.0.1", "169.254.1.1", "172.16.0.1", "172.31.255.1", "192.168.0.1", "100.64.0.1", "100.127.0.1", "198.18.0.1", "198.19.0.1", "224.0.0.1", "2001:db8::1" })
                Assert.False(SystemResolver.IsPublic(IPAddress.Parse(address)), address);
            foreach (string address in new[] { "172.15.0.1", "172.32.0.1", "100.63.0.1", "100.128.0.1", "198.17.0.1", "203.0.113.5" })
                Assert.True(SystemResolver.IsPublic(IPAddress.Parse(address)), address);
        }
    }
}
