using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace OBSARIX.VPN.Tests
{
    public class SingBoxManagerTests
    {
        private readonly List<(string Status, string Label)> _events = new List<(string, string)>();

        private SingBoxManager Create()
        {
            var manager = new SingBoxManager();
            manager.StatusChanged += (status, label) =>
            {
                lock (_events) _events.Add((status, label));
            };
            return manager;
        }

        private (string Status, string Label) WaitForStatus(string status)
        {
            var deadline = DateTime.UtcNow.AddSeconds(15);
            while (true)
            {
                lock (_events)
                {
                    var found = _events.FirstOrDefault(e => e.Status == status);
                    if (found.Status != null) return found;
                }
                Assert.True(DateTime.UtcNow < deadline, "No status " + status + ": " + string.Join(", ", _events));
                Thread.Sleep(20);
            }
        }

        [Fact]
        public void CoreRunFeedsLogAndStatsThenStops()
        {
            var coreLog = Path.GetTempFileName();
            File.WriteAllLines(coreLog, new[]
            {
                "INFO[0001] [501 0ms] outbound/vless[proxy]: outbound connection to example.org:443",
                "INFO[0001] [501 240ms] outbound/vless[proxy]: outbound connection to example.org:443"
            });
            Environment.SetEnvironmentVariable("SING_BOX_STUB_LOG", coreLog);
            var manager = Create();
            try
            {
                manager.StartTunnel("{\"outbounds\":[]}", false);
                WaitForStatus("connected");
                var deadline = DateTime.UtcNow.AddSeconds(15);
                while ((int)manager.Stats.Peek()["proxyEstablished"] != 1)
                {
                    Assert.True(DateTime.UtcNow < deadline, "The core's lines were not counted");
                    Thread.Sleep(20);
                }
                Assert.True(manager.IsRunning);
                Assert.Equal(240L, manager.Stats.Peek()["handshakeMaxMs"]);
                Assert.Contains("[501 240ms]", Logger.GetRecentSingBoxLogs());

                manager.StopTunnel();
                Assert.Equal("disconnected", manager.CurrentStatus);
                Assert.False(manager.IsRunning);
                lock (_events)
                {
                    Assert.Equal(new[] { "connecting", "connected", "disconnected" }, _events.Select(e => e.Status));
                }
            }
            finally
            {
                manager.StopTunnel();
                Environment.SetEnvironmentVariable("SING_BOX_STUB_LOG", null);
                File.Delete(coreLog);
            }
        }

        [Fact]
        public void CoreThatFailsToStartReportsItsReason()
        {
            var manager = Create();
            manager.StartTunnel("{ not a config", false);
            var error = WaitForStatus("error");
            Assert.StartsWith("Ошибка: FATAL", error.Label);
            Assert.Contains("decode config", error.Label);
            Assert.False(manager.IsRunning);
        }
    }
}
