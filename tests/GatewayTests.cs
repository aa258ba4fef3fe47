using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace DomainVpn.Tests
{
    public class GatewayTests
    {
        const string Device = "0123456789abcdef0123456789abcdef";
        static readonly string Secret = new string('d', 64);

        static async Task<byte[]> Read(Stream stream, int count)
        {
            byte[] bytes = new byte[count]; int at = 0;
            while (at < count) { int n = await stream.ReadAsync(bytes, at, count - at); if (n == 0) throw new EndOfStreamException(); at += n; }
            return bytes;
        }

        // The DVPN/1 node: checks the identity and the CONNECT request, answers 0, then answers "ping" with "pong".
        static async Task<string> Node(TcpListener listener)
        {
            using (TcpClient client = await listener.AcceptTcpClientAsync())
            using (SslStream tls = new SslStream(client.GetStream()))
            {
                await tls.AuthenticateAsServerAsync(new X509Certificate2(Sandbox.Stubs("dns.example.p12"), "evritro"), false, SslProtocols.Tls12, false);
                string identity = Encoding.ASCII.GetString(await Read(tls, 5 + 32 + 64));
                byte[] request = await Read(tls, 1 + 7);
                await tls.WriteAsync(new byte[] { 0 }, 0, 1);
                string greeting = Encoding.ASCII.GetString(await Read(tls, 4));
                await tls.WriteAsync(Encoding.ASCII.GetBytes("pong"), 0, 4);
                return identity + "|" + string.Join(",", request) + "|" + greeting;
            }
        }

        static async Task<NetworkStream> Socks(DvpnGateway gateway, string password, byte[] expected)
        {
            TcpClient client = new TcpClient();
            await client.ConnectAsync(IPAddress.Loopback, gateway.Port);
            NetworkStream stream = client.GetStream();
            await stream.WriteAsync(new byte[] { 5, 1, 2 }, 0, 3);
            Assert.Equal(new byte[] { 5, 2 }, await Read(stream, 2));
            byte[] auth = new byte[] { 1, 4 }.Concat(Encoding.ASCII.GetBytes("dvpn")).Concat(new[] { (byte)password.Length }).Concat(Encoding.ASCII.GetBytes(password)).ToArray();
            await stream.WriteAsync(auth, 0, auth.Length);
            Assert.Equal(expected, await Read(stream, 2));
            return stream;
        }

        [Fact]
        public async Task SocksConnectReachesTheNodeAndBytesFlowBothWays()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0); listener.Start();
            Profile profile = Profile.Dvpn("dns.example", ((IPEndPoint)listener.LocalEndpoint).Port, Device, Secret);
            using (DvpnGateway gateway = new DvpnGateway(profile, "127.0.0.1", (s, c, h, e) => true))
            {
                gateway.Start();
                Task<string> node = Node(listener);
                using (NetworkStream stream = await Socks(gateway, gateway.Secret, new byte[] { 1, 0 }))
                {
                    await stream.WriteAsync(new byte[] { 5, 1, 0, 1, 10, 1, 2, 3, 0, 80 }, 0, 10);
                    Assert.Equal(new byte[] { 5, 0 }, (await Read(stream, 10)).Take(2).ToArray());
                    await stream.WriteAsync(Encoding.ASCII.GetBytes("ping"), 0, 4);
                    Assert.Equal("pong", Encoding.ASCII.GetString(await Read(stream, 4)));
                }
                Assert.Equal("DVPN\x01" + Device + Secret + "|1,1,10,1,2,3,0,80|ping", await node);
                using (await Socks(gateway, new string('e', 64), new byte[] { 1, 1 })) { }
            }
            listener.Stop();
        }

        // A UDP association whose control connection stays idle past two minutes keeps carrying datagrams.
        [Fact]
        public async Task UdpAssociationOutlivesAnIdleControlConnection()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0); listener.Start();
            Profile profile = Profile.Dvpn("dns.example", ((IPEndPoint)listener.LocalEndpoint).Port, Device, Secret);
            using (DvpnGateway gateway = new DvpnGateway(profile, "127.0.0.1", (s, c, h, e) => true))
            using (UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                gateway.Start();
                Task node = Task.Run(async () => {
                    using (TcpClient client = await listener.AcceptTcpClientAsync())
                    using (SslStream tls = new SslStream(client.GetStream()))
                    {
                        await tls.AuthenticateAsServerAsync(new X509Certificate2(Sandbox.Stubs("dns.example.p12"), "evritro"), false, SslProtocols.Tls12, false);
                        await Read(tls, 5 + 32 + 64 + 1);
                        await tls.WriteAsync(new byte[] { 0 }, 0, 1);
                        while (true) { byte[] length = await Read(tls, 2); byte[] body = await Read(tls, length[0] << 8 | length[1]); await tls.WriteAsync(length.Concat(body).ToArray(), 0, 2 + body.Length); }
                    }
                });
                using (NetworkStream stream = await Socks(gateway, gateway.Secret, new byte[] { 1, 0 }))
                {
                    await stream.WriteAsync(new byte[] { 5, 3, 0, 1, 0, 0, 0, 0, 0, 0 }, 0, 10);
                    byte[] reply = await Read(stream, 10);
                    IPEndPoint relay = new IPEndPoint(IPAddress.Loopback, reply[8] << 8 | reply[9]);
                    udp.Client.ReceiveTimeout = 5000;
                    byte[] datagram = { 0, 0, 0, 1, 10, 1, 2, 3, 0, 53, 42 };
                    foreach (int wait in new[] { 0, 60000, 50000, 15000 })
                    {
                        await Task.Delay(wait);
                        udp.Send(datagram, datagram.Length, relay);
                        IPEndPoint from = null;
                        Assert.Equal(datagram, udp.Receive(ref from));
                    }
                }
            }
            listener.Stop();
        }
    }
}
