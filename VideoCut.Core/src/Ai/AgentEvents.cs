namespace VideoCut.Core.Ai;

/// <summary>One event of an agent run.</summary>
public abstract record AgentEvent;

/// <summary>Model text as it arrives.</summary>
public sealed record AgentThinking(string Text) : AgentEvent;

/// <summary>A tool call has started.</summary>
public sealed record AgentToolStarted(string CallId, string Tool, string Summary, AgentToolKind Kind) : AgentEvent;

/// <summary>A tool call has finished, successfully or not.</summary>
public sealed record AgentToolFinished(string CallId, string Tool, bool Ok, string Summary) : AgentEvent;

/// <summary>The run has finished, with its final text, step count and token usage.</summary>
public sealed record AgentFinished(string Text, int Steps, int PromptTokens, int CompletionTokens) : AgentEvent;
