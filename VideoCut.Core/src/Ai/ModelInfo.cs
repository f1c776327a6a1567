namespace VideoCut.Core.Ai;

/// Capabilities and pricing notes for known models.
public sealed record ModelInfo(
    string Id,
    string Kind,                                                   // text | vlm | image | video | embedding
    Dictionary<string, double>? VideoPricePerMillion = null)        // yuan per 1M tokens, by resolution
{
    public ImageSpec? Image { get; init; }
    public string? Name { get; init; }                             // 支持说明展示名
}

/// 模型支持说明了解到的文生图规格（来自火山方舟）。
public sealed record ImageSpec
{
    public string[] Sizes { get; set; } = { "1K", "2K" };
    public string[] Formats { get; set; } = { "jpeg", "png" };
    public int MaxInputImages { get; set; } = 10;
    public int MaxPerRequest { get; set; } = 4;
    public double? Price { get; set; }            // 单张图价
    public double? LargePrice { get; set; }       // 大图价
    public double? InputPrice { get; set; }       // 输入图单价（超免费量后的）
    public double? LargeAbovePixels { get; set; } // 超过此像素量按大图价（官方"2K"以上）
    public int FreeInputImages { get; set; }      // 每次请求的免费输入图数
    public double? MinPixels { get; set; }        // 最小像素量
    public double? MaxPixels { get; set; }        // 最大像素量（如 4096²）

    /// A WxH resolution ("1344x896") or a K size ("2K").
    public static double PixelsOf(string size, string ratio)
    {
        var m = System.Text.RegularExpressions.Regex.Match(size, @"^(\d+)\s*[xX]\s*(\d+)$");
        // A WxH size is the plain product: "1344x896" gives 1,204,224 pixels.
        if (m.Success) return double.Parse(m.Groups[1].Value) * double.Parse(m.Groups[2].Value);
        // A K size is squared after scaling by 1024 in the invariant culture: "1.5K" gives 1536² =
        // 2,359,296 pixels.
        if (size.EndsWith("K", StringComparison.OrdinalIgnoreCase)
            && double.TryParse(size[..^1], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var k))
            return Math.Pow(1024 * k, 2);
        // This equals "2K", 2048² = 4,194,304 pixels.
        return Math.Pow(1024 * 2, 2);       // unknown size: assume the 2K square
    }

    /// 依照该画家的单价表估算一批的花费（元）；价格不明时返空。
    public double? Estimate(string size, string ratio, int count, int inputs)
    {
        // Without a base price there is no estimate, even when the other prices are known.
        if (Price is not double basePrice) return null;
        // The large price applies only when both LargeAbovePixels and LargePrice are set and the
        // size is strictly above the cut.
        double each = LargeAbovePixels is double cut && LargePrice is double large
                        && PixelsOf(size, ratio) > cut
            ? large
            : basePrice;
        // Only inputs beyond the free count are charged, never below zero. With 3 inputs, 1 free
        // and 0.05 each, the fee is 0.1.
        double inputFee = InputPrice is double f ? Math.Max(0, inputs - FreeInputImages) * f : 0;
        return each * count + inputFee;
    }
}

/// Constraints for a video model (大模型支持说明).
/// Used to validate a request before we send it.
public sealed record VideoModelSpec(
    string Family,                  // "Seedance 2.5" / "Seedance 2.0"
    int MinSeconds, int MaxSeconds,
    int MaxRefImages, int MaxRefVideos, int MaxRefAudios,
    bool Drafts,                    // draft-then-redo flow available
    bool TaskTypes,
    bool AudioOnlyRefs,             // audio allowed without an image
    string[] Ratios,
    string PromptTip)
{
    public static readonly string[] AllRatios = { "16:9", "9:16", "1:1", "4:3", "3:4", "21:9" };

    public static VideoModelSpec For(string model)
    {
        // Any id without "2.5" or "2-5", including unknown ones, gets the Seedance 2.0 limits.
        if (!(model.Contains("2.5", StringComparison.OrdinalIgnoreCase)
              || model.Contains("2-5", StringComparison.OrdinalIgnoreCase)))
            return new("Seedance 2.0", 4, 15, 9, 3, 3, Drafts: false, TaskTypes: false,
                       AudioOnlyRefs: false, AllRatios,
                       "Subject, action, place, light, camera, style. Write numbered shots (\"Shot 1: … Shot 2: …\") with one camera move each. Put spoken lines in braces: She says {We are late}. Name references as [Image 1], [Video 1], [Audio 1].");

        // Append builds a new array, so AllRatios keeps its six entries and only 2.5 offers
        // "adaptive".
        return new("Seedance 2.5", 4, 30, 30, 10, 10, Drafts: true, TaskTypes: true,
                   AudioOnlyRefs: true, AllRatios.Append("adaptive").ToArray(),
                   "Start with one sentence: who, where, what happens, style and camera. For longer videos split it into time ranges (\"0-5 s: …\", \"5-12 s: …\"). Name references as [Image 1], [Video 1], [Audio 1].");
    }
}

/// A chat-with-tools result: the assistant message to store, any tool calls to
/// execute, and token usage for the cost log. CostUsd is what the server reported the call cost
/// (usage.cost_usd), null when it reported none.
public sealed record ToolChatResult(
    System.Text.Json.Nodes.JsonObject AssistantMessage,
    List<ToolCall> Calls,
    int PromptTokens, int CompletionTokens, double? CostUsd = null);
