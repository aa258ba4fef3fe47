using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace DomainVpn.Tests
{
    public class RoutingTests
    {
        static T Find<T>(Control parent, string text) where T : Control
        {
            return parent.Controls.OfType<T>().First(control => text == null || control.Text == text);
        }

        [Fact]
        public void DialogResultIsSavedAndLoadedAgain()
        {
            Sandbox.Use();
            using (SplitWindow window = new SplitWindow(new SplitSettings(), Palette.Create(false), false))
            {
                window.Show();
                Find<SoftField>(window, null).Input.Text = "https://Пример.рф/путь";
                Find<SoftButton>(window, "Добавить").PerformClick();
                Find<RadioButton>(window, "Выбранное без VPN").Checked = true;
                Find<SoftButton>(window, "Сохранить").PerformClick();
                Assert.Equal(DialogResult.OK, window.DialogResult);
                SplitStore.Save(window.Result);
            }
            SplitSettings loaded = SplitStore.Load();
            Assert.Equal(SplitMode.ExceptSelected, loaded.Mode);
            Assert.Equal(new[] { "xn--e1afmkfd.xn--p1ai" }, loaded.Sites);
        }

        [Fact]
        public void SitesAndAppsAreNormalisedOrRefused()
        {
            Assert.Equal("example.org", SplitSettings.NormalizeSite(" *.Example.ORG. "));
            Assert.Equal("xn--e1afmkfd.xn--p1ai", SplitSettings.NormalizeSite("http://пример.рф:8080/a?b"));
            foreach (string bad in new[] { "", "ftp://example.org", "https://user:pass@example.org", "10.0.0.1", "localhost" })
                Assert.ThrowsAny<Exception>(() => SplitSettings.NormalizeSite(bad));
            Assert.EndsWith("app.exe", SplitSettings.NormalizeApp(@"C:\Tools\app.exe"));
            foreach (string bad in new[] { @"C:\Tools,x\app.exe", @"Tools\app.exe", @"C:\Tools\app.bat", "" })
                Assert.ThrowsAny<Exception>(() => SplitSettings.NormalizeApp(bad));
            var settings = new SplitSettings { Mode = SplitMode.OnlySelected, Sites = new List<string> { "Example.org", "example.org" } }.Validated();
            Assert.Equal(new[] { "example.org" }, settings.Sites);
            Assert.Contains("хотя бы один", Assert.ThrowsAny<Exception>(() => new SplitSettings { Mode = SplitMode.OnlySelected }.Validated()).Message);
            Assert.ThrowsAny<Exception>(() => new SplitSettings { Sites = Enumerable.Range(0, 257).Select(i => "s" + i + ".org").ToList() }.Validated());
        }

        const string Secret = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";
        static readonly Profile Node = Profile.Dvpn("203.0.113.5", 443, "0123456789abcdef0123456789abcdef", Secret);
        const string Awg = "[Interface]\nPrivateKey = AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA=\nAddress = 10.8.0.2/32, fd00::2/128\nMTU = 1380\nJc = 4\nH1 = 1234\n\n[Peer]\nPublicKey = AQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQE=\nAllowedIPs = 0.0.0.0/0, ::/0\nEndpoint = vpn.node.org:51820\n";

        static List<string> Rules(SplitMode mode)
        {
            var settings = new SplitSettings { Mode = mode, Sites = new List<string> { "site.org" }, Apps = new List<string> { @"C:\Tools\app.exe" } };
            return (List<string>)SplitConfig.Build(Node, "203.0.113.5", settings, "dns.example", 9090, Secret, false, 40000, Secret)["rules"];
        }

        [Fact]
        public void RulesFollowTheMode()
        {
            List<string> all = Rules(SplitMode.AllVpn), only = Rules(SplitMode.OnlySelected), except = Rules(SplitMode.ExceptSelected);
            Assert.Equal("DOMAIN,dns.example,DIRECT", all[0]);
            Assert.Contains("IP-CIDR,203.0.113.5/32,DIRECT,no-resolve", all);
            Assert.DoesNotContain(all, rule => rule.StartsWith("DOMAIN-SUFFIX") || rule.StartsWith("PROCESS-PATH"));
            Assert.Equal("MATCH,VPN", all.Last());
            Assert.Contains("DOMAIN-SUFFIX,site.org,VPN", only);
            Assert.Contains(only, rule => rule.StartsWith("PROCESS-PATH,") && rule.EndsWith("app.exe,VPN"));
            Assert.Equal("MATCH,DIRECT", only.Last());
            Assert.Contains("DOMAIN-SUFFIX,site.org,DIRECT", except);
            Assert.Contains(except, rule => rule.StartsWith("PROCESS-PATH,") && rule.EndsWith("app.exe,DIRECT"));
            Assert.Equal("MATCH,VPN", except.Last());
        }

        [Fact]
        public void ProxyFollowsTheProtocol()
        {
            var socks = ((Dictionary<string, object>[])SplitConfig.Build(Node, "203.0.113.5", new SplitSettings(), null, 9090, Secret, false, 40000, Secret)["proxies"])[0];
            Assert.Equal("socks5", socks["type"]); Assert.Equal(40000, socks["port"]); Assert.Equal("dvpn", socks["username"]); Assert.Equal(Secret, socks["password"]);
            Assert.Contains("DVPN/1", Assert.ThrowsAny<Exception>(() => SplitConfig.Build(Node, "203.0.113.5", new SplitSettings(), null, 9090, Secret)).Message);

            var config = SplitConfig.Build(Profile.Parse(Awg, null), "198.51.100.7", new SplitSettings(), null, 9090, Secret);
            var wireguard = ((Dictionary<string, object>[])config["proxies"])[0];
            Assert.Equal("wireguard", wireguard["type"]); Assert.Equal("198.51.100.7", wireguard["server"]); Assert.Equal(51820, wireguard["port"]);
            Assert.Equal("10.8.0.2", wireguard["ip"]); Assert.Equal("fd00::2", wireguard["ipv6"]); Assert.Equal(1380, wireguard["mtu"]);
            var options = (Dictionary<string, object>)wireguard["amnezia-wg-option"];
            Assert.Equal(4u, options["jc"]); Assert.Equal("1234", options["h1"]);
            Assert.DoesNotContain("IP-CIDR6,::/0,REJECT,no-resolve", (List<string>)config["rules"]);

            Assert.ThrowsAny<Exception>(() => SplitConfig.Build(Node, "2001:db8::1", new SplitSettings(), null, 9090, Secret, false, 40000, Secret));
            Assert.ThrowsAny<Exception>(() => SplitConfig.Build(Node, "203.0.113.5", new SplitSettings(), null, 9090, "short", false, 40000, Secret));
        }
    }
}
