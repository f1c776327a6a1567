/*
 * Holds the studio panel's form state for video, image, speech, sound, API key, model choice and
 * script input as fields on the partial StudioViewModel. The CommunityToolkit.Mvvm source
 * generator turns each [ObservableProperty] field into a public property that raises change
 * notifications, so views can bind to them two-way. Fields that feed a computed value carry
 * [NotifyPropertyChangedFor], which also raises notifications for VideoCostText, ImageCostText,
 * SoundCostText, MaxSeconds, HasFirstFrame, HasLastFrame and HasFramesSet. The values shown are
 * the starting values, such as 1 image per run, 3 sound seconds, 5 for BrollCount and speed 1.0.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace VideoCut.App.ViewModels;

/// <summary>
/// 模型工作室面板。
/// </summary>
public partial class StudioViewModel : AiToolViewModel
{
    // ============ 视频：本次生成参数 ============

    /// <summary>摄像头固定</summary>
    [ObservableProperty] private bool _videoCameraFixed;

    /// <summary>种子</summary>
    [ObservableProperty] private string _videoSeedText = "";

    /// <summary>高码率</summary>
    [ObservableProperty] private bool _videoHighBitrate;

    /// <summary>样片</summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(VideoCostText))]
    private bool _videoDraft;

    /// <summary>返回尾帧图</summary>
    [ObservableProperty] private bool _videoKeepLastFrame;

    // ============ 视频：参考素材 ============

    /// <summary>任务类型</summary>
    [ObservableProperty] private int _taskTypeIndex;

    /// <summary>从 URL 添加参考素材的输入框</summary>
    [ObservableProperty] private string _refUrlInput = "";

    /// <summary>是否挂了图片参考（首尾帧）</summary>
    [ObservableProperty] private bool _videoFromFrame;

    /// <summary>首帧图片</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasFirstFrame))]
    [NotifyPropertyChangedFor(nameof(HasFramesSet))]
    private RefItem? _firstFrame;

    /// <summary>尾帧图片</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasLastFrame))]
    [NotifyPropertyChangedFor(nameof(HasFramesSet))]
    private RefItem? _lastFrame;

    // ============ 图片 ============

    /// <summary>图片提示词</summary>
    [ObservableProperty] private string _imagePrompt = "";

    /// <summary>是否挂了图片参考</summary>
    [ObservableProperty] private bool _imageFromFrame;

    /// <summary>
    /// Index of the chosen image size, starting at 0. Setting ImageSizeIndex also raises
    /// ImageCostText, so a bound cost label refreshes when the size changes.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(ImageCostText))]
    private int _imageSizeIndex;

    /// <summary>
    /// Index of the chosen image format, starting at 0. It has no [NotifyPropertyChangedFor], so
    /// changing the format raises only its own notification and not ImageCostText.
    /// </summary>
    [ObservableProperty] private int _imageFormatIndex;

    /// <summary>单次生成张数</summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(ImageCostText))]
    private int _imageCount = 1;

    // ============ 语音 ============

    /// <summary>语音合成文本</summary>
    [ObservableProperty] private string _speechText = "";

    /// <summary>语速</summary>
    [ObservableProperty] private double _speechSpeed = 1.0;

    // ============ 音效：提示词 / 时长 ============

    /// <summary>音效提示词</summary>
    [ObservableProperty] private string _soundPrompt = "";

    /// <summary>音效时长（秒）</summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(SoundCostText))]
    private int _soundSeconds = 3;

    // ============ 工具面板 ============

    /// <summary>是否有图片模型</summary>
    [ObservableProperty] private bool _hasImageModels;

    /// <summary>是否有视频模型</summary>
    [ObservableProperty] private bool _hasVideoModels;

    // ============ API Key ============

    /// <summary>输入框里的密钥</summary>
    [ObservableProperty] private string _apiKeyInput = "";

    /// <summary>是否已填写密钥</summary>
    [ObservableProperty] private bool _hasKey;

    /// <summary>账户状态</summary>
    [ObservableProperty] private string _accountStatus = "";

    /// <summary>当前对话模型</summary>
    [ObservableProperty] private int _chatModelIndex;

    /// <summary>当前图片生成模型</summary>
    [ObservableProperty] private int _imageModelIndex;

    /// <summary>当前视频生成模型</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(VideoCostText))]
    [NotifyPropertyChangedFor(nameof(MaxSeconds))]
    private int _videoModelIndex;

    /// <summary>剪辑资产库条数</summary>
    [ObservableProperty] private int _brollCount = 5;

    /// <summary>
    /// Plain flag that starts false. No attribute links it to BrollCount, so changing the count
    /// does not change HasBroll or raise a notification for it.
    /// </summary>
    [ObservableProperty] private bool _hasBroll;

    // ============ 脚本说明 ============

    /// <summary>脚本输入框</summary>
    [ObservableProperty] private string _scriptText = "";
}
