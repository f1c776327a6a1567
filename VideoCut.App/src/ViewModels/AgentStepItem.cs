using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;

namespace VideoCut.App.ViewModels;

/// <summary>
/// Agent 模式:一次工具回合在聊天区中的条目。
/// <para>
/// 状态取 running / ok / failed。<see cref="State"/>/<see cref="Result"/> 的属性变更通知
/// 只翻转同一条目的视觉态,不新增条目。
/// </para>
/// </summary>
public partial class AgentStepItem : ObservableObject
{
    /// <summary>
    /// IsRunning, IsOk and IsFailed are computed, so they are re-notified here whenever State
    /// changes. A value other than the three exact lowercase strings leaves all three false.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsRunning), nameof(IsOk), nameof(IsFailed))]
    private string _state = "running";   // running/ok/failed

    [ObservableProperty]
    private string _result = "";        // 结果摘要

    /// <summary>工具调用的 call_id。</summary>
    public required string CallId { get; init; }

    /// <summary>工具名(显示用)。</summary>
    public required string Title { get; init; }

    /// <summary>工具参数友好串。</summary>
    public string Detail { get; init; } = "";

    /// <summary>
    /// 是否为 note 类条目(建议展示类工具)。
    /// </summary>
    public bool IsNote { get; init; }

    public bool IsRunning => State == "running";

    public bool IsOk => State == "ok";

    public bool IsFailed => State == "failed";
}
