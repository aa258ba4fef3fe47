using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xunit;

namespace DomainVpn.Tests
{
    // Sign-in, sign-out and Connect as MainWindow joins them, against the control stand-in at https://dns.example.
    public class ControlJobTests
    {
        static Account NewAccount(string user)
        {
            return new Account { Protocol = "dvpn1", Origin = "https://dns.example", Username = user, DeviceId = Guid.NewGuid().ToString("N"), PublicKey = Convert.ToBase64String(new byte[32]) };
        }

        [Fact]
        public async Task SignInSavesTheAccountAndRefusesAWrongPassword()
        {
            Sandbox.Use();
            Account account = NewAccount("demo");
            await new ManagedClient(account, new ControlTransport()).Login("demo-password");
            Assert.Matches("^[A-Za-z0-9_-]{40,64}$", account.Token);
            AccountStore.Save(account);
            Account restored = AccountStore.Load();
            Assert.Equal(account.Token, restored.Token);
            Assert.Equal(account.DeviceId, restored.DeviceId);
            await Assert.ThrowsAsync<AccessRevokedException>(() => new ManagedClient(NewAccount("demo"), new ControlTransport()).Login("wrong"));
        }

        [Fact]
        public async Task SignOutRevokesTheToken()
        {
            ManagedClient client = new ManagedClient(NewAccount("demo"), new ControlTransport());
            await client.Login("demo-password");
            Assert.Equal("dvpn1", (await client.Fetch(false)).Protocol);
            await client.Logout();
            await Assert.ThrowsAsync<AccessRevokedException>(() => client.Fetch(false));
        }

        [Fact]
        public async Task ConnectFetchesTheNodeAndStopsAtTheEngineCheck()
        {
            Sandbox.Use();
            ManagedClient client = new ManagedClient(NewAccount("demo"), new ControlTransport());
            await client.Login("demo-password");
            var log = new List<string>();
            using (SplitEngine engine = new SplitEngine(() => new SplitSettings(), () => "dns.example"))
            {
                Connection connection = new Connection(new SystemResolver(), engine, () => DateTime.UtcNow) { ProfileSource = client.Fetch };
                connection.Log += log.Add;
                client.BeginConnection();
                await connection.Connect(null);
                Assert.Equal("Ожидание повторной попытки", connection.Status);
                Assert.Equal("nl1", client.NodeId);
                Assert.Contains(log, line => line.StartsWith("Встроенный сетевой компонент отсутствует или повреждён."));
            }
        }
    }
}
