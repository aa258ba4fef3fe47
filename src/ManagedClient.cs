/*
 * Keeps a VPN device account on disk encrypted for the current Windows user, talks to an HTTPS
 * control service with JSON requests, and turns the service's node assignment into a tunnel
 * profile. ManagedClient holds the Account and sends every call through an IControlTransport.
 * ControlTransport normalizes the origin, sends one request per call and maps HTTP status codes to
 * exceptions. Login must run before Fetch or Logout, because those calls send Account.Token.
 * BeginConnection makes the next Fetch first report a fresh connection id, which also clears the
 * remembered node.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Resources;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace DomainVpn
{
    /// <summary>
    /// Plain data that AccountStore serializes as JSON; Login fills Token, and Fetch reads
    /// Protocol, DeviceId and PrivateKey.
    /// </summary>
    public sealed class Account
    {
        public string Protocol { get; set; }
        public string Origin { get; set; }
        public string Username { get; set; }
        public string DeviceId { get; set; }
        public string PrivateKey { get; set; }
        public string PublicKey { get; set; }
        public string Token { get; set; }
    }
    public static class AccountStore
    {
        private static string FileName
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DomainVPN", "account.dpapi"); }
        }
        public static Account Load()
        {
            if (!File.Exists(FileName)) return null;
            // CurrentUser scope means only the same Windows user can decrypt the file; with no
            // file present, Load returns null instead of throwing.
            byte[] clear = System.Security.Cryptography.ProtectedData.Unprotect(File.ReadAllBytes(FileName), null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
            return new JavaScriptSerializer().Deserialize<Account>(Encoding.UTF8.GetString(clear));
        }
        public static void Save(Account account)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FileName));
            byte[] data = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(account));
            // The new content goes to a .tmp file first, so a failure while writing leaves the
            // previous account file intact.
            string temporary = FileName + ".tmp";
            File.WriteAllBytes(temporary, System.Security.Cryptography.ProtectedData.Protect(data, null, System.Security.Cryptography.DataProtectionScope.CurrentUser));
            // File.Replace needs an existing destination and File.Move fails if one exists, so the
            // branch picks whichever call fits.
            if (File.Exists(FileName)) File.Replace(temporary, FileName, null);
            else File.Move(temporary, FileName);
        }
        public static void Clear()
        {
            if (File.Exists(FileName)) File.Delete(FileName);
        }
    }

    public sealed class AccessRevokedException : Exception
    {
        public AccessRevokedException()
            : base("Доступ отозван или сессия недействительна. Войдите снова либо обратитесь к администратору.")
        {
        }
    }
    public sealed class ControlTransport : IControlTransport
    {
        public static string NormalizeOrigin(string value)
        {
            value = value.Trim();
            if (!value.Contains("://")) value = "https://" + value;
            Uri uri;
            if (!Uri.TryCreate(value, UriKind.Absolute, out uri) || uri.Scheme != "https" || uri.UserInfo != "" || uri.Query != "" || uri.Fragment != "" || uri.AbsolutePath != "/")
                throw new Exception("Укажите HTTPS-адрес сервиса без пути, например vpn.your-domain.ru.");
            string host = Profile.NormalizeHost(uri.DnsSafeHost);
            return "https://" + host + (uri.IsDefaultPort ? "" : ":" + uri.Port);
        }
        public async Task<Dictionary<string, object>> Send(string origin, string path, string token, Dictionary<string, object> body)
        {
            origin = NormalizeOrigin(origin);
            if (Profile.IsPlaceholder(new Uri(origin).Host)) throw new Exception("vpn.example.ru — пример. Нужен адрес установленного сервиса.");
            // This assignment is process-wide, not per client, and it runs again on every Send.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // Redirects are not followed and any system proxy is bypassed, so a 3xx reply reaches
            // the non-success branch and is reported as an error code.
            using (var handler = new HttpClientHandler { AllowAutoRedirect = false, UseProxy = false })
            using (var client = new HttpClient(handler))
            {
                client.Timeout = TimeSpan.FromSeconds(12);
                // Responses are capped at 256 KiB, which matches the serializer's MaxJsonLength
                // below.
                client.MaxResponseContentBufferSize = 262144;
                // A null body selects GET. An empty dictionary, as Logout passes, still sends POST
                // with "{}".
                using (var request = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post, origin + path))
                {
                    if (!string.IsNullOrEmpty(token)) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                    request.Headers.Add("X-DomainVPN-IP-Endpoint", "1");
                    var serializer = new JavaScriptSerializer();
                    serializer.MaxJsonLength = 262144;
                    if (body != null) request.Content = new StringContent(serializer.Serialize(body), Encoding.UTF8, "application/json");
                    HttpResponseMessage response;
                    // HttpClient reports its 12-second Timeout as TaskCanceledException, which is
                    // why that case gets the timeout message.
                    try { response = await client.SendAsync(request); }
                    catch (TaskCanceledException) { throw new Exception("Сервис управления не ответил за 12 секунд."); }
                    catch (HttpRequestException) { throw new Exception("Сервис управления недоступен. Проверьте сеть, DNS и сертификат HTTPS."); }
                    using (response)
                    {
                        // Both 401 and 403 become AccessRevokedException, so callers can tell a
                        // revoked session apart from the generic exceptions below.
                        if (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden) throw new AccessRevokedException();
                        if ((int)response.StatusCode == 429) throw new Exception("Слишком много попыток. Подождите минуту.");
                        if (response.StatusCode == HttpStatusCode.ServiceUnavailable) throw new Exception("В пуле пока нет доступного узла. Клиент повторит запрос.");
                        if (!response.IsSuccessStatusCode) throw new Exception("Сервис вернул ошибку " + (int)response.StatusCode + ".");
                        // The bare catch also covers JSON that is valid but not an object, since
                        // that cannot deserialize into a dictionary.
                        try { return serializer.Deserialize<Dictionary<string, object>>(await response.Content.ReadAsStringAsync()); }
                        catch { throw new Exception("Некорректный ответ сервиса управления."); }
                    }
                }
            }
        }
    }

    public sealed class ManagedClient
    {
        private readonly IControlTransport transport;
        /// <summary>
        /// Holds a 32-character dashless GUID between BeginConnection and the next Fetch; null
        /// means there is nothing to report.
        /// </summary>
        private string pendingConnection;
        public void BeginConnection() { pendingConnection = Guid.NewGuid().ToString("N"); }
        public Account Account { get; private set; }
        public string NodeId { get; private set; }
        public event Action<string> Assigned;
        public ManagedClient(Account account, IControlTransport api) { Account = account; transport = api; }
        /// <summary>
        /// Requires the key to be present and non-null, and converts numbers with the invariant
        /// culture. Values containing CR or LF are rejected because Fetch splices them into
        /// line-based profile text, where a newline would add extra lines.
        /// </summary>
        private static string Field(Dictionary<string, object> data, string key)
        {
            object value;
            if (!data.TryGetValue(key, out value) || value == null) throw new Exception("В ответе сервиса отсутствует " + key + ".");
            string text = Convert.ToString(value, CultureInfo.InvariantCulture);
            if (text.Contains("\r") || text.Contains("\n") || text.Length > 1024) throw new Exception("Недопустимое поле ответа сервиса.");
            return text;
        }
        public async Task Login(string password)
        {
            // A null Protocol is sent as "awg".
            var data = await transport.Send(Account.Origin, "/v1/login", null, new Dictionary<string, object> { {"username", Account.Username}, {"password", password}, {"device_id", Account.DeviceId}, {"public_key", Account.PublicKey}, {"protocol", Account.Protocol ?? "awg"} });
            string token = Field(data, "token");
            // The token must be 40 to 64 characters drawn from letters, digits, '_' and '-'; only
            // then does it replace the stored token.
            if (!Regex.IsMatch(token, "^[A-Za-z0-9_-]{40,64}$")) throw new Exception("Недопустимый токен сервиса.");
            Account.Token = token;
        }
        public async Task<Profile> Fetch(bool failed)
        {
            // If the connect call throws, pendingConnection stays set and the report is retried on
            // the next Fetch.
            if (pendingConnection != null)
            {
                await transport.Send(Account.Origin, "/v1/connect", Account.Token, new Dictionary<string, object> { { "connection_id", pendingConnection } });
                pendingConnection = null; NodeId = null;
            }
            // A failure is reported only for a node already assigned. Right after a connect report
            // NodeId is null, so no failure is sent.
            if (failed && !string.IsNullOrEmpty(NodeId)) await transport.Send(Account.Origin, "/v1/failure", Account.Token, new Dictionary<string, object> { {"node_id", NodeId} });
            var data = await transport.Send(Account.Origin, "/v1/config", Account.Token, null);
            // A "pending" state throws a message saying the connection will continue, leaving the
            // retry to the caller.
            if (Field(data, "state") == "pending") throw new Exception("Узел применяет настройки устройства. Подключение продолжится автоматически.");
            if (Field(data, "state") != "ready") throw new Exception("Неизвестное состояние назначения узла.");
            string node = Field(data, "node_id");
            if (!Regex.IsMatch(node, "^[a-z0-9-]{1,32}$")) throw new Exception("Некорректный идентификатор узла.");
            object protocol;
            // The dvpn1 branch is taken only when the service says so, and the account must also
            // be dvpn1 with a matching device_id.
            if (data.TryGetValue("protocol", out protocol) && Convert.ToString(protocol) == "dvpn1")
            {
                if (Account.Protocol != "dvpn1" || Field(data, "device_id") != Account.DeviceId) throw new Exception("Несовместимое назначение устройства.");
                // The port must parse as an int here, while the other branch copies it into the
                // text unchecked.
                int port; if (!int.TryParse(Field(data, "port"), out port)) throw new Exception("Некорректный порт узла.");
                var profile = Profile.Dvpn(Field(data, "host"), port, Account.DeviceId, Field(data, "tunnel_secret"));
                NodeId = node;
                if (Assigned != null) Assigned(node);
                return profile;
            }
            // A dvpn1 account that receives a non-dvpn1 assignment is rejected rather than given
            // an AWG profile.
            if (Account.Protocol == "dvpn1") throw new Exception("Обновите контроллер и добавьте узел DVPN/1.");
            // Builds INI-style text in a fixed order: Interface keys, the nine params values, then
            // the Peer section.
            StringBuilder text = new StringBuilder("[Interface]\nPrivateKey = " + Account.PrivateKey + "\n");
            text.AppendLine("Address = " + Field(data, "address"));
            text.AppendLine("DNS = " + Field(data, "dns"));
            text.AppendLine("MTU = " + Field(data, "mtu"));
            object parameters;
            if (!data.TryGetValue("params", out parameters) || !(parameters is Dictionary<string, object>)) throw new Exception("Отсутствуют параметры узла.");
            var p = (Dictionary<string, object>)parameters;
            // Every one of the nine keys must exist in params, or Field throws.
            foreach (string key in new[] { "Jc", "Jmin", "Jmax", "S1", "S2", "H1", "H2", "H3", "H4" }) text.AppendLine(key + " = " + Field(p, key));
            text.AppendLine("\n[Peer]");
            text.AppendLine("PublicKey = " + Field(data, "public_key"));
            if (Field(data, "allowed_ips").Replace(" ", "") != "0.0.0.0/0,::/0") throw new Exception("Сервис должен выдать полный VPN-маршрут.");
            text.AppendLine("AllowedIPs = 0.0.0.0/0, ::/0");
            text.AppendLine("Endpoint = " + Field(data, "host") + ":" + Field(data, "port"));
            var awg = Profile.Parse(text.ToString(), null);
            // NodeId and Assigned change only after the profile is built, so an error earlier in
            // Fetch leaves NodeId as it was.
            NodeId = node;
            if (Assigned != null) Assigned(node);
            return awg;
        }
        public async Task Logout()
        {
            // The empty dictionary makes Send issue a POST rather than a GET.
            await transport.Send(Account.Origin, "/v1/logout", Account.Token, new Dictionary<string, object>());
        }
    }
}
