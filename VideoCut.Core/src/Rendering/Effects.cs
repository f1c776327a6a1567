using System.Globalization;
using System.Text;
using SkiaSharp;
using VideoCut.Core.Model;

namespace VideoCut.Core.Rendering;

/// <summary>
/// Single source of truth for transition math. Both renderers sample visual state from here:
/// the preview evaluates it per frame on the CPU, and the export (FFmpeg filtergraph text) emits
/// the exact same curves as expressions. Any change to an easing or a geometry must land here,
/// not in a renderer, or preview and final export will disagree.
///
/// A clip's <see cref="Clip.Transition"/> plays over the first <see cref="Clip.TransitionDuration"/>
/// seconds of that clip. The clip before it on the same track, ending exactly where it starts, stays
/// visible underneath for that long — see <see cref="TailExtension"/>.
/// </summary>
public static class Effects
{
    /// <summary>
    /// Tolerance in seconds for treating two timeline times as the same point, such as one clip's
    /// end and the next clip's start.
    /// </summary>
    private const double Eps = 0.0001;

    /// <summary>
    /// Invariant culture with up to six decimals and no trailing zeros, so FFmpeg text never gets a
    /// locale comma: 2.0 gives "2" and 1/3 gives "0.333333".
    /// </summary>
    private static string I(double v) => v.ToString("0.######", CultureInfo.InvariantCulture);

    /// <summary>
    /// Slide names describe where the clip enters from. SlideLeft travels left, so it comes in from
    /// the right. Kinds not listed fall back to the enum name.
    /// </summary>
    public static string DisplayName(TransitionKind k) => k switch
    {
        TransitionKind.None => "None",
        TransitionKind.Dissolve => "Dissolve",
        TransitionKind.SlideLeft => "Slide in from right",
        TransitionKind.SlideRight => "Slide in from left",
        TransitionKind.SlideUp => "Slide in from bottom",
        TransitionKind.SlideDown => "Slide in from top",
        TransitionKind.PushLeft => "Push left",
        TransitionKind.PushRight => "Push right",
        TransitionKind.PushUp => "Push up",
        TransitionKind.PushDown => "Push down",
        TransitionKind.WipeLeft => "Wipe left",
        TransitionKind.WipeRight => "Wipe right",
        TransitionKind.WipeUp => "Wipe up",
        TransitionKind.WipeDown => "Wipe down",
        TransitionKind.ZoomIn => "Zoom in",
        TransitionKind.ZoomOut => "Zoom out",
        TransitionKind.DipToBlack => "Dip to black",
        TransitionKind.DipToWhite => "Dip to white",
        _ => k.ToString(),
    };

    public static bool IsSlide(TransitionKind k) =>
        k is TransitionKind.SlideLeft or TransitionKind.SlideRight or TransitionKind.SlideUp or TransitionKind.SlideDown;

    public static bool IsPush(TransitionKind k) =>
        k is TransitionKind.PushLeft or TransitionKind.PushRight or TransitionKind.PushUp or TransitionKind.PushDown;

    public static bool IsWipe(TransitionKind k) =>
        k is TransitionKind.WipeLeft or TransitionKind.WipeRight or TransitionKind.WipeUp or TransitionKind.WipeDown;

    public static bool IsZoom(TransitionKind k) => k is TransitionKind.ZoomIn or TransitionKind.ZoomOut;

    public static bool IsDip(TransitionKind k) => k is TransitionKind.DipToBlack or TransitionKind.DipToWhite;

    /// <summary>
    /// Every kind other than DipToWhite maps to black, including kinds that are not dips.
    /// </summary>
    public static SKColor DipColor(TransitionKind k) => k == TransitionKind.DipToWhite ? SKColors.White : SKColors.Black;

    /// <summary>Unit vector a slide/push travels along (0 on the axis the transition doesn't use).</summary>
    private static (int X, int Y) Direction(TransitionKind k) => k switch
    {
        TransitionKind.SlideLeft or TransitionKind.PushLeft => (-1, 0),
        TransitionKind.SlideRight or TransitionKind.PushRight => (1, 0),
        TransitionKind.SlideUp or TransitionKind.PushUp => (0, -1),
        TransitionKind.SlideDown or TransitionKind.PushDown => (0, 1),
        _ => (0, 0),
    };

