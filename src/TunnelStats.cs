using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace OBSARIX.VPN
{
    // Counts sing-box connection log lines for the Statistics tab.
    //
    // Connections are keyed by sing-box's per-connection id ("[181155801 12m57s]"):
    //   opened      = a connection routed to an outbound, split into proxy and direct (block is ignored).
    //   established = the second "outbound connection to" line of a proxied connection; its handshake
    //                 time comes from the id's duration.
    //   errors      = ERROR lines, split into server failures (serverLookup/serverDial/reality)
    //                 and everything else (dns/closed/direct/other).
    public class TunnelStats
    {
        public record Category(string Key, bool IsServer);

        public static readonly Category ServerLookup = new("serverLookup", true); // DNS failed for the server itself
        public static readonly Category ServerDial = new("serverDial", true);     // own outbound/vless dial failed
        public static readonly Category Reality = new("reality", true);           // reality verification failed
        public static readonly Category Dns = new("dns", false);                  // any other dns failure
        public static readonly Category Closed = new("closed", false);            // closed-connection noise
        public static readonly Category Direct = new("direct", false);            // failed the DIRECT leg (the site itself)
        public static readonly Category Other = new("other", false);

        // sing-box tags each connection with its own id — "[181155801 12m57s]" — shared by every
        // line of that connection, so it's the unit all metrics key off.
        private static readonly Regex AnsiRegex = new(@"\x1b\[[0-9;]*m", RegexOptions.Compiled);
        private static readonly Regex IdRegex = new(@"\[(\d+) ([^\]]+)\]", RegexOptions.Compiled);
        private static readonly Regex OutboundRegex = new(@"outbound/[\w-]+\[([^\]]+)\]: outbound connection to ", RegexOptions.Compiled);

        private const int MaxTracked = 2000;
        private const int TopProcesses = 10;
        private const int MaxReasons = 50; // cap on distinct error reasons per period
        private const int TopReasons = 5; // only the top few reasons ride along each report
        private const string ProcessMarker = "found process path: "; // process lookup's message

        private readonly object _lock = new();
        private readonly HashSet<string> _pendingProxy = new(); // opened, waiting for the second "connection to"
        private readonly HashSet<string> _seenDirect = new();   // direct connections already counted
        private readonly Dictionary<string, string> _processById = new(); // connection id -> process name (split mode)
        private readonly Dictionary<string, int> _errors = new();
        private readonly Dictionary<string, int> _errorReasons = new();
        private readonly Dictionary<string, int> _errorProcesses = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, int> _directProcesses = new(StringComparer.OrdinalIgnoreCase);
        private int _proxyOpened, _proxyEstablished;
        private long _handshakeSumMs, _handshakeMaxMs;
        private int _directOpened;
        private DateTime _periodStartedAt = DateTime.UtcNow;

        // Whether split-tunnel runs; direct connections are attributed to processes only then.
        public bool SplitMode { get; set; }

        // The last failure, as "category: reason".
        public string LastError { get; private set; }

        public Category OnLine(string rawLine)
        {
            var line = AnsiRegex.Replace(rawLine, "");
            // All counters and sets are shared between this and Snapshot/Peek, so every read and
            // write happens under this lock.
            lock (_lock)
            {
                var idMatch = IdRegex.Match(line);
                var id = idMatch.Success ? idMatch.Groups[1].Value : null;

                // "found process path: <path>, user: <uid>" maps the connection id to its process.
                var markerIndex = line.IndexOf(ProcessMarker, StringComparison.Ordinal);
                // A process line only maps an id and returns null; it is never counted as a
                // connection or an error.
                if (id != null && markerIndex >= 0)
                {
                    // Strip the ", user: ..." suffix and keep only the file name.
                    var path = line[(markerIndex + ProcessMarker.Length)..];
                    var userIndex = path.IndexOf(", user:", StringComparison.Ordinal);
                    if (userIndex >= 0) path = path[..userIndex];
                    // Only the file name is kept, for example "C:\Apps\x.exe" becomes "x.exe". A
                    // later line for the same id replaces it.
                    _processById[id] = System.IO.Path.GetFileName(path.Trim());
                    Trim();
                    return null;
                }

                var outbound = OutboundRegex.Match(line);
                // ERROR lines that also match the outbound pattern are left for Classify, so a
                // failed dial is never counted as opened or established.
                if (id != null && outbound.Success && !line.Contains("ERROR"))
                {
                    var tag = outbound.Groups[1].Value;
                    if (tag == "direct")
                    {
                        // Each direct id is counted once per tracking window, however many
                        // outbound lines it logs.
                        if (_seenDirect.Add(id))
                        {
                            _directOpened++;
                            // Attribution works only if the process line for this id came earlier,
                            // and only while split mode is on.
                            if (SplitMode && _processById.TryGetValue(id, out var process))
                                Increment(_directProcesses, process);
                        }
                    }
                    else if (tag != "block")
                    {
                        // The first "connection to" of a proxied connection opens it, the second
                        // marks it established.
                        if (_pendingProxy.Remove(id))
                        {
                            _proxyEstablished++;
                            // Handshake time is the duration carried in the connection's id tag.
                            var handshakeMs = ParseDurationMs(idMatch.Groups[2].Value);
                            // Sum and max use only established connections, so the average in
                            // Build divides by _proxyEstablished.
                            _handshakeSumMs += handshakeMs;
                            if (handshakeMs > _handshakeMaxMs) _handshakeMaxMs = handshakeMs;
                        }
                        else
                        {
                            // Ids of proxied connections that never reach a second line stay here
                            // until Trim clears the whole set once it passes MaxTracked.
                            _pendingProxy.Add(id);
                            _proxyOpened++;
                        }
                    }
                    Trim();
                    return null;
                }

                var category = Classify(line);
                if (category == null) return null;

                Increment(_errors, category.Key);
                LastError = category.Key + ": " + ReasonOf(line);
                // Cap the distinct-reason count per period; reasons already seen keep counting.
                if (_errorReasons.Count < MaxReasons || _errorReasons.ContainsKey(LastError))
                    Increment(_errorReasons, LastError);

                // Attribute the error to the connection's process when one is known.
                if (id != null && _processById.TryGetValue(id, out var errorProcess))
                    Increment(_errorProcesses, errorProcess);
                return category;
            }
        }

        // final: the period closed with a tunnel Stop/Fail rather than a rotation.
        public Dictionary<string, object> Snapshot(bool final)
        {
            lock (_lock)
            {
                var now = DateTime.UtcNow;
                // Built before the reset in the same lock, so no line falls between the reported
                // totals and the zeroed counters.
                var snap = Build(final, now);
                _proxyOpened = 0;
                _proxyEstablished = 0;
                _handshakeSumMs = 0;
                _handshakeMaxMs = 0;
                _directOpened = 0;
                _errors.Clear();
                _errorReasons.Clear();
                _errorProcesses.Clear();
                _directProcesses.Clear();
                LastError = null;
                _periodStartedAt = now;
                return snap;
            }
        }

        // The running, not-yet-rotated period, without resetting it.
        public Dictionary<string, object> Peek()
        {
            lock (_lock)
                return Build(false, DateTime.UtcNow);
        }

        private Dictionary<string, object> Build(bool final, DateTime now)
        {
            var snap = new Dictionary<string, object>
            {
                ["final"] = final,
                ["capturedAt"] = new DateTimeOffset(now).ToUnixTimeMilliseconds(),
                ["periodSec"] = (long)(now - _periodStartedAt).TotalSeconds,
                ["proxyOpened"] = _proxyOpened,
                ["proxyEstablished"] = _proxyEstablished,
                ["handshakeAvgMs"] = _proxyEstablished > 0 ? _handshakeSumMs / _proxyEstablished : 0L,
                ["handshakeMaxMs"] = _handshakeMaxMs,
                ["directOpened"] = _directOpened,
                ["errors"] = new Dictionary<string, int>(_errors),
                ["errorReasons"] = Top(_errorReasons, TopReasons),
                ["errorProcesses"] = Top(_errorProcesses),
                ["directProcesses"] = Top(_directProcesses)
            };
            if (LastError != null)
                snap["lastError"] = LastError;
            return snap;
        }

        // Starts a new session with the given split mode.
        public void Reset(bool splitMode)
        {
            lock (_lock)
            {
                // Connection-tracking state lives across periods and is cleared only here;
                // Snapshot resets only the per-period counters.
                _pendingProxy.Clear();
                _seenDirect.Clear();
                _processById.Clear();
                SplitMode = splitMode;
            }
            // Runs outside the lock, which Snapshot takes again itself. The result is discarded;
            // only the reset of counters and period start matters.
            Snapshot(false); // drop counts accumulated while the process was down
        }

        public static Category Classify(string line)
        {
            // A reality verification failure counts whatever the line's log level.
            if (line.Contains("reality verification failed", StringComparison.OrdinalIgnoreCase))
                return Reality;

            if (!line.Contains("ERROR"))
                return null;

            // Failures on the direct outbound are the site itself, not the server.
            if (line.Contains("outbound/direct"))
                return Direct;

            // Check order matters: "lookup " must be checked before the dial checks.
            if (line.Contains("lookup "))
                return ServerLookup;

            if (line.Contains("dial tcp") || line.Contains("dial udp"))
                return ServerDial;

            // Noise: connections that were simply closed.
            if (line.Contains(" closed"))
                return Closed;

            if (line.Contains("dns: exchange failed"))
                return Dns;

            return Other;
        }

        // The failure reason is the final ": ..." clause of a sing-box ERROR line, at most 100 chars.
        public static string ReasonOf(string line)
        {
            var index = line.LastIndexOf(": ", StringComparison.Ordinal);
            // Without ": " the whole trimmed line is the reason. Truncation keeps the
            // distinct-reason keys bounded in length.
            var reason = (index >= 0 ? line[(index + 2)..] : line).Trim();
            return reason.Length <= 100 ? reason : reason[..100];
        }

        // Parses Go-style durations from the id tag ("1.46s", "230ms", "1m3.69s") into milliseconds;
        // sub-millisecond and unknown shapes give 0.
        public static long ParseDurationMs(string raw)
        {
            var text = raw.Trim();
            var c = System.Globalization.CultureInfo.InvariantCulture;
            try
            {
                // Truncates toward zero: "230.7ms" gives 230. Parse failures throw FormatException
                // and fall through to 0.
                if (text.EndsWith("ms")) return (long)double.Parse(text[..^2], c);
                if (text.EndsWith("µs") || text.EndsWith("us") || text.EndsWith("ns")) return 0;
                // Mixed "1m3.69s" form: 1 minute plus 3.69 seconds gives 63690 ms. Plain "ms" was
                // already handled above, so an 'm' here marks minutes.
                if (text.Contains('m') && text.EndsWith("s"))
                {
                    var minutes = double.Parse(text[..text.IndexOf('m')], c);
                    var rest = text[(text.IndexOf('m') + 1)..^1];
                    // A malformed seconds part counts as 0 instead of discarding the minutes, so
                    // "2mXs" still gives 120000.
                    var seconds = double.TryParse(rest, System.Globalization.NumberStyles.Float, c, out var s) ? s : 0;
                    return (long)((minutes * 60 + seconds) * 1000);
                }
                if (text.EndsWith("s")) return (long)(double.Parse(text[..^1], c) * 1000);
            }
            catch (FormatException) { /* unknown shape -> 0 */ }
            return 0;
        }

        /// <summary>
        /// Adds the key with 1 on first sight, otherwise increments the stored count.
        /// </summary>
        private static void Increment(Dictionary<string, int> dict, string key) =>
            dict[key] = dict.TryGetValue(key, out var n) ? n + 1 : 1;

        private static List<string> Top(Dictionary<string, int> dict, int count = TopProcesses) =>
            dict.OrderByDescending(kv => kv.Value).Take(count).Select(kv => $"{kv.Key}:{kv.Value}").ToList();

        // Bound the tracking sets so a long session with many connections can't grow them unbounded.
        private void Trim()
        {
            // Clearing wholesale, not evicting, means a connection opened just before the clear is
            // later counted as opened a second time instead of established.
            if (_pendingProxy.Count > MaxTracked) _pendingProxy.Clear();
            if (_seenDirect.Count > MaxTracked) _seenDirect.Clear();
            if (_processById.Count > MaxTracked) _processById.Clear();
        }
    }
}
