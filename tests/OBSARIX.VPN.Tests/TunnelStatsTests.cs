/*
 * Unit tests for TunnelStats, which is fed tunnel log lines one at a time through OnLine after a
 * Reset. It counts proxy, direct and blocked connections, sorts error lines into shared category
 * objects, and in split mode ties direct and failing connections to the process named in an
 * earlier line. Peek reads the counters without clearing them, while Snapshot(true) marks the
 * result final and starts a fresh count.
 */
using System.Collections.Generic;
using Xunit;

namespace OBSARIX.VPN.Tests
{
    public class TunnelStatsTests
    {
        private const string ProcessLine = "INFO[0001] [10 0ms] router: found process path: C:/Apps/browser.exe, user: 1000";
        private const string DirectLine = "INFO[0001] [10 0ms] outbound/direct[direct]: outbound connection to site.example:443";

        [Fact]
        public void CountsConnectionsAndAttributesProcessesInSplitMode()
        {
            var stats = new TunnelStats();
            stats.Reset(true);
            // One proxy connection id appears twice, once with a colour-coded prefix, so the
            // parser has to strip ANSI escapes to match both lines.
            foreach (var line in new[]
            {
                ProcessLine, DirectLine, DirectLine,
                "INFO[0001] [20 0ms] outbound/vless[proxy]: outbound connection to app.example:443",
                "\x1b[36mINFO\x1b[0m[0002] [20 1.5s] outbound/vless[proxy]: outbound connection to app.example:443",
                "INFO[0001] [21 0ms] outbound/block[block]: outbound connection to ads.example:443",
                "ERROR[0003] [30 2s] outbound/vless[proxy]: outbound connection to app.example:443: dial tcp server.example:443: i/o timeout",
                "ERROR[0004] [10 3s] outbound/direct[direct]: connection upload: read: connection reset"
            })
            {
                stats.OnLine(line);
            }

            var peek = stats.Peek();
            // Both id-20 lines yield one opened and one established connection, and the failing
            // id-30 line counts only as an error.
            Assert.Equal(1, peek["proxyOpened"]);
            Assert.Equal(1, peek["proxyEstablished"]);
            // The average comes from the single established handshake, 1.5s read as 1500 ms.
            Assert.Equal(1500L, peek["handshakeAvgMs"]);
            // The repeated DirectLine counts once here.
            Assert.Equal(1, peek["directOpened"]);
            Assert.Equal(new Dictionary<string, int> { ["serverDial"] = 1, ["direct"] = 1 }, peek["errors"]);
            Assert.Equal(new List<string> { "browser.exe:1" }, peek["directProcesses"]);
            // The direct reset error carries id 10, which ProcessLine tied to browser.exe.
            Assert.Equal(new List<string> { "browser.exe:1" }, peek["errorProcesses"]);
            // The last error is reported as its category and then its trailing reason.
            Assert.Equal("direct: connection reset", peek["lastError"]);

            var closed = stats.Snapshot(true);
            Assert.Equal(true, closed["final"]);
            Assert.Equal(1, closed["proxyOpened"]);
            var next = stats.Peek();
            Assert.Equal(0, next["proxyOpened"]);
            Assert.False(next.ContainsKey("lastError"));

            // Without split mode direct connections are counted but not put to their process.
            stats.Reset(false);
            stats.OnLine(ProcessLine);
            stats.OnLine(DirectLine);
            Assert.Equal(1, stats.Peek()["directOpened"]);
            Assert.Empty((List<string>)stats.Peek()["directProcesses"]);
        }

        [Fact]
        public void ClassifySortsErrorLinesInItsOrder()
        {
            // A line without an error yields null.
            Assert.Null(TunnelStats.Classify("INFO[0001] outbound/vless[proxy]: outbound connection to a.example:443"));
            Assert.Same(TunnelStats.Reality, TunnelStats.Classify("WARN[0001] REALITY verification failed"));
            Assert.Same(TunnelStats.Direct, TunnelStats.Classify("ERROR outbound/direct[direct]: dial tcp a.example:443: refused"));
            Assert.Same(TunnelStats.ServerLookup, TunnelStats.Classify("ERROR outbound/vless[proxy]: dial tcp: lookup server.example: no such host"));
            Assert.Same(TunnelStats.ServerDial, TunnelStats.Classify("ERROR outbound/vless[proxy]: dial udp server.example:443: timeout"));
            // A closed-connection error is sorted into Closed.
            Assert.Same(TunnelStats.Closed, TunnelStats.Classify("ERROR inbound/tun: connection closed"));
            Assert.Same(TunnelStats.Dns, TunnelStats.Classify("ERROR dns: exchange failed for a.example: timeout"));
            Assert.Same(TunnelStats.Other, TunnelStats.Classify("ERROR router: something else"));
        }

        [Fact]
        public void ReasonsAndDurationsAreReadFromTheLine()
        {
            Assert.Equal("i/o timeout", TunnelStats.ReasonOf("ERROR a: b: i/o timeout "));
            Assert.Equal("no clause here", TunnelStats.ReasonOf("  no clause here  "));
            // The reason is cut to 100 characters.
            Assert.Equal(100, TunnelStats.ReasonOf("ERROR: " + new string('x', 150)).Length);

            // Fractional milliseconds are truncated, so 230.7ms gives 230.
            Assert.Equal(230, TunnelStats.ParseDurationMs("230.7ms"));
            Assert.Equal(1460, TunnelStats.ParseDurationMs("1.46s"));
            // Minutes and seconds add up: 60000 + 3690 = 63690.
            Assert.Equal(63690, TunnelStats.ParseDurationMs("1m3.69s"));
            // An unreadable seconds part is dropped, leaving 2 × 60000.
            Assert.Equal(120000, TunnelStats.ParseDurationMs("2mXs"));
            // Microsecond values and unparseable text both give 0.
            Assert.Equal(0, TunnelStats.ParseDurationMs("850µs"));
            Assert.Equal(0, TunnelStats.ParseDurationMs("soon"));
        }
    }
}
