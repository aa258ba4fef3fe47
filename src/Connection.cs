using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace DomainVpn
{
    public sealed class Connection
    {
        private readonly IResolver resolver; private readonly IEngine engine; private readonly Func<DateTime> now; private readonly SemaphoreSlim gate = new SemaphoreSlim(1,1);
        private Profile profile; private DateTime started, lastDns, lastControl, nextRetry; private int failures; private bool desired;
        public event Action<string> Changed, Log;
        public Func<bool, Task<Profile>> ProfileSource;
        public string Address { get; private set; } public string Status { get; private set; } = "Не подключено"; public bool Desired { get { return desired; } } public bool CleanupRequired { get; private set; }
        public Connection(IResolver r, IEngine e, Func<DateTime> clock) { resolver=r; engine=e; now=clock; }
        void State(string s) { Status=s; if (Changed!=null) Changed(s); } void Note(string s) { if (Log!=null) Log(s); }
        void Retry(Exception e) { failures++; nextRetry=now().AddSeconds(Math.Min(120, 15*Math.Pow(2, Math.Min(3,failures-1)))); State("Ожидание повторной попытки"); Note(e.Message+" Повтор через "+(nextRetry-now()).TotalSeconds+" с."); }
        private async Task StartAddress(string ip) { CleanupRequired = true; await engine.Start(profile,ip); Address=ip; started=now(); lastDns=now(); State("Ожидание ответа сервера"); Note("Туннель запущен: "+ip+". Проверяем связь через VPN."); }
        public async Task Connect(Profile p)
        {
            await gate.WaitAsync();
            try {
                if (p!=null && Profile.IsPlaceholder(p.Host)) throw new Exception("vpn.example.ru — тестовое имя. Укажите ваш домен перед подключением.");
                profile=p; desired=true; failures=0; nextRetry=DateTime.MinValue;
                bool revoked=false;
                try {
                    State("Проверка DNS"); CleanupRequired=true; await engine.Stop(); CleanupRequired=false;
                    if (ProfileSource!=null) profile=await ProfileSource(false);
                    if (profile==null) throw new Exception("Профиль подключения не получен.");
                    lastControl=now();
                    var ips=await resolver.Resolve(profile.Host); await StartAddress(ips[0]);
                } catch (AccessRevokedException) {
                    revoked=true;
                } catch (Exception ex) { Retry(ex); }
                if (revoked) await Revoke();
            } finally { gate.Release(); }
        }
        public async Task Disconnect() { await gate.WaitAsync(); try { desired=false; State("Отключение"); try { await engine.Stop(); CleanupRequired=false; Address=null; State("Не подключено"); } catch { State("Не удалось остановить туннель"); throw; } } finally { gate.Release(); } }
        private async Task Revoke()
        {
            desired=false; State("Доступ отозван"); await engine.Stop(); CleanupRequired=false; Address=null; Note("Сервис отозвал доступ. Подключение остановлено.");
        }
        private async Task Recover(string[] known, bool failed=false)
        {
            State("Восстановление подключения"); await engine.Stop(); CleanupRequired=false;
            if (ProfileSource!=null) { profile=await ProfileSource(failed); known=null; lastControl=now(); }
            var ips=known ?? await resolver.Resolve(profile.Host); var other=ips.FirstOrDefault(x=>x!=Address) ?? ips[0]; await StartAddress(other);
        }
        public async Task Tick()
        {
            if (!await gate.WaitAsync(0)) return;
            try {
                if (!desired || now()<nextRetry) return;
                bool revoked=false;
                try {
                    if (Status=="Ожидание повторной попытки") { await Recover(null); return; }
                    var h=await engine.Health(profile.PublicKey); var t=h.Handshake ?? h.VerifiedAt ?? started;
                    if (!h.Running || (now()-t).TotalSeconds>180){ Note("Сервер не отвечает. Запрашиваем подключение заново."); await Recover(null,true); return; }
                    if (h.Handshake.HasValue || h.VerifiedAt.HasValue){ failures=0; State("Подключено"); }
                    if (ProfileSource!=null && (now()-lastControl).TotalSeconds>=30)
                    {
                        lastControl=now();
                        Profile latest;
                        try {
                            latest=await ProfileSource(false);
                        } catch (AccessRevokedException) { throw; } catch (Exception ex) { Note("Управление: "+ex.Message); return; }
                        if (latest.Text!=profile.Text) {
                            Note("Сервис назначил новые параметры подключения."); await engine.Stop(); CleanupRequired=false;
                            profile=latest;
                            var latestIps=await resolver.Resolve(profile.Host); await StartAddress(latestIps[0]);
                            return;
                        }
                    }
                    if ((now()-lastDns).TotalSeconds>=60)
                    {
                        lastDns=now();
                        string[] ips;
                        try { ips=await resolver.Resolve(profile.Host); }
                        catch(Exception ex){ Note("DNS: "+ex.Message+" Сохраняем действующий туннель."); return; }
                        if (!ips.Contains(Address)) { Note("DNS указывает на новый сервер."); await Recover(ips); }
                    }
                } catch (AccessRevokedException) {
                    revoked=true;
                } catch (Exception e){ Retry(e); }
                if (revoked) await Revoke();
            } finally { gate.Release(); }
        }
    }
}
