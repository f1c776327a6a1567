/*
 * Exposes one timeline clip, found by Id, to the clip inspector as bindable properties. Getters
 * look up the clip and its media asset in the editor's project on every read, so nothing is cached
 * here. Setters go through Set, or straight to EditorViewModel.Edit, with a change that is applied
 * to the clip found by Id in the project Edit passes in. Most numeric properties show the model
 * value as a rounded percentage and clamp the converted input before storing it. Refresh raises a
 * change for every property after the model changes elsewhere.
 */
using System.Diagnostics.CodeAnalysis;

using System.Linq;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using VideoCut.Core.Editing;
using VideoCut.Core.Model;
using VideoCut.Core.Rendering;

namespace VideoCut.App.ViewModels;

/// <summary>
/// A live view of the selected clip: reading a property pulls it fresh from the project, and
/// writing one applies an undoable edit (editing a copy, so the timeline re-renders).
/// </summary>
public sealed class ClipViewModel : ObservableObject
{
    private readonly EditorViewModel _editor;

    public Guid Id { get; }

    public ClipViewModel(EditorViewModel editor, Guid id)
    {
        _editor = editor;
        Id = id;
    }

    /// <summary>
    /// Null once the clip is gone from the project, and the getters then fall back to defaults.
    /// </summary>
    private Clip? Clip => _editor.Project.FindClip(Id)?.Clip;
    private MediaAsset? Media => _editor.Project.FindMedia(Clip?.MediaId);

    /// <summary>
    /// Re-reads everything from the project. Called after the model changes under this view
    /// (an undo refreshes the timeline's parts rather than recreating them, so this keeps the
    /// editor in sync with the clip you're looking at).
    /// </summary>
    public void Refresh() => OnPropertyChanged(string.Empty);

    /// <summary>
    /// The change is applied to the clip found in the project that Edit passes in, not to the one
    /// read here, and nothing happens if the clip no longer exists. The key passed last combines
    /// clip and property, such as "{Id}:position", so X and Y share one key.
    /// </summary>
    private void Set(string prop, Action<Clip> apply)
    {
        if (Clip is null)
            return;
        _editor.Edit($"Change {prop}", p =>
        {
            // Deconstructs FindClip's result into track and clip and ignores the track; a null
            // result skips the change.
            if (p.FindClip(Id) is var (_, live))
                apply(live);
        }, $"{Id}:{prop}");
    }

    public static string[] FontFamilies { get; } =
        { "Inter", "Segoe UI", "Arial", "Georgia", "Times New Roman", "Courier New", "Impact", "Verdana", "Trebuchet MS" };

    /// <summary>
    /// A clip without a MediaId is text; every other clip counts as media, even when its asset
    /// can't be found.
    /// </summary>
    public bool IsText => Clip is { MediaId: null };
    public bool IsVisual => IsText || Media is { IsVisual: true };
    public bool IsMedia => !IsText;
    public bool HasAudio => Media is { HasAudio: true };
    public bool IsTimed => Media?.Kind is MediaKind.Video or MediaKind.Audio;
    public bool IsVideo => Media is { Kind: MediaKind.Video };
    public bool IsMediaVisual => Media is { IsVisual: true };

    /// <summary>
    /// Falls back to "Clip" when the media asset can't be found.
    /// </summary>
    public string KindLabel => IsText ? "Text" : Media?.Kind.ToString() ?? "Clip";
    public string Name { get => Clip?.Name ?? ""; set => Set("name", c => c.Name = value); }

    public string Timing =>
        Clip is null
            ? ""
            : $"{Format.Timecode(Clip.Start, _editor.Project.Fps)} → {Format.Timecode(Clip.End, _editor.Project.Fps)}  ({Clip.Duration:0.00}s)";
    public string? SourcePath => Media?.Path;
    public string? SourceName => Media is null ? null : System.IO.Path.GetFileName(Media.Path);

