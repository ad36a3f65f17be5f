/*
 * Tests of the launcher's start, its attach to eCW, the bridge and debug recording, run against
 * FakeEcw, a loopback server that lists pages and answers their debugging sockets. Each test uses
 * a dev profile with a unique name, so its storage folder and logs are its own, and Dispose stops
 * the server and deletes that folder. Attach builds options that connect to the fake endpoint
 * without launching anything. Practice saves the test origin and leaves it confirmed or revoked.
 * Watch wires a connection, a debug capture and a window host into the launcher's watch loop. Log
 * gathers a log's lines so tests can wait for events and check them.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

/// <summary>The launcher's start, against a loopback eCW debugging endpoint.</summary>
public sealed class LauncherStartTests : IDisposable
{
    /// <summary>
    /// FakeEcw lists pages at this origin plus EcwTargets.AppPath, so a practice bound to it
    /// matches them.
    /// </summary>
    private const string Origin = "https://ecw.test";
    private readonly FakeEcw ecw = new();
    /// <summary>
    /// The unique name gives each test a storage folder of its own, which Dispose deletes.
    /// </summary>
    private readonly LauncherProfile profile = LauncherProfile.Dev with { Name = "start-test-" + Guid.NewGuid().ToString("N") };

    public void Dispose()
    {
        ecw.Dispose();
        if (Directory.Exists(profile.StorageDirectory)) Directory.Delete(profile.StorageDirectory, true);
    }

    /// <summary>
    /// --no-launch with --cdp-url attaches to the fake endpoint, and the 5-second startup limit
    /// keeps failures short. The profile is swapped in after parsing.
    /// </summary>
    private Options Attach() => Options.Parse(["--no-launch", "--cdp-url", ecw.Address, "--startup-timeout", "5"], null) with { Profile = profile };

    private EcwOriginBinding Practice(bool confirmed)
    {
        // Accepting first and revoking afterwards leaves practice.json holding Origin either way;
        // only the bridge's permission differs.
        var practice = new EcwOriginBinding(Path.Combine(profile.StorageDirectory, "practice.json"));
        Assert.Equal(EcwOriginAnswer.Confirmed, practice.Accept(Origin, practice.Ticket));
        if (!confirmed) practice.Revoke();
        return practice;
    }

    private static async Task Until(Func<bool> done)
    {
        // Polls up to 200 times at 50 ms, about ten seconds, then asserts so a timeout fails the
        // test.
        for (var i = 0; i < 200 && !done(); i++) await Task.Delay(50);
        Assert.True(done());
    }

    /// <summary>eCW followed as the launcher follows it, with a window host that was never opened.</summary>
    private (EcwOriginBinding, EcwConnection, DebugCapture, Task<int>) Watch(bool confirmed, CancellationTokenSource stop)
    {
        var practice = Practice(confirmed);
        var eCW = new EcwConnection(Attach(), practice);
        // Debug records go to files prefixed debug, keyed by kind, and the capture gets
        // practice.IsCurrent as its ticket check.
        var capture = new DebugCapture(new LauncherLog(profile.StorageDirectory, prefix: "debug", recordKey: "kind", deletesSent: true), practice.IsCurrent, null);
        // The open-window callback always throws, so reaching it would fail the test.
        var host = new CompanionWindowHost(profile, (_, _) => throw new InvalidOperationException(), eCW.Recover, practice, stop);
        // The watch loop's task is returned without being awaited; callers cancel stop and then
        // await it.
        return (practice, eCW, capture, eCW.Watch(host, capture, stop.Token));
    }

    /// <summary>
    /// Reads every line of every prefix-*.jsonl file in the storage folder, so several log files
    /// read as one.
    /// </summary>
    private string[] Log(string prefix) => Directory.GetFiles(profile.StorageDirectory, prefix + "-*.jsonl").SelectMany(File.ReadAllLines).ToArray();

    [Fact]
    public void HelpAndUnknownOptionsAreAnswered()
    {
        // Console output is redirected to capture Main's help text.
        var output = new StringWriter();
        Console.SetOut(output);
        Assert.Equal(0, App.Main(["--help"]));
        Assert.Contains("--startup-timeout", output.ToString());
        // An unknown option's error points to --help, and a startup timeout of 0 is outside 1 to
        // 3600 seconds.
        Assert.Contains("Use --help", Assert.Throws<ArgumentException>(() => Options.Parse(["--url", "x"])).Message);
        Assert.Equal("Startup timeout must be between 1 and 3600 seconds.",
            Assert.Throws<ArgumentException>(() => Options.Parse(["--startup-timeout", "0"])).Message);
    }

    [Fact]
    public async Task TheLauncherAttachesToEcwsPageAndEndsAfterItsGrace()
    {
        // The practice is saved but left unconfirmed for this start.
        Practice(confirmed: false);
        // A one-second grace keeps the wait after eCW's page disappears short.
        App.Grace = TimeSpan.FromSeconds(1);
        var run = App.Run(Attach());
        // The first run is started without awaiting and is still running once its attach is
        // logged.
        await Until(() => Log("launcher").Any(line => line.Contains("\"ecw.attach\"")));
        Assert.False(run.IsCompleted);
        // A second start brings this one's window forward and ends.
        Assert.Equal(0, await App.Run(Attach()).WaitAsync(TimeSpan.FromSeconds(10)));
        // Only one app.start line exists, so the second start ended without logging a start of its
        // own.
        Assert.Single(Log("launcher"), line => line.Contains("\"app.start\""));
        // With no pages listed, the first run ends after its grace with exit code 0 and logs
        // app.stop with ecw_closed.
        ecw.Pages = [];
        Assert.Equal(0, await run.WaitAsync(TimeSpan.FromSeconds(20)));
        var log = Log("launcher");
        Assert.Contains(log, line => line.Contains("\"app.start\""));
        Assert.Contains(log, line => line.Contains("\"app.stop\"") && line.Contains("ecw_closed"));
    }

    [Fact]
    public async Task ABridgeRequestAnswersFromEcwsPageOnlyOnceTheOriginIsConfirmed()
    {
        using var stop = new CancellationTokenSource();
        var (practice, eCW, capture, watching) = Watch(confirmed: false, stop);
        // At least two evaluations show the watch loop is following the page before any request is
        // forwarded.
        await Until(() => ecw.Methods.Count(m => m == "Runtime.evaluate") >= 2);
        var request = JsonDocument.Parse("{\"id\":\"7\",\"operation\":\"current-user-id\"}").RootElement;

        // Before confirmation the forward is answered with a launcher_target_missing diagnostic,
        // not the page's answer.
        var refused = await eCW.Forward(request, capture, stop.Token);
        Assert.Equal("launcher_target_missing", refused.GetProperty("diagnostic").GetProperty("category").GetString());
        Assert.Equal(EcwOriginAnswer.Confirmed, practice.Accept(Origin, practice.Ticket));
        // After confirming with the current ticket, the same request reaches the page. FakeEcw
        // answers 4242 to any expression naming current-user-id, and the reply carries the
        // request's id.
        var answer = await eCW.Forward(request, capture, stop.Token);
        Assert.Equal("4242", answer.GetProperty("result").GetString());
        Assert.Equal("7", answer.GetProperty("id").GetString());
        // The evaluated expression names norlevia-cdp-bridge along with the operation.
        Assert.Contains(ecw.Expressions, e => e.Contains("norlevia-cdp-bridge") && e.Contains("current-user-id"));
        stop.Cancel();
        await watching;
    }

    [Fact]
    public async Task ARequestThatFailsInAReplacedPageIsRecoveredOnceFromTheNewPage()
    {
        // Starts the launcher log so the recovery's ecw.recover event is written where the test
        // checks for it.
        LauncherLog.Start(profile.StorageDirectory, Path.Combine(profile.StorageDirectory, "machine-id"));
        using var stop = new CancellationTokenSource();
        var (practice, eCW, capture, watching) = Watch(confirmed: true, stop);
        await Until(() => ecw.Methods.Count(m => m == "Runtime.evaluate") >= 2);
        // Watching ends, so only the recovery can find the new page.
        stop.Cancel();
        await watching;
        using var asking = new CancellationTokenSource();
        // A window made here would leave its synchronization context on the test's thread, which pumps no messages.
        var context = SynchronizationContext.Current;
        using var window = new CompanionWindow(profile, (request, ask) => eCW.Forward(request, capture, ask), eCW.Recover, practice, asking);
        // Restores the synchronization context saved before the window was made.
        SynchronizationContext.SetSynchronizationContext(context);
        var request = JsonDocument.Parse("{\"id\":\"7\",\"operation\":\"current-user-id\"}").RootElement;
        // The first bridge call is answered through page1.
        Assert.Contains("\"result\":\"4242\"", await window.Bridge(request));
        // page1 is replaced by page2, so an upgrade to page1's socket address now gets a 404. The
        // next call must be recovered once from page2.
        ecw.Pages = [("page2", Origin + EcwTargets.AppPath)];
        Assert.Contains("\"result\":\"4242\"", await window.Bridge(request));
        Assert.Contains(Log("launcher"), line => line.Contains("\"ecw.recover\"") && line.Contains("\"ok\""));
        // Each evaluated bridge expression carries a norlevia-cdp-bridge- name. Two distinct names
        // show the second answer came from a bridge set up again in the new page.
        var bridges = ecw.Expressions.Where(e => e.Contains("current-user-id"))
            .Select(e => System.Text.RegularExpressions.Regex.Match(e, "norlevia-cdp-bridge-\\w+").Value).ToArray();
        Assert.Equal(2, bridges.Distinct().Count());
    }

    [Fact]
    public async Task ARecordingTurnedOnWritesThePagesRequestsAndThePageReadsItByPages()
    {
        using var stop = new CancellationTokenSource();
        var (practice, eCW, capture, watching) = Watch(confirmed: true, stop);
        // Turns recording on with a fresh recordingId, and the answer's result.on must be true.
        var on = JsonDocument.Parse($"{{\"id\":\"1\",\"operation\":\"debug-capture\",\"input\":{{\"on\":true,\"recordingId\":\"{Guid.NewGuid()}\"}}}}").RootElement;
        Assert.True((await eCW.Forward(on, capture, stop.Token)).GetProperty("result").GetProperty("on").GetBoolean());
        // Once recording is on, the events FakeEcw pushes after Network.enable must reach the
        // debug log with the request's path.
        await Until(() => Log("debug").Any(line => line.Contains("\"ecw.request\"")));
        Assert.Contains(Log("debug"), line => line.Contains("\"/mobiledoc/emr/api/patients\""));

        // The page sends the recording on by pages, naming what it has sent.
        JsonElement Read(string cursor) => JsonDocument.Parse($"{{\"id\":\"2\",\"operation\":\"read-log\",\"input\":{{\"log\":\"debug\"{cursor}}}}}").RootElement;
        // A read with no cursor returns a page whose Events include the request, and whose Next is
        // the cursor to pass back.
        var page = (await eCW.Forward(Read(""), capture, stop.Token)).GetProperty("result");
        Assert.Contains(page.GetProperty("Events").EnumerateArray(), e => e.GetProperty("kind").GetString() == "ecw.request");
        // Passing Next back returns only later events, so the request is not seen again.
        var next = (await eCW.Forward(Read(",\"cursor\":" + page.GetProperty("Next").GetRawText()), capture, stop.Token)).GetProperty("result");
        Assert.DoesNotContain(next.GetProperty("Events").EnumerateArray(), e => e.GetProperty("kind").GetString() == "ecw.request");
        // Recording is turned off, then the watch loop is stopped and awaited.
        capture.Set(false, "test", null, null);
        stop.Cancel();
        await watching;
    }

    [Fact]
    public async Task CheckInstallReportsEcwFoundMissingOrAnotherPractices()
    {
        Practice(confirmed: false);
        // Runs CheckInstall with the given endpoint and returns what it printed.
        async Task<string> Check(string cdpUrl)
        {
            var output = new StringWriter();
            Console.SetOut(output);
            await App.CheckInstall(Attach() with { CdpUrl = cdpUrl });
            return output.ToString();
        }
        Assert.Contains("OK    eCW's page is found.", await Check(ecw.Address));
        // Binds port 0 to get a free port, then stops the listener so nothing answers there.
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        var port = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        Assert.Contains("CHECK No eCW debugging endpoint", await Check("http://127.0.0.1:" + port));
        // A page at an origin other than the saved practice's is reported as another practice's.
        ecw.Pages = [("other", "https://other.test" + EcwTargets.AppPath)];
        Assert.Contains("another practice's", await Check(ecw.Address));
    }

    [Fact]
    public void AnInstalledCopyTakesItsRecordAndTheUpdaterRunsOnlyForAReleasedOneStartedWithProcessCdp()
    {
        var options = Options.Parse(["--process-cdp"], "staging") with { Profile = LauncherProfile.Staging };
        // No updater is made for this build as started, without --process-cdp, or with the dev
        // profile.
        Assert.Null(LauncherUpdate.For(options));
        Assert.Null(LauncherUpdate.For(options with { ProcessCdp = false }));
        Assert.Null(LauncherUpdate.For(options with { Profile = LauncherProfile.Dev }));
        // An installed copy started plainly takes its profile and --process-cdp from setup's record.
        var record = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath)!, "installation.json");
        File.WriteAllText(record, """{"profile":"staging","processCdp":true}""");
        try
        {
            // Started with no arguments, the copy takes its profile and --process-cdp from the
            // record; arguments that are given are returned unchanged.
            Assert.Equal(["--profile", "staging", "--process-cdp"], App.Installed([]));
            Assert.Equal(["--profile", "dev", "--no-launch"], App.Installed(["--profile", "dev", "--no-launch"]));
        }
        finally
        {
            // Deleted in finally so later tests do not find an installed copy.
            File.Delete(record);
        }
    }

    /// <summary>
    /// eCW's debugging endpoint on loopback: /json/list, and each page's socket answering the
    /// launcher's sign-in probe, its bridge and a recording's calls as eCW's signed-in page does.
    /// </summary>
    private sealed class FakeEcw : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free loopback port, which Address reads back after Start.
        /// </summary>
        private readonly TcpListener listener = new(IPAddress.Loopback, 0);
        private readonly CancellationTokenSource stop = new();
        /// <summary>
        /// Tests replace this array to change what the page list reports and which socket paths are
        /// accepted; each connection reads it when it is served.
        /// </summary>
        internal (string Id, string Url)[] Pages = [("page1", Origin + EcwTargets.AppPath)];
        /// <summary>
        /// The queues are concurrent because every connection is served on its own task.
        /// Expressions gets an empty string for methods other than Runtime.evaluate, which keeps it
        /// in step with Methods.
        /// </summary>
        internal System.Collections.Concurrent.ConcurrentQueue<string> Methods { get; } = new();
        internal System.Collections.Concurrent.ConcurrentQueue<string> Expressions { get; } = new();

        internal string Address => $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";

        internal FakeEcw()
        {
            listener.Start();
            // Accept loop: each client is served on its own task, and once Dispose stops the
            // listener the pending accept throws and the loop returns.
            _ = Task.Run(async () =>
            {
                while (!stop.IsCancellationRequested)
                {
                    TcpClient client;
                    try { client = await listener.AcceptTcpClientAsync(); }
                    catch { return; }
                    _ = Task.Run(() => Serve(client));
                }
            });
        }

        private async Task Serve(TcpClient client)
        {
            using var _ = client;
            var stream = client.GetStream();
            var head = new StringBuilder();
            var one = new byte[1];
            while (!head.ToString().EndsWith("\r\n\r\n") && await stream.ReadAsync(one, 0, 1) == 1) head.Append((char)one[0]);
            // The request head is read one byte at a time up to the blank line, so no byte past it
            // is consumed. A Sec-WebSocket-Key header marks a socket upgrade.
            var key = System.Text.RegularExpressions.Regex.Match(head.ToString(), "Sec-WebSocket-Key: (\\S+)").Groups[1].Value;
            // An upgrade for a page id not in Pages gets a 404, so a removed page's socket cannot
            // be reopened.
            if (key.Length > 0 && !Pages.Any(p => head.ToString().StartsWith($"GET /devtools/page/{p.Id} ")))
            {
                await Write(stream, Encoding.ASCII.GetBytes("HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"));
                return;
            }
            if (key.Length == 0)
            {
                var list = JsonSerializer.SerializeToUtf8Bytes(Pages.Select(p => new
                {
                    id = p.Id, type = "page", url = p.Url,
                    webSocketDebuggerUrl = Address.Replace("http:", "ws:") + "/devtools/page/" + p.Id,
                }));
                await Write(stream, Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nContent-Length: {list.Length}\r\nConnection: close\r\n\r\n"), list);
                return;
            }
            using (var sha1 = SHA1.Create())
            {
                // Sec-WebSocket-Accept is the base64 of SHA-1 over the key joined to the fixed
                // GUID the WebSocket protocol defines.
                var accept = Convert.ToBase64String(sha1.ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
                await Write(stream, Encoding.ASCII.GetBytes($"HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: {accept}\r\n\r\n"));
            }
            // Each client message is a DevTools command with an id and a method, and each gets a
            // reply with the same id.
            while (await Receive(stream) is { } text)
            {
                using var message = JsonDocument.Parse(text);
                var id = message.RootElement.GetProperty("id").GetInt32();
                var method = message.RootElement.GetProperty("method").GetString()!;
                Methods.Enqueue(method);
                var expression = method == "Runtime.evaluate" ? message.RootElement.GetProperty("params").GetProperty("expression").GetString()! : "";
                Expressions.Enqueue(expression);
                // Replies: an empty result for anything but Runtime.evaluate, true for the sign-in
                // probe, 4242 for an expression naming current-user-id, and an empty array for any
                // other evaluation.
                var result = method != "Runtime.evaluate" ? "{}"
                    : expression == EcwTargets.SignedInExpression ? "{\"result\":{\"type\":\"boolean\",\"value\":true}}"
                    : expression.Contains("current-user-id") ? "{\"result\":{\"type\":\"string\",\"value\":\"4242\"}}"
                    : "{\"result\":{\"type\":\"object\",\"value\":[]}}";
                await Send(stream, $"{{\"id\":{id},\"result\":{result}}}");
                // After Network.enable, one finished fetch of the patients API is pushed as
                // requestWillBeSent, responseReceived and loadingFinished, all with request id R1.
                if (method == "Network.enable")
                {
                    var page = Origin + EcwTargets.AppPath;
                    await Send(stream, $"{{\"method\":\"Network.requestWillBeSent\",\"params\":{{\"requestId\":\"R1\",\"type\":\"Fetch\",\"timestamp\":1.0,\"documentURL\":\"{page}\",\"request\":{{\"url\":\"{Origin}/mobiledoc/emr/api/patients?TrUserId=4242\",\"method\":\"GET\"}}}}}}");
                    await Send(stream, "{\"method\":\"Network.responseReceived\",\"params\":{\"requestId\":\"R1\",\"response\":{\"status\":200,\"mimeType\":\"application/json\"}}}");
                    await Send(stream, "{\"method\":\"Network.loadingFinished\",\"params\":{\"requestId\":\"R1\",\"timestamp\":1.1,\"encodedDataLength\":40}}");
                }
            }
        }

        private static async Task Write(NetworkStream stream, params byte[][] parts)
        {
            foreach (var part in parts) await stream.WriteAsync(part, 0, part.Length);
        }

        private static async Task Send(NetworkStream stream, string text)
        {
            var body = Encoding.UTF8.GetBytes(text);
            // Server frames are unmasked final text frames (0x81). Lengths under 126 fit in the
            // second byte; up to 65535 take 126 plus a 16-bit length; longer bodies throw. For
            // example, a 300-byte body gives 0x81, 126, 1, 44.
            byte[] frame = body.Length < 126 ? [0x81, (byte)body.Length]
                : body.Length < 65536 ? [0x81, 126, (byte)(body.Length >> 8), (byte)body.Length]
                : throw new NotSupportedException();
            await Write(stream, frame, body);
        }

        /// <summary>One client frame (masked, as clients send them), or null once the socket closes.</summary>
        private static async Task<string?> Receive(NetworkStream stream)
        {
            // Reads exactly count bytes, or returns null if the stream ends first.
            async Task<byte[]?> Read(int count)
            {
                var buffer = new byte[count];
                for (var read = 0; read < count;)
                {
                    var got = await stream.ReadAsync(buffer, read, count - read);
                    if (got == 0) return null;
                    read += got;
                }
                return buffer;
            }
            try
            {
                // Opcode 8 in the low four bits is a close frame, treated the same as the end of
                // the stream.
                if (await Read(2) is not { } head || (head[0] & 0x0f) == 8) return null;
                // The low seven bits hold the length; 126 or 127 mean a 16-bit or 64-bit length
                // follows, most significant byte first.
                long length = head[1] & 0x7f;
                if (length == 126) length = (await Read(2) is { } l16 ? l16[0] << 8 | l16[1] : 0);
                else if (length == 127) length = (await Read(8) is { } l64 ? BitConverter.ToInt64(l64.Reverse().ToArray(), 0) : 0);
                // Client frames carry a four-byte mask, applied by XOR to payload byte i as mask[i
                // % 4].
                if (await Read(4) is not { } mask || await Read((int)length) is not { } payload) return null;
                for (var i = 0; i < payload.Length; i++) payload[i] ^= mask[i % 4];
                return Encoding.UTF8.GetString(payload);
            }
            catch (IOException)
            {
                // A connection reset while reading counts as closed.
                return null;
            }
        }

        public void Dispose()
        {
            // Cancelling ends the accept loop's while check, and stopping the listener breaks the
            // accept the loop is waiting in.
            stop.Cancel();
            listener.Stop();
        }
    }
}
