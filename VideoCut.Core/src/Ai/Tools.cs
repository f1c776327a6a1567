using System;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace VideoCut.Core.Ai;

/// <summary>Thrown by an <see cref="AgentTool"/> when what was asked can't be done.</summary>
public sealed class AgentToolException : Exception
{
    /// <summary>
    /// This is the only constructor, so every instance carries a message and none wraps an inner
    /// exception; the message is passed to the base Exception as given.
    /// </summary>
    public AgentToolException(string message) : base(message) { }
}

/// <summary>
/// One tool the editing agent can call.
/// </summary>
/// <param name="Name">The call name.</param>
/// <param name="Description">What the tool does and what it returns.</param>
/// <param name="Parameters">The JSON Schema object describing the tool's arguments.</param>
/// <param name="Kind">The kind of tool.</param>
/// <param name="Run">Receives the parsed arguments and returns the tool's JSON result.</param>
public sealed record AgentTool(
  string Name,
  string Description,
  JsonObject Parameters,
  AgentToolKind Kind,
  Func<JsonElement, CancellationToken, Task<JsonNode>> Run);
