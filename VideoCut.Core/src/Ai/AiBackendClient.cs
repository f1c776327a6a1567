using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using VideoCut.Core.Media;

namespace VideoCut.Core.Ai;

/// <summary>
/// Client for the optional Python AI service, reachable at AI_BACKEND_URL (default http://localhost:8420).
/// The backend only ever receives extracted 16 kHz mono WAVs and small JSON, never your media files.
/// Media is decoded here with FFmpeg before uploading.
/// </summary>
public sealed class AiBackendClient : IDisposable
{
    private readonly HttpClient _http;
    /// <summary>Case-insensitive names + numbers-from-strings, matching the Python service's JSON.</summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
    };

    public Uri BaseUrl { get; }

    /// <summary>Where the backend is looked for when no address is given: AI_BACKEND_URL, else this machine.</summary>
    public static string DefaultBaseUrl => AppInfo.Env("AI_BACKEND_URL") ?? "http://localhost:8420";

    public AiBackendClient(string? baseUrl = null)
    {
        BaseUrl = new Uri((baseUrl ?? DefaultBaseUrl).TrimEnd('/') + "/");
        // One long timeout is shared by every request; only the health probe shortens it.
        _http = new HttpClient { BaseAddress = BaseUrl, Timeout = TimeSpan.FromMinutes(10) };
    }

    /// <summary>
    /// Availability + capabilities of the backend (`GET /health`). Null when it isn't running or unreachable. Cheap and
    /// never throws, short timeout.
    /// </summary>
    public async Task<AiHealth?> HealthAsync(CancellationToken ct = default)
    {
        // The bare catch also swallows the caller's own cancellation, so a cancelled probe returns
        // null rather than throwing.
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Linked to the caller's token, so either the caller's cancel or the 3-second cap
            // stops the probe. The 10-minute client timeout does not apply here.
            cts.CancelAfter(TimeSpan.FromSeconds(3));
            using var resp = await _http.GetAsync("health", cts.Token);
            if (!resp.IsSuccessStatusCode) return null;
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(cts.Token));
            var r = doc.RootElement;
            return new AiHealth(
                r.TryGetProperty("available", out var a) && a.ValueKind == JsonValueKind.True,
                StringList(r, "services"), StringList(r, "models"),
                r.TryGetProperty("gpuAvailable", out var g) && g.ValueKind == JsonValueKind.True,
                r.TryGetProperty("version", out var v) ? v.GetString() : null);
        }
        catch { return null; }
    }

    private static List<string> StringList(JsonElement r, string prop) =>
        r.TryGetProperty(prop, out var el) && el.ValueKind == JsonValueKind.Array
            ? el.EnumerateArray().Select(e => e.ValueKind == JsonValueKind.String ? e.GetString()! : e.ToString()).ToList() : new();

    public static async Task<string> ExtractSpeechWavAsync(string mediaPath, CancellationToken ct = default)
    {
        // A fresh GUID name per call keeps concurrent extractions apart. The caller owns the file
        // and must delete it.
        var wav = Path.Combine(Path.GetTempPath(), $"videocut-ai-{Guid.NewGuid():N}.wav");
        // Drops video and writes mono 16 kHz 16-bit PCM. The -y flag overwrites without prompting.
        try
        {
            await FFmpeg.RunAsync(FFmpeg.FFmpegPath,
                ["-v", "error", "-y", "-i", mediaPath, "-vn", "-ac", "1", "-ar", "16000", "-c:a", "pcm_s16le", wav], ct);
        }
        catch { TryDelete(wav); throw; }
        return wav;
    }

    private static MultipartFormDataContent FileForm(string path)
    {
        var form = new MultipartFormDataContent();
        var content = new StreamContent(File.OpenRead(path));
        content.Headers.ContentType = new MediaTypeHeaderValue("audio/wav");
        form.Add(content, "file", Path.GetFileName(path));
        return form;
    }

    private async Task<T> PostFormAsync<T>(string url, MultipartFormDataContent form, CancellationToken ct)
    {
        using var resp = await SendAsync(() => _http.PostAsync(url, form, ct));
        return JsonSerializer.Deserialize<T>(await resp.Content.ReadAsStringAsync(ct), Json)
               ?? throw new AiBackendException($"Empty response from {url}.");
    }

    private async Task<HttpResponseMessage> SendAsync(Func<Task<HttpResponseMessage>> send)
    {
        HttpResponseMessage resp;
        try { resp = await send(); }
        catch (HttpRequestException e)
        {
            throw new AiBackendException(
                $"Can't reach the AI backend at {BaseUrl}. The speech service isn't running on this PC; see the README section Transcription to set it up.", e);
        }
        catch (TaskCanceledException e) when (e.InnerException is TimeoutException)
        {
            throw new AiBackendException("The AI backend timed out.", e);
        }
        if (!resp.IsSuccessStatusCode)
        {
            // The body is read before disposing so its detail can go into the message. A failed
            // response is never returned to the caller.
            var body = await resp.Content.ReadAsStringAsync();
            resp.Dispose();
            throw new AiBackendException($"AI backend error {(int)resp.StatusCode}: {ErrorDetail(body)}");
        }
        return resp;
    }

    private static string ErrorDetail(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("detail", out var d))
                return d.ValueKind == JsonValueKind.String ? d.GetString()! : d.ToString();
        }
        catch { /* not JSON: show a trimmed raw body */ }
        // Non-JSON bodies, or JSON without "detail", are cut to 300 characters. A 1,000-character
        // HTML error page shows only its first 300.
        return body.Length > 300 ? body[..300] : body;
    }

    public async Task<Transcript> TranscribeAsync(string mediaPath, string? language = null, CancellationToken ct = default)
    {
        var wav = await ExtractSpeechWavAsync(mediaPath, ct);
        try
        {
            // The using scope ends with the try block, before the finally runs, so the WAV's file
            // stream is closed before TryDelete removes it.
            using var form = FileForm(wav);
            if (!string.IsNullOrWhiteSpace(language))
                form.Add(new StringContent(language), "language");
            var response = await PostFormAsync<Transcript>("api/transcribe", form, ct);
            // A null word list becomes empty, and words that are blank after trimming are dropped.
            return response with
            {
                Segments = response.Segments.Select(s => s with
                {
                    Text = s.Text.Trim(),
                    Words = (s.Words ?? []).Select(w => w with { Word = w.Word.Trim() }).Where(w => w.Word.Length > 0).ToList()
                }).ToList()
            };
        }
        finally { TryDelete(wav); }
    }

    /// <summary>Detect filler-word regions (um/uh/etc. or custom, comma-separated).</summary>
    public async Task<List<FillerHit>> DetectFillersAsync(string mediaPath, string? fillerWords = null, double threshold = 0.6, CancellationToken ct = default)
    {
        var wav = await ExtractSpeechWavAsync(mediaPath, ct);
        try
        {
            using var form = FileForm(wav);
            if (!string.IsNullOrWhiteSpace(fillerWords))
                form.Add(new StringContent(fillerWords), "filler_words");
            form.Add(new StringContent(FFmpeg.Inv(threshold)), "threshold");
            return (await PostFormAsync<FillersResponse>("api/analyze/fillers", form, ct)).Fillers ?? [];
        }
        finally { TryDelete(wav); }
    }

    /// <summary>Detect silence ranges (optionally overriding the audio analyzer's noise floor and minimum duration).</summary>
    public async Task<List<SilenceRange>> DetectSilencesAsync(string mediaPath, double? thresholdDb = null, double? minDuration = null, CancellationToken ct = default)
    {
        var wav = await ExtractSpeechWavAsync(mediaPath, ct);
        try
        {
            using var form = FileForm(wav);
            if (thresholdDb.HasValue) form.Add(new StringContent(FFmpeg.Inv(thresholdDb.Value)), "threshold_db");
            if (minDuration.HasValue) form.Add(new StringContent(FFmpeg.Inv(minDuration.Value)), "min_duration");
            return (await PostFormAsync<SilencesResponse>("api/analyze/silences", form, ct)).Silences ?? [];
        }
        finally { TryDelete(wav); }
    }

    /// <summary>
    /// Fillers and Silences are nullable so a missing list can be replaced by an empty one.
    /// </summary>
    private sealed record FillersResponse(List<FillerHit>? Fillers);
    private sealed record SilencesResponse(List<SilenceRange>? Silences);

    /// <summary>Render text to a local WAV voice-over via POST /api/tts/generate.</summary>
    public async Task TextToSpeechAsync(string text, string outputWav,
        string voice = "female", string language = "en", double speed = 1.0, CancellationToken ct = default)
    {
        var body = new { text, language, voice, speed };
        using var resp = await SendAsync(() => _http.PostAsJsonAsync("api/tts/generate", body, ct));
        // Created only after SendAsync has accepted the status, so a backend error leaves no
        // partial file. An existing file is overwritten.
        await using var fs = File.Create(outputWav);
        await resp.Content.CopyToAsync(fs, ct);
    }

    /// <summary>
    /// Turn a natural-language command (e.g. "cut from the first 0:45, remove the silence, speed it up to 1.10 couple times")
    /// into timeline actions via POST /api/llm/command, read as an NDJSON stream: progress events - skipped here - then one
    /// final result line.
    /// </summary>
    /// <param name="timelineState">
    /// JSON-shaped object describing the current project (cutter duration/cuts, timeline clips, speed, silence ranges, subtitle segments),
    /// sent as context for the model.
    /// </param>
    public async Task<AiCommandResult> CommandAsync(string command, object? timelineState = null, CancellationToken ct = default)
    {
        var body = new Dictionary<string, object?> { ["command"] = command, ["timelineState"] = timelineState };
        using var req = new HttpRequestMessage(HttpMethod.Post, "api/llm/command") { Content = JsonContent.Create(body) };
        // Headers-only completion lets the NDJSON lines be read as they arrive instead of
        // buffering the whole stream.
        using var resp = await SendAsync(() => _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct));
        await using var stream = await resp.Content.ReadAsStreamAsync(ct);
        using var reader = new StreamReader(stream, Encoding.UTF8);
        string? line;
        while ((line = await reader.ReadLineAsync(ct)) != null)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            // Each non-blank line must be a single JSON object. A malformed line throws a
            // JsonException that is not wrapped in AiBackendException.
            using var doc = JsonDocument.Parse(line);
            var root = doc.RootElement;
            // An error line fails the call even if a result might have followed. The first result
            // line ends reading.
            if (root.TryGetProperty("error", out var err))
                throw new AiBackendException(err.ToString());
            if (!root.TryGetProperty("result", out var res)) continue; // a progress event: skip it here
            return ParseCommandResult(res);
        }
        // Reached when the stream ends with only progress lines or nothing at all.
        throw new AiBackendException("The AI backend closed the connection without a result.");
    }

    /// <summary>Shape a parsed "result" event into an AiCommandResult with defensive defaults, so a lax/garbled model reply can't NRE the caller.</summary>
    public static AiCommandResult ParseCommandResult(JsonElement res)
    {
        var actions = new List<AiAction>();
        if (res.TryGetProperty("actions", out var actionsEl) && actionsEl.ValueKind == JsonValueKind.Array)
            foreach (var a in actionsEl.EnumerateArray())
            {
                var type = a.TryGetProperty("type", out var t) ? (t.GetString() ?? "") : "";
                string? target = a.TryGetProperty("target", out var tg) && tg.ValueKind == JsonValueKind.String ? tg.GetString() : null;
                // OrdinalIgnoreCase so a numeric param looks up the same under any casing the model happens to use.
                var prms = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
                if (a.TryGetProperty("params", out var pr) && pr.ValueKind == JsonValueKind.Object)
                    foreach (var p in pr.EnumerateObject()) prms[p.Name] = p.Value.Clone(); // Clone: detached from the parsed JsonDocument
                actions.Add(new AiAction(type, target, prms));
            }
        var explanation = res.TryGetProperty("explanation", out var ex) ? (ex.GetString() ?? "") : "";
        // Confidence is 0 when absent or not a number.
        var confidence = res.TryGetProperty("confidence", out var cf) && cf.ValueKind == JsonValueKind.Number && cf.TryGetDouble(out var cv) ? cv : 0d;
        return new AiCommandResult(actions, explanation, confidence);
    }

    /// <summary>Free-form chat with the LLM backend (POST /api/llm/chat). Returns the assistant's reply text.</summary>
    public async Task<string> ChatAsync(string message, string? system = null, CancellationToken ct = default)
    {
        using var resp = await SendAsync(() => _http.PostAsJsonAsync("api/llm/chat", new { message, system }, ct));
        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
        // A reply without "response" yields an empty string.
        return doc.RootElement.TryGetProperty("response", out var r) ? r.GetString() ?? "" : "";
    }

    private static void TryDelete(string path) { try { File.Delete(path); } catch { } }

    public void Dispose() => _http.Dispose();
}

public sealed record TimedLine(double Start, double End, string Text);
public sealed record Chapter(double Time, string Title);
