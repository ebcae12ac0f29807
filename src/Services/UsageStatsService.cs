using System.Globalization;

namespace SpeakerBoxDesigner.Services;

// Records one row per activity event and summarises the distinct sessions
// found in the log: per client IP, in total, and bucketed over time. Also
// tracks which live circuits are currently connected.
//
// Collection is suppressed in desktop mode.
//
// Log format: "<UTC ISO-8601>\t<session-id>\t<ip>"
public class UsageStatsService
{
    private readonly string _logPath;
    private readonly bool   _collects;
    private readonly object _lock = new();
    private readonly object _circuitLock = new();
    private readonly Dictionary<string, bool> _circuitConnected = new();

    public UsageStatsService(Microsoft.Extensions.Configuration.IConfiguration configuration, DesktopMode? desktop = null)
    {
        // Collection is off only when a DesktopMode is supplied with Enabled set. A missing
        // DesktopMode means collecting.
        _collects = desktop is not { Enabled: true };
        var path  = configuration["UsageStatsPath"];
        var dir   = string.IsNullOrWhiteSpace(path)
            ? Path.Combine(AppContext.BaseDirectory, "UsageStats")
            : path;
        // The path is set even when not collecting, so the read methods still report on any
        // existing log.
        _logPath  = Path.Combine(dir, "activity.log");
        if (!_collects) return;
        // A failure here is swallowed. Later appends then fail inside LogActivity's catch and are
        // dropped.
        try { Directory.CreateDirectory(dir); } catch { /* best-effort */ }
    }

    // ── Write ─────────────────────────────────────────────────────────────

