/*
 * Writes structured events as one JSON object per line into per-day files named from a prefix and
 * a yyyyMMdd stamp, and reads them back in bounded pages. Append and Record build a line through
 * Serialize, stamping it with the process's session id, machine id and version. WriteLine then
 * appends it under an instance lock, the same lock DeleteRead takes, and caps each day's file
 * size. Read walks the day files in date order from a Cursor that keeps, per day, the bytes
 * already consumed and a fingerprint of the file's first line, so a replaced or cut file is read
 * again from its top. DeleteRead removes past days a cursor shows fully read, but only on an
 * instance built to delete what it sent. Start must run first for the static Event and Recovery
 * helpers to write anywhere; it loads or mints a per-machine id, which processes agree on through
 * a named mutex.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

/// <summary>
/// Each instance owns a folder, a file prefix and a record key. Instances over the same folder
/// share files but not locks, so each instance's lock orders only its own writes and deletes.
/// </summary>
internal sealed class LauncherLog
{
    /// <summary>
    /// Default per-day cap: 5 MiB, that is 5,242,880 bytes. WriteLine refuses a line once the
    /// file's current length plus that line would pass it.
    /// </summary>
    internal const long MaxFileBytes = 5 * 1024 * 1024;
    /// <summary>
    /// How many leading bytes of a day's first line feed its fingerprint. A first line longer than
    /// 64 KiB is identified by its first 65,536 bytes alone.
    /// </summary>
    private const int HeadBytes = 65536;
    /// <summary>
    /// Set by Start. While it is null, Event writes nothing, and Recovery only prints.
    /// </summary>
    internal static LauncherLog? Current { get; private set; }
    /// <summary>
    /// Matches every character other than digits, ASCII letters, dot, plus and minus, for
    /// SafeVersion to strip.
    /// </summary>
    private static readonly Regex SafeVersionPattern =
        new(@"[^0-9A-Za-z.+-]", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// The assembly's informational version, filtered once per process. A missing attribute yields
    /// "unknown".
    /// </summary>
    internal static string Version { get; } = SafeVersion(typeof(LauncherLog).Assembly
        .GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false)
        .OfType<System.Reflection.AssemblyInformationalVersionAttribute>()
        .FirstOrDefault()?.InformationalVersion);

    /// <summary>
    /// One 32-hex-digit GUID per process, written on every line, so lines from different runs of
    /// the process can be told apart within one day's file.
    /// </summary>
    internal static string SessionId { get; } = Guid.NewGuid().ToString("N");

    /// <summary>
    /// Empty until Start loads it. While it is empty, Serialize leaves machine_id out of every
    /// line.
    /// </summary>
    internal static string MachineId { get; private set; } = "";

    /// <summary>
    /// Callback Read invokes with the open file's path: once with 0 right after the file is opened
    /// and fingerprinted, then with 1, 2 and so on after each 64 KiB chunk is read. An exception it
    /// throws ends that day's read like any IO failure.
    /// </summary>
    internal Action<string, int>? Reading { get; init; }

    /// <summary>
    /// A stored id is accepted only as machine- followed by exactly 16 lowercase hex digits.
    /// Anything else in the file counts as no id and gets replaced.
    /// </summary>
    private static readonly Regex MachineIdPattern = new(
        @"^machine-[0-9a-f]{16}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Names Serialize writes itself or holds back. An event's own fields with these names are
    /// dropped, so callers cannot override the standard fields; because detail is listed, an extra
    /// detail field is never written at all.
    /// </summary>
    private static readonly HashSet<string> Reserved = new(StringComparer.Ordinal)
    {
        "at", "action", "session_id", "machine_id", "source", "launcher_version", "outcome", "kind", "detail"
    };
    /// <summary>
    /// Serializes this instance's appends with its deletes. DeleteHeld refuses to run unless the
    /// calling thread holds it.
    /// </summary>
    private readonly object gate = new();
    private readonly string directory;
    private readonly Func<DateTime> clock;
    /// <summary>
    /// fullDay is the stamp of a day found full; later writes for that day return at once.
    /// settledDay is the last day this instance appended to, whose file is then taken to end in a
    /// newline.
    /// </summary>
    private string? fullDay, settledDay;
    /// <summary>
    /// Set only when the folder cannot be created. Append and Record then do nothing.
    /// </summary>
    private bool stopped;
    private readonly string prefix;
    /// <summary>
    /// Property a line needs, holding a string, for Read to count it as an event. It also decides
    /// how a full day is reported.
    /// </summary>
    private readonly string recordKey;
    private readonly long maxBytes;
    /// <summary>
    /// Only when this is true does DeleteRead remove anything. Read then also opens files without
    /// letting them be deleted under it.
    /// </summary>
    private readonly bool deletesSent;
    /// <summary>
    /// Matches exactly prefix-&lt;eight digits&gt;.jsonl. The digits are captured as the day key
    /// used in cursors.
    /// </summary>
    private readonly Regex dayFile;

    internal LauncherLog(string directory, Func<DateTime>? clock = null, string prefix = "launcher",
        string recordKey = "action", long maxBytes = MaxFileBytes, bool deletesSent = false)
    {
        this.directory = directory;
        // Injectable clock. Both the day file and the timestamps follow it, so a caller can move
        // between days without waiting.
        this.clock = clock ?? (() => DateTime.UtcNow);
        this.prefix = prefix;
        this.recordKey = recordKey;
        this.maxBytes = maxBytes;
        this.deletesSent = deletesSent;
        // The prefix is escaped, so a prefix containing regex characters still matches literally.
        dayFile = new Regex("^" + Regex.Escape(prefix) + @"-(\d{8})\.jsonl$",
            RegexOptions.CultureInvariant);
        try
        {
            // This succeeds when the folder already exists. Any failure, such as a file standing
            // in the way, stops writing for this instance's lifetime.
            Directory.CreateDirectory(directory);
        }
        catch
        {
            // Only writing stops. Read still tries the folder and returns an empty page when it
            // cannot list it.
            stopped = true;
        }
    }

    internal string Folder => directory;

    internal static LauncherLog Start(string directory, string machineIdFile)
    {
        // The id is loaded before the instance is created, so the very first line written already
        // carries it.
        MachineId = LoadMachineId(machineIdFile);
        // Replaces any earlier Current. A second Start points Event and Recovery at the new
        // instance.
        Current = new LauncherLog(directory);
        return Current;
    }

    /// <summary>
    /// Returns the stored id when it is valid. Otherwise it mints one and writes it only while
    /// holding a per-path named mutex, rereading under the mutex so processes starting together
    /// agree. When the mutex is not obtained within wait (5 seconds by default), or storing fails,
    /// the caller still gets a valid id, but possibly not the one other processes use.
    /// </summary>
    internal static string LoadMachineId(string path, TimeSpan? wait = null)
    {
        // Fast path: a valid stored id needs no mutex.
        var known = ReadMachineId(path);
        if (known is not null) return known;
        // Sixteen hex digits cut from a fresh GUID, which satisfies MachineIdPattern.
        var minted = "machine-" + Guid.NewGuid().ToString("N")[..16];
        Mutex? gate = null;
        var held = false;
        try
        {
            gate = MachineIdGate(path);
            // After an AbandonedMutexException the mutex is owned by this thread. It therefore
            // counts as held and must still be released.
            try { held = gate.WaitOne(wait ?? TimeSpan.FromSeconds(5)); }
            catch (AbandonedMutexException) { held = true; }
            // Reread under the mutex: a process that held it earlier may have written its id, and
            // that stored id wins over the candidate minted here.
            var stored = ReadMachineId(path);
            if (stored is not null) return stored;
            // Timed out: the candidate is returned without writing, so the file is written only by
            // the mutex's holder.
            if (!held) return minted;
            // Any failure here, such as a file where a folder is needed, falls to the catch below.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, minted);
            return minted;
        }
        catch
        {
            // Any failure still yields a valid id: the stored one if it can be read, else the
            // candidate.
            return ReadMachineId(path) ?? minted;
        }
        finally
        {
            // Release only when owned, since releasing a mutex the thread does not own throws.
            if (held) gate!.ReleaseMutex();
            gate?.Dispose();
        }
    }

    /// <summary>
    /// The name comes from a fingerprint of the full path, lowercased, so relative and differently
    /// cased spellings of one file share one mutex. The Local\ prefix keeps the mutex in the
    /// current session's namespace.
    /// </summary>
    internal static Mutex MachineIdGate(string path) => new(false,
        "Local\\NorleviaMachineId-" +
        Fingerprint(Encoding.UTF8.GetBytes(Path.GetFullPath(path).ToLowerInvariant())));

    /// <summary>
    /// Returns null for a missing or unreadable file, or for content that is not a valid id.
    /// Surrounding whitespace is trimmed before the check.
    /// </summary>
    private static string? ReadMachineId(string path)
    {
        try
        {
            // The file is read with writers let in, so a read outside the gate never keeps the
            // gate's holder from writing the new id.
            using var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite));
            var stored = reader.ReadToEnd().Trim();
            return MachineIdPattern.IsMatch(stored) ? stored : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Static shortcut to the process log. It does nothing before Start.
    /// </summary>
    internal static void Event(string action, string outcome, object? fields = null) =>
        Current?.Append(action, outcome, fields);

    /// <summary>
    /// Prints the event as one prefixed JSON line on standard output, or on standard error when
    /// error is set, and also appends it to the current log when there is one.
    /// </summary>
    internal static void Recovery(string action, string outcome, object? fields, bool error = false)
    {
        // Serialized with DateTime.UtcNow, while the appended copy uses the current log's clock,
        // so the two timestamps can differ. TrimEnd drops the newline Serialize adds.
        var detail = "ECW_RECOVERY " + Serialize(DateTime.UtcNow, action, outcome, fields, null).TrimEnd('\n');
        if (error) Console.Error.WriteLine(detail); else Console.WriteLine(detail);
        Current?.Append(action, outcome, fields);
    }

    /// <summary>
    /// Day files are keyed by the clock's date as yyyyMMdd. With the default UTC clock, a day rolls
    /// over at UTC midnight.
    /// </summary>
    internal string PathFor(DateTime utc) =>
        Path.Combine(directory, $"{prefix}-{utc:yyyyMMdd}.jsonl");

    /// <summary>
    /// Writes an action/outcome line. Every failure, a full day included, is swallowed.
    /// </summary>
    internal void Append(string action, string outcome, object? fields = null)
    {
        if (stopped) return;
        try
        {
            var now = clock();
            // Timestamp and file day come from one clock reading, so a line always lands in the
            // file of the day its stamp names.
            WriteLine(now, Serialize(now, action, outcome, fields, null));
        }
        catch
        {
            // The log never tells the operator about itself.
        }
    }

    /// <summary>
    /// Writes a kind line instead of action and outcome. The file is chosen by the clock even when
    /// at supplies another timestamp. Returns false when stopped, full or failing.
    /// </summary>
    internal bool Record(string kind, object? fields = null, DateTime? at = null)
    {
        if (stopped) return false;
        try
        {
            var now = clock();
            return WriteLine(now, Serialize(at ?? now, null, null, fields, kind));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Bytes this instance has appended, counting any settling newline but not a full-day marker.
    /// </summary>
    internal long Written { get; private set; }

    /// <summary>
    /// Appends one serialized line under the instance lock and reports whether it was written.
    /// </summary>
    private bool WriteLine(DateTime now, string line)
    {
        lock (gate)
        {
            var path = PathFor(now);
            var stamp = now.ToString("yyyyMMdd");
            // A day this instance has already found full is refused without touching the file.
            if (fullDay == stamp) return false;
            // Checked once per day per instance. If the file ends mid-line, a newline goes first
            // so this line is not glued to the fragment. Example: a file ending in {"action":"torn
            // gets \n and then the new line, leaving the fragment as its own line, which Read
            // skips.
            var settle = settledDay != stamp && EndsMidLine(path) ? "\n" : "";
            // The cap counts the file's current length plus this line. Example with the default
            // cap: a 5,242,870-byte file plus any line longer than 10 characters trips it.
            if (File.Exists(path) && new FileInfo(path).Length + line.Length > maxBytes)
            {
                fullDay = stamp;
                // A log keyed on action records its own full-day marker in the full file, one line
                // past the cap. A recording keyed on anything else reports through the process log
                // instead.
                if (recordKey == "action")
                {
                    File.AppendAllText(path,
                        settle + Serialize(now, "storage.write_log", "stopped", new { category = "full" }),
                        Encoding.UTF8);
                }
                else
                {
                    // Goes through Current, the action-keyed log Start creates, and writes nothing
                    // when no log was started.
                    Event("storage.write_log", "stopped", new { category = "full" });
                }
                return false;
            }
            // The settling newline and the line go out in a single append call.
            File.AppendAllText(path, settle + line, Encoding.UTF8);
            Written += Encoding.UTF8.GetByteCount(line) + settle.Length;
            // After a successful append the file ends in a newline, so this instance's later
            // writes that day skip the tail check.
            settledDay = stamp;
            return true;
        }
    }

    /// <summary>
    /// True only when the file exists, is non-empty and its last byte is not a newline. A missing
    /// or empty file needs no settling.
    /// </summary>
    private static bool EndsMidLine(string path)
    {
        if (!File.Exists(path)) return false;
        // Opened sharing read, write and delete, so the check never blocks another writer or a
        // deleter.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        if (stream.Length == 0) return false;
        stream.Seek(-1, SeekOrigin.End);
        return stream.ReadByte() != (byte)'\n';
    }

    /// <summary>
    /// Builds one line as UTF-8 JSON: the standard fields first, then the caller's fields, then a
    /// trailing newline. A non-null kind replaces action and outcome.
    /// </summary>
    private static string Serialize(DateTime utc, string? action, string? outcome, object? fields,
        string? kind = null)
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            // The round-trip "O" format keeps the value's full precision and its UTC marker.
            writer.WriteString("at", utc.ToString("O"));
            writer.WriteString("source", "launcher");
            if (kind is not null) writer.WriteString("kind", kind);
            else
            {
                writer.WriteString("action", action);
                writer.WriteString("outcome", outcome);
            }
            writer.WriteString("session_id", SessionId);
            // machine_id is written only after Start has loaded one.
            if (MachineId.Length > 0) writer.WriteString("machine_id", MachineId);
            writer.WriteString("launcher_version", Version);
            if (fields is not null)
            {
                // A JsonElement is used as it is. Anonymous objects and other values first go
                // through JsonSerializer.
                var source = fields is JsonElement element
                    ? element
                    : JsonSerializer.SerializeToElement(fields);
                // Only an object's properties are copied. Fields that serialize to an array, a
                // number or a string add nothing.
                if (source.ValueKind == JsonValueKind.Object)
                {
                    foreach (var property in source.EnumerateObject())
                    {
                        if (Reserved.Contains(property.Name)) continue;
                        // Null-valued properties are left out rather than written as null, as with
                        // the self-test's endpoint field.
                        if (property.Value.ValueKind == JsonValueKind.Null) continue;
                        // WriteTo copies both name and value, nested objects included.
                        property.WriteTo(writer);
                    }
                }
            }
            writer.WriteEndObject();
        }
        // The writer is disposed first, which flushes it, before the stream's bytes are taken.
        return Encoding.UTF8.GetString(stream.ToArray()) + "\n";
    }

    /// <summary>
    /// Per-day read positions, keyed by the eight-digit day stamp. A day missing from the cursor is
    /// read from its top.
    /// </summary>
    internal sealed record Cursor(IReadOnlyDictionary<string, FilePosition> Files)
    {
        /// <summary>
        /// Empty cursor shared by all callers; nothing here ever writes to its dictionary.
        /// </summary>
        internal static readonly Cursor Start = new(new Dictionary<string, FilePosition>());
    }

    /// <summary>
    /// Bytes consumed from the file's start, and the fingerprint of the file's first line at the
    /// time. Positions Read produces end just after a newline. Head is empty when no first line was
    /// whole yet.
    /// </summary>
    internal sealed record FilePosition(long Bytes, string Head);

    /// <summary>
    /// More is true when a budget, rather than the end of the files, ended the page.
    /// </summary>
    internal sealed record Page(List<JsonElement> Events, Cursor Next, bool More);

    /// <summary>
    /// Reads whole lines after the cursor, day by day in date order. A page holds at most maxEvents
    /// events and about maxBytes of event text, and scans about maxScan bytes. Here maxBytes is the
    /// page budget, shadowing the file-cap field. Lines without a string under recordKey are
    /// consumed but not returned; a torn last line is left for a later call.
    /// </summary>
    internal LauncherLog.Page Read(Cursor? after, int maxEvents = 200, int maxBytes = 49_152,
        int maxScan = 1_048_576)
    {
        // A null cursor starts every day at its top.
        var known = after?.Files ?? Cursor.Start.Files;
        var events = new List<JsonElement>();
        var used = 0;
        long scanned = 0;
        List<string> days;
        // Positions reached during this call. They override the incoming cursor when the next
        // cursor is built.
        var read = new Dictionary<string, FilePosition>(StringComparer.Ordinal);
        try
        {
            days = new List<string>();
            // Ordinal order of fixed-width yyyyMMdd stamps is date order. The glob can match names
            // the regex rejects, such as prefix-notes.jsonl, and those are skipped.
            days.AddRange(Directory.EnumerateFiles(directory, prefix + "-*.jsonl")
                .Select(path => dayFile.Match(Path.GetFileName(path)))
                .Where(match => match.Success)
                .Select(match => match.Groups[1].Value)
                .Order(StringComparer.Ordinal));
        }
        catch
        {
            // When the folder cannot be listed, the incoming cursor comes back untouched, so
            // nothing is lost or repeated.
            return new Page(events, after ?? Cursor.Start, false);
        }

        foreach (var day in days)
        {
            try
            {
                // With deletesSent the open omits FileShare.Delete, so the file cannot be deleted
                // while it is read. FileShare.ReadWrite lets the open succeed while writers hold
                // the file.
                using var stream = new FileStream(Path.Combine(directory, prefix + "-" + day + ".jsonl"),
                    FileMode.Open, FileAccess.Read,
                    deletesSent ? FileShare.ReadWrite : FileShare.ReadWrite | FileShare.Delete);
                // Fingerprint of the first line as the file stands now. Head moves the stream past
                // what it read, so Position is set again below.
                var head = Head(stream);
                Reading?.Invoke(stream.Name, 0);
                var start = 0L;
                // The saved position is used only when it was taken on the same first line and the
                // file is at least that long. Otherwise the day restarts at byte 0. Example: a
                // cursor at 300 bytes against a file cut to 150 bytes reads from the top.
                if (known.TryGetValue(day, out var had) && had.Head == head && had.Bytes <= stream.Length)
                    start = had.Bytes;
                // Recorded even when nothing new follows, so the day stays in the next cursor.
                if (start > 0) read[day] = new FilePosition(start, head);
                // Nothing after the saved position, so this day is already up to date.
                if (start >= stream.Length) continue;
                stream.Position = start;
                // Byte offset where the line now being gathered in pending begins.
                var position = start;
                // Holds the part of a line that spans chunk reads.
                using var pending = new MemoryStream();
                var buffer = new byte[64 * 1024];
                // at numbers the callback's chunks, continuing from the 0 sent on open.
                int chunk, at = 1;
                while ((chunk = stream.Read(buffer)) > 0)
                {
                    var index = 0;
                    while (true)
                    {
                        // Searches only the part of this chunk not yet consumed.
                        var found = Array.IndexOf(buffer, (byte)'\n', index, chunk - index);
                        if (found < 0) break;
                        pending.Write(buffer, index, found - index);
                        index = found + 1;
                        // whole is the complete line without its newline. GetBuffer avoids a copy,
                        // and the span is cut to Length because the buffer can be larger.
                        var whole = pending.GetBuffer().AsSpan(0, (int)pending.Length);
                        // A UTF-8 byte-order mark is stripped only from the file's first line, so
                        // the parser sees a bare object.
                        var raw = position == 0 && whole.StartsWith((ReadOnlySpan<byte>)[0xEF, 0xBB, 0xBF]) ? whole[3..] : whole;
                        // The fingerprint is retaken from the first line as actually read, the
                        // same bytes Head hashes, so a first line completed after the file was
                        // opened still matches Head next time. Example: a file empty at open gives
                        // Head "". After an empty first line is read, the cursor stores the
                        // fingerprint of zero bytes, which Head returns on the next call.
                        if (position == 0) head = Fingerprint(whole[..Math.Min(whole.Length, HeadBytes)]);
                        if (AsEvent(Encoding.UTF8.GetString(raw), recordKey) is { } parsed)
                        {
                            // The budgets are checked before adding, and the cursor is not moved
                            // past this line, so it heads the next page. The byte budget applies
                            // only once the page holds an event, so a single event larger than
                            // maxBytes still goes out on a page of its own.
                            if (events.Count >= maxEvents || events.Count > 0 && used + raw.Length > maxBytes)
                                return new Page(events, After(), true);
                            events.Add(parsed);
                            // Counted without the newline, so a maxBytes equal to the lines'
                            // summed lengths fits them exactly.
                            used += raw.Length;
                        }

                        // The +1 covers the newline just consumed.
                        position += whole.Length + 1;
                        scanned += whole.Length + 1;
                        pending.SetLength(0);
                        // Saved after every whole line, so an exception later in this day keeps
                        // everything consumed so far.
                        read[day] = new FilePosition(position, head);
                        // Checked after the line is consumed, so a page that finds a whole line
                        // advances past it even when that line alone exceeds maxScan.
                        if (scanned >= maxScan) return new Page(events, After(), true);
                    }

                    // Keeps the tail after the last newline. If the file ends here, the tail stays
                    // unconsumed and the cursor stays at its start.
                    pending.Write(buffer, index, chunk - index);
                    Reading?.Invoke(stream.Name, at++);
                }
            }
            catch
            {
                // A day that cannot be read holds back its own lines, not the ones after.
            }
        }

        return new Page(events, After(), false);

        // The next cursor holds every day still listed that was read now or known before, and this
        // call's position wins. Days gone from the folder, such as ones DeleteRead removed, drop
        // out.
        Cursor After() => new(days
            .Where(day => read.ContainsKey(day) || known.ContainsKey(day))
            .ToDictionary(day => day, day => read.TryGetValue(day, out var position) ? position : known[day],
                StringComparer.Ordinal));
    }

    /// <summary>
    /// Deletes past day files that a cursor shows as fully read: the first-line fingerprint matches
    /// and no newline follows the read position. At most a torn fragment goes with the file.
    /// </summary>
    internal void DeleteRead(Cursor? after)
    {
        // A null cursor, or an instance not built to delete, deletes nothing.
        if (after is null || !deletesSent) return;
        // Days are compared with the clock's today as yyyyMMdd strings, which order like dates.
        var toDay = clock().ToString("yyyyMMdd");
        foreach (var (day, position) in after.Files)
        {
            // Cursor keys come from the caller, so each is checked to be a real eight-digit date
            // before it becomes part of a file name.
            if (day is null || day.Length != 8 || !day.All(char.IsAsciiDigit) || !IsDay(day, out _))
                continue;                                  // Only dates this log names.
            if (string.CompareOrdinal(day, toDay) >= 0) continue;  // Never today's.
            var path = Path.Combine(directory, prefix + "-" + day + ".jsonl");
            try
            {
                lock (gate)  // A recording's writer settles its stamp in this same lock.
                {
                    using (var file = new FileStream(path, FileMode.Open, FileAccess.Read,
                        FileShare.ReadWrite | FileShare.Delete))
                    {
                        // A different first line means a different file under the same name, and a
                        // newline after the cursor means a whole unread line; either one keeps the
                        // day. The handle is disposed before the delete below.
                        if (Head(file) != position.Head || !ReadToEnd(file, position.Bytes)) continue;
                    }
                    DeleteHeld(path);
                }
            }
            catch { /* a day that cannot be deleted quite is not a failure */ }
        }
    }

    /// <summary>
    /// Deleting is allowed only while this thread holds gate, the lock WriteLine appends under.
    /// </summary>
    private void DeleteHeld(string path)
    {
        if (!Monitor.IsEntered(gate))
            throw new InvalidOperationException("A recording's day is deleted only under the writer's lock.");
        File.Delete(path);
    }

    /// <summary>
    /// True only when bytes lies within the file and no newline follows it, meaning no whole line
    /// remains unread. Example: a cursor at 200 bytes against a 120-byte file returns false at
    /// once.
    /// </summary>
    private static bool ReadToEnd(Stream stream, long bytes)
    {
        // A cursor past the end was taken on some longer file, not this one.
        if (bytes > stream.Length) return false;
        stream.Position = bytes;
        var buffer = new byte[64 * 1024];
        int chunk;
        while ((chunk = stream.Read(buffer)) > 0)
            if (Array.IndexOf(buffer, (byte)'\n', 0, chunk) >= 0) return false;
        return true;
    }

    /// <summary>
    /// Fingerprint of the first line without its newline, or of its first 64 KiB when it runs
    /// longer. Returns empty when the file is shorter than 64 KiB and has no newline yet. Reading
    /// starts from the stream's current position, which callers leave at 0.
    /// </summary>
    private static string Head(Stream stream)
    {
        using var head = new MemoryStream();
        var buffer = new byte[4096];
        int chunk;
        // Stops as soon as 64 KiB are gathered, even when no newline has been seen.
        while (head.Length < HeadBytes && (chunk = stream.Read(buffer)) > 0)
        {
            var found = Array.IndexOf(buffer, (byte)'\n', 0, chunk);
            // Only the bytes before the newline are kept.
            head.Write(buffer, 0, found < 0 ? chunk : found);
            if (found >= 0) return Fingerprint(head.GetBuffer().AsSpan(0,
                (int)Math.Min(head.Length, HeadBytes)));
        }
        return head.Length >= HeadBytes ? Fingerprint(head.GetBuffer().AsSpan(0, HeadBytes)) : "";
    }

    /// <summary>
    /// First 16 hex digits of the SHA-256 hash, lowercased: 8 of its 32 bytes.
    /// </summary>
    private static string Fingerprint(ReadOnlySpan<byte> line) =>
        Convert.ToHexString(SHA256.HashData(line))[..16].ToLowerInvariant();

    /// <summary>
    /// Accepts only real calendar dates written exactly as yyyyMMdd.
    /// </summary>
    internal static bool IsDay(string text, out DateTime day) => DateTime.TryParseExact(
        text, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out day);
    /// <summary>
    /// Turns a request's operation string into an action name. A missing, non-string or unlisted
    /// operation falls to the generic request action, so request text is never copied into an
    /// action.
    /// </summary>
    internal static string EcwAction(JsonElement request)
    {
        var operation = request.TryGetProperty("operation", out var value) &&
            value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        return operation switch
        {
            "read-open-encounter" => "ecw.read_open_chart",
            "read-schedule-provider" => "ecw.read_schedule",
            "current-user-id" => "ecw.read_user",
            "current-user-name" => "ecw.read_user",
            "read-file" => "ecw.read_file",
            "refresh-progress-note" => "ecw.refresh_note",
            _ => "ecw.request"
        };
    }

    /// <summary>
    /// Parses one line and returns a detached copy when it is an object whose key property holds a
    /// string. Anything else, invalid JSON included, gives null.
    /// </summary>
    private static JsonElement? AsEvent(string line, string key = "action")
    {
        try
        {
            using var document = JsonDocument.Parse(line);
            // Clone is needed because the root element would otherwise die with the disposed
            // document.
            return document.RootElement.ValueKind == JsonValueKind.Object &&
                document.RootElement.TryGetProperty(key, out var action) &&
                    action.ValueKind == JsonValueKind.String
                        ? document.RootElement.Clone() : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Maps an exception to a fixed category by its type. Arms are tried in order, so a subclass
    /// takes its base's category; TaskCanceledException, for example, lands on timeout through
    /// OperationCanceledException. A null exception gives other.
    /// </summary>
    internal static string CategoryOf(Exception? error) => error switch
    {
        TimeoutException or OperationCanceledException => "timeout",
        HttpRequestException or WebSocketException or SocketException => "network",
        JsonException => "invalid_response",
        UnauthorizedAccessException => "refused",
        IOException or InvalidOperationException => "unavailable",
        _ => "other"  // Never the exception's own name: strings inside it can name people.
    };

    /// <summary>
    /// Maps a failure's category and detail to the same vocabulary, and a recognized detail
    /// overrides the category. Example: launcher_cdp_failure alone gives unavailable, but with
    /// detail timeout it gives timeout.
    /// </summary>
    internal static string EcwCategory(string category, string? detail = null)
    {
        if (detail == "timeout") return "timeout";
        if (detail == "ecw_not_signed_in") return "not_signed_in";
        return category switch
        {
            "launcher_target_missing" => "not_found",
            "launcher_target_ambiguous" => "ambiguous",
            "launcher_connection_failure" => "network",
            "launcher_evaluation_failure" => "invalid_response",
            "launcher_cdp_failure" or "launcher_generic_failure" => "unavailable",
            "launcher_page_response_timeout" or "bridge_timeout" => "timeout",
            "ecw_http_error" => "refused",
            _ => "other"
        };
    }

    /// <summary>
    /// Strips disallowed characters and then caps the result at 64 characters; an empty result
    /// becomes unknown. Example: 1.0.0+abc def/.. loses its space and slash to become
    /// 1.0.0+abcdef..
    /// </summary>
    internal static string SafeVersion(string? value)
    {
        var filtered = SafeVersionPattern.Replace(value ?? "", "");
        return filtered.Length == 0 ? "unknown" : filtered[..Math.Min(filtered.Length, 64)];
    }

    /// <summary>
    /// Runs the class's checks in a throwaway folder under the temp directory and throws on the
    /// first failure. The finally removes the folder.
    /// </summary>
    internal static void SelfTest()
    {
        var root = Path.Combine(Path.GetTempPath(),
            "norlevia-launcher-log-test-" + Guid.NewGuid().ToString("N"));
        // Counts the newlines inside a day's cursor position, which is the number of lines read;
        // -1 when the cursor lacks that day.
        int At(Cursor cursor, string day) => cursor.Files.TryGetValue(day, out var position)
            ? File.ReadAllBytes(Path.Combine(root, "launcher-" + day + ".jsonl")).AsSpan(0, (int)position.Bytes).Count((byte)'\n')
            : -1;
        try
        {
            // A fixed UTC instant serves as the clock, so the day file names are known in advance.
            var now = new DateTime(2026, 9, 17, 12, 0, 0, DateTimeKind.Utc);
            Directory.CreateDirectory(root);
            var oldFile = Path.Combine(root, "launcher-20260801.jsonl");
            var keep = Path.Combine(root, "notes.txt");
            // A line in another shape, with no action key, for Read to consume but pass over.
            File.WriteAllText(oldFile, """{"utc":"2026-08-01T00:00:00Z","event":"launcher_started"}""" + "\n");
            File.WriteAllText(keep, "keep");
            File.SetLastWriteTimeUtc(oldFile, now - TimeSpan.FromDays(400));
            // The constructor must leave old and unrelated files in place.
            var log = new LauncherLog(root, () => now);
            if (!File.Exists(oldFile) || !File.Exists(keep))
                throw new Exception("Launcher log removed a file it must keep.");
            // endpoint is null and so dropped, detail is reserved and so dropped, and category is
            // kept.
            log.Append("ecw.request", "failed", new
            {
                category = EcwCategory("launcher_cdp_failure"),
                detail = "cdp_evaluate",
                duration_ms = 28_000L,
                endpoint = (string?)null
            });
            // detail is forged here too, while the nested counts object must survive whole.
            log.Append("ecw.state", "changed", new { counts = new { pages = 2, bytes = 2 }, detail = "forged" });
            var lines = File.ReadAllLines(log.PathFor(now));
            using var first = JsonDocument.Parse(lines[0]);
            using var second = JsonDocument.Parse(lines[1]);
            if (lines.Length != 2 || first.RootElement.GetProperty("action").GetString() != "ecw.request" ||
                first.RootElement.GetProperty("outcome").GetString() != "failed" ||
                first.RootElement.GetProperty("source").GetString() != "launcher" ||
                first.RootElement.GetProperty("session_id").GetString() != SessionId ||
                first.RootElement.GetProperty("at").GetString() != now.ToString("O") ||
                first.RootElement.TryGetProperty("endpoint", out _) ||
                first.RootElement.GetProperty("category").GetString() != "unavailable" ||
                first.RootElement.TryGetProperty("detail", out _) ||
                second.RootElement.GetProperty("action").GetString() != "ecw.state" ||
                second.RootElement.GetProperty("counts").GetProperty("pages").GetInt32() != 2)
                throw new Exception("Launcher log entries are not the operational event's metadata.");
            // The third check confirms the 64-character cap.
            if (SafeVersion("1.0.0+abc def/..") != "1.0.0+abcdef.." ||
                SafeVersion(null) != "unknown" ||
                SafeVersion(new string('9', 80)).Length != 64)
                throw new Exception("Launcher log value filters failed.");
            // Neither exception messages nor unknown category strings may pass into a category.
            if (CategoryOf(new TimeoutException("Jane Doe")) != "timeout" ||
                CategoryOf(new HttpRequestException()) != "network" ||
                CategoryOf(new JsonException()) != "invalid_response" ||
                CategoryOf(new ArgumentException()) != "other" ||
                EcwCategory("launcher_target_ambiguous") != "ambiguous" ||
                EcwCategory("launcher_cdp_failure", "timeout") != "timeout" ||
                EcwCategory("page_error") != "other" ||
                EcwCategory("ecw_http_error") != "refused" ||
                EcwCategory("Jane Doe") != "other")
                throw new Exception("Launcher log categories are not the vocabulary's words.");
            // Passes only when the build stamped the informational version in the shape this
            // pattern gives.
            if (!Regex.IsMatch(Version, @"^\d{4}\.\d{2}\.\d{2}\.\d+\+[0-9a-f]{7}(\.dirty)?$"))
                throw new Exception("Launcher version was not stamped by the build: " + Version);
            // GUID "N" format is 32 hex digits, inside the pattern's 8 to 64.
            if (!Regex.IsMatch(SessionId, "^[A-Za-z0-9-]{8,64}$"))
                throw new Exception("Launcher session id is not the shape the Engine keeps.");

            // One id per machine: made once, shared by every launcher here, kept across runs.
            var idPath = Path.Combine(root, "profile", "machine-id");
            // The first call mints and writes; the second must read the same id back.
            var id = LoadMachineId(idPath);
            if (!MachineIdPattern.IsMatch(id) || LoadMachineId(idPath) != id ||
                File.ReadAllText(idPath) != id) throw new Exception("Launcher machine id is not made once and kept.");
            File.WriteAllText(idPath, "DESKTOP-JANE\\jdoe"); // Never a PC name, a user, or a typed id.
            // Stored content that is not an id is replaced by a newly minted id, which is also
            // written.
            var replaced = LoadMachineId(idPath);
            if (replaced == id || !MachineIdPattern.IsMatch(replaced) ||
                File.ReadAllText(idPath) != replaced)
                throw new Exception("A launcher machine id file that is not one was kept.");
            // keep is a file, so no folder can be made under it; the catch still returns a valid
            // id.
            if (!MachineIdPattern.IsMatch(LoadMachineId(Path.Combine(keep, "cannot", "machine-id"))))
                throw new Exception("An unwritable folder left the launcher without a machine id.");
            // Launchers starting together share one id file handle-free: the one gate above.
            var raced = Path.Combine(root, "raced", "machine-id");
            var ids = new ConcurrentBag<string>();
            // Sixteen concurrent loads race on a missing file. The mutex and the reread under it
            // make them all agree.
            Parallel.For(0, 16, _ => ids.Add(LoadMachineId(raced)));
            if (ids.Distinct().Count() != 1 || File.ReadAllText(raced) != ids.First())
                throw new Exception("Launchers starting together made different machine ids.");
            // And launchers coming together after a reset do not strand each other either.
            foreach (var stored in new[] { "", "DESKTOP-JANE\\jdoe" })
            {
                // An empty or invalid file sends every racer past the fast path and into the
                // mutex.
                File.WriteAllText(raced, stored);
                var repaired = new ConcurrentBag<string>();
                Parallel.For(0, 16, _ => repaired.Add(LoadMachineId(raced)));
                if (repaired.Distinct().Count() != 1 ||
                    !MachineIdPattern.IsMatch(repaired.First()) ||
                    File.ReadAllText(raced) != repaired.First())
                    throw new Exception("Launchers repairing a machine id together made different ids.");
            }
            // With an empty file, every load below must mint, and none may write while the other
            // thread owns the mutex.
            File.WriteAllText(raced, "");
            using (var holding = new ManualResetEventSlim())
            using (var release = new ManualResetEventSlim())
            {
                // A separate thread owns the mutex, because a mutex is re-entrant for the thread
                // that owns it.
                var outside = new Thread(() =>
                {
                    using var gate = MachineIdGate(raced);
                    gate.WaitOne();
                    holding.Set();                        // Now holding the gate.
                    release.Wait();
                    gate.ReleaseMutex();
                });
                outside.Start();
                holding.Wait();
                // Times out after 50 ms and returns a candidate without writing it.
                var skipped = LoadMachineId(raced, TimeSpan.FromMilliseconds(50));
                // A relative spelling and an uppercased spelling of the path must map to the same
                // mutex and time out too.
                var aliases = new[] { Path.GetRelativePath(Environment.CurrentDirectory, raced),
                                      raced.ToUpperInvariant() }
                    .Select(alias => LoadMachineId(alias, TimeSpan.FromMilliseconds(50))).ToList();
                release.Set();
                outside.Join();
                // The file still being empty shows that no load wrote without the mutex.
                if (!MachineIdPattern.IsMatch(skipped) || File.ReadAllText(raced) != "" ||
                    !aliases.All(MachineIdPattern.IsMatch))
                    throw new Exception("A launcher wrote a machine id without the lock, or took another lock for the same file.");
            }

            // A second instance one day later must write a different file.
            var tomorrow = now.AddDays(1);
            var log2 = new LauncherLog(root, () => tomorrow);
            log2.Append("app.start", "ok");
            if (!File.Exists(log2.PathFor(tomorrow)) || log2.PathFor(tomorrow) == log.PathFor(now))
                throw new Exception("Launcher log did not roll over by UTC day.");
            // A fragment with no newline, as a write still in progress leaves it.
            File.AppendAllText(log2.PathFor(tomorrow), """{"action":"app.st""");

            // A page of two: the old file's one line is consumed but is not an event, today's two
            // lines fill the page, and the later day stays out of the cursor.
            var first2 = log.Read(null, maxEvents: 2, maxBytes: 49_152, maxScan: 1_048_576);
            if (first2.Events.Count != 2 || !first2.More || At(first2.Next, "20260801") != 1 ||
                At(first2.Next, "20260917") != 2 || At(first2.Next, "20260918") != -1 ||
                first2.Events[0].GetProperty("action").GetString() != "ecw.request")
                throw new Exception("Launcher log's first page is wrong.");
            // The later day's whole line is read, and the fragment after it stays unconsumed.
            var second2 = log.Read(first2.Next, 200, 49_152, 1_048_576); // The torn line waits.
            if (second2.Events.Count != 1 || second2.More || At(second2.Next, "20260918") != 1 ||
                At(second2.Next, "20260917") != 2 ||
                second2.Events[0].GetProperty("action").GetString() != "app.start")
                throw new Exception("Launcher log's next page is wrong.");
            // With nothing new, a third call must return no events.
            if (log.Read(second2.Next, 200, 49_152, 1_048_576).Events.Count != 0)
                throw new Exception("Launcher log read a line twice.");
            // A day's file replaced at a length not past what was read is read from its top.
            foreach (var regrown in new[] { 1, 3 })
            {
                // Each replacement's first line carries a later timestamp, so its fingerprint
                // differs. With one line the file is also shorter than the cursor; with three it
                // is longer, so only the fingerprint catches it.
                var other = Path.Combine(root, "replaced-" + regrown);
                Directory.CreateDirectory(other);
                var laterLog = new LauncherLog(other, () => now);
                laterLog.Append("app.start", "ok");
                laterLog.Append("app.stop", "stopped");
                var cursor = laterLog.Read(null, 200, 49_152, 1_048_576).Next;
                File.Delete(laterLog.PathFor(now));
                var replacementLog = new LauncherLog(other, () => now.AddSeconds(regrown));
                for (int i = 0; i < regrown; i++) replacementLog.Append("app.reload", "ok");
                if (replacementLog.Read(cursor).Events.Count != regrown)
                    throw new Exception($"A replaced day's file with {regrown} new lines was not read from its top.");
            }
            // A day's file that cannot be read does not make the read return nothing: the day before
            // is still read, and the day itself goes back once it can be read again. (One held open
            // for writing refuses every other open.)
            var held = Path.Combine(root, "locked");
            Directory.CreateDirectory(held);
            // Two days, so one can be locked while the other is still read.
            new LauncherLog(held, () => now).Append("app.start", "ok");
            new LauncherLog(held, () => tomorrow).Append("app.start", "ok");
            LauncherLog.Page skipping;
            // FileShare.None makes the reader's open of that day fail.
            using (new FileStream(Path.Combine(held, "launcher-20260917.jsonl"),
                FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                skipping = new LauncherLog(held, () => now).Read(null);
            }
            // With the lock gone, the day missing from the cursor is read from its top.
            var regained = new LauncherLog(held, () => now).Read(skipping.Next);
            if (skipping.Events.Count != 1 || skipping.Next.Files.ContainsKey("20260917") ||
                regained.Events.Count != 1 || regained.Next.Files.Count != 2)
                throw new Exception("A launcher log file that could not be read held back the others.");
            // A page is bounded by bytes it scans, not only lines it keeps; a line bigger than its
            // chunk is read whole, on either side of the page's budget.
            var scanning = Path.Combine(root, "old-lines");
            Directory.CreateDirectory(scanning);
            // Ten lines of under 100 bytes each, none with an action key, come before the one real
            // event.
            File.WriteAllText(Path.Combine(scanning, "launcher-20260917.jsonl"),
                string.Concat(Enumerable.Repeat("""{"utc":"2026-08-01T00:00:00Z","event":"launcher_started"}""" + "\n", 10)));
            var journal = new LauncherLog(scanning, () => now);
            journal.Append("app.start", "ok");
            // With maxScan at 100, each page stops after its second scanned line, so several empty
            // pages come before the event.
            var stepped = new List<LauncherLog.Page> { journal.Read(null, 200, 49_152, maxScan: 100) };
            while (stepped[^1].More && stepped.Count < 20)
                stepped.Add(journal.Read(stepped[^1].Next, 200, 49_152, maxScan: 100));
            if (stepped.Count < 4 || stepped[0].Events.Count != 0 ||
                stepped.Sum(scan => scan.Events.Count) != 1 || stepped[^1].More)
                throw new Exception("A launcher log read past its scan budget, or stopped short of the event.");
            var longer = Path.Combine(root, "long");
            Directory.CreateDirectory(longer);
            // A first line longer than both the 64 KiB read buffer and HeadBytes, so it spans
            // chunks and is fingerprinted from its first 64 KiB.
            File.WriteAllText(Path.Combine(longer, "launcher-20260917.jsonl"), new string('x', 70 * 1024) + "\n");
            var spanning = new LauncherLog(longer, () => now);
            for (int i = 0; i < 1000; i++) spanning.Append("ecw.request", "slow", new { duration_ms = 12_000L + i });
            var allRead = spanning.Read(null, maxEvents: 5000, int.MaxValue, int.MaxValue);
            // Appended after the read, so the next page must find it from the saved position.
            spanning.Append("app.stop", "stopped");                      // After the long line
            var stop2 = spanning.Read(allRead.Next);                     // finds a newline where the
            if (allRead.Events.Count != 1000 || allRead.More ||          // reader's chunk began.
                allRead.Events[999].GetProperty("duration_ms").GetInt64() != 12_999 ||
                stop2.Events.Count != 1 || stop2.Events[0].GetProperty("action").GetString() != "app.stop")
                throw new Exception("A launcher log line across the reader's chunks, or after a long first line, was misread.");
            // A line still being written when it is read is left until it is whole, exactly once.
            var racing = Path.Combine(root, "raced-line");
            Directory.CreateDirectory(racing);
            // Starts torn. The callback completes it right after open, when Head has already
            // returned empty.
            File.WriteAllText(Path.Combine(racing, "launcher-20260917.jsonl"), """{"action":"app.st""");
            var writing = new LauncherLog(racing, () => now)
            {
                Reading = (path, chunk) => { if (chunk == 0) File.AppendAllText(path, "art\",\"outcome\":\"ok\"}\n"); }
            };
            // Only the fingerprint retaken while reading lets the next reader accept this cursor
            // instead of rereading from the top.
            var mid = writing.Read(null);
            if (mid.Events.Count != 1 || new LauncherLog(racing, () => now)
                .Read(mid.Next).Events.Count != 0)
                throw new Exception("A launcher log line finished while it was read was sent twice.");
            var blank = Path.Combine(root, "empty-line");
            Directory.CreateDirectory(blank);
            // Empty at open. The callback then adds an empty first line and one event.
            File.WriteAllText(Path.Combine(blank, "launcher-20260917.jsonl"), "");
            var blanking = new LauncherLog(blank, () => now)
            {
                Reading = (path, chunk) => { if (chunk == 0) File.AppendAllText(path,
                    "\n" + """{"action":"app.start","outcome":"ok"}""" + "\n"); }
            };
            var hidden = blanking.Read(null);
            if (hidden.Events.Count != 1 || new LauncherLog(blank, () => now)
                .Read(hidden.Next).Events.Count != 0)
                throw new Exception("A launcher log file whose first line is empty was sent twice.");
            // A day's file that stops being read keeps the lines read from it, and its own cursor.
            var failing = Path.Combine(root, "failing");
            Directory.CreateDirectory(failing);
            var wrote = new LauncherLog(failing, () => now);
            // A thousand lines fill more than one 64 KiB chunk, so the failure at chunk 1 lands
            // mid-file.
            for (int i = 0; i < 1000; i++) wrote.Append("ecw.request", "slow", new { duration_ms = 12_000L + i });
            new LauncherLog(failing, () => tomorrow).Append("app.start", "ok");
            var killed = new LauncherLog(failing, () => now)
            {
                Reading = (_, chunk) => { if (chunk == 1) throw new IOException("lost"); }
            };
            var kept = killed.Read(null, 5000, int.MaxValue, int.MaxValue);
            // Resuming from the kept cursor must yield each duration exactly once across both
            // pages.
            var resumed = wrote.Read(kept.Next, 5000, int.MaxValue, int.MaxValue);
            var durations = kept.Events.Concat(resumed.Events)
                .Where(found => found.GetProperty("action").GetString() == "ecw.request")
                .Select(found => found.GetProperty("duration_ms").GetInt64()).ToList();
            if (kept.Events.Count < 2 || kept.Events.Count > 1000 ||
                kept.Events[^1].GetProperty("action").GetString() != "app.start" || durations.Count != 1000 ||
                durations.Distinct().Count() != 1000)
                throw new Exception("A launcher log file that failed partway lost, or repeated, what was read of it.");
            var edging = Path.Combine(root, "chunk-edge");
            Directory.CreateDirectory(edging);
            // A line exactly one buffer long puts its newline at the first byte of the second
            // chunk.
            File.WriteAllText(Path.Combine(edging, "launcher-20260917.jsonl"),
                new string('x', 64 * 1024) + "\n" + """{"action":"app.start","outcome":"ok"}""" + "\n");
            if (new LauncherLog(edging, () => now).Read(null).Events.Count != 1)
                throw new Exception("A launcher log line after a chunk-long one was lost.");
            var exact = Path.Combine(root, "exact");
            Directory.CreateDirectory(exact);
            var fitted = new LauncherLog(exact, () => now);
            fitted.Append("app.start", "ok");
            fitted.Append("app.stop", "stopped");
            // The lines' lengths summed without newlines, the same measure Read's byte budget
            // uses.
            var total = File.ReadAllLines(fitted.PathFor(now)).Sum(line => Encoding.UTF8.GetByteCount(line));
            var enough = fitted.Read(null, 200, total, 1_048_576);
            // One byte short admits only the first event, which is always let in.
            if (enough.Events.Count != 2 || enough.More || fitted.Read(null, 200, total - 1, 1_048_576).Events.Count != 1)
                throw new Exception("A launcher log page is not bounded at exactly its bytes.");
            // With and without a byte-order mark, the first line must parse.
            foreach (var mark in new[] { "\uFEFF", "" })
            {
                var aligned = Path.Combine(root, $"mark-{mark.Length}");
                Directory.CreateDirectory(aligned);
                File.WriteAllBytes(Path.Combine(aligned, "launcher-20260917.jsonl"),
                    Encoding.UTF8.GetBytes(mark + """{"action":"app.start","outcome":"ok"}""" + "\n"));
                if (new LauncherLog(aligned, () => now).Read(null).Events.Count != 1)
                    throw new Exception("A launcher log's first line was not read after its byte-order mark.");
            }
            // A day's file cut back shorter than what was read is read from its top.
            var shrinking = Path.Combine(root, "cut");
            Directory.CreateDirectory(shrinking);
            var cutFile = new LauncherLog(shrinking, () => now);
            cutFile.Append("app.start", "ok");
            cutFile.Append("app.stop", "stopped");
            var fresh = cutFile.Read(null).Next;
            var oneLine = File.ReadAllBytes(cutFile.PathFor(now));
            // Truncates the file to its first line, leaving it shorter than the cursor.
            File.WriteAllBytes(cutFile.PathFor(now), oneLine[..(Array.IndexOf<byte>(oneLine, (byte)'\n') + 1)]);
            if (cutFile.Read(fresh).Events.Count != 1)
                throw new Exception("A day's file cut shorter was not read from its top.");
            // Completes the earlier fragment in the later day's file.
            File.AppendAllText(log2.PathFor(tomorrow), "rt\",\"outcome\":\"ok\"}\n");
            var third = log.Read(second2.Next, 200, 49_152, 1_048_576);
            if (third.Events.Count != 1 || At(third.Next, "20260918") != 2)
                throw new Exception("Launcher log did not read a line once it was whole.");

            // A line that is whole but not an object (a write that lost an interleaving) is passed over;
            // a torn line at the end is waited for and written around when its writer stops.
            File.AppendAllText(log2.PathFor(tomorrow), """{"action":"torn""");
            // A new instance has not settled this day, so it checks the tail, finds the fragment
            // and writes a newline first.
            var log3 = new LauncherLog(root, () => tomorrow);
            log3.Append("app.start", "ok");
            var pieces = File.ReadAllLines(log2.PathFor(tomorrow));
            if (pieces.Length != 4 || pieces[2] != """{"action":"torn""" ||
                !pieces[3].Contains("\"app.start\""))
                throw new Exception("A torn launcher log line swallowed the next one.");
            // The fragment, now a whole line that is not JSON, is skipped, and the cursor reaches
            // all four lines.
            var fourth = log.Read(third.Next, 200, 49_152, 1_048_576);
            if (fourth.Events.Count != 1 || At(fourth.Next, "20260918") != 4)
                throw new Exception("The line after a torn one was not read.");

            // A clock set back does not make the log read old lines again, and does not lose new ones.
            new LauncherLog(root, () => now).Append("app.reload", "ok");
            // A write to the earlier day after the later one was read must still be found, since
            // each day keeps its own position.
            var fifth = log.Read(fourth.Next, 200, 49_152, 1_048_576);
            if (fifth.Events.Count != 1 ||
                fifth.Events[0].GetProperty("action").GetString() != "app.reload")
                throw new Exception("A clock set back lost, or repeated, the launcher log.");
            // A page that ends early keeps where the later files were.
            new LauncherLog(root, () => now).Append("app.reload", "ok");
            new LauncherLog(root, () => now).Append("app.reload", "ok");
            new LauncherLog(root, () => tomorrow).Append("app.stop", "stopped");
            // maxEvents of 1 stops in today's file, so the later day's entry must carry over
            // unchanged from the incoming cursor.
            var page1 = log.Read(fifth.Next, 1);
            var page2 = log.Read(page1.Next, 200);
            if (page1.Events.Count != 1 || !page1.More ||
                page1.Next.Files["20260918"] != fifth.Next.Files["20260918"] ||
                page2.Events.Count != 2 || page2.More ||
                page2.Events[1].GetProperty("action").GetString() != "app.stop")
                throw new Exception("A launcher log page that ended early lost where the later files were.");
            // A cursor naming a day with no file: Read ignores that day and drops it from the next
            // cursor.
            var rearrived = log.Read(new LauncherLog.Cursor(new Dictionary<string, LauncherLog.FilePosition>
                { ["20269999"] = new(3, "0123456789abcdef") }), 1);
            if (rearrived.Events.Count != 1 || rearrived.Next.Files.ContainsKey("20269999"))
                throw new Exception("A launcher log cursor naming no file held the files back, or was kept.");
            // Another log in the same folder writing at the same time does not stop this one reading.
            using (new FileStream(log2.PathFor(tomorrow), FileMode.Append, FileAccess.Write, FileShare.Read))
            {
                if (log.Read(null).Events.Count == 0)
                    throw new Exception("The launcher log could not be read while it was being written.");
            }

            // The standard fields cannot be forged by the event's own.
            log.Append("app.reload", "ok", new { machine_id = "machine-forged", source = "companion", session_id = "x" });
            var lastLine = File.ReadAllLines(log.PathFor(now))[^1];
            if (lastLine.Contains("machine-forged") || lastLine.Contains("\"source\":\"companion\"") ||
                lastLine.Contains("\"session_id\":\"x\""))
                throw new Exception("A launcher log field overrode the event's own.");

            // A log folder that cannot be read reads nothing, and keeps its cursor.
            var after = new LauncherLog.Cursor(new Dictionary<string, LauncherLog.FilePosition>
                { ["20260917"] = new(42, "0123456789abcdef") });
            // A NUL character makes the path invalid, so the listing throws and the incoming
            // cursor comes back as the same object.
            var nowhere = new LauncherLog(root + "\0bad", () => now).Read(after);
            if (nowhere.Events.Count != 0 || nowhere.Next != after)
                throw new Exception("An unreadable launcher log folder read events, or lost the cursor.");

            // Every eCW operation the Companion page asks for has an action of its own; any other is ecw.request.
            foreach (var (operation, expected) in new[]
            {
                ("read-schedule-provider", "ecw.read_schedule"), ("read-open-encounter", "ecw.read_open_chart"),
                ("current-user-id", "ecw.read_user"), ("refresh-progress-note", "ecw.refresh_note"),
                ("current-user-name", "ecw.read_user"), ("read-file", "ecw.read_file"),
                ("request", "ecw.request"), ("Patient Name", "ecw.request")
            })
            {
                // Builds {"operation": ...} through the serializer, so each name is escaped
                // properly.
                using var request = JsonDocument.Parse(
                    JsonSerializer.Serialize(new { operation }));
                if (EcwAction(request.RootElement) != expected)
                    throw new Exception($"The eCW operation {operation} is not logged as {expected}.");
            }
            // A big page is still read one line at a time, not held at once.
            var small = log.Read(null, maxEvents: 200, maxBytes: 10);
            // With maxBytes at 10, the first event is let in whatever its size, and the second is
            // not.
            if (small.Events.Count != 1 || !small.More || At(small.Next, "20260917") != 1)
                throw new Exception("Launcher log page size is not bounded, or a long line stalls it.");
            // A torn line larger than the file allows still gets its own line written after it;
            // and an oversized line is never written to a file whole.
            File.WriteAllText(log.PathFor(now), new string('x', 5_242_870)); // torn, no newline
            // The file's length plus any line passes the 5,242,880-byte cap, so the full marker is
            // written instead, after a settling newline.
            new LauncherLog(root, () => now).Append("ecw.request", "slow", new { duration_ms = 12_000L });
            var torn = File.ReadAllLines(log.PathFor(now));
            if (torn.Length != 2 || !torn[0].EndsWith('x') ||
                !torn[1].Contains("\"action\":\"storage.write_log\""))
                throw new Exception("A torn full launcher log swallowed its full-file line.");
            // Same size but ending in a newline: the first append writes the marker and marks the
            // day full, and the second is refused at once.
            File.WriteAllText(log.PathFor(now), new string('x', 5_242_870) + "\n");
            log.Append("ecw.request", "slow", new { duration_ms = 12_000L });
            log.Append("ecw.request", "slow", new { duration_ms = 13_000L });
            var capped = File.ReadAllText(log.PathFor(now));
            if (!capped.EndsWith("\"category\":\"full\"}\n") || capped.Contains("\"slow\""))
                throw new Exception("Launcher log size cap failed.");

            // A recording's own file is told apart from the log's file and its cursor: the log's day
            // of the same date is read from its top, its cursor's days do not match it, and its own
            // cursor can be used on the log, which only counts.
            var sent = Path.Combine(root, "sent");
            // Two past days and today, all written by recording instances keyed on kind under
            // their own prefix.
            var twoAgo = now.AddDays(-2);
            var oneAgo = now.AddDays(-1);
            // Each call makes a fresh deleting instance whose clock is fixed to the given day.
            LauncherLog RecordsDay(DateTime day) => new(sent, () => day, "debug", "kind",
                deletesSent: true);
            string HistoryFile(DateTime day) => RecordsDay(day).PathFor(day);
            RecordsDay(twoAgo).Record("ecw.screen", new { frame = "/a" });
            RecordsDay(oneAgo).Record("ecw.screen", new { frame = "/b" });
            RecordsDay(now).Record("ecw.screen", new { frame = "/c" });
            // A file under the default prefix for the same day in the same folder, which the
            // recording must neither read nor delete.
            new LauncherLog(sent, () => twoAgo).Append("app.start", "ok");  // a line about itself
            var logAtTop = RecordsDay(now);
            // Three kind lines; the default-prefix file is excluded by its prefix.
            var pageOne = logAtTop.Read(null);
            // Deleting before reading, which deletes what was never read, deletes nothing.
            logAtTop.DeleteRead(null);
            // An empty cursor names no days, so nothing is deleted.
            logAtTop.DeleteRead(LauncherLog.Cursor.Start);
            if (pageOne.Events.Count != 3 ||
                !File.Exists(HistoryFile(twoAgo)) || !File.Exists(HistoryFile(oneAgo)))
                throw new Exception("A recording's day was deleted before the page had sent it.");
            // A log not made to delete what it sent deletes nothing, whatever its prefix.
            var keeping = new LauncherLog(sent, () => now);
            // deletesSent is false for both of these instances, so DeleteRead returns at once.
            keeping.DeleteRead(keeping.Read(null).Next);
            new LauncherLog(sent, () => now, "debug", "kind").DeleteRead(pageOne.Next);
            if (!File.Exists(keeping.PathFor(twoAgo)) || !File.Exists(HistoryFile(twoAgo)))
                throw new Exception("A log not made to delete what was sent deleted a day.");
            // A sent day that gained a line is kept; every other sent day is deleted, and today's never is.
            RecordsDay(oneAgo).Record("ecw.screen", new { frame = "/b2" });
            logAtTop.DeleteRead(pageOne.Next);
            if (File.Exists(HistoryFile(twoAgo)) || !File.Exists(HistoryFile(oneAgo)) ||
                !File.Exists(HistoryFile(now)) ||
                !File.Exists(new LauncherLog(sent, () => twoAgo).PathFor(twoAgo)))
                throw new Exception("A recording's sent day was kept, or one not all sent, today's, or the log's own was deleted.");
            // The line it gained is read, and the deleted day leaves the cursor.
            var tailed = logAtTop.Read(pageOne.Next);
            if (tailed.Events.Count != 1 || tailed.Next.Files.ContainsKey(twoAgo.ToString("yyyyMMdd")))
                throw new Exception("A recording's deleted day was still read, or still in the cursor.");
            // A day the name came back under, bigger than what was read, is not deleted unread.
            RecordsDay(twoAgo).Record("ecw.screen", new { frame = "/x" });
            // The recreated file's first line differs from the one the cursor saw, so the
            // fingerprint check keeps it.
            logAtTop.DeleteRead(pageOne.Next);
            if (!File.Exists(HistoryFile(twoAgo)))
                throw new Exception("A recording's day written again under its name was deleted unread.");
            // A day whose whole lines were all sent is deleted, though its last line is torn.
            File.AppendAllText(HistoryFile(oneAgo), """{"kind":"torn""");
            // Only a fragment with no newline follows the cursor's position, so the day goes.
            logAtTop.DeleteRead(tailed.Next);
            if (File.Exists(HistoryFile(oneAgo)) || !File.Exists(HistoryFile(now)))
                throw new Exception("A recording's sent day ending in a torn line was kept, or today's was deleted.");
            // A long line not yet read keeps its day; a long torn one after what was sent does not.
            RecordsDay(oneAgo).Record("ecw.screen", new { frame = "/long" });
            // This cursor is taken before the long line exists.
            var readCursor = logAtTop.Read(null).Next;
            // A line over 100 KiB spans several reader chunks, so ReadToEnd must look past its
            // first chunk for the newline.
            RecordsDay(oneAgo).Record("ecw.screen", new { frame = "/" + new string('y', 100 * 1024) });
            logAtTop.DeleteRead(readCursor);   // its long line not yet read
            if (!File.Exists(HistoryFile(oneAgo)))
                throw new Exception("A recording's day with a long line not yet read was deleted.");
            readCursor = logAtTop.Read(readCursor).Next;   // now it has been
            // A torn fragment over 200 KiB with no newline after the read position still lets the
            // day be deleted.
            File.AppendAllText(HistoryFile(oneAgo), "{\"kind\":\"" + new string('x', 200 * 1024));
            logAtTop.DeleteRead(readCursor);
            if (File.Exists(HistoryFile(oneAgo)))
                throw new Exception("A recording's sent day ending in a long torn line was kept.");
            // An unread line ending exactly at a chunk's edge keeps its day.
            foreach (var at in new[] { 64 * 1024, 128 * 1024 })
            {
                var edged = Path.Combine(root, $"sent-edge-{at}");
                // One instance writes the earlier day without deleting; the other reads and
                // deletes with today's clock.
                var waiting = new LauncherLog(edged, () => oneAgo, "debug", "kind");
                var sender = new LauncherLog(edged, () => now, "debug", "kind", deletesSent: true);
                waiting.Record("ecw.screen", new { frame = "/e" });
                var readEdge = sender.Read(null).Next;
                var path = waiting.PathFor(oneAgo);
                const string opening = """{"kind":"ecw.screen","frame":"/""";
                // The appended line is at bytes long before its newline. Counted from the cursor,
                // the newline is therefore the first byte after one or two full 64 KiB chunks, and
                // ReadToEnd must still find it.
                File.AppendAllText(path, opening + new string('z', at - opening.Length - 2) + "\"}\n");
                sender.DeleteRead(readEdge);
                if (!File.Exists(path))
                    throw new Exception($"A recording's day with an unread line ending {at} bytes on was deleted.");
            }
            // A day is not deleted while its writer holds the lock and writes a line to it; a line
            // waiting for the lock is written once it is free.
            var locking = Path.Combine(root, "sent-lock");
            var lockPath = new LauncherLog(locking, () => oneAgo, "debug", "kind")
                .PathFor(oneAgo);
            new LauncherLog(locking, () => oneAgo, "debug", "kind").Record("ecw.screen", new { frame = "/l" });
            var lockHolder = new LauncherLog(locking, () => now, "debug", "kind", deletesSent: true);
            var lockRead = lockHolder.Read(null).Next;
            var lockBefore = File.ReadAllText(lockPath);
            Task sending;
            // The test holds the deleter's gate, so DeleteRead blocks at its lock while the test
            // appends a line. Once the lock is released, the check sees the new newline and keeps
            // the day.
            lock (lockHolder.gate)
            {
                sending = Task.Run(() => lockHolder.DeleteRead(lockRead));
                // Gives the task time to reach the lock before the line is appended.
                Thread.Sleep(300);
                File.AppendAllText(lockPath, """{"kind":"ecw.screen","frame":"/l2"}""" + "\n");
            }
            sending.Wait();
            if (!File.Exists(lockPath) || !File.ReadAllText(lockPath).StartsWith(lockBefore) ||
                File.ReadAllText(lockPath) == lockBefore)
                throw new Exception("A recording's day was deleted while a line was being written to it.");
            Task<bool> waiter;
            lock (lockHolder.gate)
            {
                // Record waits on the same lock, so it cannot finish within 300 ms while the test
                // holds that lock.
                waiter = Task.Run(() => lockHolder.Record("ecw.screen", new { frame = "/w" }));
                if (waiter.Wait(300))
                    throw new Exception("A recording's line was written while its writer's lock was held.");
            }
            // Once the lock is released, the waiting line is written.
            waiter.Wait();
            if (!File.ReadAllText(lockHolder.PathFor(now)).Contains("\"frame\":\"/w\""))
                throw new Exception("A recording's line waiting for its lock was lost.");
            // A log whose folder cannot be made reads nothing.
            var brokenSent = new LauncherLog(Path.Combine(keep, "cannot-be-a-directory"),
                () => now, "launcher", "action");
            brokenSent.Append("app.start", "ok");
            if (brokenSent.Read(null).Events.Count != 0)
                throw new Exception("An unwritable launcher log read events.");
        }
        finally
        {
            // A cleanup failure is swallowed here.
            try { Directory.Delete(root, true); } catch { }
        }
    }
}
