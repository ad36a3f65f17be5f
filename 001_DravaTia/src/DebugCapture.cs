using System.IO.Pipes;
using System.Net.WebSockets;
using System.Text.Encodings.Web;
using System.Text.Json;

/// <summary>
/// The capture itself: on only while a recording is asked for under a ticket eCW still holds,
/// its records written to their own day file, one session per eCW page.
/// </summary>
internal sealed partial class DebugCapture
{
    /// <summary>Below this much free space on the log's disk, records are dropped and counted.</summary>
    internal const long MinFreeBytes = 512L * 1024 * 1024;

    /// <summary>A time a record brings with it is kept while it is this close to now.</summary>
    private static readonly TimeSpan Skew = TimeSpan.FromMinutes(5);

    /// <summary>How long a session waits for its page's debugging socket to open.</summary>
    internal static TimeSpan ConnectTimeout { get; set; } = TimeSpan.FromSeconds(10);

    private readonly Func<long, bool> current;
    private readonly Func<long>? freeBytes;
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, Session> sessions = new();
    private readonly object gate = new();
    private (string Recording, long Epoch)? wanted;
    private long seq;
    private long lost;
    private string lostReason = "";
    private string? lowSpace;
    private DateTime spaceAskedAt = DateTime.MinValue;
    private long spaceAskedWritten;

    internal DebugCapture(LauncherLog log, Func<long, bool> current, Func<long>? freeBytes) {
        Log = log;
        this.current = current;
        this.freeBytes = freeBytes;
    }

    /// <summary>The recording's log, its files debug-yyyyMMdd.jsonl.</summary>
    internal LauncherLog Log { get; }

    /// <summary>Free space is asked for again after this long...</summary>
    internal TimeSpan SpaceAskedEvery { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>...or after this many bytes written, whichever comes first.</summary>
    internal long SpaceAskedEveryBytes { get; init; } = 1024 * 1024;

    /// <summary>Whether a recording is set and its ticket is still the current one, asked now.</summary>
    internal bool On {
        get {
            lock (gate) return wanted is { } recording && current(recording.Epoch);
        }
    }

    /// <summary>
    /// Turns the recording on under an id (a GUID) and a ticket, or off. On is refused without
    /// either, or with a ticket that is no longer current. Off stops every session before it
    /// returns.
    /// </summary>
    internal void Set(bool on, string by, string? recordingId, long? epoch) {
        lock (gate) {
            if (on) {
                if (!Guid.TryParse(recordingId, out _) || epoch is not { } ticket || !current(ticket)) return;
                if (wanted?.Recording == recordingId && wanted?.Epoch == ticket) return;
                // A recording's numbering and its losses are its own: neither carries over.
                if (wanted?.Recording != recordingId) { seq = 0; lost = 0; }
                wanted = (recordingId!, ticket);
            } else {
                if (wanted == null && sessions.IsEmpty) return;
                wanted = null;
                seq = 0;
                lost = 0;
                foreach (var pair in sessions) {
                    if (sessions.TryRemove(pair)) pair.Value.Stop();
                }
            }
        }
        LauncherLog.Event("app.debug_capture", on ? "on" : "off", new { by });
    }

    /// <summary>
    /// Attaches a session to each page at a loopback ws:// address, and replaces a session
    /// that belongs to another recording or ticket. Nothing while off.
    /// </summary>
    internal void Track(IEnumerable<(string Id, string Url, string Endpoint)> pages) {
        lock (gate) {
            if (wanted is not { } want || !current(want.Epoch)) return;
            foreach (var (id, url, endpoint) in pages) {
                if (!Uri.TryCreate(endpoint, UriKind.Absolute, out var address) || address.Scheme != "ws" || !address.IsLoopback) continue;
                if (sessions.TryGetValue(id, out var old) && old.Recording == want.Recording && old.Epoch == want.Epoch) continue;
                var session = new Session(this, id, url, address, want.Recording, want.Epoch);
                sessions[id] = session;
                old?.Stop();
                session.Start();
            }
        }
    }

    /// <summary>
    /// Writes one record of the recording it names -- only while that recording and ticket are
    /// the current ones. Each record carries its recording's id and its number in it; a time it
    /// brings is kept only while close to now. Records the disk could not take are counted and
    /// said as one ecw.gap before the next record that is written.
    /// </summary>
    internal void Write(string kind, Dictionary<string, object> fields, string recordingId, long epoch) {
        lock (gate) {
            if (wanted is not { } want || want.Recording != recordingId || want.Epoch != epoch || !current(epoch)) return;
            DateTime? at = fields.TryGetValue("at", out var stamp) && stamp is DateTime moment
                && (DateTime.UtcNow - moment).Duration() <= Skew ? moment : null;
            if (LowSpace() is { } reason) { Lose(reason); return; }
            if (lost > 0) {
                var gap = new Dictionary<string, object> { ["what"] = "records", ["reason"] = lostReason, ["lost"] = lost };
                if (!Put("ecw.gap", gap, recordingId, at)) { Lose("write"); return; }
                lost = 0;
            }
            if (!Put(kind, fields, recordingId, at)) Lose("write");
        }
    }

    private bool Put(string kind, Dictionary<string, object> fields, string recordingId, DateTime? at) {
        var record = new Dictionary<string, object>(fields) { ["recording_id"] = recordingId, ["seq"] = seq + 1 };
        if (!Log.Record(kind, record, at)) return false;
        seq++;
        return true;
    }

    private void Lose(string reason) {
        if (lost++ == 0) LauncherLog.Event("app.debug_capture", "paused", new { category = LostCategory(reason) });
        lostReason = reason;
    }

    /// <summary>
    /// Why the disk cannot take records now ("disk" below the floor, "space_unknown" when it
    /// cannot say), or null. The answer stands until it is asked again.
    /// </summary>
    private string? LowSpace() {
        if (freeBytes == null) return null;
        if (DateTime.UtcNow - spaceAskedAt < SpaceAskedEvery && Log.Written - spaceAskedWritten < SpaceAskedEveryBytes) return lowSpace;
        spaceAskedAt = DateTime.UtcNow;
        spaceAskedWritten = Log.Written;
        try { lowSpace = freeBytes() < MinFreeBytes ? "disk" : null; }
        catch { lowSpace = "space_unknown"; }
        return lowSpace;
    }

    /// <summary>The category a loss is reported under.</summary>
    internal static string LostCategory(string reason) => reason switch {
        "disk" => "full",
        "space_unknown" => "unavailable",
        _ => "refused",
    };
}