    // --- Position / size / look ---
    public double X { get => Math.Round(Clip?.X ?? 0); set => Set("position", c => c.X = value); }
    public double Y { get => Math.Round(Clip?.Y ?? 0); set => Set("position", c => c.Y = value); }
    /// <summary>
    /// Scale is stored as a factor: typing 150 stores 1.5, and input is held to 5%–1000% (0.05 to
    /// 10).
    /// </summary>
    public double ScalePercent { get => Math.Round((Clip?.Scale ?? 1) * 100); set => Set("scale", c => c.Scale = Math.Clamp(value / 100.0, 0.05, 10)); }
    public double OpacityPercent { get => Math.Round((Clip?.Opacity ?? 1) * 100); set => Set("opacity", c => c.Opacity = Math.Clamp(value / 100.0, 0, 1)); }
    /// <summary>
    /// Volume goes up to 200%, so 250 is stored as 2.
    /// </summary>
    public double VolumePercent { get => Math.Round((Clip?.Volume ?? 1) * 100); set => Set("volume", c => c.Volume = Math.Clamp(value / 100.0, 0, 2)); }
    public bool Muted { get => Clip?.Muted ?? false; set => Set("mute", c => c.Muted = value); }

    // --- Text ---
    public string Text { get => Clip?.Text ?? ""; set => Set("text", c => c.Text = value); }
    public double FontSize { get => Clip?.FontSize ?? 72; set => Set("font size", c => c.FontSize = Math.Clamp(value, 6, 600)); }
    public string FontFamily { get => Clip?.FontFamily ?? "Inter"; set => Set("font", c => c.FontFamily = value); }
    public bool Bold { get => Clip?.Bold ?? true; set => Set("bold", c => c.Bold = value); }
    public Color TextColor
    {
        // A missing or unparsable colour string shows as white here, without writing anything back
        // to the clip.
        get => Color.TryParse(Clip?.Color, out var c) ? c : Colors.White;
        set => Set("text color", c => c.Color = Hex(value));
    }
    public Color BackgroundColor
    {
        get => Color.TryParse(Clip?.Background, out var c) ? c : Colors.Transparent;
        set => Set("text background", c => c.Background = Hex(value));
    }
    /// <summary>
    /// Writes alpha first as #AARRGGBB, so opaque red becomes #FFFF0000, which Color.TryParse in
    /// the getters reads back.
    /// </summary>
    private static string Hex(Color c) => $"#{c.A:X2}{c.R:X2}{c.G:X2}{c.B:X2}";

    // --- Speed / transitions / filter ---
    public static double[] SpeedOptions { get; } = { 0.25, 0.5, 0.75, 1, 1.25, 1.5, 2, 3, 4 };
    /// <summary>
    /// Labels match SpeedOptions index by index: 0.25 shows as "0.25×" and 1 as "1×".
    /// </summary>
    public static string[] SpeedNames { get; } = SpeedOptions.Select(s => $"{s:0.##}×").ToArray();

    public double Speed
    {
        get => Clip?.Speed ?? 1;
        set
        {
            // Returns early when the value equals the current speed within 1e-6, so picking the
            // current speed makes no edit.
            if (Clip is null || Math.Abs(value - Clip.Speed) < 1e-6)
                return;
            // Speed goes through TimelineOps.SetSpeed instead of a plain field write like the
            // other setters.
            _editor.Edit("Change speed",
                p => TimelineOps.SetSpeed(p, Id, value),
                $"{Id}:speed");
        }
    }

    public int SpeedIndex
    {
        // Gives -1 when the clip's speed is not one of the listed options.
        get => Array.FindIndex(SpeedOptions, s => Math.Abs(s - Speed) < 1e-6);
        // Out-of-range indices, such as -1, are ignored.
        set { if (value >= 0 && value < SpeedOptions.Length) Speed = SpeedOptions[value]; }
    }

    public static string[] TransitionNames { get; } = Effects.All.Select(Effects.DisplayName).ToArray();

    /// <summary>
    /// Fades are clamped to the clip's Duration at the time of the edit, so a 3 s clip accepts at
    /// most 3.
    /// </summary>
    public double FadeIn { get => Math.Round(Clip?.FadeIn ?? 0, 2); set => Set("fade in", c => c.FadeIn = Math.Clamp(value, 0, c.Duration)); }
    public double FadeOut { get => Math.Round(Clip?.FadeOut ?? 0, 2); set => Set("fade out", c => c.FadeOut = Math.Clamp(value, 0, c.Duration)); }

    public int TransitionIndex
    {
        get => (int)(Clip?.Transition ?? TransitionKind.None);
        // The index is cast straight to TransitionKind. Index 0 is None (a cut), which HasTransition treats
        // as no transition.
        set => Set("transition", c => c.Transition = (TransitionKind)Math.Clamp(value, 0, TransitionNames.Length - 1));
    }
    public bool HasTransition => TransitionIndex > 0;

