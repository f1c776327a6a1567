using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace VideoCut.Core.Ai;

/// <summary>
/// HTTP client for QuataRel (https://api.quatarel.cloud/v1).
/// The API is OpenAI-compatible: Authorization: Bearer &lt;key&gt;. Text, image and video generation,
/// account balance and the model list all go through one key.
/// </summary>
public sealed class QuataRelClient : IDisposable
{
    public const string DefaultBaseUrl = "https://api.quatarel.cloud/v1";

    /// <summary>
    /// The MCP connector URL for a REST base URL (a trailing /v1 is replaced by /mcp).
    /// </summary>
    public static string McpUrlFor(string baseUrl)
    {
        var url = baseUrl.Trim().TrimEnd('/');
        if (url.EndsWith("/v1", StringComparison.OrdinalIgnoreCase)) url = url[..^3];
        return url + "/mcp";
    }

    /// <summary>
    /// quatarel.cloud's MCP request body limit; bigger generations go over REST.
    /// </summary>
    public const int McpMaxBody = 1_044_480;

    /// <summary>
    /// Published video prices per model at 480p/720p/1080p; NaN where the model has no such size.
    /// </summary>
    public static readonly Dictionary<string, (double P480, double P720, double P1080)> VideoPrices = new(StringComparer.OrdinalIgnoreCase)
    {
        ["seedance-2.0-mini"] = (0.0202, 0.0454, double.NaN),
        ["dreamina-seedance-2-0-fast"] = (0.0349, 0.0786, double.NaN),
        ["seedance-2.5-flash"] = (0.0638, 0.1436, double.NaN),
        ["seedance-2-0"] = (0.0638, 0.1436, 0.3555),
        ["Seedance-2.5"] = (0.0976, 0.2196, 0.5402)
    };

    /// <summary>
    /// Output tokens produced per second of clip, per resolution.
    /// </summary>
    public static readonly Dictionary<string, double> VideoTokensPerSecond = new()
    {
        ["480p"] = 10200,
        ["720p"] = 21600,
        ["1080p"] = 48600,
        ["4k"] = 194400
    };

