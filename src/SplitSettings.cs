/*
 * Turns the user's split-tunnel choices (a mode plus lists of sites and executables) into a
 * rule-based configuration dictionary for a local routing engine, and keeps those choices
 * encrypted on disk per Windows user. SplitSettings validates and normalizes input; SplitStore,
 * Encode, Decode and SplitConfig.Build all call Validated, so no unchecked lists are saved, loaded
 * or turned into rules. Build chooses between a local SOCKS5 gateway and a WireGuard peer parsed
 * from profile text, then adds routing, DNS, TUN and sniffer sections. EngineJob and
 * EmbeddedEngine prepare the engine executable, checking its SHA-256, and tie its process lifetime
 * to this application.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32.SafeHandles;

namespace DomainVpn {

    public sealed class SplitSettings {
        public SplitMode Mode { get; set; }
        public List<string> Sites { get; set; }
        public List<string> Apps { get; set; }
        public SplitSettings() { Sites = new List<string>(); Apps = new List<string>(); }
        public SplitSettings Validated() {
            // The 256 limit is checked before duplicates are removed, so 200 sites plus 60 apps
            // throws even if many entries repeat.
            if (!Enum.IsDefined(typeof(SplitMode), Mode) || Sites == null || Apps == null || Sites.Count + Apps.Count > 256)
                throw new Exception("Некорректные правила. Допускается до 256 сайтов и приложений.");
            var result = new SplitSettings { Mode = Mode,
                Sites = Sites.Select(NormalizeSite).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
                Apps = Apps.Select(NormalizeApp).Distinct(StringComparer.OrdinalIgnoreCase).ToList() };
            // Selected-only mode with empty lists would send nothing through the VPN, so it is
            // refused; the other modes accept empty lists.
            if (Mode == SplitMode.OnlySelected && result.Sites.Count + result.Apps.Count == 0)
                throw new Exception("Добавьте хотя бы один сайт или приложение для подключения через VPN.");
            return result;
        }
        public static string NormalizeSite(string value) {
            if (string.IsNullOrWhiteSpace(value) || value.Any(char.IsControl)) throw new Exception("Введите домен сайта, например example.org.");
            value = value.Trim();
            // Links carrying a login ("user:pass@host") are rejected rather than stripped.
            if (value.Contains("://")) {
                Uri u; if (!Uri.TryCreate(value, UriKind.Absolute, out u) || (u.Scheme != "https" && u.Scheme != "http") || u.UserInfo != "")
                    throw new Exception("Введите домен сайта или ссылку HTTP/HTTPS без логина и пароля.");
                value = u.DnsSafeHost;
            }
            // The wildcard prefix is dropped because site rules are emitted as DOMAIN-SUFFIX,
            // which already covers subdomains.
            if (value.StartsWith("*.")) value = value.Substring(2);
            return Profile.NormalizeHost(value);
        }
        /// <summary>
        /// Commas are rejected because each path is embedded in a comma-separated
        /// "PROCESS-PATH,path,target" rule. Quotes and wildcard characters are refused too, and
        /// only drive-letter absolute paths ending in .exe pass.
        /// </summary>
        public static string NormalizeApp(string value) {
            if (string.IsNullOrWhiteSpace(value) || value.Length > 1024 || value.IndexOfAny(new[] { ',', '\r', '\n', '\0', '"', '*', '?' }) >= 0 || !Regex.IsMatch(value, @"^[a-zA-Z]:[\\/]") || !value.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                throw new Exception("Выберите локальный .exe-файл приложения. Путь не должен содержать запятые.");
            // Forward slashes become backslashes, and GetFullPath collapses "." and ".." segments,
            // so equivalent spellings collapse to one entry after the case-insensitive Distinct.
            return Path.GetFullPath(value.Replace('/', '\\'));
        }
        public string Summary {
            // The default branch covers every mode other than the two named ones.
            get { switch (Mode) { case SplitMode.AllVpn: return "Весь трафик через VPN"; case SplitMode.OnlySelected: return "Только выбранное через VPN"; default: return "Выбранное без VPN"; } }
        }
    }

    public static class SplitStore {
        /// <summary>
        /// The file lives under the per-user local application data folder.
        /// </summary>
        static string FileName { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DomainVPN", "routing.dpapi"); } }
        /// <summary>
        /// A missing file yields fresh settings with empty lists. An existing file that fails to
        /// decrypt, parse or validate throws instead of falling back.
        /// </summary>
        public static SplitSettings Load() { return File.Exists(FileName) ? Decode(File.ReadAllBytes(FileName)) : new SplitSettings(); }
        internal static byte[] Encode(SplitSettings settings) {
            var json = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(settings.Validated());
            // CurrentUser DPAPI scope means only the same Windows user can decrypt the file; no
            // extra entropy is supplied, and Decode must match that.
            return ProtectedData.Protect(Encoding.UTF8.GetBytes(json), null, DataProtectionScope.CurrentUser);
        }
        internal static SplitSettings Decode(byte[] data) {
            var json = Encoding.UTF8.GetString(ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser));
            // Validated runs again after deserializing, so a hand-edited or over-long file is
            // rejected on load.
            return new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<SplitSettings>(json).Validated();
        }
        public static void Save(SplitSettings settings) {
            // Encoding, which includes validation, happens before anything touches disk, so
            // invalid settings throw without changing the saved file.
            byte[] data = Encode(settings);
            Directory.CreateDirectory(Path.GetDirectoryName(FileName));
            var temporary = FileName + ".tmp";
            // Writing to a side file and then replacing or moving it means an interrupted write
            // leaves the previous settings file intact.
            File.WriteAllBytes(temporary, data);
            if (File.Exists(FileName)) File.Replace(temporary, FileName, null); else File.Move(temporary, FileName);
        }
    }

    public static class SplitConfig {
        /// <summary>
        /// Takes alternating keys and values, e.g. Map("a", 1, "b", 2). Keys must be strings; an
        /// odd count runs past the array and a repeated key throws.
        /// </summary>
        internal static Dictionary<string, object> Map(params object[] values) {
            var result = new Dictionary<string, object>();
            for (int i = 0; i < values.Length; i += 2) result.Add((string)values[i], values[i + 1]);
            return result;
        }
        /// <summary>
        /// The key, port and secret arguments must be validated by the caller; the returned
        /// dictionary is meant for Serialize. The ip must be the node's IPv4 address; it becomes
        /// the WireGuard server and a DIRECT /32 rule.
        /// </summary>
        public static Dictionary<string, object> Build(Profile profile, string ip, SplitSettings settings, string controlHost, int apiPort, string secret, bool enableTun = true, int gatewayPort = 0, string gatewaySecret = null) {
            settings = settings.Validated();
            System.Net.IPAddress parsed;
            if (!System.Net.IPAddress.TryParse(ip, out parsed) || parsed.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) throw new Exception("Нужен IPv4 узла.");
            if (apiPort < 1024 || apiPort > 65535 || !Regex.IsMatch(secret, "^[a-f0-9]{64}$")) throw new Exception("Некорректные параметры локального API.");
            Dictionary<string, object> proxy;
            bool hasIpv6 = false;
            if (profile.Protocol == "dvpn1") {
                // The DVPN/1 path never sets hasIpv6, so IPv6 destinations are later rejected for
                // it.
                profile = Profile.Dvpn(profile.Host, profile.Port, profile.DeviceId, profile.TunnelSecret);
                if (gatewayPort < 1024 || gatewayPort > 65535 || !Regex.IsMatch(gatewaySecret ?? "", "^[a-f0-9]{64}$")) throw new Exception("Локальный транспорт DVPN/1 не запущен.");
                proxy = Map("name", "VPN", "type", "socks5", "server", "127.0.0.1", "port", gatewayPort,
                    "username", "dvpn", "password", gatewaySecret, "udp", true);
            } else {
            profile = Profile.Parse(profile.Text, null);
            var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Reads "key = value" lines case-insensitively; a key that appears twice makes Add
            // throw, and missing AllowedIPs, PrivateKey or Address throws on lookup.
            foreach (string raw in profile.Text.Split('\n')) { int equal = raw.IndexOf('='); if (equal > 0) fields.Add(raw.Substring(0,equal).Trim(), raw.Substring(equal+1).Trim()); }
            // Only a full-tunnel profile is accepted, because routing choices are made here by the
            // rules, not by the peer's AllowedIPs.
            if (fields["AllowedIPs"].Replace(" ", "") != "0.0.0.0/0,::/0") throw new Exception("Раздельному режиму нужен полный профиль узла; маршруты выбираются на клиенте.");
            proxy = Map("name", "VPN", "type", "wireguard", "server", ip, "port", profile.Port,
                "private-key", fields["PrivateKey"], "public-key", profile.PublicKey, "udp", true,
                "persistent-keepalive", 25);
            foreach (string address in fields["Address"].Split(',')) { string bare = address.Trim().Split('/')[0]; bool ipv6=bare.Contains(":");
                if (proxy.ContainsKey(ipv6?"ipv6":"ip")) throw new Exception("Поддерживается по одному IPv4 и IPv6 адресу устройства.");
                proxy[ipv6?"ipv6":"ip"]=bare; hasIpv6|=ipv6; }
            if (fields.ContainsKey("PresharedKey")) proxy["pre-shared-key"]=fields["PresharedKey"];
            // Without an MTU line the proxy uses 1280, the same value as the TUN device below.
            proxy["mtu"] = fields.ContainsKey("MTU") ? int.Parse(fields["MTU"], System.Globalization.CultureInfo.InvariantCulture) : 1280;
            var amnz = new Dictionary<string,object>();
            // Only the listed keys are copied, lowercased. H values stay strings; the others must
            // parse as unsigned integers or Build throws.
            foreach (string key in new[]{"Jc","Jmin","Jmax","S1","S2","H1","H2","H3","H4"}) if (fields.ContainsKey(key)) amnz.Add(key.ToLowerInvariant(), key.StartsWith("H") ? (object)fields[key] : (object)uint.Parse(fields[key], System.Globalization.CultureInfo.InvariantCulture));
            if (amnz.Count > 0) proxy["amnezia-wg-option"] = amnz; }
            var rules = new List<string>();
            // Traffic to the control host, the node's host and the node's own IP is sent direct so
            // the tunnel's own connections are not routed back into the tunnel.
            if (!string.IsNullOrWhiteSpace(controlHost)) rules.Add("DOMAIN," + Profile.NormalizeHost(controlHost) + ",DIRECT");
            rules.Add("DOMAIN," + profile.Host + ",DIRECT");
            rules.Add("IP-CIDR," + ip + "/32,DIRECT,no-resolve");
            foreach (string local in new[]{"127.0.0.0/8","10.0.0.0/8","172.16.0.0/12","192.168.0.0/16","169.254.0.0/16"}) rules.Add("IP-CIDR," + local + ",DIRECT,no-resolve");
            rules.Add("IP-CIDR6,::1/128,DIRECT,no-resolve");
            rules.Add("IP-CIDR6,fe80::/10,DIRECT,no-resolve");
            // Without a device IPv6 address there is no IPv6 path through the VPN, so IPv6
            // destinations are refused instead of falling through to MATCH.
            if (!hasIpv6) rules.Add("IP-CIDR6,::/0,REJECT,no-resolve");
            // Per-item rules come after the direct and local rules, so a selected site cannot pull
            // private ranges or the node itself into the tunnel. Example: in selected-only mode
            // "example.org" gives "DOMAIN-SUFFIX,example.org,VPN" and the final rule becomes
            // "MATCH,DIRECT"; in the excluding mode the targets swap.
            if (settings.Mode != SplitMode.AllVpn) {
                string target = settings.Mode == SplitMode.OnlySelected ? "VPN" : "DIRECT";
                foreach (string app in settings.Apps) rules.Add("PROCESS-PATH," + app + "," + target);
                foreach (string site in settings.Sites) rules.Add("DOMAIN-SUFFIX," + site + "," + target);
            }
            rules.Add("MATCH," + (settings.Mode == SplitMode.OnlySelected ? "DIRECT" : "VPN"));
            var dnsPolicy = new Dictionary<string,object>();
            // The node and control host are resolved over the direct DNS-over-HTTPS path, so
            // finding the VPN server never depends on the VPN being up.
            if (!string.IsNullOrWhiteSpace(controlHost)) dnsPolicy[Profile.NormalizeHost(controlHost)] = new[]{"https://1.1.1.1/dns-query#DIRECT"};
            dnsPolicy[profile.Host] = new[]{"https://1.1.1.1/dns-query#DIRECT"};
            // The controller listens only on loopback and needs the secret. The TUN section
            // captures all IPv4 and IPv6 routes and port-53 DNS. Fake-IP DNS excludes the node and
            // control hosts so they get real addresses, and the sniffer recovers names from HTTP,
            // TLS and QUIC so domain rules can match connections made by IP.
            return Map(
                "mode", "rule", "log-level", "silent", "allow-lan", false, "ipv6", true,
                "find-process-mode", "always", "external-controller", "127.0.0.1:" + apiPort, "secret", secret,
                "mixed-port", 0, "port", 0, "socks-port", 0, "profile", Map("store-selected", false, "store-fake-ip", false),
                "tun", Map("enable", enableTun, "device", "DomainVPNSplit", "stack", "mixed", "auto-route", true,
                    "auto-detect-interface", true, "strict-route", true, "mtu", 1280,
                    "inet6-address", new[] { "fdfe:dcba:9876::1/126" },
                    "route-address", new[] { "0.0.0.0/0", "::/0" }, "dns-hijack", new[] { "any:53", "tcp://any:53" }),
                "dns", Map("enable", true, "ipv6", hasIpv6, "enhanced-mode", "fake-ip", "fake-ip-range", "198.18.0.1/16",
                    "fake-ip-filter", new[] { "*.lan", "*.local", profile.Host }.Concat(string.IsNullOrWhiteSpace(controlHost) ? new string[0] : new[] { controlHost }).ToArray(),
                    "default-nameserver", new[] { "1.1.1.1" }, "nameserver", new[] { "https://1.1.1.1/dns-query#VPN" },
                    "direct-nameserver", new[] { "https://1.1.1.1/dns-query#DIRECT" },
                    "proxy-server-nameserver", new[] { "https://1.1.1.1/dns-query#DIRECT" },
                    "nameserver-policy", dnsPolicy),
                "sniffer", Map("enable", true, "parse-pure-ip", true, "force-dns-mapping", true, "override-destination", false,
                    "sniff", Map("HTTP", Map("ports", new[] { "80", "8080-8880" }), "TLS", Map("ports", new[] { "443", "8443" }),
                        "QUIC", Map("ports", new[] { "443", "8443" }))),
                "proxies", new[] { proxy }, "rules", rules);
        }
        public static string Serialize(Dictionary<string, object> config) {
            // Output longer than the MaxJsonLength setting makes the serializer throw rather than
            // truncate.
            return new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 1024*1024 }.Serialize(config);
        }
    }

    /// <summary>
    /// Wraps a Windows job object. Once the owning handle is released, either by Dispose or by
    /// finalization at process exit, the job closes and every process attached to it is ended.
    /// </summary>
    sealed class EngineJob : SafeHandleZeroOrMinusOneIsInvalid {
        [StructLayout(LayoutKind.Sequential)]
        struct Basic { public long PerProcess; public long PerJob; public uint Flags; public UIntPtr Min; public UIntPtr Max; public uint Active; public UIntPtr Affinity; public uint Priority; public uint Scheduling; }
        [StructLayout(LayoutKind.Sequential)]
        struct Counters { public ulong ReadOps; public ulong WriteOps; public ulong OtherOps; public ulong ReadBytes; public ulong WriteBytes; public ulong OtherBytes; }
        /// <summary>
        /// Layout follows JOBOBJECT_EXTENDED_LIMIT_INFORMATION, and SetInformationJobObject is
        /// passed its size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct Extended { public Basic Basic; public Counters Io; public UIntPtr ProcessMemory; public UIntPtr JobMemory; public UIntPtr PeakProcess; public UIntPtr PeakJob; }
        [DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true)]static extern IntPtr CreateJobObject(IntPtr attributes,string name);
        [DllImport("kernel32.dll", SetLastError=true)]static extern bool SetInformationJobObject(IntPtr job,int kind,ref Extended info,uint length);
        [DllImport("kernel32.dll", SetLastError=true)]static extern bool AssignProcessToJobObject(IntPtr job,IntPtr process);
        [DllImport("kernel32.dll")]static extern bool CloseHandle(IntPtr handle);
        public EngineJob() : base(true) {
            SetHandle(CreateJobObject(IntPtr.Zero, null));
            if (IsInvalid) throw new Exception("Не удалось создать защищённый процесс VPN.");
            var info = new Extended(); info.Basic.Flags = 0x00002000; // KILL_ON_JOB_CLOSE
            // Information class 9 is the extended-limit class. On failure the handle is disposed
            // before throwing, so a half-configured job is not left open.
            if (!SetInformationJobObject(handle, 9, ref info, (uint)Marshal.SizeOf(typeof(Extended)))) { Dispose(); throw new Exception("Не удалось настроить завершение VPN вместе с приложением."); }
        }
        /// <summary>
        /// Until Attach runs, the engine process is not tied to the job and will outlive this
        /// application.
        /// </summary>
        public void Attach(System.Diagnostics.Process process) { if (!AssignProcessToJobObject(handle, process.Handle)) throw new Exception("Не удалось привязать процесс VPN к приложению."); }
        protected override bool ReleaseHandle() { return CloseHandle(handle); }
    }

    static class EmbeddedEngine {
        const string Resource = "DomainVPN.mihomo.gz";
        internal const string Hash = "926BFEA2CE48A247D6A7CE4CF641980E416202D5E40FE4EE5C949089ACE0E197";
        /// <summary>
        /// Builds that embed the compressed engine run it from an extracted copy. Other builds use
        /// the copy in the "engine" folder beside the application.
        /// </summary>
        internal static bool Included { get { using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(Resource)) return s != null; } }
        internal static string FileName { get { return Included ? Path.Combine(AwgEngine.RunFolder, "mihomo-v1.19.33.exe") : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "engine", "mihomo.exe"); } }
        internal static bool Matches(string file) {
            // Reparse points such as symlinks and junctions fail the check, so a hash is never
            // accepted through a link to another file.
            if (!File.Exists(file) || (File.GetAttributes(file) & FileAttributes.ReparsePoint)!=0) return false;
            // BitConverter yields uppercase hex with dashes; removing them matches the uppercase
            // form of Hash exactly.
            using (var stream = File.OpenRead(file)) using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "") == Hash;
        }
        internal static void Prepare() {
            // Without an embedded resource nothing is written; the shipped file must already match
            // the hash.
            if (!Included) { if (!Matches(FileName)) throw new IOException("Встроенный сетевой компонент отсутствует или повреждён."); return; }
            if (!AwgEngine.IsAdmin) throw new IOException("Для подготовки VPN нужны права администратора.");
            AwgEngine.SecureFolder(); Extract(FileName, delegate { return Assembly.GetExecutingAssembly().GetManifestResourceStream(Resource); });
        }
        internal static void ExportNotices(string directory) {
            Directory.CreateDirectory(directory);
            // FileMode.CreateNew throws if a notice already exists in the directory. A missing
            // resource throws partway through, leaving earlier files in place.
            foreach (string name in new[] { "LICENSE-mihomo.txt", "THIRD-PARTY.md", "mihomo-v1.19.33-source.tar.gz" })
                using (var source = Assembly.GetExecutingAssembly().GetManifestResourceStream("DomainVPN." + name)) {
                    if (source == null) throw new IOException("Ресурс лицензии отсутствует в этой сборке.");
                    using (var destination = new FileStream(Path.Combine(directory, name), FileMode.CreateNew, FileAccess.Write, FileShare.None)) source.CopyTo(destination);
                }
        }
        internal static void Extract(string destination, Func<Stream> source) {
            // An already matching destination is left untouched, so repeated calls only extract
            // once.
            if (Matches(destination)) return;
            if (File.Exists(destination) && (File.GetAttributes(destination) & FileAttributes.ReparsePoint)!=0) throw new IOException("Недопустимый путь сетевого компонента.");
            // A random staging name with CreateNew means the decompressed bytes never land in an
            // existing file.
            string staged = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try {
                using (Stream raw=source()) {
                    if (raw == null) throw new IOException("Ресурс сетевого компонента не найден.");
                    using (var gz = new GZipStream(raw, CompressionMode.Decompress)) using (var output = new FileStream(staged, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                        var buffer = new byte[65536]; long written = 0; int count;
                        while ((count = gz.Read(buffer, 0, buffer.Length)) > 0) {
                            // Decompression stops at 100 MiB, which bounds disk use if the
                            // compressed stream expands far beyond the expected size.
                            written += count; if (written > 100L * 1024 * 1024) throw new IOException("Повреждённый ресурс.");
                            output.Write(buffer, 0, count);
                        }
                        // Flushing to disk before hashing ensures the bytes verified are the bytes
                        // later moved into place.
                        output.Flush(true);
                    }
                }
                // Only a staged copy that matches the hash replaces the destination; otherwise the
                // old file stays and the stage is deleted.
                if (!Matches(staged)) throw new IOException("Проверка встроенного сетевого компонента не пройдена.");
                if (File.Exists(destination)) File.Replace(staged, destination, null); else File.Move(staged,destination);
            } finally { if (File.Exists(staged)) File.Delete(staged); }
        }
    }
}