    public void LogActivity(string sessionId, string ip)
    {
        if (!_collects) return;
        try
        {
            // Serialises appends made through this instance so concurrent requests don't
            // interleave partial lines.
            lock (_lock)
            {
                // field layout: timestamp, sessionId, ip
                ReadOnlySpan<string> fields =
                [
                    DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture),
                    Sanitize(sessionId),
                    Sanitize(ip)
                ];
                const char sep = '\t';
                var line = string.Join(sep, fields);
                File.AppendAllText(_logPath, line + "\n");
            }
        }
        catch { /* never let stats logging crash a request */ }
    }

    /// <summary>
    /// Tabs and line breaks would split a record into extra fields or lines. A null value becomes
    /// empty, and readers skip a row with an empty session id.
    /// </summary>
    private static string Sanitize(string? s) =>
        s is null ? "" : s.Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ');

    // ── Read ──────────────────────────────────────────────────────────────

    /// <summary>
    /// Returns one <see cref="IpSummary"/> entry per distinct client IP, ordered
    /// from most to fewest sessions. Each row reports how many distinct sessions
    /// were observed from that IP, the total time those sessions occupied (each
    /// session counted once, from its earliest event to its latest), and when the
    /// IP was last seen. Country is always <see langword="null"/>.
    /// </summary>
    public List<IpSummary> GetSessionsPerIp()
    {
        // One visitor = one session, so count distinct sessions per IP rather
        // than page-view rows – otherwise one busy visitor looks like many.
        var sessions = ReadSessions();
        var byIp     = new Dictionary<string, IpSummary>();
        foreach (var session in sessions.Values)
        {
            // Sessions with no recorded IP are grouped under one "(unknown)" row.
            var ip      = string.IsNullOrEmpty(session.Ip) ? "(unknown)" : session.Ip;
            if (!byIp.TryGetValue(ip, out var summary))
            {
                summary = new IpSummary { Ip = ip };
                byIp[ip] = summary;
            }
            summary.SessionCount++;
            // Counts each session's span from first to last event, so a single-event session adds
            // zero.
            summary.TotalDuration += session.LastSeenUtc - session.FirstSeenUtc;
            if (session.LastSeenUtc > summary.LastSeenUtc)
                summary.LastSeenUtc = session.LastSeenUtc;
        }
        return [.. byIp.Values.OrderByDescending(s => s.SessionCount)];
    }

    /// <summary>
    /// Returns the number of distinct sessions recorded in the log file.
    /// </summary>
    public int GetTotalSessionCount() => ReadSessions().Count;

    /// <summary>
    /// Buckets all recorded sessions by time period using the specified timezone
    /// and bucket size. See <see cref="BucketSessions"/> for the bucketing logic.
    /// </summary>
    public List<SessionBucket> GetSessionsOverTime(TimeZoneInfo zone, BucketSize size) =>
        BucketSessions(ReadSessions().Values.Select(s => (At: s.FirstSeenUtc, s.Ip)), zone, size);

    /// <summary>
    /// Buckets the supplied rows by time period in the supplied timezone.
    /// Each bucket's <see cref="SessionBucket.Sessions"/> counts the rows whose
    /// local date falls within the bucket, and
    /// <see cref="SessionBucket.Visitors"/> counts distinct IP addresses
    /// seen in that bucket. Gaps between the first and last observed bucket
    /// are filled with zero-count buckets so the returned list is a complete
    /// time series.
    ///
    /// <para>Pure function: takes its inputs as arguments so it can be used
    /// without reading the log file.</para>
    /// </summary>
    /// <param name="sessions">Rows to aggregate. Each row stands for one session
    /// that started at a specific <c>At</c> instant (UTC) and came from a given
    /// <c>ip</c>.</param>
    /// <param name="zone">The timezone in which to interpret <c>At</c> when
    /// computing each row's bucket.</param>
    /// <param name="size">Bucket granularity.</param>
    /// <returns>
    /// One <see cref="SessionBucket"/> per bucket between the earliest and
    /// latest observed bucket, inclusive. Returns an empty list when the
    /// input sequence is empty.
    /// </returns>
    public static List<SessionBucket> BucketSessions(
        IEnumerable<(DateTime At, string ip)> sessions,
        TimeZoneInfo zone,
        BucketSize size)
    {
        // Aggregate sessions into buckets keyed by start date,
        // tracking how many sessions and how many distinct IPs landed there.
        var buckets = new SortedDictionary<DateOnly, (int Sessions, HashSet<string> Ips)>();
        foreach (var (at, ip) in sessions)
        {
            // Convert UTC timestamp to the requested zone and truncate to date.
            var local  = DateTime.SpecifyKind(at, DateTimeKind.Utc);
            // SpecifyKind only relabels the value without shifting it. ConvertTimeFromUtc rejects
            // a Local-kind value, so this keeps timestamps parsed without a zone from throwing.
            var day    = DateOnly.FromDateTime(TimeZoneInfo.ConvertTimeFromUtc(local, zone));
            // Rolls back to the Monday on or before the date: Sunday is (0+6)%7 = 6 days back, and
            // Wednesday is (3+6)%7 = 2 days back.
            var bucket = BucketStart(day, size);
            if (!buckets.TryGetValue(bucket, out var entry))
                entry = (0, new HashSet<string>(StringComparer.Ordinal));

            // Each row is one session – count it and note its visitor.
            entry.Ips.Add(ip);
            // The tuple is a value copy, so the incremented count must be stored back. The HashSet
            // is shared by reference, so the Add above already took effect.
            buckets[bucket] = (entry.Sessions + 1, entry.Ips);
        }

        var result = new List<SessionBucket>();
        // No input rows gives an empty series rather than a single zero bucket.
        if (buckets.Count == 0) return result;

        // Walk contiguous bucket starts between the first and last observation,
        // filling gaps with zeros so the caller always gets a full time series.
        var first = buckets.Keys.First();
        var last  = buckets.Keys.Last();
        // Every key is a bucket start, and BucketEnd of a bucket start is the next bucket start,
        // so this walk lands on each stored key. A month start plus one month is still day 1.
        for (var day = first; day <= last; day = BucketEnd(day, size))
            result.Add(buckets.TryGetValue(day, out var entry)
                ? new SessionBucket(day, entry.Sessions, entry.Ips.Count)
                : new SessionBucket(day, 0, 0));
        return result;
    }

    // ── Circuits ──────────────────────────────────────────────────────────

    public void SetCircuitConnected(string circuitId, bool connected)
    {
        lock (_circuitLock)
        {
            // Repeated calls for the same circuit overwrite its state, so each circuit is counted
            // at most once.
            _circuitConnected[circuitId] = connected;
        }
    }

    public void RemoveCircuit(string circuitId)
    {
        lock (_circuitLock)
        {
            _circuitConnected.Remove(circuitId);
        }
    }

    public int GetActiveSessionCount()
    {
        lock (_circuitLock)
        {
            // Only circuits currently marked connected are counted. A disconnected circuit stays
            // in the map until RemoveCircuit drops it.
            return _circuitConnected.Values.Count(connected => connected);
        }
    }

    /// <summary>
    /// Reads the log file and collapses every recorded event into one entry per distinct
    /// session, capturing the earliest and latest timestamp seen for that session and the
    /// client IP it was recorded with. Keyed by session ID.
    /// </summary>
    private Dictionary<string, (DateTime FirstSeenUtc, DateTime LastSeenUtc, string Ip)> ReadSessions()
    {
        var sessions = new Dictionary<string, (DateTime, DateTime, string)>();
        // Any read failure keeps the sessions parsed so far rather than throwing. Reads take no
        // lock against concurrent appends.
        try
        {
            if (File.Exists(_logPath))
                foreach (var line in File.ReadLines(_logPath))
                {
                    var parts = line.Split('\t');
                    // A line needs at least a timestamp and a session id. A missing IP field is
                    // read as empty.
                    if (parts.Length < 2) continue;   // malformed line, skip
                    // RoundtripKind keeps the UTC kind written by the "O" format.
                    if (!DateTime.TryParse(parts[0], CultureInfo.InvariantCulture,
                            DateTimeStyles.RoundtripKind, out var at)) continue;
                    var sessionId = parts[1];
                    if (string.IsNullOrEmpty(sessionId)) continue;
                    var ip = parts.Length > 2 ? parts[2] : "";
                    // A session's first non-empty IP wins. Later IPs for the same session are
                    // ignored.
                    if (!sessions.TryGetValue(sessionId, out var existing))
                        sessions[sessionId] = (at, at, ip);
                    else
                        // Keep the wider time window observed for this session, and an
                        // IP on whichever event has one (events can legitimately omit it).
                        sessions[sessionId] = (
                            at < existing.Item1 ? at : existing.Item1,
                            at > existing.Item2 ? at : existing.Item2,
                            string.IsNullOrEmpty(existing.Item3) ? ip : existing.Item3);
                }
        }
        catch { /* fall through with whatever was read */ }
        return sessions;
    }

    /// <summary>
    /// Normalises a date to the start of the bucket that contains it, based on
    /// the requested <see cref="BucketSize"/>.
    /// </summary>
    internal static DateOnly BucketStart(DateOnly day, BucketSize size) => size switch
    {
        BucketSize.Week  => day.AddDays(-(((int)day.DayOfWeek + 6) % 7)), // roll to Monday
        BucketSize.Month => new DateOnly(day.Year, day.Month, 1),
        _                => day,                                          // Day
    };

    /// <summary>
    /// Advances a bucket start date to the start of the next bucket,
    /// based on the requested <see cref="BucketSize"/>.
    /// </summary>
    internal static DateOnly BucketEnd(DateOnly start, BucketSize size) => size switch
    {
        BucketSize.Week  => start.AddDays(7),
        BucketSize.Month => start.AddMonths(1),
        _                => start.AddDays(1),
    };

    public record SessionBucket(
        DateOnly Start,     // local date the bucket starts on
        int      Sessions,  // sessions counted in this bucket
        int      Visitors); // distinct IPs seen in this bucket

    /// <summary>
    /// A summarised aggregate for a single distinct client IP address. Country is
    /// an optional field – it is currently always <see langword="null"/>.
    /// </summary>
    public class IpSummary
    {
        public string Ip { get; set; } = "";
        public int SessionCount { get; set; }
        public TimeSpan TotalDuration { get; set; }
        public DateTime LastSeenUtc { get; set; }
        public string? Country { get; set; }
    }

    /// <summary>
    /// The bucket size used by <see cref="BucketSessions"/>.
    /// </summary>
    public enum BucketSize { Day, Week, Month }
}