    /// <summary>Length of this clip's transition: TransitionDuration clamped to the clip's duration,
    /// or 0 when the clip has no transition.</summary>
    public static double TransitionLength(Clip c) => c.Transition == TransitionKind.None ? 0 : Math.Clamp(c.TransitionDuration, 0, c.Duration);

    /// <summary>The next clip on the track starting exactly where 'a' ends, if that clip has a
    /// transition to play.</summary>
    public static Clip? IncomingTransition(Track track, Clip a) =>
        track.Clips.FirstOrDefault(b => b.Id != a.Id && Math.Abs(b.Start - a.End) < Eps && TransitionLength(b) > 0);

    /// <summary>How much later this clip's visible window ends: the incoming clip's transition
    /// length, else 0 (always 0 on audio tracks).</summary>
    public static double TailExtension(Track track, Clip a)
    {
        // Audio clips never overlap their successor, so there is no tail to extend.
        if (track.Kind == TrackKind.Audio) return 0;
        var incoming = IncomingTransition(track, a);
        return incoming is null ? 0 : TransitionLength(incoming);
    }

    /// <summary>Hard end of 'c' plus the tail it stays visible under the next clip's transition.</summary>
    public static double VisibleEnd(Track track, Clip c) => c.End + TailExtension(track, c);

    /// <summary>Visible-window test for the track: [Start, VisibleEnd).</summary>
    public static bool VisibleAt(Track track, Clip c, double t) => t >= c.Start && t < VisibleEnd(track, c);

    /// <summary>Smoothstep — slow start and slow finish instead of a mechanical linear slide. Has to be
    /// the exact same curve the FFmpeg expressions build, or the export won't match the preview.</summary>
    public static double Ease(double x) => x * x * (3 - 2 * x);

    /// <summary>Zoom scale: ZoomIn grows the clip from 0.85x to 1.0x; ZoomOut shrinks it
    /// from 1.15x to 1.0x.</summary>
    public static double ZoomAt(TransitionKind k, double p) => k == TransitionKind.ZoomIn ? 0.85 + 0.15 * Ease(p) : 1.15 - 0.15 * Ease(p);

