using VideoCut.Core.Ai;

namespace VideoCut.App.ViewModels;

/// <summary>
/// 一条建议切段的呈现条目:建议本身 + 区间的显示文本。
/// </summary>
public sealed record ClipIdeaItem(ClipIdea Idea, string TimeText);
