/*
 * Backs the assistant panel's quick actions. A fixed catalogue of QuickAction descriptions holds
 * each action's group, title, steps, tool list, availability need and the request text sent for
 * it. QuickActionItem wraps one description with per-card state: whether it is selected, and the
 * reason it can't run. ProblemFor works out that reason from the project's clips, the transcript
 * and the backend state; it returns an empty string when the action can run, which is what
 * HasProblem tests. ToolName turns tool identifiers into readable labels, both directly and
 * through ToolNameConverter in bindings. RefItem is a separate panel entry that shows a
 * user-editable label in brackets.
 */
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using VideoCut.Core.Model;

namespace VideoCut.App.ViewModels;

/// <summary>
/// One quick action, with the bit the panel adds on top of the description: whether it is the one
/// currently running and what, if anything, is missing for it to work.
/// </summary>
public partial class QuickActionItem : ObservableObject
{
    /// <summary>The shared description of the action.</summary>
    public required QuickAction Action { get; init; }

    /// <summary>
    /// Action is init-only, so these pass-through properties can't change after construction and
    /// need no change notifications of their own.
    /// </summary>
    public string Title => Action.Title;
    public string Summary => Action.Summary;
    public string[] Steps => Action.Steps;
    public string[] Tools => Action.Tools;
    public bool CostsMoney => Action.CostsMoney;

    /// <summary>The cost note on the card.</summary>
    public string CostText => Action.CostsMoney
        ? "Uses paid AI generation (asks before spending)"
        : "Only edits your timeline · one Ctrl+Z undoes it";

    /// <summary>What to say after the button to nudge the result somewhere (null hides that part of the card).</summary>
    public string? EditHint => Action.EditHint;
    /// <summary>
    /// Only null hides the hint. An empty-string EditHint still counts as present and would show an
    /// empty hint area.
    /// </summary>
    public bool HasEditHint => Action.EditHint is not null;

    /// <summary>Why the action can't run right now, or "" when it can.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasProblem))]
    private string _problem = "";

    /// <summary>
    /// The NotifyPropertyChangedFor attribute on _problem makes the view re-read this whenever
    /// Problem is set. Use "" for no problem, because assigning null would make Length throw here.
    /// </summary>
    public bool HasProblem => Problem.Length > 0;

    /// <summary>Whether this is the selected action.</summary>
    [ObservableProperty] private bool _isSelected;
}

/// <summary>A labelled section of quick actions.</summary>
public sealed record QuickGroup(string Name, List<QuickActionItem> Items);

/// <summary>
/// Everything that isn't an actual request: the catalogue of quick actions (names, steps and the
/// requests the panel sends), how to show the tool names on the cards, and the problem checks that
/// decide which actions are unavailable and why.
/// </summary>
public static class QuickActions
{
    /// <summary>A spoken-looking name for a tool name ("detect_scenes" -> "Detect scene changes"), for the cards and the status lines.</summary>
    public static string ToolName(string tool) => ToolNames.TryGetValue(tool, out var n) ? n : char.ToUpperInvariant(tool[0]) + tool[1..].Replace('_', ' ');

    /// <summary>
    /// ToolName looks tools up here with the dictionary's default, case-sensitive comparer. Any
    /// other tool falls back to an upper-cased first letter with underscores turned into spaces, so
    /// "split_audio" would show as "Split audio". That fallback indexes the first character, so an
    /// empty tool name would throw; ToolNameConverter only passes non-empty strings.
    /// </summary>
    public static readonly Dictionary<string, string> ToolNames = new()
    {
        ["get_timeline"] = "Read the timeline", ["get_transcript"] = "Read the transcript",
        ["transcribe_clip"] = "Transcribe speech", ["find_silences"] = "Find silences",
        ["detect_scenes"] = "Detect scene changes", ["split_clip"] = "Split clips",
        ["trim_clip"] = "Trim clips", ["delete_clips"] = "Delete clips", ["remove_ranges"] = "Cut ranges",
        ["move_clip"] = "Move clips", ["duplicate_clip"] = "Duplicate clips",
        ["set_clip_properties"] = "Change clip settings", ["add_text"] = "Add text",
        ["add_captions"] = "Add captions", ["add_marker"] = "Add markers",
        ["add_media_to_timeline"] = "Add media", ["set_volume_envelope"] = "Volume envelope",
        ["duck_music"] = "Duck music", ["normalize_loudness"] = "Normalize loudness",
        ["match_color"] = "Match colour", ["auto_color"] = "Auto colour", ["set_canvas"] = "Change canvas size",
        ["generate_video"] = "Generate video ($)", ["generate_image"] = "Generate image ($)",
        ["list_voices"] = "List voices", ["generate_voiceover"] = "Make voiceover", ["sync_voiceover"] = "Sync voiceover",
        ["match_voiceover"] = "Match corrected voiceover", ["dub"] = "Dub", ["export_video"] = "Export"
    };