    public double TransitionDuration
    {
        get => Math.Round(Clip?.TransitionDuration ?? 0.5, 2);
        // The lower bound is 0.1 s and the upper bound is the clip's duration, but never less than
        // 0.1, so a 0.05 s clip still gets 0.1.
        set => Set("transition length", c => c.TransitionDuration = Math.Clamp(value, 0.1, Math.Max(0.1, c.Duration)));
    }

    public string TransitionHint
    {
        get
        {
            // The second pattern takes from FindClip the track that holds this clip.
            if (Clip is not { } c || _editor.Project.FindClip(Id) is not var (track, _))
                return "";
            // Another clip on the same track whose End is within 1 ms of this clip's Start counts
            // as the one before it; End 4.0005 against Start 4.0 matches.
            var hasPrevious = track.Clips.Any(o => o.Id != c.Id && Math.Abs(o.End - c.Start) < 0.001);
            return hasPrevious
                ? "Blends from the clip before it on this track."
                : "No clip right before this one on the track: it transitions in over what's below.";
        }
    }

    /// <summary>Names of the built-in looks, in picker order.</summary>
    public static string[] FilterNames { get; } =
        ColorGrade.Presets.Select(p => p.Name).ToArray();

    /// <summary>
    /// The look, as the name of the preset it matches. A hand-tuned grade matches none of them,
    /// so the picker just shows the first.
    /// </summary>
    public int FilterIndex
    {
        // Math.Max turns the -1 from IndexOf into 0 when the matched preset's name is not in
        // FilterNames.
        get => Math.Max(0, Array.IndexOf(FilterNames, ColorGrade.PresetFor(Clip?.Filter).Name));
        // Stores the preset's name, with the index clamped into the list.
        set => Set("filter", c => c.Filter = FilterNames[Math.Clamp(value, 0, FilterNames.Length - 1)]);
    }

    /// <summary>
    /// Brightness and temperature are stored as -1 to 1 and shown as -100 to 100; contrast and
    /// saturation are stored as 0 to 2, with 100 as neutral.
    /// </summary>
    public double Brightness { get => Math.Round((Clip?.Brightness ?? 0) * 100); set => Set("brightness", c => c.Brightness = Math.Clamp(value / 100.0, -1, 1)); }
    public double Contrast { get => Math.Round((Clip?.Contrast ?? 1) * 100); set => Set("contrast", c => c.Contrast = Math.Clamp(value / 100.0, 0, 2)); }
    public double Saturation { get => Math.Round((Clip?.Saturation ?? 1) * 100); set => Set("saturation", c => c.Saturation = Math.Clamp(value / 100.0, 0, 2)); }
    public double Temperature { get => Math.Round((Clip?.Temperature ?? 0) * 100); set => Set("temperature", c => c.Temperature = Math.Clamp(value / 100.0, -1, 1)); }
    /// <summary>
    /// Blur is shown unscaled, rounded to one decimal, and limited to 0–50.
    /// </summary>
    public double Blur { get => Math.Round(Clip?.Blur ?? 0, 1); set => Set("blur", c => c.Blur = Math.Clamp(value, 0, 50)); }
    public bool FlipH { get => Clip?.FlipH ?? false; set => Set("flip", c => c.FlipH = value); }
    public bool FlipV { get => Clip?.FlipV ?? false; set => Set("flip", c => c.FlipV = value); }

    /// <summary>
    /// Clears colour through ColorMatch.ResetColor, then blur and both flips; position, scale and
    /// opacity are left to ResetTransform.
    /// </summary>
    public void ResetLook()
    {
        _editor.Edit("Reset look", p =>
        {
            if (p.FindClip(Id) is not var (_, c))
                return;
            ColorMatch.ResetColor(c);
            c.Blur = 0;
            c.FlipH = c.FlipV = false;
        });
    }

