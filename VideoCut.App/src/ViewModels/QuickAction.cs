namespace VideoCut.App.ViewModels;

/// <summary>
/// One quick-action card of the AI tab: where it is grouped, what it is called and does, the steps
/// and agent tools it goes through, what the timeline needs before it can run, and the request the
/// agent gets. EditHint is the tip about changing the request (null hides it); CostsMoney marks the
/// cards that use paid generation.
/// </summary>
public sealed record QuickAction(
    string Category,
    string Title,
    string Summary,
    string[] Steps,
    string[] Tools,
    QuickNeed Need,
    string Prompt,
    string? EditHint = null,
    bool CostsMoney = false);