    /// <summary>Each action: group, name, a one-line summary, what it does in order, which tools it runs, the request, and a tip about changing it (null hides it).</summary>
    public static readonly QuickAction[] All =
    [
        new("Clean up", "Remove silences", "Cuts the pauses out of the speech and closes the gaps.",
            ["Finds pauses longer than 0.7 s in the sound", "Cuts them out of every clip", "Closes the gaps so the rest moves up"],
            ["find_silences", "remove_ranges"], QuickNeed.Sound,
            "Find pauses longer than 0.7 seconds in the speech and cut them out, closing the gaps. Don't change anything else."),
        new("Clean up", "Split at scene changes", "Cuts each clip wherever the picture changes to a new shot.",
            ["Detects where the picture changes", "Splits the clips at each change (nothing is deleted)"],
            ["detect_scenes", "split_clip"], QuickNeed.Video,
            "Detect the scene changes in the video and split the clips at each change. Don't delete or move anything."),
        new("Clean up", "Make a 30-second highlight", "Keeps the strongest moments of the speech and cuts the rest.",
            ["Reads what is said", "Picks the strongest self-contained moments, in order", "Cuts everything else so about 30 s remain"],
            ["get_transcript", "remove_ranges"], QuickNeed.Speech,
            "Read the transcript and make a tight 30-second highlight: keep the strongest, self-contained moments in their original order and cut everything else.",
            EditHint: "Change \"30-second\" in the request for another length."),
        new("Text and captions", "Add captions", "Subtitles for all the speech, timed to the words.",
            ["Transcribes the speech (local AI service) if needed", "Adds caption clips on a Captions track, at the bottom, easy to read"],
            ["transcribe_clip", "add_captions"], QuickNeed.Speech,
            "Add captions for all the speech, timed to the words, in a clear readable style at the bottom of the picture."),
        new("Text and captions", "Add a title", "A short title over the first seconds, based on what the video is about.",
            ["Reads what the video is about", "Adds a centred title for the first 3 s with a fade in and out"],
            ["get_transcript", "add_text"], QuickNeed.Video,
            "Add a short, punchy title text over the first 3 seconds, centred, with a fade in and out. Base it on what the video is about."),
        new("Text and captions", "Chapter markers", "A named marker where each topic starts.",
            ["Reads what is said", "Adds a timeline marker at the start of each topic, named after it"],
            ["get_transcript", "add_marker"], QuickNeed.Speech,
            "Read the transcript and add a timeline marker at the start of each topic, named after the topic. Don't change the clips."),
        new("Sound", "Duck music under speech", "Music gets quieter whenever someone talks, and fades in and out.",
            ["Finds where there is speech", "Lowers the music track there (volume keyframes)", "Fades the music in at the start and out at the end"],
            ["duck_music", "set_volume_envelope"], QuickNeed.Music,
            "Lower the music under the speech (duck it), and fade the music in at the start and out at the end."),
        new("Sound", "Even out loudness", "Sets the whole video to the standard loudness for online video.",
            ["Measures the loudness of the mix", "Turns it up or down to -14 LUFS"],
            ["normalize_loudness"], QuickNeed.Sound,
            "Normalize the loudness of the whole video to the standard for online video (-14 LUFS)."),
        new("Sound", "Add a voiceover", "Writes a short narration for the shots and reads it with a free local voice.",
            ["Looks at the timeline and transcript", "Writes one line per shot", "Speaks it with a voice on this computer (free)", "Places each line at its shot on a Voiceover track"],
            ["get_timeline", "generate_voiceover", "sync_voiceover"], QuickNeed.Video,
            "Write a short voiceover that describes the video, one line per shot, generate it with a local voice and place it on a Voiceover track, each line starting at its shot."),
        new("Sound", "Dub into Spanish", "Translates the speech, speaks it in Spanish and places each line on time.",
            ["Transcribes and translates the speech", "Speaks it with a free local Spanish voice", "Places each line where the original starts", "Turns the original down and adds Spanish captions"],
            ["transcribe_clip", "dub"], QuickNeed.Speech,
            "Dub the video into Spanish: translate the speech, make the Spanish voice, place each line where the original line starts, duck the original voice and add Spanish captions.",
            EditHint: "Change \"Spanish\" in the request for another language."),
        new("Look", "Match colour across shots", "Makes every shot look like the first one, so AI shots don't vary.",
            ["Measures the colour of the first shot", "Adjusts brightness, contrast and red/green/blue balance of the others to match"],
            ["match_color"], QuickNeed.TwoShots,
            "Match the colour of all video shots to the first shot so they look consistent."),
        new("Look", "Auto colour", "Removes colour casts and fixes flat, dull contrast on every clip.",
            ["Measures each clip", "Neutralises colour casts and stretches the levels"],
            ["auto_color"], QuickNeed.Video,
            "Auto-correct the colour of every video clip: remove colour casts and fix flat contrast."),
        new("Look", "Cinematic look", "Cinematic filter, a bit more contrast, softer colour, fades at both ends.",
            ["Applies the Cinematic filter to every video clip", "Adds a little contrast and lowers saturation slightly", "Fades in at the start and out at the end"],
            ["set_clip_properties"], QuickNeed.Video,
            "Give all video clips a cinematic look: the Cinematic filter, slightly more contrast and a little less saturation. Fade in at the start and out at the end."),
        new("Look", "Transitions between shots", "A short dissolve between every pair of neighbouring clips.",
            ["Finds clips that follow each other", "Sets a 0.5 s dissolve on each cut"],
            ["set_clip_properties"], QuickNeed.TwoShots,
            "Add a 0.5-second dissolve transition at every cut between neighbouring video clips.",
            EditHint: "Name another transition (slide, push, wipe, zoom, dip to black) in the request to use it instead."),
        new("Format and export", "Make it vertical (9:16)", "For Shorts, Reels and TikTok: a 1080×1920 canvas with the video filling it.",
            ["Changes the canvas to 1080×1920", "Scales and centres the video clips to fill it", "Moves text so it stays inside the picture"],
            ["set_canvas", "set_clip_properties"], QuickNeed.Video,
            "Change the canvas to vertical 1080×1920 and reframe the video clips to fill it, keeping the subject centred. Keep text inside the picture."),
        new("Format and export", "Export an MP4", "Renders the finished video to a 1080p MP4 file.",
            ["Exports the timeline at 1080p", "Tells you where the file is"],
            ["export_video"], QuickNeed.Video,
            "Export the video as an MP4 at 1080p."),
        new("Generate (paid)", "B-roll for key moments", "Short silent cutaway shots where the speech talks about something visual.",
            ["Reads what is said and picks 2 moments", "Generates a 5 s silent video for each (asks before spending)", "Places them on a B-roll track above the speaker"],
            ["get_transcript", "generate_video", "add_media_to_timeline"], QuickNeed.Speech,
            "Pick the 2 moments where a cutaway shot would help most, generate a 5-second silent B-roll video for each and place it on a B-roll track at that moment.",
            CostsMoney: true, EditHint: "Change the number of moments or the length in the request."),
        new("Generate (paid)", "Intro shot", "A 5-second opening shot that fits the topic, placed at the very start.",
            ["Works out what the video is about", "Generates a 5 s establishing shot (asks before spending)", "Moves everything later and puts the shot first"],
            ["get_transcript", "generate_video", "move_clip"], QuickNeed.Nothing,
            "Generate a 5-second establishing intro shot that fits the video's topic and place it at the very start, moving everything else 5 seconds later.",
            CostsMoney: true),
    ];