    /// <summary>Visual state of a clip at timeline time t: opacity, offset, scale, wipe edges and dip
    /// backdrop. 'track' may be null, in which case the next clip's transition is not applied.</summary>
    public static VisualState State(Project p, Track track, Clip c, double t)
    {
        var a = t - c.Start;
        var op = Math.Clamp(c.Opacity, 0, 1);
        // Linear ramp in timeline seconds: FadeIn = 2 and a = 0.5 multiplies opacity by 0.25.
        if (c.FadeIn > 0) op *= Math.Clamp(a / c.FadeIn, 0, 1);
        if (c.FadeOut > 0) op *= Math.Clamp((c.Duration - a) / c.FadeOut, 0, 1);

        // Wipe edges are fractions of the frame. The defaults 0,0,1,1 leave the whole clip
        // visible.
        double ox = 0, oy = 0, sc = 1, wl = 0, wt = 0, wr = 1, wb = 1;
        // With backdropAmt at 0, the backdrop colour has no effect.
        var backdrop = SKColors.Black; double backdropAmt = 0;
        double tl = TransitionLength(c);

        // 1. This clip's own transition, played over its first tl seconds.
        if (tl > 0 && a < tl)
        {
            var p01 = Math.Clamp(a / tl, 0, 1);
            var rem = (1 - Ease(p01));                                          // remaining-distance multiplier: 1 at a = 0, settles to 0 by a = tl
            var kind = c.Transition;
            var (dx, dy) = Direction(kind);
            if (kind == TransitionKind.Dissolve)
            {
                // Straight linear ramp into full opacity.
                op *= p01;
            }
            else if (IsSlide(kind) || IsPush(kind))
            {
                // The clip starts one full canvas away against its travel direction and settles at
                // 0. SlideLeft with Width 1920 at p01 = 0.5 gives Ease = 0.5, rem = 0.5 and ox =
                // +960.
                ox = -dx * p.Width * rem;
                oy = -dy * p.Height * rem;
            }
            else if (IsWipe(kind))
            {
                var reveal = Ease(p01);
                switch (kind)
                {
                    // The visible band is [wl, wr], which starts empty at [1, 1] and grows
                    // leftward from the right edge. WipeRight grows rightward from the left edge.
                    case TransitionKind.WipeLeft: wl = 1 - reveal; break;
                    case TransitionKind.WipeRight: wr = reveal; break;
                    case TransitionKind.WipeUp: wt = 1 - reveal; break;
                    // Only WipeDown reaches this case, because IsWipe has already filtered the
                    // kind.
                    default: wb = reveal; break;
                }
            }
            else if (IsZoom(kind))
            {
                sc = ZoomAt(kind, p01);
                op *= p01;                                                     // fade in over the transition, so there's no hard snap at a = 0
            }
            else if (IsDip(kind))
            {
                var half = tl / 2;
                // This overrides every fade, so the clip is fully hidden. With tl = 1 the clip is
                // hidden until a = 0.5, and at a = 0.75 the backdrop is at 0.5.
                if (a < half) op = 0;                                           // hidden for the first half
                backdrop = DipColor(kind);
                backdropAmt = 1 - Math.Clamp((a - half) / half, 0, 1);          // solid for the first half, fading out over the second half
            }
        }

        // 2. The next clip's transition, played past this clip's hard end.
        if (track is not null && a >= c.Duration)
        {
            var incoming = IncomingTransition(track, c);
            if (incoming is not null)
            {
                var nl = TransitionLength(incoming);
                // nl is always > 0 here because IncomingTransition only returns clips with a
                // transition, so this never divides by zero.
                var p01 = Math.Clamp((a - c.Duration) / nl, 0, 1);
                if (IsPush(incoming.Transition))
                {
                    var (dx, dy) = Direction(incoming.Transition);
                    // The push-off moves the same way the incoming clip travels. The incoming clip
                    // enters from the opposite side, so the two stay edge to edge.
                    ox += dx * p.Width * Ease(p01);
                    oy += dy * p.Height * Ease(p01);                           // full canvas past its hard end: this clip gets pushed off entirely
                }
                else if (IsDip(incoming.Transition))
                {
                    backdrop = DipColor(incoming.Transition);                   // no opacity change here
                    // The outgoing clip reaches a solid colour at the incoming transition's
                    // midpoint, which is exactly when the incoming clip's dip stops hiding it.
                    backdropAmt = Math.Clamp((a - c.Duration) / (nl / 2), 0, 1); // fades in over the first half of the transition
                }
                // Slide/Wipe/Zoom as an incoming: no geometry of THIS clip to adjust — the incoming clip's
                // own pass (above, driven by incoming.Transition) produces those.
            }
        }

        return new VisualState(op, ox, oy, sc, wl, wt, wr, wb, backdrop, backdropAmt);
    }

    /// <summary>Time windows in which a visual clip's look animates: fade in (clamped to the clip's
    /// length), fade out, and its own transition (starting a hair early when another clip ends right
    /// where it starts). None on audio tracks.</summary>
    public static IEnumerable<(double Begin, double End)> AnimatedWindows(Track track, Clip c)
    {
        if (track.Kind == TrackKind.Audio) yield break;
        // Windows are clamped to the clip, so a 5 s fade on a 3 s clip yields (Start, Start + 3).
        if (c.FadeIn > 0) yield return (c.Start, c.Start + Math.Min(c.FadeIn, c.Duration));
        if (c.FadeOut > 0) yield return (c.End - Math.Min(c.FadeOut, c.Duration), c.End);
        var tl = TransitionLength(c);
        // When any clip on the track ends at this clip's start, the window begins Eps early: Start
        // 5 gives 4.9999.
        if (tl > 0) yield return (c.Start - (track.Clips.Any(a => Math.Abs(a.End - c.Start) < Eps) ? Eps : 0), c.Start + tl);
    }

    /// <summary>
    /// This must stay the same polynomial as Ease. prog is pasted three times, so pass a
    /// self-contained term such as a clip() call.
    /// </summary>
    private static string EaseExpr(string prog) => $"({prog}*{prog}*(3-2*{prog}))";

