/*
 * Validates VPN connection profiles and builds them in one of two forms: a colon-separated "dvpn1"
 * record, or an AmneziaWG .conf with exactly one Interface and one Peer section that Parse
 * rewrites into a canonical Text. ProfileStore encrypts that Text for the current Windows user and
 * writes it atomically. Load decrypts it and sends it back through Dvpn or Parse, so a stored
 * profile is checked again on every load. SystemResolver turns the profile host into a sorted list
 * of public IPv4 addresses, with an 8-second limit. ProbeHealth counts consecutive probe failures
 * and reports the tunnel as down after three.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace DomainVpn {
    public sealed class Profile {
        public string Protocol="awg";
        public string DeviceId, TunnelSecret;
        public string Host, PublicKey, Text;
        public int Port;
        /// <summary>
        /// An IP literal is accepted only if IsPublic passes, which rules out IPv6 because it needs
        /// 4 bytes; any other host must pass NormalizeHost. Neither form can contain ':', so Load's
        /// Split(':') on Text such as "dvpn1:vpn.host.ru:443:&lt;32 hex&gt;:&lt;64 hex&gt;" yields
        /// exactly five fields. The device id also serves as PublicKey.
        /// </summary>
        public static Profile Dvpn(string host,int port,string device,string secret) {
            IPAddress ip;
            if(IPAddress.TryParse(host,out ip)) { if(!SystemResolver.IsPublic(ip)) throw new Exception("Нужен публичный IPv4 узла."); host=ip.ToString(); } else host=NormalizeHost(host);
            if(port<1||port>65535 || !Regex.IsMatch(device??"","^[a-f0-9]{32}$") || !Regex.IsMatch(secret??"","^[a-f0-9]{64}$")) throw new Exception("Некорректный профиль DVPN/1.");
            return new Profile { Protocol="dvpn1", Host=host, Port=port, DeviceId=device, TunnelSecret=secret, PublicKey=device, Text="dvpn1:"+host+":"+port+":"+device+":"+secret };
        }
        public static string NormalizeHost(string host) {
            host=new IdnMapping().GetAscii(host.Trim().TrimEnd('.')).ToLowerInvariant();
            IPAddress ip;
            if(!IPAddress.TryParse(host,out ip) && host.Length<=253 && host.Contains(".") && !host.Split('.').Any(x=>!Regex.IsMatch(x,"^[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?$"))) return host;
            throw new Exception("Укажите доменное имя без https://, порта и пути.");
        }
        /// <summary>
        /// The exact matches compare case-sensitively, so they only catch hosts that are already
        /// normalized to lowercase.
        /// </summary>
        public static bool IsPlaceholder(string host) { return host=="vpn.example.ru" || host=="example.com" || host.EndsWith(".example.com") || host.EndsWith(".invalid"); }
        /// <summary>
        /// A malformed Base64 string returns false instead of throwing; a key is valid only if it
        /// decodes to exactly 32 bytes.
        /// </summary>
        private static bool KeyValid(string value) { try { return Convert.FromBase64String(value).Length==32; } catch { return false; } }
        private static void Cidr(string value) {
            foreach(string item in value.Split(',')) { string[] p=item.Trim().Split('/'); IPAddress ip; int bits; if(p.Length!=2 || !IPAddress.TryParse(p[0],out ip) || !int.TryParse(p[1],out bits) || bits<0 || bits>(ip.AddressFamily==System.Net.Sockets.AddressFamily.InterNetwork?32:128)) throw new Exception("Некорректная сеть или адрес в профиле."); }
        }
        public static Profile Parse(string text,string hostOverride) {
            if(text.Length>32_768) throw new Exception("Слишком большой профиль.");
            Dictionary<string,string> itf=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase), peer=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase), cur=null;
            int sections=0, peers=0;
            foreach(string raw in text.Split('\n')) {
                // Everything after the first '#' is dropped, so values cannot contain '#'. Trim
                // also removes the '\r' left by CRLF input.
                string line=raw.Split('#')[0].Trim();
                if(line.Length==0) continue;
                if(line.Equals("[Interface]",StringComparison.OrdinalIgnoreCase)) { cur=itf; sections++; continue; }
                if(line.Equals("[Peer]",StringComparison.OrdinalIgnoreCase)) { cur=peer; peers++; continue; }
                int eq=line.IndexOf('=');
                // A key/value line before any section header, or a line beginning with '=', is
                // rejected.
                if(cur==null || eq<1) throw new Exception("Ожидается профиль AmneziaWG в формате .conf.");
                string key=line.Substring(0,eq).Trim(), value=line.Substring(eq+1).Trim(); string allowed=cur==itf?"PrivateKey Address DNS MTU ListenPort Jc Jmin Jmax S1 S2 H1 H2 H3 H4":"PublicKey PresharedKey AllowedIPs Endpoint PersistentKeepalive";
                if(!allowed.Split(' ').Contains(key,StringComparer.OrdinalIgnoreCase)) throw new Exception("Неподдерживаемый параметр: "+key+". Эта версия принимает профили AWG 1.x без скриптов.");
                // Both dictionaries ignore case, so "privatekey" after "PrivateKey" counts as a
                // duplicate.
                if(cur.ContainsKey(key) || value.Length==0 || value.Any(char.IsControl)) throw new Exception("Повтор или некорректное значение параметра: "+key);
                cur[key]=value;
            }
            // Headers are counted rather than keys, so a second, empty [Peer] is still rejected.
            if(sections!=1 || peers!=1) throw new Exception("Нужен один Interface и один Peer.");
            foreach(string required in new[]{"PrivateKey","Address"}) if(!itf.ContainsKey(required)) throw new Exception("В профиле отсутствует "+required);
            foreach(string required in new[]{"PublicKey","AllowedIPs","Endpoint"}) if(!peer.ContainsKey(required)) throw new Exception("В профиле отсутствует "+required);
            if(!KeyValid(itf["PrivateKey"]) || !KeyValid(peer["PublicKey"]) || (peer.ContainsKey("PresharedKey") && !KeyValid(peer["PresharedKey"]))) throw new Exception("Некорректный ключ в профиле.");
            Cidr(itf["Address"]); Cidr(peer["AllowedIPs"]);
            if(itf.ContainsKey("DNS")) foreach(string ip in itf["DNS"].Split(',')) { IPAddress parsed; if(!IPAddress.TryParse(ip.Trim(),out parsed)) throw new Exception("DNS профиля должен содержать IP-адреса."); }
            // The remaining interface keys (MTU, ListenPort, Jc … H4) must parse as uint; "H1 =
            // -1" or "MTU = 1420.5" fails.
            foreach(KeyValuePair<string,string> item in itf.Where(x=>!new[]{"PrivateKey","Address","DNS"}.Contains(x.Key,StringComparer.OrdinalIgnoreCase))) { uint value; if(!uint.TryParse(item.Value,out value)) throw new Exception("Некорректный параметр: "+item.Key); }
            // Group 1 is either a bracketed IPv6 address or a host without colons or whitespace.
            // NormalizeHost later rejects IP literals and brackets, so the endpoint host must be a
            // domain unless hostOverride supplies one.
            Match m=Regex.Match(peer["Endpoint"],"^(\\[[0-9a-fA-F:]+\\]|[^\\s:]+):(\\d{1,5})$");
            int port; if(!m.Success || !int.TryParse(m.Groups[2].Value,out port) || port<1 || port>65535) throw new Exception("Некорректный Endpoint.");
            Profile p=new Profile { Host=NormalizeHost(string.IsNullOrWhiteSpace(hostOverride)?m.Groups[1].Value:hostOverride), Port=port, PublicKey=peer["PublicKey"] };
            // Endpoint is rewritten with the normalized host, and any PersistentKeepalive value is
            // replaced by 25.
            peer["Endpoint"]=p.Host+":"+port; peer["PersistentKeepalive"]="25";
            StringBuilder canonical=new StringBuilder("[Interface]\r\n");
            foreach(KeyValuePair<string,string> item in itf) canonical.AppendLine(item.Key+" = "+item.Value);
            canonical.AppendLine().AppendLine("[Peer]"); foreach(KeyValuePair<string,string> item in peer) canonical.AppendLine(item.Key+" = "+item.Value);
            p.Text=canonical.ToString();
            return p;
        }
        public string ForAddress(string address) {
            IPAddress ip;
            if(!IPAddress.TryParse(address,out ip) || ip.AddressFamily!=System.Net.Sockets.AddressFamily.InterNetwork) throw new Exception("Нужен IPv4 сервера.");
            return Regex.Replace(Text,"(?im)^Endpoint\\s*=.*$","Endpoint = "+address+":"+Port);
        }
    }
    public static class ProfileStore {
        private static string PathName { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"DomainVPN","profile.dpapi"); } }
        public static void Save(Profile p) {
            Directory.CreateDirectory(Path.GetDirectoryName(PathName));
            // Protect uses CurrentUser scope and no extra entropy, so only the same Windows user
            // can decrypt the file.
            byte[] data=ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(p.Text),null,DataProtectionScope.CurrentUser);
            // The data is written to a .tmp file and then swapped in with Replace or Move, so a
            // failed write leaves the previous profile intact.
            string tmp=PathName+".tmp"; File.WriteAllBytes(tmp,data); if(File.Exists(PathName)) File.Replace(tmp,PathName,null); else File.Move(tmp,PathName);
        }
        /// <summary>
        /// Returns null when no file exists. An existing file that no longer passes Dvpn or Parse
        /// validation throws.
        /// </summary>
        public static Profile Load() {
            if(!File.Exists(PathName)) return null;
            string text=System.Text.Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(PathName),null,DataProtectionScope.CurrentUser));
            if(text.StartsWith("dvpn1:")) { string[] f=text.Split(':'); return Profile.Dvpn(f[1],int.Parse(f[2]),f[3],f[4]); }
            return Profile.Parse(text,null);
        }
    }
    public sealed class SystemResolver : IResolver {
        public async System.Threading.Tasks.Task<string[]> Resolve(string host) {
            if(Profile.IsPlaceholder(host)) throw new Exception("vpn.example.ru — образец. Для подключения нужен ваш настоящий домен.");
            var lookup=System.Net.Dns.GetHostAddressesAsync(host);
            // The lookup is raced against an 8-second delay. The lookup itself is not cancelled
            // and may still finish later.
            System.Threading.Tasks.Task done=await System.Threading.Tasks.Task.WhenAny(lookup, System.Threading.Tasks.Task.Delay(8000));
            // ObserveFailure reads the Exception of a lookup that is abandoned but later fails, so
            // that the failure is observed.
            if(done!=lookup) { ObserveFailure(lookup); throw new Exception("DNS не ответил за 8 секунд."); }
            IPAddress[] values=await lookup;
            string[] result=values.Where(x=>x.AddressFamily==System.Net.Sockets.AddressFamily.InterNetwork && IsPublic(x)).Select(x=>x.ToString()).Distinct().OrderBy(x=>x).ToArray();
            if(result.Length==0) throw new Exception("У домена нет публичной A-записи (IPv4).");
            return result;
        }
        private static void ObserveFailure(System.Threading.Tasks.Task task) { task.ContinueWith(t => { var ignored=t.Exception; }, System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted); }
        public static bool IsPublic(IPAddress ip) {
            byte[] b=ip.GetAddressBytes(); if(b.Length!=4) return false;
            if(b[0]==0||b[0]==10||b[0]==127||b[0]>=224) return false;
            if(b[0]==169&&b[1]==254||b[0]==172&&b[1]>=16&&b[1]<=31||b[0]==192&&b[1]==168||b[0]==100&&b[1]>=64&&b[1]<=127||b[0]==198&&(b[1]==18||b[1]==19)) return false;
            return true;
        }
    }
    public sealed class TunnelHealth { public bool Running; public DateTime? Handshake, VerifiedAt; }
    public sealed class ProbeHealth {
        private DateTime? verified; private int failures;
        public void Reset() { verified=null; failures=0; }
        /// <summary>
        /// Any success clears the failure count, so failures counts consecutive failed probes only.
        /// </summary>
        public void Record(bool success,DateTime now) { if(success) { verified=now; failures=0; } else failures++; }
        /// <summary>
        /// Running turns false on the third consecutive failure even while the process runs.
        /// VerifiedAt keeps the last success time, and Handshake is never set here.
        /// </summary>
        public TunnelHealth Snapshot(bool processRunning) { return new TunnelHealth { Running=processRunning && failures<3, VerifiedAt=verified }; }
    }
}