    /// <summary>
    /// Why an action can't run yet ("" when it can): the missing clips on the timeline, or the missing
    /// transcript for the actions that need someone's words.
    /// </summary>
    public static string ProblemFor(QuickNeed need, Project p, bool hasTranscript, bool backendOnline)
    {
        // Pairs every clip on every track with its media item through FindMedia on MediaId. Clips
        // whose media can't be found are dropped, so none of the checks below count them. That
        // filter is also what makes the null-forgiving media! accesses that follow hold.
        var clips = p.AllClips().Select(x => (track: x.Track, clip: x.Clip, media: p.FindMedia(x.Clip.MediaId)))
            .Where(x => x.media is not null).ToList();
        // True when at least one remaining clip's media is visual. Counting and comparing with
        // zero gives the same result as Any.
        bool visual = clips.Count(x => x.media!.IsVisual) > 0;
        // Audio-kind media counts as sound even when its HasAudio flag is false. A visual clip
        // counts only through HasAudio.
        bool withSound = clips.Any(x => x.media!.HasAudio || x.media.Kind == MediaKind.Audio);
        // Each case returns only its own reason. Needs with no case here, such as Nothing, fall
        // through to "" and are always available.
        switch (need)
        {
            case QuickNeed.Video:
                if (!visual) return "Needs a video or picture on the timeline.";
                break;
            case QuickNeed.TwoShots:
                // This counts clips, not distinct media. Two clips cut from the same video file
                // (one split clip, for example) pass this check, and one clip alone fails it.
                if (clips.Count(x => x.media!.IsVisual) < 2) return "Needs at least two video clips on the timeline.";
                break;
            case QuickNeed.Sound:
                if (!withSound) return "Needs a clip with sound on the timeline.";
                break;
            case QuickNeed.Speech:
                // Speech actions are blocked only when there is no transcript and the backend is
                // offline. Either one alone is enough to proceed. When blocked, the message
                // depends on whether any clip has sound. A video with an audio track, no
                // transcript and an offline backend gets the "install speech recognition" message.
                // A timeline with only silent pictures gets "Needs a clip with speech".
                if (!hasTranscript && !backendOnline)
                    return withSound
                        ? "Needs the speech: install speech recognition in the Audio tab (free, on this PC), or transcribe a clip there."
                        : "Needs a clip with speech on the timeline.";
                break;
            case QuickNeed.Music:
                // Only audio-kind media counts as music here. A video clip with a soundtrack
                // doesn't satisfy this need, even though it does satisfy Sound.
                bool hasMusic = clips.Any(x => x.media!.Kind == MediaKind.Audio);
                if (!hasMusic) return "Needs a music clip (an audio file) on the timeline.";
                break;
        }
        // The empty string is the "can run" signal. Callers store it as is, and HasProblem checks
        // it by length.
        return "";
    }
}

