using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xunit;

namespace DomainVpn.Tests
{
    public class ConnectionTests
    {
        DateTime time = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        readonly FakeEngine engine = new FakeEngine();
        readonly FakeResolver resolver = new FakeResolver { Answer = new[] { "203.0.113.5", "203.0.113.6" } };
        readonly List<string> log = new List<string>();
        readonly List<bool> asked = new List<bool>();
        static readonly Profile First = Profile.Dvpn("node.example.org", 443, "0123456789abcdef0123456789abcdef", new string('a', 64));
        static readonly Profile Second = Profile.Dvpn("node.example.org", 8443, "0123456789abcdef0123456789abcdef", new string('a', 64));

        Connection Create(Func<Profile> source)
        {
            Connection connection = new Connection(resolver, engine, () => time);
            connection.Log += log.Add;
            if (source != null) connection.ProfileSource = failed => { asked.Add(failed); return Task.FromResult(source()); };
            return connection;
        }

        [Fact]
        public async Task RetriesBackOffAndAreCapped()
        {
            engine.StartError = new Exception("Сбой.");
            Connection connection = Create(null);
            await connection.Connect(First);
            Assert.Equal("Ожидание повторной попытки", connection.Status);
            foreach (int wait in new[] { 15, 30, 60, 120, 120 })
            {
                Assert.EndsWith("Повтор через " + wait + " с.", log[log.Count - 1]);
                time = time.AddSeconds(wait - 1); int notes = log.Count;
                await connection.Tick();
                Assert.Equal(notes, log.Count);
                time = time.AddSeconds(1);
                await connection.Tick();
            }
        }

        [Fact]
        public async Task SilentTunnelRestartsOnAnotherAddress()
        {
            Connection connection = Create(() => First);
            await connection.Connect(null);
            Assert.Equal("Ожидание ответа сервера", connection.Status);
            engine.Health = new TunnelHealth { Running = false };
            await connection.Tick();
            Assert.Equal(new[] { "203.0.113.5", "203.0.113.6" }, engine.Starts);
            Assert.Equal(new[] { false, true }, asked);

            engine.Health = new TunnelHealth { Running = true, Handshake = time };
            await connection.Tick();
            Assert.Equal("Подключено", connection.Status);
            time = time.AddSeconds(181);
            await connection.Tick();
            Assert.Equal("203.0.113.5", engine.Starts[2]);
            Assert.Contains("Сервер не отвечает. Запрашиваем подключение заново.", log);
        }

        [Fact]
        public async Task NewProfileOrDnsAnswerMovesTheTunnel()
        {
            Profile current = First;
            Connection connection = Create(() => current);
            await connection.Connect(null);
            engine.Health = new TunnelHealth { Running = true, Handshake = time };
            time = time.AddSeconds(30); current = Second;
            await connection.Tick();
            Assert.Contains("Сервис назначил новые параметры подключения.", log);
            Assert.Equal(2, engine.Starts.Count);

            engine.Health = new TunnelHealth { Running = true, Handshake = time.AddSeconds(29) };
            time = time.AddSeconds(29); await connection.Tick();
            Assert.Equal(2, engine.Starts.Count);
            resolver.Answer = new[] { "203.0.113.7" };
            time = time.AddSeconds(31); await connection.Tick();
            Assert.Contains("DNS указывает на новый сервер.", log);
            Assert.Equal("203.0.113.7", connection.Address);
        }

        [Fact]
        public async Task ControlErrorsAreNotedAndRevocationStops()
        {
            Exception error = null;
            Connection connection = Create(() => { if (error != null) throw error; return First; });
            await connection.Connect(null);
            engine.Health = new TunnelHealth { Running = true, Handshake = time };
            error = new Exception("нет связи"); time = time.AddSeconds(30);
            await connection.Tick();
            Assert.Contains("Управление: нет связи", log);
            Assert.True(connection.Desired);

            error = new AccessRevokedException(); time = time.AddSeconds(30);
            int stops = engine.Stops;
            await connection.Tick();
            Assert.Equal("Доступ отозван", connection.Status);
            Assert.False(connection.Desired);
            Assert.Equal(stops + 1, engine.Stops);
            Assert.Null(connection.Address);
        }

        [Fact]
        public async Task FailedStopIsShown()
        {
            Connection connection = Create(null);
            await connection.Connect(First);
            engine.StopError = new Exception("занято");
            await Assert.ThrowsAsync<Exception>(() => connection.Disconnect());
            Assert.Equal("Не удалось остановить туннель", connection.Status);
        }
    }
}
