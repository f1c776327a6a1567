using System.Collections.Generic;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using VideoCut.Core.Ai;

namespace VideoCut.App.ViewModels;

/// <summary>
/// 聊天区一条消息(用户消息或 assistant 消息)。
/// <para>
/// assistant 计划的落图状态:空串=可应用(<see cref="Plan"/> 有动作时显示「应用」);
/// 非空即已落图。<see cref="PlanState"/> 变化时 <see cref="CanApply"/> 同步通知。
/// </para>
/// </summary>
public partial class ChatItem : ObservableObject
{
    /// <summary>消息正文。</summary>
    [ObservableProperty]
    private string _text = "";         // Text 的后备字段

    /// <summary>固定脚注行。</summary>
    [ObservableProperty]
    private string _footer = "";       // Footer 的后备字段

    /// <summary>assistant 消息是否仍在生成中(显示转圈气泡)。</summary>
    [ObservableProperty]
    private bool _isRunning;           // IsRunning 的后备字段

    /// <summary>落图态(空=可应用;非空时 <see cref="CanApply"/> 随之翻面)。</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanApply))]
    private string _planState = "";    // PlanState 的后备字段

    /// <summary>
    /// Compared exactly against "user" and "assistant"; any other value makes both IsUser and
    /// IsAssistant false.
    /// </summary>
    public required string Role { get; init; }

    /// <summary>是否为 Agent 模式的一次运行。</summary>
    public bool IsAgentRun { get; init; }

    public bool IsUser => Role == "user";

    public bool IsAssistant => Role == "assistant";

    /// <summary>
    /// 该消息附带的计划结果;流式阶段为 null。
    /// </summary>
    public AiCommandResult? Plan { get; init; }

    /// <summary>固定渲染的动作行。</summary>
    public List<AiActionItem> Actions { get; init; } = [];

    /// <summary>
    /// A null Plan and a Plan with no actions both give false, so CanApply stays false whatever
    /// PlanState holds. Plan is init-only, so only PlanState changes need to re-notify CanApply.
    /// </summary>
    public bool HasPlan => Plan is { Actions.Count: > 0 };

    /// <summary>有动作且未落图 — 显示[应用]按钮。</summary>
    public bool CanApply => HasPlan && PlanState.Length == 0;

    /// <summary>
    /// Agent 消息的工具回合条目。
    /// </summary>
    public ObservableCollection<AgentStepItem> Steps { get; } = [];
}