    // --- Colour (matching + match-grading) ---
    public double Exposure { get => Math.Round((Clip?.Exposure ?? 0) * 100); set => Set("exposure", c => c.Exposure = Math.Clamp(value / 100.0, -2, 2)); }
    public double Tint { get => Math.Round((Clip?.Tint ?? 0) * 100); set => Set("tint", c => c.Tint = Math.Clamp(value / 100.0, -1, 1)); }
    /// <summary>
    /// Shadows accepts -30 to 30, which is stored as -0.3 to 0.3.
    /// </summary>
    public double Shadows { get => Math.Round((Clip?.Shadows ?? 0) * 100); set => Set("shadows", c => c.Shadows = Math.Clamp(value / 100.0, -0.3, 0.3)); }
    /// <summary>
    /// Midtones is stored as a power of two and shown as its log2 times 100: 100 stores 2, -100
    /// stores 0.5 and 0 stores 1.
    /// </summary>
    public double Midtones { get => Math.Round(Math.Log2(Clip?.Midtones ?? 1) * 100); set => Set("midtones", c => c.Midtones = Math.Pow(2, Math.Clamp(value / 100.0, -1, 1))); }
    public double Highlights { get => Math.Round((Clip?.Highlights ?? 1) * 100); set => Set("highlights", c => c.Highlights = Math.Clamp(value / 100.0, 0.5, 1.5)); }
    /// <summary>
    /// Per-channel balance multipliers, neutral at 100 and limited to 30–250.
    /// </summary>
    public double BalanceR { get => Math.Round((Clip?.BalanceR ?? 1) * 100); set => Set("red balance", c => c.BalanceR = Math.Clamp(value / 100.0, 0.3, 2.5)); }
    public double BalanceG { get => Math.Round((Clip?.BalanceG ?? 1) * 100); set => Set("green balance", c => c.BalanceG = Math.Clamp(value / 100.0, 0.3, 2.5)); }
    public double BalanceB { get => Math.Round((Clip?.BalanceB ?? 1) * 100); set => Set("blue balance", c => c.BalanceB = Math.Clamp(value / 100.0, 0.3, 2.5)); }

    /// <summary>True when this clip has been chosen as the colour-match reference.</summary>
    public bool IsColorReference => _editor.ColorReferenceId == Id;

    /// <summary>A one-line summary of what correction, if any, has been stored.</summary>
    public string CorrectionText
    {
        get
        {
            if (Clip is null)
                return "";
            if (!ColorMatch.HasCorrection(Clip))
                return "";
            // Adds the absolute channel offsets, so any offset larger than about 1e-4 selects the
            // "matched" wording.
            var hasOffset = Math.Abs(Clip.OffsetR) + Math.Abs(Clip.OffsetG) + Math.Abs(Clip.OffsetB) > 1e-4;
            return hasOffset ? "Colour matched / auto-corrected" : "Colour balance adjusted";
        }
    }

    // --- Volume keyframes ---
    public int KeyframeCount => Clip?.VolumeKeyframes?.Count ?? 0;
    public string KeyframeText => KeyframeCount == 0 ? "No volume keyframes" : $"{KeyframeCount} volume keyframe(s)";

    public void AddKeyframe(double percent)
    {
        // A keyframe can be added only while the playhead is inside the clip; otherwise the status
        // line says why and no edit is made.
        if (Clip is not { } c || !c.Contains(_editor.Playhead))
        {
            _editor.Status = "Move the playhead over this clip to add a keyframe.";
            return;
        }

        // The time from SourceTimeAt is read once, before the edit, and the keyframe is stored at
        // that time.
        var src = c.SourceTimeAt(_editor.Playhead);
        _editor.Edit("Add volume keyframe", p =>
        {
            if (p.FindClip(Id) is not var (_, live))
                return;
            live.VolumeKeyframes ??= new List<VolumeKeyframe>();
            // Replaces any keyframe within 0.02 of the new time instead of adding a
            // near-duplicate; one at 1.01 is removed when adding one at 1.00.
            live.VolumeKeyframes.RemoveAll(k => Math.Abs(k.Time - src) < 0.02);
            // A percent of 150 stores a gain of 1.5; gains are clamped to 0–2.
            live.VolumeKeyframes.Add(new VolumeKeyframe(src, Math.Clamp(percent / 100.0, 0, 2)));
            // The list is sorted by time again after each insert.
            live.VolumeKeyframes.Sort((a, b) => a.Time.CompareTo(b.Time));
        });
    }

    /// <summary>
    /// Sets the list to null, which KeyframeCount then reports as 0.
    /// </summary>
    public void ClearKeyframes() =>
        Set("volume keyframes", c => c.VolumeKeyframes = null);

    /// <summary>The level the timeline preview is using right now, as a percentage.</summary>
    public double GainAtPlayhead =>
        Clip is { } c ? Math.Round(Effects.KeyframeGain(c, c.SourceTimeAt(_editor.Playhead)) * 100) : 100;

    public void ResetTransform()
    {
        _editor.Edit("Reset transform", p =>
        {
            if (p.FindClip(Id) is not var (_, c))
                return;
            // Puts position, scale and opacity back to their defaults; volume and look are not
            // touched.
            c.X = 0;
            c.Y = 0;
            c.Scale = 1;
            c.Opacity = 1;
        });
    }
}
