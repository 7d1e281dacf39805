using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using TorbeRex.Studio.Core.Scripting;

namespace TorbeRex.Studio.Core.Engine;

/// <summary>What the client asks of the engine: the most rows a refresh reads from a source.</summary>
public sealed record EngineDefaults(long MaximumSourceIORows = 1_000_000);

/// <summary>The transport: every request carries the per-process key; a failed one becomes an <see cref="EngineException"/>.</summary>
public sealed partial class EngineClient
{
    private const int hardInterruptSeconds = 5;
    private readonly HttpClient Http;
    private readonly SemaphoreSlim sync = new(1, 1);
    private readonly string bridgeName;
    private readonly EngineDefaults defaults = new();
    private bool disposed;

    /// <param name="bridgeName">the engine's name, as messages say it.</param>
    public EngineClient(Uri baseAddress, string key, string bridgeName = "TorbeRex")
    {
        BaseAddress = baseAddress;
        this.key = key;
        this.bridgeName = bridgeName;
        // Timeout is infinite because refreshes can run long; the default HttpClient timeout is
        // 100 seconds. A request ends early only by its CancellationToken or a transport failure.
        Http = new HttpClient { BaseAddress = baseAddress, Timeout = Timeout.InfiniteTimeSpan };
        // The key is a default header, so every request carries it, including PostRawAsync, which
        // bypasses SendAsync.
        Http.DefaultRequestHeaders.Add("X-TorbeRex-Key", key);
    }

    private async Task<JsonDocument> PostAsync(string path, JsonObject? body, KeyValuePair<string, string>? header = null,
        CancellationToken ct = default)
    {
        // A null body sends a POST with no content at all.
        using var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = body is null ? null : JsonContent.Create(body) };
        if (header is { } h) request.Headers.Add(h.Key, h.Value);
        return await SendAsync(request, ct).ConfigureAwait(false);
    }

    private async Task<JsonDocument> GetAsync(string path, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, path);
        return await SendAsync(request, ct).ConfigureAwait(false);
    }

    /// <summary>The response as it came; the caller checks its status.</summary>
    private Task<HttpResponseMessage> PostRawAsync(string path, JsonObject body, CancellationToken ct)
        => Http.PostAsync(path, JsonContent.Create(body), ct);

    // One request at a time: the engine answers in order.
    private async Task<JsonDocument> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // Checked before waiting, so a disposed client fails at once instead of queueing.
        ObjectDisposedException.ThrowIf(disposed, this);
        // The wait sits outside the try. A wait cancelled before the slot is taken never reaches
        // the finally, so it never releases a slot it does not hold.
        await sync.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            using var response = await Http.SendAsync(request, ct).ConfigureAwait(false);
            return await ReadJsonAsync(response, ct).ConfigureAwait(false);
        }
        catch (HttpRequestException e)
        {
            // Only transport failures become recoverable. A cancellation passes through unchanged.
            // An error the engine sent is thrown from ReadJsonAsync as an EngineException and is
            // not caught here.
            throw new EngineException($"The {bridgeName} engine is not reachable.", bridgeName, recoverable: true) { Details = e.Message };
        }
        finally { sync.Release(); }
    }

    /// <summary>The body of a successful response; the engine's error, in its own words, otherwise.</summary>
    private async Task<JsonDocument> ReadJsonAsync(HttpResponseMessage r, CancellationToken ct)
    {
        var text = await r.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        // An empty success body reads as an empty object, so callers can still probe it for
        // properties.
        if (r.IsSuccessStatusCode) return JsonDocument.Parse(text.Length == 0 ? "{}" : text);
        // The relationship refusal is tried first. Its payload is a line-based check report, not
        // the usual error object.
        if (RelationshipProblem.Parse(text) is { } problem) throw new RelationshipsRefusedException(problem);
        var error = Json.TryRead(text)["error"] as JsonObject;
        // Wording falls back in order: the error's message, then the raw body, then the HTTP
        // reason phrase, then "".
        var words = error?["message"]?.GetValue<string>() ?? (text.Length > 0 ? text : r.ReasonPhrase ?? "");
        if (error?["code"]?.GetValue<string>() == "needs-credentials")
            throw new NeedsCredentialsException($"The {bridgeName} engine needs credentials for a source.", error["sourceKey"]?.GetValue<string>()) { Details = words };
        throw new EngineException($"The {bridgeName} engine refused the request (status {(int)r.StatusCode}).") { Details = words };
    }

    /// <summary>The notes, then at most <paramref name="max"/> lines of the storage engine's trace.</summary>
    private static IReadOnlyList<string> WithVertiPaqTrace(List<string> details, string? vertipaqTrace, int max)
        => [.. details, .. (vertipaqTrace ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Take(max)];

    /// <summary>
    /// Falls back when the property is missing, is not a number, or does not fit a long. For
    /// example, 1.5 or 1e30 give the fallback.
    /// </summary>
    private static long ReadNumber(JsonElement root, string name, long fallback)
        => root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n) ? n : fallback;
}