/// <summary>Shows a tool name as spoken English on the cards and status lines; the real state stays the tool name.</summary>
public sealed class ToolNameConverter : Avalonia.Data.Converters.IValueConverter
{
    /// <summary>
    /// A single shared instance lets views reference the converter statically instead of creating
    /// one per binding.
    /// </summary>
    public static readonly ToolNameConverter Instance = new();

    /// <summary>
    /// Only non-empty strings are converted. Null, "" and non-string values are returned unchanged,
    /// which also keeps ToolName from indexing into an empty string. The display text changes, but
    /// the bound value stays the raw tool name.
    /// </summary>
    public object? Convert(object? value, System.Type targetType, object? parameter, System.Globalization.CultureInfo culture) =>
        value is string s && s.Length > 0 ? QuickActions.ToolName(s) : value;

    /// <summary>
    /// The converter is one-way. Any binding that tries to write a label back to the source gets
    /// NotSupportedException.
    /// </summary>
    public object? ConvertBack(object? value, System.Type targetType, object? parameter, System.Globalization.CultureInfo culture) =>
        throw new System.NotSupportedException();
}

/// <summary>One reference shown on the panel, with a label the user can retype (shown as [Label]).</summary>
public partial class RefItem : ObservableObject
{
    /// <summary>
    /// The source generator turns this field into an observable Label property. Editing it raises
    /// PropertyChanged for Label.
    /// </summary>
    [ObservableProperty]
    private string _label = "";

    /// <summary>
    /// Computed from Label on every read. A label of "Logo" gives "[Logo]", and an empty label
    /// gives "[]".
    /// </summary>
    public string Tag => "[" + Label + "]";
    /// <summary>What kind of reference this is.</summary>
    public required string Kind { get; init; }

    /// <summary>
    /// Like Kind and Value, this is required, so it has to be supplied in the object initializer
    /// when the item is created, and it stays fixed after that.
    /// </summary>
    public required string Source { get; init; }
    /// <summary>The value the reference stands for.</summary>
    public required string Value { get; init; }

    /// <summary>
    /// Optional and init-only. Items created without a bitmap keep a null Preview for their whole
    /// lifetime.
    /// </summary>
    public Avalonia.Media.Imaging.Bitmap? Preview { get; init; }

    /// <summary>
    /// Lets the view hide the preview area when no bitmap was supplied. Since Preview can't change
    /// after construction, this value stays fixed too.
    /// </summary>
    public bool HasPreview => Preview is not null;
}
