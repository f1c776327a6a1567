using System.Net.Http.Headers;
using System.Text.Json;

namespace VideoCut.Core.Ai;

/// <summary>
/// DailyCapUsd is nullable, so a missing cap differs from a zero cap.
/// </summary>
public sealed record QuataRelBalance(double BalanceUsd, double? DailyCapUsd);

/// <summary>One tool call requested by the model.</summary>
public sealed record ToolCall(string Id, string Name, string Arguments);
