/*
 * Measures traffic on the network adapter named "DomainVPNSplit", with per-session counters and
 * lifetime byte totals kept in traffic.json. TrafficMonitor holds a lock and a one-second timer;
 * each tick reads the adapter's cumulative IPv4 statistics and passes them to TrafficAccumulator,
 * which turns them into deltas and rates. TrafficSnapshot is an immutable copy with
 * Russian-formatted output helpers. BeginTunnel starts sampling and EndTunnel stops it and saves.
 * Lifetime totals are also saved every 15 seconds while running.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Web.Script.Serialization;

namespace DomainVpn {
    /// <summary>
    /// Holds cumulative adapter counters. Id identifies the adapter instance, so a recreated
    /// adapter becomes a new baseline rather than a delta.
    /// </summary>
    public sealed class TrafficCounters {
        public string Id;
        public long Rx;
        public long Tx;
        public long RxPackets;
        public long TxPackets;
    }

    public sealed class TrafficSnapshot {
        public readonly long Rx, Tx, RxPackets, TxPackets, LifetimeRx, LifetimeTx;
        public readonly double Download, Upload;
        public readonly bool Started, Available;
        public TrafficSnapshot(long rx, long tx, long rp, long tp, long lr, long lt, double down, double up, bool started, bool available) {
            Rx=rx; Tx=tx; RxPackets=rp; TxPackets=tp; LifetimeRx=lr; LifetimeTx=lt; Download=down; Upload=up; Started=started; Available=available;
        }
        public long Total { get { return Rx + Tx; } }
        public long Lifetime { get { return LifetimeRx + LifetimeTx; } }
        /// <summary>
        /// Units step by 1000, and values above bytes get one decimal in ru-RU format. For example,
        /// 1536000 becomes 1536, then 1.536, printed as "1,5 МБ". Negative values show as 0, and
        /// anything past terabytes stays in ТБ.
        /// </summary>
        public static string Bytes(double value) {
            string[] suffix={"Б","КБ","МБ","ГБ","ТБ"}; int index=0; value=Math.Max(0,value);
            while(value>=1000 && index<suffix.Length-1) { value/=1000; index++; }
            return value.ToString(index==0 ? "0" : "0.0", System.Globalization.CultureInfo.GetCultureInfo("ru-RU")) + " " + suffix[index];
        }
        public static string Packets(long value) { return value.ToString("N0", System.Globalization.CultureInfo.GetCultureInfo("ru-RU")); }
    }

    public sealed class TrafficAccumulator {
        private TrafficCounters previous;
        private long time, rx, tx, rp, tp, lr, lt;
        private double down, up;
        private bool started, available;
        /// <summary>
        /// The lifetime totals start from the persisted values, with negatives clamped to 0.
        /// </summary>
        public TrafficAccumulator(long lifetimeRx, long lifetimeTx) { lr=Math.Max(0,lifetimeRx); lt=Math.Max(0,lifetimeTx); }
        public void ResetSession() { rx=tx=rp=tp=0; started=false; Pause(); previous=null; }
        /// <summary>
        /// Dropping the baseline means the first sample after a start only records counters, so
        /// bytes sent before the tunnel are not counted.
        /// </summary>
        public void BeginTunnel() { previous=null; started=true; Pause(); }
        public void Pause() { down=up=0; available=false; }
        public void Sample(TrafficCounters value, long now) {
            // An invalid reading zeroes the rates but keeps the old baseline. The next valid
            // reading from the same adapter then counts the whole gap.
            if(value==null || String.IsNullOrEmpty(value.Id) || value.Rx<0 || value.Tx<0 || value.RxPackets<0 || value.TxPackets<0) { Pause(); return; }
            // A sample whose time has not advanced is ignored, which prevents division by zero
            // below.
            if(previous!=null && now<=time) return;
            if(previous!=null && previous.Id==value.Id) {
                // A counter that drops adds 0 instead of a negative value. For example, Rx going
                // from 5000 at 1000 ms to 7000 at 3000 ms gives dr=2000, seconds=2 and down=1000
                // B/s.
                long dr=Math.Max(0,value.Rx-previous.Rx), dt=Math.Max(0,value.Tx-previous.Tx);
                rx+=dr; tx+=dt; rp+=Math.Max(0,value.RxPackets-previous.RxPackets); tp+=Math.Max(0,value.TxPackets-previous.TxPackets);
                lr+=dr; lt+=dt; double seconds=(now-time)/1000.0; down=dr/seconds; up=dt/seconds; available=true;
            } else Pause();
            // A copy of the reading is kept as the next baseline, together with its time.
            previous=new TrafficCounters { Id=value.Id, Rx=value.Rx, Tx=value.Tx, RxPackets=value.RxPackets, TxPackets=value.TxPackets }; time=now;
        }
        public TrafficSnapshot Snapshot() { return new TrafficSnapshot(rx,tx,rp,tp,lr,lt,down,up,started,available); }
    }

    public sealed class TrafficMonitor : IDisposable {
        /// <summary>
        /// The gate serializes timer ticks with the public calls, guarding meter, running, lastSave
        /// and timer.
        /// </summary>
        private readonly object gate=new object();
        private readonly Stopwatch clock=Stopwatch.StartNew();
        private System.Threading.Timer timer;
        private TrafficAccumulator meter=new TrafficAccumulator(0,0);
        private bool loaded, running;
        /// <summary>
        /// Times in milliseconds come from clock. Because lastSave starts at 0, the first save
        /// happens on a tick once 15 s have passed.
        /// </summary>
        private long lastSave;
        private static string FileName { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DomainVPN", "traffic.json"); } }
        public TrafficSnapshot Snapshot { get { lock(gate) return meter.Snapshot(); } }
        private void Load() {
            // loaded is set before reading, so a failed or oversized load is not retried, and
            // lifetime totals then start at zero.
            if(loaded) return; loaded=true;
            try {
                FileInfo file=new FileInfo(FileName);
                if(file.Exists && file.Length<4096) {
                    long[] value=new JavaScriptSerializer().Deserialize<long[]>(File.ReadAllText(FileName));
                    if(value!=null && value.Length==2) meter=new TrafficAccumulator(value[0],value[1]);
                }
            } catch(IOException) {} catch(UnauthorizedAccessException) {} catch(ArgumentException) {} catch(InvalidOperationException) {}
        }
        public void ResetSession() { lock(gate) { Load(); meter.ResetSession(); } }
        /// <summary>
        /// The immediate Sample sets the baseline. The timer is created once, fires every second
        /// and is reused across tunnels, while running decides whether ticks do anything.
        /// </summary>
        public void BeginTunnel() { lock(gate) { Load(); meter.BeginTunnel(); running=true; Sample(); if(timer==null) timer=new System.Threading.Timer(Tick,null,1000,1000); } }
        private static TrafficCounters Read() {
            // Returns null when no adapter with that exact name is Up, which makes Sample pause
            // the rates.
            NetworkInterface adapter=NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n=>n.Name=="DomainVPNSplit" && n.OperationalStatus==OperationalStatus.Up);
            if(adapter==null) return null;
            IPv4InterfaceStatistics stats=adapter.GetIPv4Statistics();
            return new TrafficCounters { Id=adapter.Id, Rx=stats.BytesReceived, Tx=stats.BytesSent,
                RxPackets=stats.UnicastPacketsReceived+stats.NonUnicastPacketsReceived,
                TxPackets=stats.UnicastPacketsSent+stats.NonUnicastPacketsSent };
        }
        private void Sample() { try { meter.Sample(Read(),clock.ElapsedMilliseconds); } catch(NetworkInformationException) { meter.Pause(); } catch(InvalidOperationException) { meter.Pause(); } }
        private void Tick(object ignored) { lock(gate) { if(!running) return; Sample(); if(clock.ElapsedMilliseconds-lastSave>=15000) Save(); } }
        private void Save() {
            try {
                TrafficSnapshot snapshot=meter.Snapshot();
                Directory.CreateDirectory(Path.GetDirectoryName(FileName));
                string temporary=FileName+".new";
                // Only the lifetime pair is stored, as a JSON array such as [123,456].
                File.WriteAllText(temporary,new JavaScriptSerializer().Serialize(new long[]{snapshot.LifetimeRx,snapshot.LifetimeTx}));
                if(File.Exists(FileName)) File.Replace(temporary,FileName,null); else File.Move(temporary,FileName);
                // lastSave changes only on success, so a failed save is retried on the next tick.
                lastSave=clock.ElapsedMilliseconds;
            } catch(IOException) {} catch(UnauthorizedAccessException) {}
        }
        /// <summary>
        /// The final Sample captures traffic since the last tick before the totals are saved. When
        /// the tunnel is not running, the call does nothing.
        /// </summary>
        public void EndTunnel() { lock(gate) { if(!running) return; Sample(); running=false; meter.Pause(); Save(); } }
        /// <summary>
        /// EndTunnel runs first so the last traffic is saved before the timer is released.
        /// </summary>
        public void Dispose() { EndTunnel(); lock(gate) if(timer!=null) { timer.Dispose(); timer=null; } }
    }
}
