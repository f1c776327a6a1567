using System.ComponentModel;

namespace VideoCut.App.ViewModels;

/// <summary>
/// 建议动作在界面上的一行(只读的显示用 record)。
/// </summary>
public sealed record AiActionItem(string Description, bool Supported);
