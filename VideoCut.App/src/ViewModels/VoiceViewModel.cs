/*
 * Backs an editor panel that speaks typed text into clips, retimes a selected voiceover, swaps an
 * original recording for a corrected one, and dubs audio into another language. Voice lists are
 * rebuilt from the editor's speech service whenever the engine or a voice is installed. Earlier
 * picks are kept by id when they still exist. The audio-file pickers follow the editor's media
 * collection through a change subscription. Each long-running command goes through the inherited
 * RunAsync with a label and a cancellation token, and reports progress through WorkingText and
 * results through Info or Error.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using VideoCut.Core.Model;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VideoCut.Core.Speech;

namespace VideoCut.App.ViewModels;

/// <summary>
/// Inline panel state for voiceover, sync and dubbing workflows.
/// </summary>
public partial class VoiceViewModel : AiToolViewModel
{
    private readonly EditorViewModel _editor;
    private TtsService Tts => _editor.Services.Tts;
    private EditorAgentHost Host => _editor.Copilot.AgentHost;
    /// <summary>
    /// The index is clamped to the array bounds, so -1 maps to the first language and 25 maps to
    /// the last instead of throwing.
    /// </summary>
    private string DubLanguage => Languages[Math.Clamp(DubLanguageIndex, 0, Languages.Length - 1)];

    [ObservableProperty] private bool _engineInstalled;
    public ObservableCollection<VoiceRow> CatalogVoices { get; } = new();
    public ObservableCollection<VoiceInfo> ReadyVoices { get; } = new();
    [ObservableProperty] private int _browseLanguageIndex;
    [ObservableProperty] private string _engineStatus = "";

    [ObservableProperty] private string _voiceoverText = "";
    [ObservableProperty] private VoiceInfo? _selectedVoice;
    [ObservableProperty] private double _voiceoverSpeed = 1.0;
    [ObservableProperty] private int _syncTargetIndex;
    [ObservableProperty] private double _syncMaxSpeedUp = 1.2;
    public ObservableCollection<MediaItemViewModel> AudioFiles { get; } = new();
    [ObservableProperty] private MediaItemViewModel? _matchOriginal;
    [ObservableProperty] private MediaItemViewModel? _matchCorrected;

    [ObservableProperty] private int _dubLanguageIndex = 1; // Vietnamese
    [ObservableProperty] private VoiceInfo? _dubVoice;
    [ObservableProperty] private bool _dubCaptions = true;
    [ObservableProperty] private int _originalModeIndex;

    /// <summary>Languages offered for browsing voices and dubbing.</summary>
    public static string[] Languages { get; } =
    [
        "English", "Vietnamese", "Spanish", "French", "German", "Italian", "Portuguese", "Chinese", "Japanese", "Korean",
        "Hindi", "Arabic", "Russian", "Indonesian", "Thai", "Turkish", "Dutch", "Polish", "Ukrainian",
    ];

    public static string[] SyncTargets { get; } = ["Caption starts", "Markers", "Scene changes"];
    public static string[] OriginalModes { get; } = ["Duck it (quiet under the dub)", "Mute it", "Keep it"];

    public VoiceViewModel(EditorViewModel editor)
    {
        _editor = editor;
        RefreshEngine();
        RefreshVoices();
        RefreshAudioFiles();
        // Rebuilds the audio-file pickers on every change to the media collection, so the match
        // selectors track what has been imported.
        _editor.MediaItems.CollectionChanged += (_, _) => RefreshAudioFiles();
    }

    private void RefreshEngine()
    {
        EngineInstalled = Tts.Piper.Available;
        // Three outcomes: installed with the count of downloaded voices, installable, or no build
        // available for this machine.
        EngineStatus = EngineInstalled
            ? $"Piper voice engine installed · {PiperTts.InstalledVoiceKeys().Count} voice(s) downloaded"
            : PiperTts.CanInstall
                ? "Install the free Piper voice engine (about 25 MB, offline, MIT licence), then download voices for the languages you need."
                : "Piper has no build for this computer.";
    }

    public void RefreshVoices()
    {
        // Voices from the "flite" engine are not carried over, so the fallback chain below chooses
        // a replacement for them.
        var keepVo = SelectedVoice is { Engine: not "flite" } ? SelectedVoice.Id : null;
        var keepDub = DubVoice is { Engine: not "flite" } ? DubVoice.Id : null;
        ReadyVoices.Clear();
        // Ranks "piper" voices first, "backend" voices second and all others third, then sorts by
        // language name within each rank.
        foreach (var v in Tts.ReadyVoices.OrderBy(v => v.Engine == "piper" ? 0 : v.Engine == "backend" ? 1 : 2).ThenBy(v => v.LanguageName))
            ReadyVoices.Add(v);
        var english = Tts.VoiceFor("en");
        // Falls back from the previous voice by id, to the service's choice for "en" if it is
        // ready, to the first ready voice, and finally to null when the list is empty.
        SelectedVoice = ReadyVoices.FirstOrDefault(v => v.Id == keepVo) ?? ReadyVoices.FirstOrDefault(v => v.Id == english?.Id) ?? ReadyVoices.FirstOrDefault();
        DubVoice = ReadyVoices.FirstOrDefault(v => v.Id == keepDub) ?? DefaultDubVoice();
        // HasVoices is a computed property, so its change notice must be raised by hand after the
        // rebuild.
        OnPropertyChanged(nameof(HasVoices));
    }

    public bool HasVoices => ReadyVoices.Count > 0;

    [RelayCommand]
    private Task InstallEngine() => RunAsync("Installing the Piper voice engine…", async ct =>
    {
        // The progress fraction is shown as a whole percentage, so 0.42 displays as 42 percent.
        await PiperTts.InstallAsync(new Progress<double>(v => WorkingText = $"Installing the Piper voice engine… {v:P0}"), ct);
        RefreshEngine();
        // Engine state is refreshed before the catalog loads so the status line reflects the
        // install.
        await LoadCatalog(ct);
        Info("Voice engine installed. Now download a voice for each language you need.");
    });

    [RelayCommand]
    private Task BrowseVoices() => RunAsync("Loading the voice list…", LoadCatalog);

    private async Task LoadCatalog(CancellationToken ct)
    {
        await Tts.Piper.LoadCatalogAsync(ct);
        FillCatalog();
    }

    private void FillCatalog()
    {
        // The catalog is filtered by the language family derived from the chosen language name.
        // The index is clamped the same way as DubLanguage.
        var family = TtsService.LanguageFamily(Languages[Math.Clamp(BrowseLanguageIndex, 0, Languages.Length - 1)]);
        CatalogVoices.Clear();
        // Each row copies the voice's installed flag at fill time. Later downloads update the row
        // directly.
        foreach (var v in Tts.Piper.Voices.Where(v => v.Family == family)) CatalogVoices.Add(new VoiceRow { Voice = v, Installed = v.Installed });
    }

    /// <summary>
    /// Refills from the already loaded catalog without fetching it again.
    /// </summary>
    partial void OnBrowseLanguageIndexChanged(int value) => FillCatalog();

    [RelayCommand]
    private Task DownloadVoice(VoiceRow row) => RunAsync($"Downloading {row.Voice.Name}…", async ct =>
    {
        // Downloading is cleared in finally so the row does not stay busy after a failure or
        // cancellation. Installed is set only on success.
        row.Downloading = true;
        try
        {
            await Tts.Piper.DownloadVoiceAsync(row.Voice.Id, new Progress<double>(v => WorkingText = $"Downloading {row.Voice.Name}… {v:P0}"), ct);
            row.Installed = true;
        }
        finally { row.Downloading = false; }
        // Both refreshes are needed: one updates the downloaded-voice count, the other makes the
        // new voice selectable.
        RefreshEngine();
        RefreshVoices();
        Info($"{row.Voice.LanguageName} · {row.Voice.Name} is ready.");
    });

    [RelayCommand]
    private Task GenerateVoiceover() => RunAsync("Speaking…", async ct =>
    {
        if (string.IsNullOrWhiteSpace(VoiceoverText)) { Error("Type the text to speak first."); return; }
        // Picks up voices installed since the last refresh when the list is empty or nothing is
        // selected.
        RefreshVoicesIfEmpty();
        if (SelectedVoice == null) { Error("No voice is ready. Install the voice engine and download a voice below, or start the local AI services."); return; }
        // The trimmed text is placed at the playhead with the chosen speed, and the new clip is
        // then selected.
        var clip = await Dubbing.VoiceoverAsync(Host, VoiceoverText.Trim(), _editor.Playhead, SelectedVoice.Id, null, VoiceoverSpeed, ct);
        _editor.Select(clip.Id, false);
        Info($"Voiceover added at {Format.Timecode(clip.Start, _editor.Project.Fps)} ({clip.Duration:0.0}s).");
    });

    private void RefreshVoicesIfEmpty()
    {
        if (ReadyVoices.Count == 0 || SelectedVoice == null) RefreshVoices();
    }

    [RelayCommand]
    private Task SyncVoiceover() => RunAsync("Syncing the voiceover… (transcribing it first)", async ct =>
    {
        var project = _editor.Project;
        // Takes the first selected clip whose media has audio, so selection order decides when
        // several qualify.
        var voiceover = _editor.Selection.Select(id => project.FindClip(id)?.Clip).FirstOrDefault(c => c != null && project.FindMedia(c.MediaId) is { HasAudio: true });
        if (voiceover == null) { Error("Select the voiceover clip on the timeline first."); return; }
        // Index 1 maps to markers and 2 to scenes. Any other value, including out-of-range ones,
        // maps to captions.
        var target = SyncTargetIndex switch { 1 => "markers", 2 => "scenes", _ => "captions" };
        var report = await Dubbing.SyncVoiceoverAsync(Host, voiceover.Id, target, null, SyncMaxSpeedUp, ct);
        Info("Voiceover synced: " + report.Summary + ".");
    });

    public void RefreshAudioFiles()
    {
        var keepO = MatchOriginal?.Asset.Id;
        var keepC = MatchCorrected?.Asset.Id;
        AudioFiles.Clear();
        foreach (var m in _editor.MediaItems.Where(m => m.Asset.HasAudio)) AudioFiles.Add(m);
        // With files A, B, C and no earlier picks, the original becomes A (the first file not
        // already picked as corrected). The corrected file becomes C (the last file other than the
        // original). With a single file, corrected stays null.
        MatchOriginal = AudioFiles.FirstOrDefault(m => m.Asset.Id == keepO) ?? AudioFiles.FirstOrDefault(m => m.Asset.Id != keepC);
        MatchCorrected = AudioFiles.FirstOrDefault(m => m.Asset.Id == keepC) ?? AudioFiles.LastOrDefault(m => m != MatchOriginal);
    }

    [RelayCommand]
    private void SwapMatchFiles()
    {
        (MatchOriginal, MatchCorrected) = (MatchCorrected, MatchOriginal);
    }

    [RelayCommand]
    private Task MatchVoiceover() => RunAsync("Matching the corrected voiceover… (transcribing both recordings first)", async ct =>
    {
        // Both picks must exist and must be different items. Otherwise there is nothing to
        // compare.
        if (MatchOriginal == null || MatchCorrected == null || MatchOriginal == MatchCorrected)
        {
            Error("Import both recordings first (Media tab), then pick which one is the original and which is the corrected one.");
            return;
        }
        var project = _editor.Project;
        // If a selected timeline clip uses the original recording, its id is passed so that clip
        // is the one matched. Otherwise the id is null.
        var voiceover = _editor.Selection.Select(id => project.FindClip(id)?.Clip)
            .FirstOrDefault(c => c != null && c.MediaId == MatchOriginal.Asset.Id)?.Id;
        var report = await VoiceMatch.MatchAsync(Host, MatchOriginal.Asset.Id, MatchCorrected.Asset.Id,
            new Progress<string>(s => WorkingText = s), ct,
            originalClipId: voiceover);
        _editor.Select(report.Clip.Id, false);
        Info(report.Summary + " Undo with Ctrl+Z.");
    });

    /// <summary>
    /// Changing the language discards any manual voice pick and resets it to the default for the
    /// new language.
    /// </summary>
    partial void OnDubLanguageIndexChanged(int value) { DubVoice = DefaultDubVoice(); OnPropertyChanged(nameof(DubVoiceHint)); }
    partial void OnDubVoiceChanged(VoiceInfo? value) => OnPropertyChanged(nameof(DubVoiceHint));

    private VoiceInfo? DefaultDubVoice()
    {
        var v = Tts.VoiceFor(DubLanguage);
        // The service's choice counts only when it is among the ready voices. Otherwise no default
        // exists.
        return v == null ? null : ReadyVoices.FirstOrDefault(r => r.Id == v.Id);
    }

    /// <summary>
    /// Empty whenever a dub voice is chosen.
    /// </summary>
    public string DubVoiceHint => DubVoice != null ? "" : $"No {DubLanguage} voice yet: download one under Voices.";

    [RelayCommand]
    private Task Dub() => RunAsync("Dubbing…", async ct =>
    {
        // Checked before anything else, because translation depends on the chat model key.
        if (!_editor.Services.HasQuataRelKey)
        {
            Error("Dubbing translates with the AI chat model: add your quatarel.cloud key at the top of the AI tab first.");
            return;
        }

        RefreshVoicesIfEmpty();
        var voice = DubVoice ?? DefaultDubVoice();
        if (voice == null) { Error($"No {DubLanguage} voice is ready. Download one under Voices."); return; }
        // Only selected clips whose media has audio are kept. An empty result is passed as null
        // rather than as an empty list.
        var selected = _editor.Selection
            .Where(id => _editor.Project.FindClip(id).HasValue && _editor.Project.FindClip(id)!.Value.Clip is { } c && _editor.Project.FindMedia(c.MediaId) is { HasAudio: true })
            .ToList();
        // Index 1 mutes the original audio and 2 keeps it. Any other value ducks it.
        var original = OriginalModeIndex switch { 1 => OriginalAudio.Mute, 2 => OriginalAudio.Keep, _ => OriginalAudio.Duck };
        var options = new DubOptions(DubLanguage, voice.Id, original,
            Captions: DubCaptions, MaxSpeedUp: 1.35,
            SourceClipIds: selected.Count > 0 ? selected : null);
        var report = await Dubbing.DubAsync(Host, options, new Progress<string>(s => WorkingText = s), ct);
        Info(report.Summary + " Undo with Ctrl+Z.");
    });
}