    /// <summary>Overlay x/y expressions for a clip placed at left/top: its own Slide/Push offset while
    /// it transitions in, plus the push-off caused by the next clip's Push transition. Same curves
    /// as <see cref="State"/>.</summary>
    public static (string X, string Y) OverlayPosition(Project p, Track track, Clip c, int left, int top)
    {
        string x = left.ToString(CultureInfo.InvariantCulture), y = top.ToString(CultureInfo.InvariantCulture);
        var tl = TransitionLength(c);

        if (tl > 0 && (IsSlide(c.Transition) || IsPush(c.Transition)))
        {
            var (dx, dy) = Direction(c.Transition);
            // Here t is timeline time, hence the subtraction of c.Start. The zoom and wipe filters
            // below use clip-relative t instead.
            var rem = "(1-" + EaseExpr($"clip((t-{I(c.Start)})/{I(tl)},0,1)") + ")";
            // The sign mirrors ox = -dx * Width * rem in State: a negative dx adds the offset.
            if (dx != 0) x += $"{(dx < 0 ? "+" : "-")}{p.Width}*{rem}";
            if (dy != 0) y += $"{(dy < 0 ? "+" : "-")}{p.Height}*{rem}";
        }

        var incoming = track is null ? null : IncomingTransition(track, c);
        if (incoming is not null && IsPush(incoming.Transition))
        {
            var (dx, dy) = Direction(incoming.Transition);
            // The push-off starts at this clip's End in timeline time and matches State's tail
            // section.
            var u = EaseExpr($"clip((t-{I(c.End)})/{I(TransitionLength(incoming))},0,1)");
            // This is the opposite sign to the clip's own slide, matching ox += dx * Width * Ease
            // in State.
            if (dx != 0) x += $"{(dx < 0 ? "-" : "+")}{p.Width}*{u}";
            if (dy != 0) y += $"{(dy < 0 ? "-" : "+")}{p.Height}*{u}";
        }
        return (x, y);
    }

    /// <summary>Alpha fade filters for a clip: FadeIn/FadeOut, the fade-in of a Dissolve/Zoom
    /// transition, and the hidden first half of a Dip transition.</summary>
    public static string FfmpegAlphaFades(Clip c, Clip? next = null, double fps = 30)
    {
        var sb = new StringBuilder();
        // st is relative to the clip's own stream. alpha=1 fades only the alpha channel, leaving
        // the colours untouched.
        if (c.FadeIn > 0) sb.Append($",fade=t=in:st=0:d={I(c.FadeIn)}:alpha=1");
        // Max keeps the start at or above 0 when FadeOut is longer than the clip.
        if (c.FadeOut > 0) sb.Append($",fade=t=out:st={I(Math.Max(0, c.Duration - c.FadeOut))}:d={I(c.FadeOut)}:alpha=1");

        var tl = TransitionLength(c);
        if (tl > 0)
        {
            // This is the same linear ramp over tl as op *= p01 in State.
            if (c.Transition == TransitionKind.Dissolve || IsZoom(c.Transition))
                sb.Append($",fade=t=in:st=0:d={I(tl)}:alpha=1");
            else if (IsDip(c.Transition))
                sb.Append($",fade=t=in:st={I(tl / 2)}:d={I(1.0 / fps)}:alpha=1");   // stay at zero for the first half of the transition
        }
        return sb.ToString();
    }

    /// <summary>Colour fades for Dip transitions: this clip fading in from its dip colour over the
    /// second half of its transition, and fading out to the next clip's dip colour past its own end.</summary>
    public static string FfmpegDipFades(Clip c, Clip? next)
    {
        var sb = new StringBuilder();
        var tl = TransitionLength(c);
        if (tl > 0 && IsDip(c.Transition))
            sb.Append($",fade=t=in:st={I(tl / 2)}:d={I(tl / 2)}:color={(c.Transition == TransitionKind.DipToWhite ? "white" : "black")}");
        if (next is not null && IsDip(next.Transition))
            sb.Append($",fade=t=out:st={I(c.Duration)}:d={I(TransitionLength(next) / 2)}:color={(next.Transition == TransitionKind.DipToWhite ? "white" : "black")}");
        return sb.ToString();
    }

