using System.Text.Json;

/// <summary>
/// The practice's eCW address, saved in practice.json, and whether the current Norlevia sign-in
/// has confirmed it. Every sign-in or sign-out moves the ticket, so an answer asked for under an
/// older ticket is stale, and the bridge runs only while the address is confirmed.
/// </summary>
internal sealed class EcwOriginBinding
{
    private readonly object gate = new();
    private readonly string path;
    private string? inProcess;
    private bool confirmed;

    public EcwOriginBinding(string path)
    {
        this.path = path;
        try
        {
            using var saved = JsonDocument.Parse(File.ReadAllText(path));
            Origin = saved.RootElement.GetProperty("origin").GetString();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException
            or KeyNotFoundException or InvalidOperationException)
        {
        }
        inProcess = Origin;
    }

    /// <summary>The saved address, or null before the first sign-in.</summary>
    public string? Origin { get; private set; }

    public long Ticket { get; private set; } = 1;

    public bool BridgeAllowed
    {
        get { lock (gate) { return confirmed; } }
    }

    /// <summary>Whether the program on screen may be this practice's; set by the launcher.</summary>
    public Func<string, bool>? OnScreen { get; set; }

    /// <summary>True while the address is confirmed under the given ticket.</summary>
    public bool IsCurrent(long ticket)
    {
        lock (gate) { return confirmed && Ticket == ticket; }
    }

    /// <summary>Runs <paramref name="allowed"/> with the ticket only while the address is confirmed.</summary>
    public Task<JsonElement> Gate(Func<long, Task<JsonElement>> allowed, Func<Task<JsonElement>> refused)
    {
        long ticket;
        lock (gate)
        {
            if (!confirmed) return refused();
            ticket = Ticket;
        }
        return allowed(ticket);
    }

    /// <summary>
    /// The page's word that this sign-in's practice is at <paramref name="origin"/>. A new address is
    /// saved; it takes effect in this process only when the process had none.
    /// </summary>
    public EcwOriginAnswer Accept(string origin, long ticket)
    {
        lock (gate)
        {
            if (ticket != Ticket) return EcwOriginAnswer.Stale;
            if (!Uri.TryCreate(origin, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps
                || uri.GetLeftPart(UriPartial.Authority) != origin || OnScreen?.Invoke(origin) == false)
            {
                return EcwOriginAnswer.Refused;
            }
            if (Origin != origin)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                    File.WriteAllText(path, JsonSerializer.Serialize(new { origin }));
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException)
                {
                    return EcwOriginAnswer.RestartUnsaved;
                }
                Origin = origin;
            }
            inProcess ??= origin;
            if (inProcess != origin) return EcwOriginAnswer.RestartRequired;
            confirmed = true;
            return EcwOriginAnswer.Confirmed;
        }
    }

    /// <summary>Ends the confirmation: a sign-in or sign-out started.</summary>
    public void Revoke()
    {
        lock (gate)
        {
            Ticket++;
            confirmed = false;
        }
    }
}
