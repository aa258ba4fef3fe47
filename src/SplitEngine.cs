/*
 * Runs an external split-tunnelling engine as a child process and drives it over a
 * bearer-authenticated HTTP control API on a loopback port. Start verifies the executable's
 * SHA-256, creates a fresh secret and port, starts a DvpnGateway for "dvpn1" profiles, writes the
 * built config to the run folder, launches the process under an EngineJob, waits for the API to
 * answer and then enables tun through a PATCH. Stop reverses those steps and waits for the process
 * to exit, while Dispose kills it without waiting. Health asks the engine to measure connectivity
 * at most every 15 seconds and returns the ProbeHealth snapshot. A second Start is refused until
 * Stop has cleared the process field.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace DomainVpn
{
    public sealed class SplitEngine : IEngine, IDisposable
    {
        public const string Version = "v1.19.33";
        /// <summary>
        /// Compared against BitConverter output with dashes removed, so it must stay uppercase hex
        /// with no separators; any change to the shipped engine binary needs this value updated.
        /// </summary>
        private const string ExpectedHash = "926BFEA2CE48A247D6A7CE4CF641980E416202D5E40FE4EE5C949089ACE0E197";
        private Process process;
        private EngineJob job;
        private readonly Func<SplitSettings> settings;
        private readonly Func<string> controlHost;
        private HttpClient api;
        private string configPath;
        private readonly ProbeHealth probe = new ProbeHealth();
        private DateTime nextCheck;
        public readonly TrafficMonitor Traffic = new TrafficMonitor();
        private DvpnGateway gateway;

        public static string Executable { get { return EmbeddedEngine.FileName; } }
        public static bool Available { get { return EmbeddedEngine.Included || File.Exists(Executable); } }

        public SplitEngine(Func<SplitSettings> rules, Func<string> controller)
        {
            settings = rules;
            controlHost = controller;
        }

        /// <summary>
        /// Prepare runs first so the Available check and the hash see the extracted executable; the
        /// whole file is hashed and any mismatch throws before anything is launched.
        /// </summary>
        private static void VerifyBinary()
        {
            EmbeddedEngine.Prepare();
            if (!Available) throw new Exception("Компонент раздельного туннелирования отсутствует. Распакуйте полный архив приложения вместе с папкой engine.");
            using (FileStream file = File.OpenRead(Executable))
            using (SHA256 hash = SHA256.Create())
            {
                if (BitConverter.ToString(hash.ComputeHash(file)).Replace("-", "") != ExpectedHash)
                    throw new Exception("Компонент раздельного туннелирования повреждён или имеет другую версию. Распакуйте полный архив заново.");
            }
        }

        /// <summary>
        /// 32 random bytes become 64 lowercase hex characters, used as the bearer token for the
        /// control API; a new one is made on every Start.
        /// </summary>
        private static string NewSecret()
        {
            byte[] bytes = new byte[32];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
            return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Binding port 0 lets the OS pick an unused loopback port; the listener is stopped before
        /// returning so the engine can bind that port itself.
        /// </summary>
        private static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try { return ((IPEndPoint)listener.LocalEndpoint).Port; }
            finally { listener.Stop(); }
        }

        public async Task Start(Profile profile, string ip)
        {
            if (!AwgEngine.IsAdmin) throw new Exception("Для запуска раздельного туннелирования нужны права администратора.");
            if (process != null) throw new Exception("Сначала остановите предыдущий процесс VPN.");
            // Hashing reads the whole executable, so it runs on the thread pool rather than the
            // caller's context.
            await Task.Run(VerifyBinary);
            AwgEngine.SecureFolder();
            string apiSecret = NewSecret();
            int port = FreePort();
            Exception startupError = null;
            Dictionary<string, object> config;
            try
            {
                // The gateway is started before the config is built because its Port and Secret
                // are written into it; the catch below disposes it if building or writing fails.
                if (profile.Protocol == "dvpn1") { gateway = new DvpnGateway(profile, ip); gateway.Start(); }
                config = SplitConfig.Build(profile, ip, settings(), controlHost(), port, apiSecret, false, gateway == null ? 0 : gateway.Port, gateway == null ? null : gateway.Secret);
                configPath = Path.Combine(AwgEngine.RunFolder, "split-runtime.json");
                // Remove any stale file from an interrupted run and refuse to replace one created afterwards.
                if (File.Exists(configPath)) File.Delete(configPath);
                using (FileStream stream = new FileStream(configPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(SplitConfig.Serialize(config));
                    stream.Write(bytes, 0, bytes.Length);
                }
            }
            catch { if (gateway != null) { gateway.Dispose(); gateway = null; } throw; }

            try
            {
                job = new EngineJob();
                process = Process.Start(new ProcessStartInfo
                {
                    FileName = Executable,
                    Arguments = "-d \"" + AwgEngine.RunFolder + "\" -f \"" + configPath + "\"",
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WorkingDirectory = Path.GetDirectoryName(Executable),
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                });
                job.Attach(process);
                // The empty handlers together with BeginOutputReadLine and BeginErrorReadLine keep
                // draining the redirected pipes, so the child does not stall once a pipe buffer
                // fills.
                process.OutputDataReceived += delegate { };
                process.ErrorDataReceived += delegate { };
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();

                api = new HttpClient(new HttpClientHandler { UseProxy = false, AllowAutoRedirect = false })
                {
                    BaseAddress = new Uri("http://127.0.0.1:" + port),
                    Timeout = TimeSpan.FromSeconds(6),
                    MaxResponseContentBufferSize = 65536
                };
                api.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", apiSecret);

                bool ready = false;
                DateTime deadline = DateTime.UtcNow.AddSeconds(8);
                // Polling stops on success, on process exit, after 30 tries or after 8 seconds.
                // Each try can wait up to the 6 second client timeout plus 100 ms, so if the
                // engine hangs, the deadline is reached after only two tries.
                for (int i = 0; i < 30 && !process.HasExited && DateTime.UtcNow < deadline; i++)
                {
                    try { using (var response = await api.GetAsync("/version")) ready = response.IsSuccessStatusCode; }
                    catch (HttpRequestException) { }
                    catch (TaskCanceledException) { }
                    if (ready) break;
                    await Task.Delay(100);
                }
                if (!ready) throw new Exception("Компонент раздельного туннелирования не запустился. Проверьте, что другой VPN отключён.");

                // The same tun map that went into the config file is reused with enable set, so
                // the PATCH changes only that section, and only after the API has answered.
                Dictionary<string, object> tun = (Dictionary<string, object>)config["tun"];
                tun["enable"] = true;
                using (HttpRequestMessage change = new HttpRequestMessage(new HttpMethod("PATCH"), "/configs"))
                {
                    change.Content = new StringContent(SplitConfig.Serialize(SplitConfig.Map("tun", tun)), Encoding.UTF8, "application/json");
                    using (HttpResponseMessage response = await api.SendAsync(change))
                        if (!response.IsSuccessStatusCode) throw new Exception("Не удалось включить перехват трафика. Проверьте права администратора и другие VPN.");
                }
                probe.Reset();
                nextCheck = DateTime.MinValue;
                Traffic.BeginTunnel();
            }
            catch (Exception ex) { startupError = ex; }
            // Stop tears down the process, job, client, gateway and config file before the startup
            // error is rethrown; if Stop itself throws, its exception is the one the caller sees.
            if (startupError != null) { await Stop(); throw startupError; }
        }

        public async Task Stop()
        {
            Traffic.EndTunnel();
            if (gateway != null) { gateway.Dispose(); gateway = null; }
            if (process != null && !process.HasExited)
            {
                try
                {
                    // Tun is switched off through the API before the kill so the engine can undo
                    // its traffic capture; HTTP errors and timeouts are ignored because the
                    // process is killed next either way.
                    if (api != null)
                        using (HttpRequestMessage off = new HttpRequestMessage(new HttpMethod("PATCH"), "/configs"))
                        {
                            off.Content = new StringContent("{\"tun\":{\"enable\":false}}", Encoding.UTF8, "application/json");
                            using (await api.SendAsync(off)) { }
                        }
                }
                catch (HttpRequestException) { }
                catch (TaskCanceledException) { }
                if (!process.HasExited) process.Kill();
                // If the process is still alive after 5 seconds this throws with process, job, api
                // and configPath still set, so Start keeps refusing and Stop can be retried.
                if (!await Task.Run(() => process.WaitForExit(5000))) throw new Exception("Не удалось остановить компонент раздельного туннелирования.");
            }
            if (process != null) { process.Dispose(); process = null; }
            if (job != null) { job.Dispose(); job = null; }
            if (api != null) { api.Dispose(); api = null; }
            // The config holds the API secret and gateway secret, so it is removed on every
            // completed Stop.
            if (configPath != null && File.Exists(configPath)) File.Delete(configPath);
            configPath = null;
            probe.Reset();
        }

        public async Task<TunnelHealth> Health(string publicKey)
        {
            // Returns a default TunnelHealth while no engine is running, so no probe is recorded.
            if (process == null || process.HasExited || api == null) return new TunnelHealth();
            // nextCheck is reset to MinValue by Start, so the first call after starting probes at
            // once; later calls inside the 15 second window just return the last snapshot.
            if (DateTime.UtcNow >= nextCheck)
            {
                bool connected = false;
                string[] urls = new string[2] { "https://cp.cloudflare.com/generate_204", "https://www.gstatic.com/generate_204" };
                // Tries each URL in order and stops at the first success; the engine measures a
                // request through its "VPN" proxy, expecting status 204 within 4000 ms. For
                // example, a reply body of {"delay":87} counts as connected, while a missing,
                // negative or non-integer delay does not.
                for (int i = 0; i < urls.Length && !connected; i++) try
                {
                    using (HttpResponseMessage response = await api.GetAsync("/proxies/VPN/delay?timeout=4000&expected=204&url=" + Uri.EscapeDataString(urls[i])))
                        if (response.IsSuccessStatusCode)
                        {
                            JavaScriptSerializer parser = new JavaScriptSerializer();
                            string body = await response.Content.ReadAsStringAsync();
                            if (parser.Deserialize<Dictionary<string, object>>(body) is Dictionary<string, object> measured && measured.TryGetValue("delay", out object delay) && int.TryParse(Convert.ToString(delay), out int latency) && latency >= 0) connected = true;
                        }
                }
                catch (HttpRequestException) { }
                catch (TaskCanceledException) { }
                catch (ArgumentException) { }
                // Each probe round records exactly one result, connected if any URL succeeded.
                probe.Record(connected, DateTime.UtcNow);
                nextCheck = DateTime.UtcNow.AddSeconds(15);
            }
            return probe.Snapshot(true);
        }

        /// <summary>
        /// Unlike Stop, this does not switch tun off through the API, wait for exit or delete the
        /// config file; a failure from Kill is swallowed so the remaining resources are still
        /// released.
        /// </summary>
        public void Dispose()
        {
            Traffic.Dispose();
            if (gateway != null) { gateway.Dispose(); gateway = null; }
            if (job != null) { job.Dispose(); job = null; }
            if (process != null) { try { if (!process.HasExited) process.Kill(); } catch { } process.Dispose(); process = null; }
            if (api != null) { api.Dispose(); api = null; }
        }
    }
}