    /// <summary>
    /// Live per-resolution video rates (USD per 1M video tokens) keyed by model id. When a model has
    /// entries here, they take precedence over <see cref="VideoPrices"/>.
    /// </summary>
    public static Dictionary<string, Dictionary<string, double>> LiveVideoPricing { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Image output: USD per image, updated from the model listing when it publishes a price.
    /// </summary>
    public static readonly Dictionary<string, double> ImagePrices = new(StringComparer.OrdinalIgnoreCase)
    {
        ["seedream-5.5"] = 0.0160,
        ["seedream-5.0-flash"] = 0.0144,
        ["seedream-5.0-lite"] = 0.0252,
        ["seedream-5.0-pro"] = 0.0360
    };

    public static string[] ResolutionsFor(string model)
    {
        // Live entries are filtered to the four known resolutions and returned in ascending order.
        // Other keys are dropped.
        if (LiveVideoPricing.TryGetValue(model, out var live) && live.Count > 0)
            return new[] { "480p", "720p", "1080p", "4k" }.Where(live.ContainsKey).ToArray();
        // A model found in neither table is offered 480p and 720p.
        if (!VideoPrices.TryGetValue(model, out var tier)) return ["480p", "720p"];
        return double.IsNaN(tier.P1080) ? ["480p", "720p"] : ["480p", "720p", "1080p"];
    }

    /// <summary>
    /// Cost estimate in USD for one generation at the given size. Null when the model has no
    /// price for that size.
    /// </summary>
    public static double? EstimateVideoCost(string model, string resolution, int seconds)
    {
        // Live pricing is used only when it has this exact resolution and the token table knows
        // that resolution too. Otherwise the fixed table is consulted, even for a model that has
        // other live entries.
        if (LiveVideoPricing.TryGetValue(model, out var live) && live.TryGetValue(resolution, out var rate) &&
            VideoTokensPerSecond.TryGetValue(resolution, out var tokensPerSecond))
            return rate / 1_000_000 * tokensPerSecond * seconds;
        if (!VideoPrices.TryGetValue(model, out var tier)) return null;
        // Any resolution other than 480p or 1080p is priced at the 720p figure.
        var perMillion = resolution switch
        {
            "480p" => tier.P480,
            "1080p" => tier.P1080,
            _ => tier.P720
        };
        // NaN marks a size the model lacks, so the estimate comes back null rather than NaN.
        if (double.IsNaN(perMillion)) return null;
        // The table value is multiplied by the clip length, so it acts as a price per second.
        // Example: seedance-2-0 at 720p for 5 seconds gives 0.1436 × 5 = 0.718.
        return perMillion * seconds;
    }

    public static readonly string[] ChatModels = ["deepseek-v4-1-flash", "deepseek-v4-1-flash-economy"];
    public static readonly string[] ImageModels = ["seedream-5.5", "seedream-5.0-flash", "seedream-5.0-lite", "seedream-5.0-pro"];
    public static readonly string[] VideoModels = ["seedance-2.0-mini", "dreamina-seedance-2-0-fast", "seedance-2.5-flash", "seedance-2-0", "Seedance-2.5"];

    /// <summary>
    /// Snake-case naming applies to object properties only. Dictionary keys, as in the request
    /// bodies below, are sent exactly as written.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    private readonly HttpClient _http;
    public string BaseUrl { get; }
    public string McpUrl { get; }
    public bool HasKey { get; }
    /// <summary>
    /// API route of the most recent generation: "mcp" or "api". Diagnostic only, never sent anywhere.
    /// </summary>
    public string? LastRoute { get; private set; }
    private int _rpcId;

    public QuataRelClient(string apiKey, string? baseUrl = null, HttpMessageHandler? handler = null)
    {
        BaseUrl = (string.IsNullOrWhiteSpace(baseUrl) ? DefaultBaseUrl : baseUrl.Trim()).TrimEnd('/');
        McpUrl = McpUrlFor(BaseUrl);
        // HttpClient(handler) disposes the handler along with the client by default, so Dispose()
        // ends it too.
        _http = handler is null ? new HttpClient() : new HttpClient(handler);
        // This timeout applies to every request on this client, including downloads from the API
        // host.
        _http.Timeout = TimeSpan.FromMinutes(5);
        HasKey = !string.IsNullOrWhiteSpace(apiKey);
        // Without a key, no Authorization header is set and RequireKey stops every call before it
        // is sent.
        if (HasKey)
            _http.DefaultRequestHeaders.Authorization = new("Bearer", apiKey.Trim());
        _http.DefaultRequestHeaders.UserAgent.ParseAdd(AppInfo.UserAgent);
    }

    private string Url(string path) => BaseUrl + "/" + path.TrimStart('/');

    private void RequireKey()
    {
        if (!HasKey) throw new QuataRelException("Connect QuataRel first: add your key in the AI tab.");
    }

    /// <summary>
    /// One POST/PUT/DELETE against the service. Every non-2xx turns into an <see cref="QuataRelException"/>
    /// naming the stable error code: 401 bad key, 402 low balance, 403 ip_not_allowed, 429 rate limit.
    /// </summary>
    private async Task<JsonElement> SendAsync(HttpMethod method, string path, object? body, CancellationToken ct)
    {
        RequireKey();
        using var req = new HttpRequestMessage(method, Url(path));
        if (body is not null) req.Content = JsonContent.Create(body, options: Json);
        HttpResponseMessage res;
        try
        {
            res = await _http.SendAsync(req, ct).ConfigureAwait(false);
        }
        catch (HttpRequestException ex)
        {
            throw new QuataRelException("Can't reach quatarel.cloud: " + ex.Message, inner: ex);
        }
        catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
        {
            throw new QuataRelException("quatarel.cloud took too long to answer.", inner: ex);
        }

        using (res)
        {
            // The body is read before the status check, so a failure's JSON error can be parsed.
            var text = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            var requestId = res.Headers.TryGetValues("x-request-id", out var ids) ? ids.FirstOrDefault() : null;

            if (!res.IsSuccessStatusCode)
                throw Error(res.StatusCode, text, requestId);

            try
            {
                using var doc = JsonDocument.Parse(text);
                // Clone keeps the element usable after the document is disposed.
                return doc.RootElement.Clone();
            }
            catch (JsonException ex)
            {
                throw new QuataRelException("quatarel.cloud sent an unexpected response.",
                    res.StatusCode, requestId: requestId, inner: ex);
            }
        }
    }

    /// <summary>
    /// Builds the friendly error for a failed HTTP exchange. Known statuses get a sentence that tells the
    /// user what to do; the service's own message is tacked on for anything else.
    /// </summary>
    private static QuataRelException Error(HttpStatusCode status, string body, string? requestId)
    {
        string? message = null;
        string? code = null;
        // An unparsable body is ignored, and the status alone picks the message.
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("error", out var err))
            {
                if (err.ValueKind == JsonValueKind.String) message = err.GetString();
                else
                {
                    message = err.TryGetProperty("message", out var m) ? m.GetString() : null;
                    // A numeric code is kept as its raw text. With no code, the error type stands
                    // in.
                    code = err.TryGetProperty("code", out var c) ? c.ToString()
                        : err.TryGetProperty("type", out var t) ? t.GetString() : null;
                }
            }
        }
        catch (JsonException)
        {
        }

        string? friendly = status switch
        {
            HttpStatusCode.Unauthorized => "QuataRel rejected the key. Check it in the AI tab (Account ▾ → Remove key, then add it again).",
            HttpStatusCode.PaymentRequired => "Your quatarel.cloud balance is too low. Top up at quatarel.cloud.",
            HttpStatusCode.Forbidden when code == "ip_not_allowed" => "This QuataRel key doesn't allow requests from your IP address.",
            HttpStatusCode.TooManyRequests => "quatarel.cloud rate limit reached. Wait a minute and try again.",
            _ => null
        };