    /// <summary>Eased per-frame scale for a Zoom transition, brought back to w x h: cropped around the
    /// centre when larger (ZoomOut), padded with transparency when smaller (ZoomIn). Scaled sizes are
    /// kept even.</summary>
    public static string FfmpegZoom(Clip c, int w, int h)
    {
        var tl = TransitionLength(c);
        if (tl <= 0 || !IsZoom(c.Transition)) return "";
        // t is the clip's own stream time, so progress starts at the clip's first frame.
        var prog = "clip(t/" + I(tl) + ",0,1)";
        var s = c.Transition == TransitionKind.ZoomIn ? "(0.85+0.15*" + EaseExpr(prog) + ")" : "(1.15-0.15*" + EaseExpr(prog) + ")";
        // trunc(x/2)*2 rounds down to an even size, and max(2) keeps at least 2. For example, 1920
        // × 0.85 gives 1632. eval=frame re-evaluates the size on every frame.
        var scale = $",scale=w='max(2,trunc({w}*{s}/2)*2)':h='max(2,trunc({h}*{s}/2)*2)':eval=frame";
        // Grown past the canvas: keep only the centered Width x Height window.
        if (c.Transition != TransitionKind.ZoomIn) return scale + $",crop={w}:{h}:'(iw-ow)/2':'(ih-oh)/2'";
        // Smaller than the canvas: pad the clip back out to Width x Height with transparent framing.
        return scale + $",pad={w}:{h}:'(ow-iw)/2':'(oh-ih)/2':color=0x00000000:eval=frame";
    }

    /// <summary>Mask graph for a Wipe transition: a black and a white band stacked and cropped to
    /// w x h, the crop sliding with the eased progress; the result is labelled 'label'. Null when the
    /// clip has no wipe.</summary>
    public static string? FfmpegWipeMask(Clip c, int w, int h, double fps, double length, string label)
    {
        // A solid source for the whole length, forced to gray and thresholded so every mask pixel
        // is exactly 0 or 255.
        string Src(string color) => $"color=c={color}:s={w}x{h}:r={I(fps)}:d={I(length)},format=gray,lut=y='if(gt(val,128),255,0)'";

        var tl = TransitionLength(c);
        if (tl <= 0 || !IsWipe(c.Transition)) return null;
        var easedProg = EaseExpr("clip(t/" + I(tl) + ",0,1)");
        return c.Transition switch
        {
            TransitionKind.WipeLeft => $"{Src("black")}[{label}a];{Src("white")}[{label}b];[{label}a][{label}b]hstack,crop={w}:{h}:x='{w}*{easedProg}':y=0[{label}]",
            TransitionKind.WipeRight => $"{Src("white")}[{label}a];{Src("black")}[{label}b];[{label}a][{label}b]hstack,crop={w}:{h}:x='{w}*(1-{easedProg})':y=0[{label}]",
            TransitionKind.WipeUp => $"{Src("black")}[{label}a];{Src("white")}[{label}b];[{label}a][{label}b]vstack,crop={w}:{h}:x=0:y='{h}*{easedProg}'[{label}]",
            _ => $"{Src("white")}[{label}a];{Src("black")}[{label}b];[{label}a][{label}b]vstack,crop={w}:{h}:x=0:y='{h}*(1-{easedProg})'[{label}]",
        };
    }

    // ---- audio (keyframe fader curve) ----

    /// <summary>True when a clip has anything beyond flat volume/mute that needs a filter chain:
    /// fades or a non-empty volume curve.</summary>
    public static bool HasAudioEnvelope(Clip c) =>
        c.FadeIn > 0 || c.FadeOut > 0 || (c.VolumeKeyframes is { Count: > 0 });

    /// <summary>Keyframes sorted by time, near-duplicates (under 1 ms apart) collapsed to the later one.</summary>
    private static List<VolumeKeyframe> Keys(Clip c)
    {
        var keys = new List<VolumeKeyframe>();
        // A null keyframe list is treated as empty.
        foreach (var k in (c.VolumeKeyframes ?? []).OrderBy(k => k.Time))
        {
            // This compares against the last kept key, which moves forward on each collapse. Keys
            // at 0, 0.0008 and 0.0016 collapse to the single key at 0.0016. Kept keys end up at
            // least 1 ms apart, so the later segment divisions never divide by zero.
            if (keys.Count > 0 && k.Time - keys[^1].Time < 1e-3) keys[^1] = k;
            else keys.Add(k);
        }
        return keys;
    }

    /// <summary>Keyframe gain at source-media time t: flat endpoints, linear between neighbors,
    /// 1.0 with no keyframes at all.</summary>
    public static double KeyframeGain(Clip c, double sourceTime)
    {
        var keys = Keys(c);
        if (keys.Count == 0) return 1d;
        if (sourceTime <= keys[0].Time) return keys[0].Gain;
        if (sourceTime >= keys[^1].Time) return keys[^1].Gain;
        for (int i = 0; i + 1 < keys.Count; i++)
        {
            var a = keys[i]; var b = keys[i + 1];
            if (sourceTime <= b.Time)
            {
                // Keys (1 s, 1.0) and (3 s, 0.5) at 2 s give f = 0.5 and a gain of 0.75.
                double f = (sourceTime - a.Time) / (b.Time - a.Time);
                return a.Gain + (b.Gain - a.Gain) * f;
            }
        }
        return keys[^1].Gain;
    }

