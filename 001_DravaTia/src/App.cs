/*
 * Talks to a WebView2 target over the Chrome DevTools Protocol and turns command-line flags into
 * launch settings. CdpTarget maps the JSON fields of a CDP target description. CdpClient sends one
 * request over an already-connected socket and keeps reading messages until the reply with the
 * same id arrives. Options.Parse validates flags against the build channel and picks a launcher
 * profile, and EcwSession pairs the resulting options with bridge state.
 */
using System.Globalization;
using System.Net.WebSockets;
using System.Net.Sockets;
using System.Buffers.Binary;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Web.WebView2.Core;

internal sealed record CdpTarget(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("url")] string Url,
    [property: JsonPropertyName("webSocketDebuggerUrl")]
        string WebSocketDebuggerUrl);

internal sealed class CdpClient(ClientWebSocket socket)
{
    private int _nextId;

    public async Task<JsonElement> Call(
        string method,
        object? parameters,
        CancellationToken token)
    {
        // Ids start at 1, and each call takes the next one; Interlocked keeps them distinct across
        // overlapping calls.
        var id = Interlocked.Increment(ref _nextId);
        var request = JsonSerializer.SerializeToUtf8Bytes(new
        {
            id,
            method,
            @params = parameters ?? new { }
        });
        await socket.SendAsync(request, WebSocketMessageType.Text, true, token);

        // A message larger than this 1 MiB buffer arrives over several receives and is joined in
        // the MemoryStream.
        var buffer = new byte[1024 * 1024];
        while (true)
        {
            using var response = new MemoryStream();
            WebSocketReceiveResult result;
            do
            {
                result = await socket.ReceiveAsync(buffer, token);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    throw new IOException("The WebView2 target closed the CDP connection.");
                }
                response.Write(buffer, 0, result.Count);
            }
            while (!result.EndOfMessage);

            using var json = JsonDocument.Parse(response.ToArray());
            var root = json.RootElement;
            // Messages with no id, such as CDP events, and replies to other calls are thrown away.
            // Any event that arrives before the matching reply is lost.
            if (!root.TryGetProperty("id", out var responseId)
                || responseId.GetInt32() != id)
            {
                continue;
            }
            // A CDP error reply becomes an exception whose message is the raw error JSON.
            if (root.TryGetProperty("error", out var error))
            {
                throw new InvalidOperationException(error.ToString());
            }
            // Clone before the JsonDocument is disposed.
            return root.GetProperty("result").Clone();
        }
    }
}

internal sealed record Options(
    string Launcher,
    LauncherProfile Profile,
    string CdpUrl,
    int StartupTimeoutSeconds,
    bool NoLaunch,
    bool ProcessCdp = false,
    int? CompanionDebugPort = null)
{
    public string EcwUrl => Profile.EcwUrl;
    public string EcwOrigin => Profile.EcwOrigin;
    public string SidecarUrl => Profile.SidecarOrigin;

    public string? CompanionBrowserArguments => !CompanionDebugPort.HasValue
        ? null
        : $"--remote-debugging-port={CompanionDebugPort.Value} "
            + "--remote-debugging-address=127.0.0.1";

    public static Options Parse(string[] args, string? channel = null)
    {
        channel ??= LauncherProfile.BuildChannel;
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var noLaunch = false;
        var processCdp = false;
        for (var index = 0; index < args.Length; index++)
        {
            // Flags are lowercased, so "--No-Launch" is treated the same as "--no-launch".
            var key = args[index].ToLowerInvariant();
            if (key == "--no-launch") { noLaunch = true; continue; }
            if (key == "--process-cdp") { processCdp = true; continue; }
            if (key is not ("--profile" or "--launcher" or "--cdp-url"
                or "--startup-timeout" or "--companion-debug-port"))
            {
                throw new ArgumentException($"Unknown option {args[index]}. Use --help. URL overrides are not allowed; the eCW address comes from your Norlevia sign-in.");
            }
            // A value must follow the flag and must not start with "--". For example, "--profile
            // --no-launch" fails here as a missing value.
            if (++index >= args.Length || args[index].StartsWith("--"))
            {
                throw new ArgumentException($"Missing value for {key}.");
            }
            // A flag given twice is rejected instead of the later value replacing the earlier one.
            if (!values.TryAdd(key, args[index]))
            {
                throw new ArgumentException($"Duplicate option {key}.");
            }
        }
        if (processCdp && noLaunch)
        {
            throw new ArgumentException("--process-cdp needs a fresh eCW launch; it cannot be combined with --no-launch.");
        }

        // Without --profile, the first profile listed for the channel is used.
        var profile = values.TryGetValue("--profile", out var profileName)
            ? LauncherProfile.Resolve(profileName, channel)
            : LauncherProfile.ForChannel(channel)[0];

        // Defaults to 120 seconds. Parsing uses the current culture, and the accepted range is 1
        // to 3600.
        var startupRaw = values.GetValueOrDefault("--startup-timeout", "120");
        if (!int.TryParse(startupRaw, out var startupTimeout)
            || startupTimeout < 1 || startupTimeout > 3600)
        {
            throw new ArgumentException("Startup timeout must be between 1 and 3600 seconds.");
        }
        var cdpUrl = values.GetValueOrDefault(
            "--cdp-url", "http://127.0.0.1:9222");

        int? companionPort = null;
        if (values.TryGetValue("--companion-debug-port", out var portRaw))
        {
            if (channel != "staging")
            {
                throw new ArgumentException("--companion-debug-port is accepted only by the staging launcher.");
            }
            // NumberStyles.None rejects signs and surrounding whitespace, so "+9333" and " 9333"
            // both fail.
            if (!int.TryParse(
                    portRaw, NumberStyles.None,
                    CultureInfo.InvariantCulture, out var port)
                || port is < 1024 or > 65535)
            {
                throw new ArgumentException("The Companion debug port must be a number from 1024 to 65535.");
            }
            // With the default CDP URL, a companion port of 9222 is rejected. If the CDP URL does
            // not parse as an absolute URI, this check is skipped.
            if (Uri.TryCreate(cdpUrl, UriKind.Absolute, out var debugEndpoint) && debugEndpoint.Port == port)
            {
                throw new ArgumentException("The Companion debug port must not be eCW's debugging port.");
            }
            companionPort = port;
        }

        // Without --launcher, the eCWUrlLaunch.exe path under ProgramData is used.
        return new Options(
            values.GetValueOrDefault(
                "--launcher",
                @"C:\ProgramData\eClinicalWorks\plugin\eCWUrlLaunch.exe"),
            profile,
            cdpUrl,
            startupTimeout,
            noLaunch,
            processCdp,
            companionPort);
    }
}

internal sealed record EcwSession(Options Options, EcwBridgeState Bridge);
