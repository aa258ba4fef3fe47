using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace DomainVpn.Tests
{
    // Keeps the program's LocalApplicationData (Mono reads XDG_DATA_HOME) out of the real user's folder.
    static class Sandbox
    {
        static Sandbox()
        {
            string folder = Path.Combine(Path.GetTempPath(), "evritro-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
            // Mono makes the user's DPAPI key at its first use, unguarded: make it once here, before test classes run side by side.
            ProtectedData.Protect(new byte[1], null, DataProtectionScope.CurrentUser);
        }
        public static void Use() { }
        public static string Stubs(string name) { return Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "out", name)); }
    }

    sealed class FakeEngine : IEngine
    {
        public readonly List<string> Starts = new List<string>();
        public int Stops;
        public Exception StartError, StopError;
        public TunnelHealth Health = new TunnelHealth { Running = true };
        public Task Start(Profile profile, string ip) { if (StartError != null) throw StartError; Starts.Add(ip); return Task.FromResult(0); }
        public Task Stop() { Stops++; if (StopError != null) throw StopError; return Task.FromResult(0); }
        Task<TunnelHealth> IEngine.Health(string publicKey) { return Task.FromResult(Health); }
    }

    sealed class FakeResolver : IResolver
    {
        public string[] Answer;
        public Task<string[]> Resolve(string host) { return Task.FromResult(Answer); }
    }

    sealed class FakeTransport : IControlTransport
    {
        public readonly List<string> Calls = new List<string>();
        public readonly Dictionary<string, Dictionary<string, object>> Bodies = new Dictionary<string, Dictionary<string, object>>();
        public Dictionary<string, object> Config;
        public Task<Dictionary<string, object>> Send(string origin, string path, string token, Dictionary<string, object> body)
        {
            Calls.Add(path); Bodies[path] = body;
            return Task.FromResult(path == "/v1/config" ? Config : new Dictionary<string, object>());
        }
    }
}