    /// <summary>Final preview gain at timeline-relative offset u (seconds past this clip's start):
    /// Volume x curve x FadeIn ramp x FadeOut ramp, source lookup through InPoint/Speed so the curve
    /// stays glued to the same audio content under a slip or retime — matches the ffmpeg port below.</summary>
    public static double AudioGain(Clip c, double u)
    {
        // Source time is InPoint + u × Speed. With InPoint 10, Speed 2 and u = 1.5, the curve is
        // read at 13 s.
        var gain = c.Volume * KeyframeGain(c, c.InPoint + u * c.Speed);
        // Fades run on timeline offsets, not source time, so they ignore Speed.
        if (c.FadeIn > 0) gain *= Math.Clamp(u / c.FadeIn, 0, 1);
        if (c.FadeOut > 0) gain *= Math.Clamp((c.Duration - u) / c.FadeOut, 0, 1);
        return gain;
    }

    /// <summary>ffmpeg volume= expression for the same gain as AudioGain(): volume, one clip()-guarded
    /// lerp per keyframe segment, and both fade ramps. Chain time t is offset by offsetInClip, and the
    /// source position is rebuilt as InPoint + time x Speed, exactly like AudioGain.</summary>
    public static string FfmpegGainExpr(Clip c, double offsetInClip)
    {
        string T = "(t+" + I(offsetInClip) + ")";   // chain time -> timeline time within this clip
        string src = $"({I(c.InPoint)}+{T}*{I(c.Speed)})"; // -> source-media time, glued through the curve
        var sb = new StringBuilder(I(c.Volume));
        var keys = Keys(c);

        // One summed lerp term per segment, same shape as KeyframeGain: flat before the first key /
        // after the last, linear between neighbors, nothing contributed by a flat segment.
        if (keys.Count > 0)
        {
            // Starts at the first key's gain and adds each segment's delta scaled by a clip() from
            // 0 to 1. The sum telescopes: keys (1, 1.0) and (3, 0.5) give 1 - 0.5 × clip((src -
            // 1)/2, 0, 1), which is 0.75 at src = 2.
            sb.Append("*(").Append(I(keys[0].Gain));
            for (int i = 0; i + 1 < keys.Count; i++)
            {
                var delta = keys[i + 1].Gain - keys[i].Gain;
                if (Math.Abs(delta) < 1e-9) continue;
                // A negative delta already carries its own "-" from I(), so only non-negative
                // deltas need a "+".
                sb.Append(delta >= 0 ? "+" : "")
                  .Append(I(delta))
                  .Append($"*clip(({src}-{I(keys[i].Time)})/{I(keys[i + 1].Time - keys[i].Time)},0,1)");
            }
            sb.Append(')');
        }
        if (c.FadeIn > 0) sb.Append($"*clip({T}/{I(c.FadeIn)},0,1)");
        if (c.FadeOut > 0) sb.Append($"*clip(({I(c.Duration)}-{T})/{I(c.FadeOut)},0,1)");
        return sb.ToString();
    }

    /// <summary>atempo= chain for Speed. Every stage's ratio is held inside atempo's [0.5, 2] range
    /// (two atempo=2 stages for 4x, atempo=0.5 alone for 0.5x, and so on). Empty at Speed ~= 1.</summary>
    public static string FfmpegAtempo(double speed)
    {
        if (Math.Abs(speed - 1d) < 1e-6) return "";
        var sb = new StringBuilder();
        var r = speed;
        // Expects speed > 0. For example, 5 gives atempo=2,atempo=2,atempo=1.25, and 0.2 gives
        // atempo=0.5,atempo=0.5,atempo=0.8. The stages multiply back to the requested speed.
        while (r > 2d) { sb.Append(",atempo=2"); r /= 2d; }
        while (r < 0.5) { sb.Append(",atempo=0.5"); r /= 0.5; }
        sb.Append(",atempo=").Append(I(r));
        return sb.ToString();
    }

    /// <summary>
    /// Enum.GetValues returns the kinds sorted by their underlying value.
    /// </summary>
    public static readonly TransitionKind[] All = Enum.GetValues<TransitionKind>();
}