        // With neither a known status nor a message, the text reads like "quatarel.cloud error
        // 500".
        var text = friendly ?? message ?? $"quatarel.cloud error {(int)status}";
        // Example: a 402 whose body says "insufficient funds" reads "Your quatarel.cloud balance
        // is too low. Top up at quatarel.cloud. (insufficient funds)".
        if (friendly is not null && message is not null) text += " (" + message + ")";
        return new QuataRelException(text, status, code, requestId);
    }

    // ---------------------------------------------------------------- MCP connector

    /// <summary>
    /// Calls one quatarel.cloud MCP tool and returns its structured result. Errors come back as HTTP status
    /// plus MCP content ("Error 401: …"); both map to <see cref="QuataRelException"/>
    /// with the same codes the REST path uses.
    /// </summary>
    public async Task<JsonElement> CallToolAsync(string name, object arguments, CancellationToken ct = default)
    {
        RequireKey();
        // The id comes from Interlocked, so concurrent calls on one client still get distinct
        // JSON-RPC ids. The @params property serializes as "params".
        var body = JsonSerializer.Serialize(new { jsonrpc = "2.0", id = Interlocked.Increment(ref _rpcId), method = "tools/call", @params = new { name, arguments } }, Json);
        using var req = new HttpRequestMessage(HttpMethod.Post, McpUrl) { Content = new StringContent(body, System.Text.Encoding.UTF8, "application/json") };
        HttpResponseMessage res;
        try
        {
            req.Headers.Accept.ParseAdd("application/json");
            req.Headers.Accept.ParseAdd("text/event-stream");
            res = await _http.SendAsync(req, ct).ConfigureAwait(false);
        }
        catch (HttpRequestException ex)
        {
            throw new QuataRelException("Can't reach the QuataRel MCP connector: " + ex.Message, inner: ex);
        }
        catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
        {
            throw new QuataRelException("The QuataRel MCP connector took too long to answer.", inner: ex);
        }

        using (res)
        {
            var text = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            var requestId = res.Headers.TryGetValues("x-request-id", out var ids) ? ids.FirstOrDefault() : null;

            if (!res.IsSuccessStatusCode) throw Error(res.StatusCode, text, requestId);

            if (res.Content.Headers.ContentType?.MediaType == "text/event-stream")
                text = string.Join("", text.Split('\n').Where(l => l.StartsWith("data:")).Select(l => l[5..].Trim()));

            JsonElement rpc;
            try
            {
                using var doc = JsonDocument.Parse(text);
                rpc = doc.RootElement.Clone();
            }
            catch (JsonException ex)
            {
                throw new QuataRelException("The QuataRel MCP connector sent an unexpected response.",
                    res.StatusCode, requestId: requestId, inner: ex);
            }

            // There are two failure layers. A JSON-RPC error object means the call itself failed,
            // while isError in the result means the tool ran and reported a failure.
            if (rpc.TryGetProperty("error", out var err) && err.ValueKind == JsonValueKind.Object)
                throw new QuataRelException("QuataRel MCP: " + (err.TryGetProperty("message", out var m) ? m.GetString() : "the call failed"), requestId: requestId);
            if (!rpc.TryGetProperty("result", out var result) || result.ValueKind != JsonValueKind.Object)
                throw new QuataRelException("The QuataRel MCP connector sent no result.", requestId: requestId);

            if (result.TryGetProperty("isError", out var errored) && errored.ValueKind == JsonValueKind.True)
                throw ToolError(ResultText(result), requestId);

            // Only structuredContent counts as success. A result that has text but no structured
            // object is raised as an error carrying that text.
            if (result.TryGetProperty("structuredContent", out var structured) && structured.ValueKind == JsonValueKind.Object)
                return structured;

            var textOut = ResultText(result);
            throw new QuataRelException(textOut.Length > 0 ? textOut : "The MCP tool " + name + " returned nothing.", requestId: requestId);
        }
    }

    private static string ResultText(JsonElement result)
    {
        if (!result.TryGetProperty("content", out var content) || content.ValueKind != JsonValueKind.Array) return "";
        return string.Join("\n", content.EnumerateArray().Where(x => x.TryGetProperty("text", out _)).Select(x => x.GetProperty("text").GetString())).Trim();
    }

    /// <summary>
    /// MCP tool errors arrive as content "Error {status}: {message}"; recover the status when present.
    /// </summary>
    private static QuataRelException ToolError(string text, string? requestId)
    {
        // Singleline lets the message part span several lines. Text that doesn't start with
        // "Error" and a three-digit status keeps its own wording.
        var m = Regex.Match(text, @"^Error (\d{3}): (.*)$", RegexOptions.Singleline);
        if (!m.Success) return new QuataRelException(text.Length > 0 ? text : "The QuataRel request failed.", requestId: requestId);
        // The error is rebuilt as a REST-style body so that Error() picks the same sentence for
        // the status. Example: "Error 402: low balance" gives the top-up message with "(low
        // balance)" appended.
        return Error((HttpStatusCode)int.Parse(m.Groups[1].Value), JsonSerializer.Serialize(new { error = new { message = m.Groups[2].Value } }), requestId);
    }

    /// <summary>
    /// quatarel.cloud MCP bodies are capped at <see cref="McpMaxBody"/>; requests that fit go over MCP,
    /// everything else over REST.
    /// </summary>
    private static bool FitsMcp(object arguments) => JsonSerializer.SerializeToUtf8Bytes(arguments, Json).Length < McpMaxBody;

    // ---------------------------------------------------------------- Account

    /// <summary>
    /// Current balance and this key's daily spend cap. CapUsd is null when the key has no daily cap.
    /// </summary>
    public async Task<QuataRelBalance> BalanceAsync(CancellationToken ct = default)
    {
        var r = await CallToolAsync("get_balance", new { }, ct).ConfigureAwait(false);
        double? cap = r.TryGetProperty("key_daily_cap_usd", out var c) && c.ValueKind == JsonValueKind.Number ? c.GetDouble() : null;
        // A missing or non-numeric balance reads as 0.
        return new QuataRelBalance(r.TryGetProperty("balance_usd", out var b) && b.ValueKind == JsonValueKind.Number ? b.GetDouble() : 0, cap);
    }

    /// <summary>
    /// Model ids the connected account can generate with.
    /// </summary>
    public async Task<List<string>> ModelsAsync(CancellationToken ct = default)
        => (await ModelInfosAsync(ct).ConfigureAwait(false)).Select(m => m.Id).ToList();

    /// <summary>
    /// The account's models with kind and pricing: video models carry their per-resolution rates, and
    /// image models their image capabilities and per-image prices.
    /// </summary>
    public async Task<List<ModelInfo>> ModelInfosAsync(CancellationToken ct = default)
        => ParseModels(await CallToolAsync("list_models", new { }, ct).ConfigureAwait(false));

    /// <summary>
    /// Maps a list_models result (models[] or data[]) to metadata. Published image prices also update
    /// <see cref="ImagePrices"/>.
    /// </summary>
    public static List<ModelInfo> ParseModels(JsonElement r)
    {
        string McpKey(string key) => key switch
        {
            "image" => "usd_per_image",
            "image_large" => "usd_per_large_image",
            "image_input" => "usd_per_input_image",
            _ => key
        };
        var result = new List<ModelInfo>();
        // "data" is read only when "models" is absent. A "models" value that isn't an array yields
        // an empty list.
        if ((!r.TryGetProperty("models", out var models) && !r.TryGetProperty("data", out models))
            || models.ValueKind != JsonValueKind.Array) return result;
        foreach (var entry in models.EnumerateArray())
        {
            // Entries without a string id are skipped.
            if (!entry.TryGetProperty("id", out var idEl)) continue;
            var id = idEl.GetString();
            if (id is null) continue;
            // A missing or non-string kind is guessed from the id.
            var kind = entry.TryGetProperty("kind", out var kindEl) && kindEl.ValueKind == JsonValueKind.String
                ? kindEl.GetString()!
                : Guess(id);
            var pricing = new Dictionary<string, double>();
            // Without a pricing object, pr is a default element whose kind is Undefined. Every
            // check below tests its kind before reading it.
            var pr = entry.TryGetProperty("pricing", out var p) && p.ValueKind == JsonValueKind.Object ? p : default;
            // Video rates sit under pricing.video_per_1m_tokens (or a root usd_per_1m_video_tokens), one per
            // resolution under "standard"; image rates are read further down.
            var video = pr.ValueKind == JsonValueKind.Object &&
                        pr.TryGetProperty("video_per_1m_tokens", out var v) ? v
                      : entry.TryGetProperty("usd_per_1m_video_tokens", out var root) ? root
                      : default;
            // Only numeric rates under "standard" are kept, keyed by the resolution name as given.
            if (video.ValueKind == JsonValueKind.Object && video.TryGetProperty("standard", out var std) && std.ValueKind == JsonValueKind.Object)
            {
                foreach (var rate in std.EnumerateObject())
                    if (rate.Value.ValueKind == JsonValueKind.Number)
                        pricing[rate.Name] = rate.Value.GetDouble();
            }
            // Image capabilities come from the entry's "image" object, with prices under its "pricing"
            // object. An image model without an "image" object carries its usd_per_* prices flat on the
            // entry; only then is the rate read straight off the entry.
            ImageSpec? image = null;
            var hasImageSpec = entry.TryGetProperty("image", out var im) && im.ValueKind == JsonValueKind.Object;
            // The flat layout is tried only for entries whose kind, stated or guessed, is "image".
            var flatImagePrice = !hasImageSpec && kind == "image";
            if (hasImageSpec || flatImagePrice)
            {
                var spec = new ImageSpec();
                // A price the service omits stays null (unknown), not zero; numeric strings are accepted.
                double? Price(string key)
                {
                    // Nested prices accept numbers and invariant-culture numeric strings. Flat
                    // prices accept numbers only, under their usd_per_* names.
                    if (!flatImagePrice)
                    {
                        if (pr.ValueKind != JsonValueKind.Object || !pr.TryGetProperty(key, out var e)) return null;
                        if (e.ValueKind == JsonValueKind.Number) return e.GetDouble();
                        return e.ValueKind == JsonValueKind.String &&
                               double.TryParse(e.GetString(), System.Globalization.NumberStyles.Float,
                                               System.Globalization.CultureInfo.InvariantCulture, out var parsed)
                            ? parsed : null;
                    }
                    return entry.TryGetProperty(McpKey(key), out var value) && value.ValueKind == JsonValueKind.Number ? value.GetDouble() : null;
                }
                var src = hasImageSpec ? im : entry;
                string[] Strings(string key) => src.TryGetProperty(key, out var a) && a.ValueKind == JsonValueKind.Array
                    ? a.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.String).Select(e => e.GetString()!).ToArray()
                    : [];
                int? Int(string key) => src.TryGetProperty(key, out var x) && x.ValueKind == JsonValueKind.Number ? x.GetInt32() : null;
                double? Num(string key) => src.TryGetProperty(key, out var x) && x.ValueKind == JsonValueKind.Number ? x.GetDouble() : null;
                var pixels = src.TryGetProperty("pixels", out var px) && px.ValueKind == JsonValueKind.Array
                    ? px.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.Number).Select(e => e.GetDouble()).ToArray()
                    : [];
                var sizes = Strings("sizes");
                // Listed sizes are ordered from smallest to largest by their pixel count at 1:1. A
                // size PixelsOf can't read counts as 0 and sorts first. With no sizes listed, the
                // model's default size is the only choice.
                spec.Sizes = sizes.Length > 0 ? sizes.OrderBy(z => ImageSpec.PixelsOf(z, "1:1")).ToArray() : [DefaultImageSize(id)];
                // No listed formats means jpeg only.
                spec.Formats = Strings("output_formats") is { Length: > 0 } fs ? fs : ["jpeg"];
                spec.MaxInputImages = Int("max_input_images") ?? 1;
                // Example: a listed maximum of 10 becomes 4, and 0 becomes 1.
                spec.MaxPerRequest = Math.Clamp(Int("max_images_per_request") ?? 4, 1, 4);
                spec.Price = Price("image");
                spec.LargePrice = Price("image_large");
                spec.InputPrice = Price("image_input");
                spec.LargeAbovePixels = Num("large_above_pixels");
                spec.FreeInputImages = Int("free_input_images") ?? 0;
                // pixels holds [min, max]. A one-element array sets only MinPixels.
                spec.MinPixels = pixels.Length > 0 ? pixels[0] : null;
                spec.MaxPixels = pixels.Length > 1 ? pixels[1] : null;
                image = spec;
                // A published price overwrites the static ImagePrices entry, which every client in
                // the process shares.
                if (spec.Price is { } price)
                    ImagePrices[id] = price;
            }
            var name = entry.TryGetProperty("name", out var nameEl) && nameEl.ValueKind == JsonValueKind.String
                ? nameEl.GetString()
                : null;
            result.Add(new(id, kind, pricing) { Image = image, Name = name });
        }
        return result;
    }

    private static string Guess(string id)
        => id.Contains("seedance", StringComparison.OrdinalIgnoreCase) ? "video"
         : id.Contains("seedream", StringComparison.OrdinalIgnoreCase) ? "image"
         : "chat";

    // ---------------------------------------------------------------- Chat

    /// <summary>
    /// One chat completion; returns the assistant message's content whole.
    /// </summary>
    public async Task<string> ChatAsync(string model, IEnumerable<ChatMessage> messages, bool json = false,
                                        int maxTokens = 4000, double temperature = 0.3, CancellationToken ct = default)
    {
        var body = new Dictionary<string, object?>
        {
            ["model"] = model,
            ["messages"] = messages.Select(m => new { role = m.Role, content = m.Content }).ToList(),
            ["max_tokens"] = maxTokens,
            ["temperature"] = temperature
        };
        // This asks for a JSON object response. ChatJsonAsync still cuts the braces out itself.
        if (json) body["response_format"] = new { type = "json_object" };

        var r = await SendAsync(HttpMethod.Post, "chat/completions", body, ct).ConfigureAwait(false);
        try
        {
            // A missing property, empty choices or non-string content raises one of the caught
            // exceptions and becomes the no-answer error. Null content returns "".
            return r.GetProperty("choices")[0].GetProperty("message").GetProperty("content").GetString() ?? "";
        }
        catch (Exception ex) when (ex is KeyNotFoundException or IndexOutOfRangeException or InvalidOperationException)
        {
            throw new QuataRelException("quatarel.cloud returned no answer.", inner: ex);
        }
    }

    /// <summary>
    /// One tool-calling chat completion: joins the agent transcript and the tool catalog, returning the
    /// assistant message VERBATIM (content plus tool_calls) as JSON so the caller can append it to the
    /// transcript unchanged (needed for multi-turn tool use) alongside the parsed calls.
    /// </summary>
    public async Task<ToolChatResult> ChatToolsAsync(string model, JsonArray messages, JsonArray tools,
                                                    int maxTokens = 4000, CancellationToken ct = default)
    {
        var body = new JsonObject
        {
            ["model"] = model,
            ["messages"] = messages.DeepClone(),
            ["tools"] = tools.DeepClone(),
            ["tool_choice"] = "auto",
            ["max_tokens"] = maxTokens,
            ["temperature"] = 0.2
        };
        var r = await SendAsync(HttpMethod.Post, "chat/completions", body, ct).ConfigureAwait(false);
        // Empty or missing choices is treated as an error rather than an empty reply.
        if (!r.TryGetProperty("choices", out var choices) || choices.ValueKind != JsonValueKind.Array || choices.GetArrayLength() == 0)
            throw new QuataRelException("quatarel.cloud returned no answer.");
        var choice = choices[0];
        var message = choice.GetProperty("message");
        var assistant = new JsonObject
        {
            ["role"] = "assistant",
            ["content"] = message.TryGetProperty("content", out var c) && c.ValueKind == JsonValueKind.String ? c.GetString() : ""
        };
        var calls = new List<ToolCall>();
        if (message.TryGetProperty("tool_calls", out var tcs) && tcs.ValueKind == JsonValueKind.Array && tcs.GetArrayLength() > 0)
        {
            var arr = new JsonArray();
            foreach (var tc in tcs.EnumerateArray())
            {
                // A call without an id gets a random one, so tool results appended later still
                // have an id to answer.
                var id = tc.TryGetProperty("id", out var idEl) ? idEl.GetString() ?? Guid.NewGuid().ToString("N") : Guid.NewGuid().ToString("N");
                var fn = tc.GetProperty("function");
                var name = fn.GetProperty("name").GetString() ?? "";
                // String arguments are kept as sent and an object is kept as its raw JSON text.
                // Missing arguments become "{}".
                var args = fn.TryGetProperty("arguments", out var argEl)
                    ? (argEl.ValueKind == JsonValueKind.String ? argEl.GetString() ?? "{}" : argEl.GetRawText())
                    : "{}";
                calls.Add(new ToolCall(id, name, args));
                // The transcript copy is rebuilt from the parsed values, keeping only id, type,
                // name and arguments.
                arr.Add(new JsonObject { ["id"] = id, ["type"] = "function", ["function"] = new JsonObject { ["name"] = name, ["arguments"] = args } });
            }
            assistant["tool_calls"] = arr;
        }
        return new ToolChatResult(assistant, calls, Usage("prompt_tokens"), Usage("completion_tokens"), Cost(r));

        // Missing usage counts as 0 tokens.
        int Usage(string k) => r.TryGetProperty("usage", out var u) && u.ValueKind == JsonValueKind.Object &&
                                u.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : 0;
    }

    /// <summary>
    /// Chat with a JSON answer parsed into an element. Finds the outermost braces first, so a model that
    /// wraps the object in prose or a code fence still yields it; a genuinely broken answer throws
    /// an QuataRelException with a re-try message.
    /// </summary>
    public async Task<JsonElement> ChatJsonAsync(string model, IEnumerable<ChatMessage> messages, int maxTokens = 4000, CancellationToken ct = default)
    {
        var text = await ChatAsync(model, messages, json: true, maxTokens: maxTokens, temperature: 0.2, ct: ct).ConfigureAwait(false);
        return ParseJsonObject(text);
    }

    public static JsonElement ParseJsonObject(string text)
    {
        var start = text.IndexOf('{');
        var end = text.LastIndexOf('}');
        // The answer is cut from the first '{' to the last '}'. Example: 'Here: ```json {"a":1}
        // ```' parses as {"a":1}. Text with no brace pair throws the same retry message as
        // malformed JSON.
        if (start < 0 || end <= start) throw new QuataRelException("The AI answer wasn't valid JSON. Try again.");
        try
        {
            using var doc = JsonDocument.Parse(text[start..(end + 1)]);
            return doc.RootElement.Clone();
        }
        catch (JsonException ex)
        {
            throw new QuataRelException("The AI answer wasn't valid JSON. Try again.", inner: ex);
        }
    }

    // ---------------------------------------------------------------- Image

    /// <summary>
    /// Renders one image.
    /// <paramref name="referenceImages"/> are data URLs or fetchable URLs that condition the picture; empty
    /// means plain text-to-image. <paramref name="size"/> defaults to <see cref="DefaultImageSize"/>.
    /// </summary>
    public async Task<GeneratedImage> GenerateImageAsync(string model, string prompt, string aspectRatio = "16:9",
                                                         string? size = null, IReadOnlyList<string>? referenceImages = null,
                                                         CancellationToken ct = default)
    {
        var outputs = await GenerateImagesAsync(new ImageRequest { Model = model, Prompt = prompt, AspectRatio = aspectRatio, Size = size, InputImages = referenceImages ?? [] }, ct).ConfigureAwait(false);
        // Indexing is safe here because GenerateImagesAsync throws rather than return an empty
        // list.
        return outputs[0];
    }

    /// <summary>
    /// Renders up to four images in one call, over MCP when the request fits, otherwise over REST.
    /// </summary>
    public async Task<List<GeneratedImage>> GenerateImagesAsync(ImageRequest req, CancellationToken ct = default)
    {
        var body = new Dictionary<string, object?>
        {
            ["model"] = req.Model,
            ["prompt"] = req.Prompt,
            ["size"] = req.Size ?? DefaultImageSize(req.Model),
            ["aspect_ratio"] = req.AspectRatio,
            ["output_format"] = req.Format,
            ["response_format"] = "b64_json"
        };
        // Example: a Count of 0 sends 1, and a Count of 9 sends 4.
        body["n"] = Math.Clamp(req.Count, 1, 4);
        // REST takes a single reference as a plain string and several as a list.
        if (req.InputImages.Count > 0) body["image"] = req.InputImages.Count == 1 ? req.InputImages[0] : req.InputImages;

        // The MCP arguments drop response_format, because that route returns URLs. They always
        // carry references as a list.
        var args = body.Where(kv => kv.Key != "response_format").ToDictionary(kv => kv.Key, kv => kv.Value);
        if (req.InputImages.Count > 0) args["image"] = req.InputImages;

        JsonElement r;
        double? cost;
        if (FitsMcp(args)) // URLs instead of base64 (cap 1 MB)
        {
            LastRoute = "mcp";
            var mcp = await CallToolAsync("create_image", args, ct).ConfigureAwait(false);
            cost = Cost(mcp);
            // MCP URLs are reshaped into REST-style [{"url": …}] items, so one loop below handles
            // both routes.
            r = JsonSerializer.SerializeToElement(mcp.TryGetProperty("urls", out var u) && u.ValueKind == JsonValueKind.Array
                ? u.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => new Dictionary<string, string?> { ["url"] = x.GetString() }).ToList()
                : new List<Dictionary<string, string?>>());
        }
        else
        {
            LastRoute = "api";
            r = await SendAsync(HttpMethod.Post, "images/generations", body, ct).ConfigureAwait(false);
            cost = Cost(r);
            // A missing data property leaves a default element whose kind is Undefined, which the
            // check below rejects.
            r = r.TryGetProperty("data", out var data) ? data : default;
        }
        if (r.ValueKind != JsonValueKind.Array || r.GetArrayLength() == 0)
            throw new QuataRelException("No image came back.");

        var result = new List<GeneratedImage>();
        foreach (var item in r.EnumerateArray())
        {
            byte[] bytes;
            // Within an item, base64 is preferred over a URL. Items with neither are skipped, and
            // a result where every item was skipped still throws below.
            if (item.TryGetProperty("b64_json", out var b) && b.GetString() is { Length: > 0 } raw)
                bytes = Convert.FromBase64String(raw);
            else if (item.TryGetProperty("url", out var u) && u.GetString() is { Length: > 0 } target)
                bytes = await DownloadBytesAsync(target, ct).ConfigureAwait(false);
            else
                continue;
            // Only the JPEG start marker FF D8 is checked. Every other byte stream is labelled
            // .png.
            var extension = bytes.Length > 3 && bytes[0] == 0xFF && bytes[1] == 0xD8 ? ".jpg" : ".png";
            // The call is charged once, so the cost rides on the first image only.
            result.Add(new GeneratedImage(bytes, extension, result.Count == 0 ? cost : null));
        }
        if (result.Count == 0) throw new QuataRelException("No image came back.");
        return result;
    }

    /// <summary>
    /// The default output size for an image model: 2K on Lite models, 1.5K otherwise.
    /// </summary>
    public static string DefaultImageSize(string model)
        => model.Contains("lite", StringComparison.OrdinalIgnoreCase) ? "2K" : "1.5K";

    // ---------------------------------------------------------------- Video

    /// <summary>
    /// Creates a Seedance job. Poll until <see cref="VideoTask.Done"/>, then download <see cref="VideoTask.Url"/>.
    /// <para>
    /// draft=true renders a 480p preview that can later be promoted by resubmitting the job with draft_id.
    /// </para>
    /// </summary>
    public async Task<VideoTask> CreateVideoAsync(VideoRequest v, CancellationToken ct = default)
    {
        var body = BuildVideoBody(v);
        if (FitsMcp(body))
        {
            LastRoute = "mcp";
            return ParseTask(await CallToolAsync("create_video", body, ct).ConfigureAwait(false));
        }
        LastRoute = "api";
        return ParseTask(await SendAsync(HttpMethod.Post, "videos", body, ct).ConfigureAwait(false));
    }

    /// <summary>
    /// The JSON body for a Seedance request (shared by the MCP and REST paths, which carry identical fields).
    /// </summary>
    public static Dictionary<string, object?> BuildVideoBody(VideoRequest v)
    {
        // A draft promotion sends only the job id (plus the model) and nothing else.
        if (!string.IsNullOrEmpty(v.DraftId))
            return new() { ["model"] = v.Model, ["draft_id"] = v.DraftId };

        // Edit or extend jobs with reference videos send no seconds or ratio. Both fields apply
        // only to other jobs.
        var referenceEdit = v.ReferenceVideos.Count > 0 && v.TaskType is "edit" or "extend";
        // With a start image, a fixed camera is asked for in the prompt text and camera_fixed is
        // not sent. Without one, the flag is sent instead.
        var transition = v.CameraFixed && v.Image is not null;
        var body = new Dictionary<string, object?>
        {
            ["model"] = v.Model,
            ["prompt"] = transition ? v.Prompt.TrimEnd() + " Fixed camera, no camera movement." : v.Prompt,
            ["resolution"] = v.Draft ? "480p" : v.Resolution,
            ["audio"] = v.Audio
        };
        if (!referenceEdit)
        {
            // AutoLength sends the string "auto" in place of a number.
            body["seconds"] = v.AutoLength ? "auto" : v.Seconds;
            body["ratio"] = v.Ratio;
        }
        if (v.Image is not null) body["image"] = v.Image;
        // last_frame is sent only alongside a start image.
        if (v.Image is not null && v.LastFrame is not null) body["last_frame"] = v.LastFrame;
        if (v.CameraFixed && !transition) body["camera_fixed"] = true;
        // Only a positive seed is sent. A seed of 0, a negative one or null is left out.
        if (v.Seed is > 0) body["seed"] = v.Seed;
        if (v.HighBitrate) body["bitrate_mode"] = "high";
        if (v.ReturnLastFrame) body["return_last_frame"] = true;
        if (v.ReferenceImages.Count > 0) body["reference_images"] = v.ReferenceImages;
        if (v.ReferenceVideos.Count > 0) body["reference_videos"] = v.ReferenceVideos;
        if (v.ReferenceAudios.Count > 0) body["reference_audios"] = v.ReferenceAudios;
        // task_type is sent only with reference videos, and never as "" or "auto".
        if (v.ReferenceVideos.Count > 0 && !string.IsNullOrEmpty(v.TaskType) && v.TaskType != "auto") body["task_type"] = v.TaskType;
        if (v.Draft) body["draft"] = true;
        return body;
    }

    /// <summary>
    /// Bytes of a finished job's last frame (set when the job asked for return_last_frame).
    /// </summary>
    public async Task<byte[]> DownloadLastFrameAsync(string id, CancellationToken ct = default)
    {
        var status = await GetVideoAsync(id, ct).ConfigureAwait(false);
        // Without a last_frame URL, the API's /videos/{id}/last_frame path is used.
        return await DownloadBytesAsync(status.LastFrameUrl ?? Url("videos/" + Uri.EscapeDataString(id) + "/last_frame"), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Current status of a video job.
    /// </summary>
    public async Task<VideoTask> GetVideoAsync(string id, CancellationToken ct = default)
        => ParseTask(await CallToolAsync("get_video", new { id }, ct).ConfigureAwait(false));

    private static double? Cost(JsonElement r)
        => r.TryGetProperty("usage", out var usage) && usage.ValueKind == JsonValueKind.Object && usage.TryGetProperty("cost_usd", out var c) && c.ValueKind == JsonValueKind.Number
            ? c.GetDouble() : null;

    private static VideoTask ParseTask(JsonElement r)
    {
        string? errCode = null;
        string? errMessage = null;
        if (r.TryGetProperty("error", out var err) && err.ValueKind == JsonValueKind.Object)
        {
            errCode = Str(err, "code");
            errMessage = Str(err, "message");
        }
        var cost = Cost(r);
        // A task without an id is an error. A missing status counts as queued.
        var id = Str(r, "id") ?? throw new QuataRelException("The video task has no id.");
        return new VideoTask(id, Str(r, "status") ?? "queued", Str(r, "url"), errCode, errMessage, cost)
        {
            Seed = r.TryGetProperty("seed", out var s) && s.ValueKind == JsonValueKind.Number ? s.GetInt64() : null,
            LastFrameUrl = Str(r, "last_frame"),
            IsDraft = r.TryGetProperty("draft", out var d) && d.ValueKind == JsonValueKind.True,
            Seconds = r.TryGetProperty("seconds", out var secondsEl) && secondsEl.ValueKind == JsonValueKind.Number ? secondsEl.GetInt32() : null
        };
    }

    /// <summary>
    /// Generates one Seedance video end to end: submit, poll with friendly status lines every few seconds
    /// (time elapsed since submit), then download to <paramref name="outputPath"/>.
    /// Gives up when the job has not finished after 20 minutes.
    /// </summary>
    public async Task<VideoTask> GenerateVideoAsync(VideoRequest v, string outputPath, IProgress<string>? status = null,
                                                    TimeSpan? pollInterval = null, CancellationToken ct = default)
    {
        var task = await CreateVideoAsync(v, ct).ConfigureAwait(false);
        var started = DateTime.UtcNow;
        // The 20-minute deadline counts from submission and is checked after every poll.
        while (!task.Done)
        {
            // "queued" is shown without a timer. Every other unfinished status shows the seconds
            // since submit.
            status?.Report(task.Status == "queued" ? "Queued…" : $"Generating… {(int)(DateTime.UtcNow - started).TotalSeconds}s");
            await Task.Delay(pollInterval ?? TimeSpan.FromSeconds(5), ct).ConfigureAwait(false);
            task = await GetVideoAsync(task.Id, ct).ConfigureAwait(false);
            if (DateTime.UtcNow - started > TimeSpan.FromMinutes(20))
                throw new QuataRelException("Video generation timed out after 20 minutes.");
        }
        if (task.Status == "failed")
        {
            var message = task.ErrorCode switch
            {
                "upstream_rate_limited" => "The video service is busy. Try again in a minute.",
                "invalid_reference" => "A reference file was refused"
                    + (task.ErrorMessage is { Length: > 0 } m ? ": " + m : " (real faces aren't allowed on some models)."),
                "generation_failed" when task.ErrorMessage?.Contains("valid HTTP", StringComparison.OrdinalIgnoreCase) == true
                    => "This video model refused the starting frame. Try another video model (seedance-2.0-mini accepts frames from this computer).",
                "generation_failed" when v.Image is not null
                    => "The video couldn't be generated from this starting frame. Try another video model or a different frame.",
                "timeout" => "The video service timed out.",
                _ => task.ErrorMessage ?? "The video couldn't be generated."
            };
            // ErrorCode travels with the exception. No HTTP status applies here.
            throw new QuataRelException(message, null, task.ErrorCode);
        }
        status?.Report("Downloading…");
        // DownloadVideoAsync fetches the job status again to get the URL.
        await DownloadVideoAsync(task.Id, outputPath, ct).ConfigureAwait(false);
        // The completed status may not echo the lineage fields; carry them from the submitted job. A
        // video is only reproducible when the job actually carries a seed, so an echoed 0 counts as absent.
        return task with
        {
            Seed = task.Seed > 0 ? task.Seed : v.Seed > 0 ? v.Seed : null,
            IsDraft = task.IsDraft || v.Draft
        };
    }

    /// <summary>
    /// Saves the video's MP4 to <paramref name="outputPath"/>. Prefers the task's signed url, falling back
    /// to GET /videos/{id}/content.
    /// </summary>
    public async Task DownloadVideoAsync(string id, string outputPath, CancellationToken ct = default)
    {
        RequireKey();
        var status = await GetVideoAsync(id, ct).ConfigureAwait(false);
        // When the status has no url, the API's content path is fetched with the key.
        var target = status.Url ?? Url("videos/" + Uri.EscapeDataString(id) + "/content");

        // The client carrying the key is used only when the target's host matches the base URL's
        // host. Any other host, or a target that isn't an absolute URI, goes through a fresh
        // client with no key.
        var apiHost = Uri.TryCreate(target, UriKind.Absolute, out var u) && Uri.TryCreate(BaseUrl, UriKind.Absolute, out var b) && u.Host == b.Host;
        // Downloads from other hosts get 10 minutes. Downloads from the API host are bound by the
        // main client's 5-minute timeout.
        using var plain = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        // ResponseHeadersRead streams the body to disk instead of buffering the whole clip in
        // memory.
        using var res = await (apiHost ? _http : plain).GetAsync(target, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        if (!res.IsSuccessStatusCode)
        {
            var code = res.StatusCode;
            var body = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            throw Error(code, body, null);
        }
        // GetFullPath resolves a bare file name against the current directory, so there is always
        // a folder to create.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outputPath))!);
        // Writing to a .part file and moving it afterwards keeps outputPath from ever holding a
        // partial or rejected download. An existing file at outputPath is replaced.
        var tmp = outputPath + ".part";
        await using (var fs = File.Create(tmp)) await res.Content.CopyToAsync(fs, ct).ConfigureAwait(false);
        // Sanity check: a generated video is an MP4, so bytes 4..8 should spell "ftyp". Anything else means
        // the fetch returned an error page or a truncated body; deleting it beats handing back a broken
        // file that opens as garbage.
        var head = new byte[12];
        // A single read may return fewer than 12 bytes. A file shorter than 8 bytes leaves zeros
        // in head and fails the check.
        await using (var fs = File.OpenRead(tmp)) await fs.ReadAsync(head, ct).ConfigureAwait(false);
        if (System.Text.Encoding.ASCII.GetString(head, 4, 4) != "ftyp")
        {
            File.Delete(tmp);
            throw new QuataRelException("The downloaded video was not an MP4 file. Try again.");
        }
        File.Move(tmp, outputPath, overwrite: true);
    }

    private async Task<byte[]> DownloadBytesAsync(string url, CancellationToken ct)
    {
        // An API file URL or a signed CDN url; only the API host gets the key.
        var apiHost = Uri.TryCreate(url, UriKind.Absolute, out var u) && Uri.TryCreate(BaseUrl, UriKind.Absolute, out var b) && u.Host == b.Host;
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        if (!apiHost) req.Headers.Authorization = null;
        using var plain = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
        using var res = await (apiHost ? _http : plain).SendAsync(req, ct).ConfigureAwait(false);
        // A failed download reports only the status number, not the body.
        if (!res.IsSuccessStatusCode)
            throw new QuataRelException($"Couldn't download the result ({(int)res.StatusCode}).", res.StatusCode);
        return await res.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Encodes raw bytes as a data URL the generation endpoints accept as a reference.
    /// </summary>
    public static string DataUrl(byte[] bytes, string mime = "image/png") => "data:" + mime + ";base64," + Convert.ToBase64String(bytes);

    /// <summary>
    /// A value that exists but isn't a string also gives null.
    /// </summary>
    internal static string? Str(JsonElement e, string k) => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    public void Dispose() => _http.Dispose();
}
