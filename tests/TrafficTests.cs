using System;
using Xunit;

namespace DomainVpn.Tests
{
    public class TrafficTests
    {
        [Fact]
        public void SpeedsAndTotalsFollowTheAdapter()
        {
            TrafficAccumulator meter = new TrafficAccumulator(1000, 2000);
            meter.BeginTunnel();
            meter.Sample(new TrafficCounters { Id = "a", Rx = 100, Tx = 50, RxPackets = 1, TxPackets = 1 }, 1000);
            meter.Sample(new TrafficCounters { Id = "a", Rx = 600, Tx = 250, RxPackets = 11, TxPackets = 4 }, 3000);
            TrafficSnapshot snapshot = meter.Snapshot();
            Assert.True(snapshot.Available);
            Assert.Equal(250, snapshot.Download); Assert.Equal(100, snapshot.Upload);
            Assert.Equal(700, snapshot.Total); Assert.Equal(13, snapshot.RxPackets + snapshot.TxPackets);
            Assert.Equal(3700, snapshot.Lifetime);

            meter.Sample(new TrafficCounters { Id = "b", Rx = 10, Tx = 10 }, 4000);
            snapshot = meter.Snapshot();
            Assert.False(snapshot.Available); Assert.Equal(0, snapshot.Download);
            Assert.Equal(700, snapshot.Total);
            meter.Sample(new TrafficCounters { Id = "b", Rx = 1010, Tx = 10 }, 5000);
            Assert.Equal(1000, meter.Snapshot().Download);
            Assert.Equal(1700, meter.Snapshot().Total);
        }

        [Fact]
        public void ThreeFailedProbesMeanNotRunning()
        {
            ProbeHealth probe = new ProbeHealth();
            DateTime now = new DateTime(2026, 1, 1);
            probe.Record(true, now);
            probe.Record(false, now); probe.Record(false, now);
            Assert.True(probe.Snapshot(true).Running);
            Assert.Equal(now, probe.Snapshot(true).VerifiedAt);
            probe.Record(false, now);
            Assert.False(probe.Snapshot(true).Running);
        }
    }
}
