/*
 * Draws a multi-track editing timeline for an EditorViewModel and turns pointer, wheel and
 * drag-and-drop input into edits on its project. Rendering, hit testing and input share one
 * mapping: x is HeaderW plus time times Zoom minus _scrollX, and y is RulerH plus row times TrackH
 * minus _scrollY. A press picks a Mode (scrub, move, trim start, trim end), records the drag
 * origin and opens an editor gesture. Each later move recomputes positions from that origin
 * through TimelineOps and notifies the editor, and release or capture loss closes the gesture.
 * Changes of data context rewire the editor subscriptions, and ScrollChanged reports changes to
 * offsets or content size.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using VideoCut.App.ViewModels;
using VideoCut.Core.Editing;
using VideoCut.Core.Media;
using VideoCut.Core.Model;
using VideoCut.Core.Rendering;

namespace VideoCut.App.Controls;

/// <summary>
/// The multi-track timeline: time ruler, track headers, draggable/trimmable clips, waveforms,
/// filmstrip thumbnails, snapping and a draggable playhead.
/// </summary>
public sealed partial class TimelineControl : Control
{
    /// <summary>
    /// Data format key for drags that come from the media panel; OnDrop expects its payload to be a
    /// media Guid in string form.
    /// </summary>
    public const string MediaDragFormat = "videocut-media-id";

    /// <summary>
    /// Layout sizes in device-independent pixels. TimeToX, RowY, ClipRect and HeaderButtons all
    /// derive from them, so changing one moves drawing and hit testing together.
    /// </summary>
    private const double HeaderW = 156, RulerH = 28, TrackH = 54;
    /// <summary>
    /// Width of the trim zone at each clip edge. EdgeMode caps it at a third of the clip width, so
    /// a 15 px clip gets 5 px zones and keeps a middle Move zone.
    /// </summary>
    private const double EdgeGrab = 7;
    /// <summary>
    /// Snap reach in screen pixels, turned into seconds per move as SnapPx / Zoom. At zoom 80 that
    /// is 0.1 s, so the reach in time shrinks as the user zooms in.
    /// </summary>
    private const double SnapPx = 8;

    private static readonly Typeface UiFont = new("Inter");
    /// <summary>
    /// Shared paint resources, built once per type and only read by the render code.
    /// </summary>
    private static readonly IBrush Bg = Brush("#121214");
    private static readonly IBrush RowA = Brush("#17171B");
    private static readonly IBrush RowB = Brush("#1A1A1F");
    private static readonly IBrush HeaderBg = Brush("#1E1E23");
    private static readonly IBrush RulerBg = Brush("#16161A");
    private static readonly IBrush TickBrush = Brush("#4A4A55");
    private static readonly IBrush LabelBrush = Brush("#A0A0AC");
    private static readonly IBrush TextBrush = Brush("#ECECF1");
    private static readonly IBrush PlayheadBrush = Brush("#F43F5E");
    private static readonly IBrush SnapBrush = Brush("#FACC15");
    private static readonly IBrush DropBrush = new SolidColorBrush(Color.Parse("#8B5CF6"), 0.35);
    private static readonly Pen GridPen = new(Brush("#25252B"), 1);
    private static readonly Pen SelectedPen = new(Brushes.White, 2);
    private static readonly Pen ClipPen = new(new SolidColorBrush(Colors.Black, 0.35), 1);
    private static readonly IBrush ButtonOn = Brush("#8B5CF6");
    private static readonly IBrush ButtonOff = Brush("#2C2C33");
    private static readonly IBrush FadeBrush = new SolidColorBrush(Colors.Black, 0.45);
    private static readonly IBrush TransitionBrush = new SolidColorBrush(Color.Parse("#F59E0B"), 0.35);
    private static readonly Pen TransitionPen = new(new SolidColorBrush(Color.Parse("#FBBF24")), 1.5);
    private static readonly Pen KeyPen = new(new SolidColorBrush(Color.Parse("#FDE047")), 1.5);
    private static readonly IBrush KeyBrush = new SolidColorBrush(Color.Parse("#FDE047"));
    private static readonly IBrush MarkerBrush = new SolidColorBrush(Color.Parse("#F472B6"));

    // 24-unit icon paths, drawn at 13 px in the track header buttons.
    private static readonly IBrush IconDim = new SolidColorBrush(Color.Parse("#B4B4BE"));
    /// <summary>
    /// Header button icons. HeaderIcon picks one by button key and on state, and DrawHeader scales
    /// them by 13/24.
    /// </summary>
    private static readonly Geometry IconSound = StreamGeometry.Parse(
        "M3,9 H7 L12,5 V19 L7,15 H3 Z M14.5,9 H16.5 V15 H14.5 Z M18,6.5 H20 V17.5 H18 Z");
    private static readonly Geometry IconSoundOff = StreamGeometry.Parse(
        "M3,9 H7 L12,5 V19 L7,15 H3 Z M14,8.5 L15.5,7 L22,13.5 L20.5,15 Z M20.5,7 L22,8.5 L15.5,15 L14,13.5 Z");
    private static readonly Geometry IconEye = StreamGeometry.Parse(
        "M12,5 C6,5 2,12 2,12 C2,12 6,19 12,19 C18,19 22,12 22,12 C22,12 18,5 12,5 Z M12,8 A4,4 0 1 0 12.01,8 Z");
    private static readonly Geometry IconEyeOff = StreamGeometry.Parse(
        "M12,5 C6,5 2,12 2,12 C2,12 6,19 12,19 C18,19 22,12 22,12 C22,12 18,5 12,5 Z M3,4.5 L4.5,3 L21,19.5 L19.5,21 Z");
    private static readonly Geometry IconLocked = StreamGeometry.Parse(
        "M5,11 H19 V21 H5 Z M8,11 V8 A4,4 0 0 1 16,8 V11 H14 V8 A2,2 0 0 0 10,8 V11 Z");
    private static readonly Geometry IconUnlocked = StreamGeometry.Parse(
        "M5,11 H19 V21 H5 Z M8,11 V8 A4,4 0 0 1 16,7 L14,7.5 A2,2 0 0 0 10,8 V11 Z");

    /// <summary>
    /// Builds a new solid brush from a hex color. DrawHeader calls it for the kind stripe on every
    /// draw, so that brush is created per render.
    /// </summary>
    private static IBrush Brush(string hex) => new SolidColorBrush(Color.Parse(hex));

    /// <summary>
    /// Current view model, or null when DataContext is something else. Render and the input
    /// handlers return early on null before reaching the helpers that dereference it with !.
    /// </summary>
    private EditorViewModel? _editor;
    private double _scrollX;   // content px of the timeline at the view's left edge
    private double _scrollY;   // pixels of tracks scrolled out of view (vertical scroll)
    public event Action? ScrollChanged;   // raised when the scroll position or content size changes

    /// <summary>
    /// Gesture in progress. While it is None, OnPointerMoved only updates the tooltip and cursor.
    /// </summary>
    private Mode _mode;
    private enum Mode { None, Scrub, Move, TrimStart, TrimEnd }
    /// <summary>
    /// Id of the pressed clip. OnPointerMoved looks it up again on every move because a move can
    /// place it on another track.
    /// </summary>
    private Guid _dragClip;
    private double _dragStartTime;     // timeline time at mouse-down
    private double _dragOrigStart;     // clip start at mouse-down
    /// <summary>
    /// Start times at press time of each selected clip on an unlocked track, keyed by id. Group
    /// moves offset these originals by one delta, so the result depends only on where the pointer
    /// is now and not on earlier moves.
    /// </summary>
    private Dictionary<Guid, double> _groupOrigStarts = new();
    /// <summary>
    /// Time of the snap target found on the current move; Render draws a guide there. It is cleared
    /// at the start of each move and when the interaction ends.
    /// </summary>
    private double? _snapLine;
    // Where a media drag would land while it hovers: the row under the pointer and the time the
    // pointer maps to. OnDrop re-derives the same two values on an actual drop.
    private (int Row, double Time)? _dropHint;

    /// <summary>
    /// Clips drawing to the control's bounds and makes it focusable so a press can take keyboard
    /// focus. Drag events are handled for both direct and bubbled routing. DragLeave clears the
    /// hint so the drop bar disappears when the pointer leaves.
    /// </summary>
    public TimelineControl()
    {
        ClipToBounds = true;
        Focusable = true;

        DragDrop.SetAllowDrop(this, true);
        AddHandler(DragDrop.DragOverEvent, OnDragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        AddHandler(DragDrop.DragLeaveEvent, (_, _) => { _dropHint = null; InvalidateVisual(); }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        AddHandler(DragDrop.DropEvent, OnDrop, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    /// <summary>
    /// Detaches from the previous editor before attaching to the new one, so a replaced view model
    /// stops triggering redraws here and each editor holds at most one subscription.
    /// </summary>
    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (_editor != null)
        {
            _editor.ProjectChanged -= OnProjectChanged;
            _editor.PropertyChanged -= OnEditorProperty;
        }

        _editor = DataContext as EditorViewModel;
        if (_editor != null)
        {
            _editor.ProjectChanged += OnProjectChanged;
            _editor.PropertyChanged += OnEditorProperty;
        }
        InvalidateVisual();
    }

    /// <summary>
    /// An edit can shrink the duration or the track count, so scroll is clamped again before the
    /// redraw and listeners are told the content size may have changed.
    /// </summary>
    private void OnProjectChanged()
    {
        ClampScroll();
        InvalidateVisual();
        ScrollChanged?.Invoke();
    }

    private void OnEditorProperty(object? sender, PropertyChangedEventArgs e)
    {
        // During playback the view follows the playhead. When paused, a playhead change only
        // redraws.
        if (e.PropertyName == nameof(EditorViewModel.Playhead))
        {
            if (_editor!.IsPlaying)
                FollowPlayhead();
            InvalidateVisual();
        }
        else if (e.PropertyName == nameof(EditorViewModel.Zoom))
        {
            // A zoom change alters ContentWidth, so the offsets may now be out of range.
            ClampScroll();
            InvalidateVisual();
            ScrollChanged?.Invoke();
        }
    }

    // ---- Geometry -------------------------------------------------------------------------

    private double Zoom => _editor?.Zoom ?? 80;
    /// <summary>
    /// Width of the clip area beside the header column. The floor of 1 keeps the scroll clamps
    /// valid while the control has no size yet.
    /// </summary>
    private double ViewWidth => Math.Max(1, Bounds.Width - HeaderW);
    /// <summary>
    /// For example, a 60 s project at zoom 80 gives (60 + 30) × 80 = 7200 px.
    /// </summary>
    public double ContentWidth => ((_editor?.Duration ?? 0) + 30) * Zoom;   // 30 s of spare space
    public double ViewportWidth => ViewWidth;

    /// <summary>
    /// Clamped to [0, ContentWidth − ViewWidth]; with 7200 px of content and an 800 px view the
    /// maximum is 6400. When the content is narrower than the view the maximum is 0. The setter
    /// does not raise ScrollChanged, so callers do that themselves.
    /// </summary>
    public double ScrollX
    {
        get => _scrollX;
        set
        {
            _scrollX = Math.Clamp(value, 0, Math.Max(0, ContentWidth - ViewWidth));
            InvalidateVisual();
        }
    }

    // Tracks scroll vertically by pixels.
    private double ContentHeight => (_editor?.Project.Tracks.Count ?? 0) * TrackH;

    /// <summary>
    /// Clamps both offsets without redrawing or raising ScrollChanged, which callers do. The
    /// vertical limit uses the area below the ruler: 5 tracks (270 px) in a 200 px area allow at
    /// most 70 px.
    /// </summary>
    private void ClampScroll()
    {
        _scrollX = Math.Clamp(_scrollX, 0, Math.Max(0, ContentWidth - ViewWidth));
        _scrollY = Math.Clamp(_scrollY, 0, Math.Max(0, ContentHeight - (Bounds.Height - RulerH)));
    }

    /// <summary>
    /// When the playhead falls left of the view or within 40 px of its right edge, the view jumps
    /// so the playhead sits at 10% of the view width. At zoom 80 with an 800 px view and the
    /// playhead at 20 s, ScrollX becomes 1600 − 80 = 1520, which places the playhead 80 px in.
    /// </summary>
    private void FollowPlayhead()
    {
        double x = _editor!.Playhead * Zoom - _scrollX;
        if (x < 0 || x > ViewWidth - 40)
        {
            ScrollX = _editor.Playhead * Zoom - ViewWidth * 0.1;
            ScrollChanged?.Invoke();
        }
    }

    /// <summary>
    /// TimeToX and XToTime are inverses inside the clip area. XToTime clamps at 0, so points over
    /// the header or before zero map to time 0. At zoom 80 and scroll 400, x = 356 gives (356 − 156
    /// + 400) / 80 = 7.5 s.
    /// </summary>
    private double TimeToX(double t) => HeaderW + t * Zoom - _scrollX;
    private double XToTime(double x) => Math.Max(0, (x - HeaderW + _scrollX) / Zoom);

    /// <summary>
    /// Top of row i in control coordinates. RowAt inverts it and returns −1 over the ruler or past
    /// the last track.
    /// </summary>
    private double RowY(int i) => RulerH + i * TrackH - _scrollY;
    private int RowAt(double y)
    {
        if (y < RulerH) return -1;
        int i = (int)Math.Floor((y - RulerH + _scrollY) / TrackH);
        return i < 0 || i >= (_editor?.Project.Tracks.Count ?? 0) ? -1 : i;
    }
    /// <summary>
    /// Clip body, inset 5 px top and bottom within its row. Its width is at least 2 px so very
    /// short clips stay visible and clickable.
    /// </summary>
    private Rect ClipRect(int row, Clip c) =>
        new(TimeToX(c.Start), RowY(row) + 5, Math.Max(2, c.Duration * Zoom), TrackH - 10);

    // ---- Rendering ------------------------------------------------------------------------

    public override void Render(DrawingContext ctx)
    {
        // Paint order decides what covers what: background, row stripes, drop bar, clips, then
        // headers over clips, then ruler, snap guide and playhead on top.
        var b = Bounds;
        ctx.FillRectangle(Bg, new Rect(b.Size));
        if (_editor == null) return;
        Project project = _editor.Project;

        // Clipping to the area below the ruler stops rows scrolled upward from painting over it.
        var tracksArea = new Rect(0, RulerH, b.Width, b.Height - RulerH);
        using (ctx.PushClip(tracksArea))
        {
            // Track rows (headers are drawn on top afterwards so they stay put while clips scroll
            // horizontally).
            for (int row = 0; row < project.Tracks.Count; row++)
            {
                double y = RowY(row);
                // Skips rows lying wholly above or below the visible area.
                if (y > b.Height || y + TrackH < RulerH) continue;
                ctx.FillRectangle(row % 2 == 0 ? RowA : RowB, new Rect(HeaderW, y, b.Width - HeaderW, TrackH));
                ctx.DrawLine(GridPen, new Point(0, y + TrackH), new Point(b.Width, y + TrackH));
            }

            // Media being dragged in: a tinted bar where it would start on that track.
            if (_dropHint is ({ } dropRow, { } dropTime))
            {
                // The hint row is −1 over the ruler or past the last track. No bar is drawn then,
                // although the hint itself is kept.
                if (dropRow >= 0)
                    ctx.FillRectangle(DropBrush, new Rect(TimeToX(dropTime), RowY(dropRow) + 3, 4, TrackH - 6));
            }

            // Clips scrolled left vanish under the header edge instead of being drawn across the
            // header column.
            using (ctx.PushClip(new Rect(HeaderW, RulerH, b.Width - HeaderW, b.Height - RulerH)))
            {
                for (int row = 0; row < project.Tracks.Count; row++)
                {
                    Track track = project.Tracks[row];
                    foreach (Clip c in track.Clips)
                    {
                        Rect r = ClipRect(row, c);
                        // Horizontal culling of clips that lie wholly off screen.
                        if (r.Right < HeaderW || r.X > b.Width) continue;
                        DrawClip(ctx, track, c, r);
                    }
                }
            }

            for (int row = 0; row < project.Tracks.Count; row++)
                DrawHeader(ctx, project.Tracks[row], RowY(row));
        }

        DrawRuler(ctx, b);

        // Snap guide, then the playhead.
        if (_snapLine is { } sl)
        {
            double x = TimeToX(sl);
            ctx.FillRectangle(SnapBrush, new Rect(x - 0.5, RulerH, 1, b.Height - RulerH));
        }
        // The playhead is drawn only when it lies at or right of the header edge. Its cap is 12 px
        // wide and 16 px tall at the top.
        double px = TimeToX(_editor.Playhead);
        if (px >= HeaderW - 1)
        {
            ctx.FillRectangle(PlayheadBrush, new Rect(px - 0.75, 0, 1.5, b.Height));
            var g = new StreamGeometry();
            using (StreamGeometryContext gc = g.Open())
            {
                gc.BeginFigure(new Point(px - 6, 0), true);
                gc.LineTo(new Point(px + 6, 0));
                gc.LineTo(new Point(px + 6, 10));
                gc.LineTo(new Point(px, 16));
                gc.LineTo(new Point(px - 6, 10));
                gc.EndFigure(true);
            }
            ctx.DrawGeometry(PlayheadBrush, null, g);
        }

        // The vertical centre uses the smaller of ContentHeight and the visible area. For example,
        // 3 tracks (162 px) in a 400 px area put the text at y = 28 + 81 − 8 = 101.
        if (project.Tracks.All(t => t.Clips.Count == 0))
        {
            var hint = Text("Drag media here, or double-click an item in the Media panel",
                13, LabelBrush);
            ctx.DrawText(hint, new Point(HeaderW + (b.Width - HeaderW - hint.Width) / 2,
                RulerH + Math.Min(ContentHeight, b.Height - RulerH) / 2 - 8));
        }
    }

    /// <summary>
    /// Clips without a MediaId are treated as text. A selected clip is lightened by 18%, and a clip
    /// on a hidden track, or on a muted audio track, is drawn at 45% opacity. Thumbnails, waveform,
    /// effect overlays and label are drawn clipped inside the body; the trim handles are drawn
    /// after that clip is removed.
    /// </summary>
    private void DrawClip(DrawingContext ctx, Track track, Clip c, Rect r)
    {
        MediaAsset? media = _editor!.Project.FindMedia(c.MediaId);
        bool selected = _editor.Selection.Contains(c.Id);

        // Clip color by kind: text #9333EA, audio #15803D, image #0E7490, otherwise video #2563EB.
        // Selected brightens.
        Color color = !c.MediaId.HasValue ? Color.Parse("#9333EA")
            : media?.Kind switch
            {
                MediaKind.Audio => Color.Parse("#15803D"),
                MediaKind.Image => Color.Parse("#0E7490"),
                _ => Color.Parse("#2563EB"),
            };
        if (selected) color = Lighten(color, 0.18);
        // This opacity also scales the thumbnails, so dimmed tracks dim their filmstrip too.
        double opacity = track.Hidden || (track.Muted && track.Kind == TrackKind.Audio) ? 0.45 : 1;

        var brush = new SolidColorBrush(color, opacity);
        var body = new RoundedRect(r, 5);
        ctx.DrawRectangle(brush, selected ? SelectedPen : ClipPen, body);

        // The inner content is clipped 1 px inside the body so thumbnails and labels stay within
        // its border.
        using (ctx.PushClip(r.Deflate(1)))
        {
            double textX = r.X + 7;

            // Filmstrip thumbnails: tile images at ~height-of-clip aspect ratio across the body.
            if (media != null && _editor.MediaThumbnails.TryGetValue(media.Id, out Bitmap? thumb)
                && r.Width > 30)
            {
                // Each tile is the body height minus 4 and keeps the bitmap's aspect, so a 44 px
                // body with a 160×90 bitmap gives 40 × 71 px tiles. Tiling stops at the control's
                // right edge. Max(1, …) guards against a zero-height bitmap.
                double thumbH = r.Height - 4;
                double thumbW = thumbH * thumb.PixelSize.Width / Math.Max(1, thumb.PixelSize.Height);
                for (double tx = r.X + 2; tx < r.Right && tx < Bounds.Width; tx += thumbW + 2)
                    using (ctx.PushOpacity(0.55 * opacity))
                        ctx.DrawImage(thumb, new Rect(0, 0, thumb.PixelSize.Width, thumb.PixelSize.Height),
                            new Rect(tx, r.Y + 2, thumbW, thumbH));
            }

            // Waveform (video clips get a lower, fainter one over the thumbnails).
            if (media?.Kind == MediaKind.Audio || (media?.HasAudio == true && media.Kind == MediaKind.Video))
                DrawWaveform(ctx, c, media!, r, full: media.Kind == MediaKind.Audio);

            DrawEffects(ctx, c, r);

            // Label strip at the top-left, with a dark backing so it reads on thumbnails.
            string label = !c.MediaId.HasValue ? "T  " + c.Text.Replace('\n', ' ') : c.Name;
            // Speed is prefixed after muted, so it reads first, as in "1.5×  [muted] Name". The
            // filter suffix is added only for media clips whose filter is neither empty nor
            // "None".
            if (c.Muted) label = "[muted] " + label;
            if (Math.Abs(c.Speed - 1) > 1e-6) label = $"{c.Speed:0.##}×  " + label;
            if (c.MediaId.HasValue && c.Filter != "None" && !string.IsNullOrEmpty(c.Filter))
                label += "  · " + c.Filter;
            // The label backing is capped at the body width minus 8 so it never extends past a
            // narrow clip.
            var ft = Text(label, 11.5, TextBrush, bold: true);
            ctx.FillRectangle(new SolidColorBrush(Colors.Black, 0.35),
                new Rect(textX - 3, r.Y + 3, Math.Min(ft.Width + 6, r.Width - 8), 16), 3);
            ctx.DrawText(ft, new Point(textX, r.Y + 4));
        }

        // Trim handles at the edges of selection.
        if (selected && r.Width > 18)
        {
            // Handles are 3×16 px bars, centred vertically and inset 2 px from each edge, shown
            // only on selected clips wider than 18 px.
            ctx.FillRectangle(Brushes.White, new Rect(r.X + 2, r.Y + r.Height / 2 - 8, 3, 16), 1.5f);
            ctx.FillRectangle(Brushes.White, new Rect(r.Right - 5, r.Y + r.Height / 2 - 8, 3, 16), 1.5f);
        }
    }

    // Called by the waveform cache when a waveform becomes available; redraw on the UI thread.
    private void WaveformReady() => Dispatcher.UIThread.Post(InvalidateVisual);

    /// <summary>
    /// WaveformCache.TryGet returns null until the data is ready; WaveformReady then posts a redraw
    /// to the UI thread. Full mode, used for audio clips, centres the bars 5 px below the middle at
    /// 70% of the height. Otherwise a 16 px strip sits 11 px above the bottom.
    /// </summary>
    private void DrawWaveform(DrawingContext ctx, Clip c, MediaAsset media, Rect r, bool full)
    {
        Waveform? wf = WaveformCache.TryGet(media.Path, WaveformReady);
        if (wf == null) return;
        var pen = new Pen(new SolidColorBrush(Colors.White, full ? 0.5 : 0.32), 1);
        double mid = full ? r.Center.Y + 5 : r.Bottom - 11;
        double amp = full ? r.Height * 0.7 : 16;
        // Bars are limited to the part of the clip that is on screen.
        double x0 = Math.Max(r.X + 1, HeaderW), x1 = Math.Min(r.Right - 1, Bounds.Width);
        for (double x = x0; x < x1; x += 2)      // one bar per 2 px
        {
            // Each bar's screen span is mapped to source time through SourceTimeAt, so the clip's
            // speed and in point pick the right peak. The gain at that timeline offset, clamped to
            // [0, 1.5], scales the bar, and its height is capped at amp.
            double t0 = c.SourceTimeAt(XToTime(x)), t1 = c.SourceTimeAt(XToTime(x + 2));
            double gain = Math.Clamp(Effects.AudioGain(c, XToTime(x) - c.Start), 0, 1.5);
            double h = Math.Min(amp, wf.PeakBetween(t0, t1) * amp * gain);
            // Bars under half a pixel are skipped.
            if (h < 0.5) continue;
            ctx.DrawLine(pen, new Point(x, mid - h / 2), new Point(x, mid + h / 2));
        }
    }

    /// <summary>
    /// Draws fades, the transition marker and the volume envelope over the clip body, inside the
    /// clip set up by DrawClip.
    /// </summary>
    private void DrawEffects(DrawingContext ctx, Clip c, Rect r)
    {
        // Fade ramps: a translucent wedge at the end they apply to.
        void Ramp(double fromX, double toX, bool fadeIn)
        {
            var g = new StreamGeometry();
            using (StreamGeometryContext k = g.Open())
            {
                if (fadeIn)
                {
                    k.BeginFigure(new Point(fromX, r.Y), true);
                    k.LineTo(new Point(toX, r.Y)); k.LineTo(new Point(fromX, r.Bottom));
                }
                else
                {
                    k.BeginFigure(new Point(fromX, r.Y), true);
                    k.LineTo(new Point(toX, r.Y)); k.LineTo(new Point(toX, r.Bottom));
                }
                k.EndFigure(true);
            }
            ctx.DrawGeometry(FadeBrush, null, g);
        }
        // Maps gain 0–2 from the bottom to the top with a 3 px margin, so gain 1 sits mid-height.
        // With a 44 px body, gain 1 gives Bottom − 3 − 19.
        double YOf(double gain) => r.Bottom - 3 - Math.Clamp(gain, 0, 2) / 2 * (r.Height - 6);

        // Fade widths are capped at the clip duration, so a fade longer than the clip fills
        // exactly the body.
        if (c.FadeIn > 0)
            Ramp(r.X, r.X + Math.Min(c.FadeIn, c.Duration) * Zoom, fadeIn: true);
        if (c.FadeOut > 0)
            Ramp(r.Right - Math.Min(c.FadeOut, c.Duration) * Zoom, r.Right, fadeIn: false);

        // Transition at the clip's start: a tinted box crossed by both diagonals.
        double trans = Effects.TransitionLength(c);
        // The transition box starts at the clip's left edge and spans trans × Zoom px. Anything
        // past the body is cut off by the surrounding clip.
        if (trans > 0)
        {
            double wEnd = trans * Zoom;
            ctx.FillRectangle(TransitionBrush, new Rect(r.X, r.Y, wEnd, r.Height));
            ctx.DrawLine(TransitionPen, new Point(r.X, r.Y), new Point(r.X + wEnd, r.Bottom));
            ctx.DrawLine(TransitionPen, new Point(r.X, r.Bottom), new Point(r.X + wEnd, r.Y));
        }

        // Volume envelope.
        if (c.VolumeKeyframes is { Count: > 0 })
        {
            // The envelope is sampled every 3 px over the visible span, with each x converted to
            // source time, so the curve follows the clip's speed.
            var last = default(Point?);
            for (double x = Math.Max(r.X, HeaderW); x <= Math.Min(r.Right, Bounds.Width); x += 3)
            {
                var pt = new Point(x, YOf(Effects.KeyframeGain(c, c.SourceTimeAt(XToTime(x)))));
                if (last is { } lp) ctx.DrawLine(KeyPen, lp, pt);
                last = pt;
            }
            foreach (var k in c.VolumeKeyframes)
            {
                // Source time is converted to timeline time. With start 10, in point 2, speed 2
                // and a keyframe at 6, t = 10 + 4 / 2 = 12. Dots outside [Start, End] are skipped.
                double t = c.Start + (k.Time - c.InPoint) / c.Speed;
                if (t < c.Start || t > c.End) continue;
                ctx.DrawEllipse(KeyBrush, null, new Point(TimeToX(t), YOf(k.Gain)), 3, 3);
            }
        }
    }

    /// <summary>
    /// Moves each channel the fraction f toward 255; 37 with f = 0.18 becomes 37 + 218 × 0.18 ≈ 76.
    /// The result is opaque, and the brush opacity is applied afterwards.
    /// </summary>
    private static Color Lighten(Color c, double f) => Color.FromRgb(
        (byte)(c.R + (255 - c.R) * f), (byte)(c.G + (255 - c.G) * f), (byte)(c.B + (255 - c.B) * f));

    /// <summary>
    /// Any key other than "mute" or "hide" gets the lock icon.
    /// </summary>
    private static Geometry HeaderIcon(string key, bool on) => key switch
    {
        "mute" => on ? IconSoundOff : IconSound,
        "hide" => on ? IconEyeOff : IconEye,
        _ => on ? IconLocked : IconUnlocked,
    };

    private static string HeaderTip(string key, bool on) => key switch
    {
        "mute" => on ? "Muted: click to hear this track" : "Mute this track",
        "hide" => on ? "Hidden: click to show this track" : "Hide this track",
        _ => on ? "Locked: click to unlock" : "Lock this track so it can't be changed",
    };

    /// <summary>
    /// Single source of header button layout for DrawHeader, the hover tooltips and HeaderPressed.
    /// Lock is always present, hide appears only on visual tracks, and mute on every track kind
    /// except Text. Each button is 20×18, and each one to the left is shifted 24 px.
    /// </summary>
    private IEnumerable<(string Key, string Glyph, bool On, Rect Rect)> HeaderButtons(Track t, double y)
    {
        double x = HeaderW - 26;
        // Bottom-right of the header, laid out right to left: lock, hide, mute.
        double by = y + TrackH - 24;
        yield return ("lock", "L", t.Locked, new Rect(x, by, 20, 18));
        x -= 24;
        if (t.IsVisual)
        {
            yield return ("hide", "H", t.Hidden, new Rect(x, by, 20, 18));
            x -= 24;
        }
        if (t.Kind != TrackKind.Text)
            yield return ("mute", "M", t.Muted, new Rect(x, by, 20, 18));
    }

    /// <summary>
    /// Header background, kind stripe, name and buttons. Render calls it after the clips, so
    /// headers cover anything scrolled beneath them.
    /// </summary>
    private void DrawHeader(DrawingContext ctx, Track t, double y)
    {
        ctx.FillRectangle(HeaderBg, new Rect(0, y, HeaderW, TrackH));
        ctx.DrawLine(GridPen, new Point(0, y + TrackH), new Point(HeaderW, y + TrackH));
        string stripe = t.Kind switch { TrackKind.Video => "#2563EB", TrackKind.Audio => "#15803D", _ => "#9333EA" };
        ctx.FillRectangle(Brush(stripe), new Rect(0, y, 3, TrackH));
        ctx.DrawText(Text(t.Name, 12, TextBrush, bold: true), new Point(12, y + 7));

        foreach (var (key, _, on, r) in HeaderButtons(t, y))
        {
            ctx.FillRectangle(on ? ButtonOn : ButtonOff, r, 4);
            // The icons are 24-unit paths; scale to the 13-px glyph and center it in the button.
            Geometry g = HeaderIcon(key, on);
            // The scale is applied before the translation, so the offset is in control pixels. For
            // a 20×18 button the icon lands 3.5 px right and 2.5 px down from its corner.
            const double k = 13.0 / 24.0;
            Matrix m = Matrix.CreateScale(k, k)
                * Matrix.CreateTranslation(r.X + (r.Width - 13) / 2, r.Y + (r.Height - 13) / 2);
            using (ctx.PushTransform(m))
                ctx.DrawGeometry(on ? TextBrush : IconDim, null, g);
        }
    }

    // ---- Time ruler (top), with the current-time readout over the header column.

    private void DrawRuler(DrawingContext ctx, Rect b)
    {
        // The header part of the ruler shows the current time instead of ticks.
        ctx.FillRectangle(RulerBg, new Rect(0, 0, b.Width, RulerH));
        ctx.FillRectangle(HeaderBg, new Rect(0, 0, HeaderW, RulerH));
        // Current time: the first part of the editor's timecode text.
        string now = _editor!.TimecodeText.Split(" / ")[0];
        ctx.DrawText(Text(now, 12, TextBrush, bold: true), new Point(10, 6));
        ctx.DrawLine(GridPen, new Point(0, RulerH - 0.5), new Point(b.Width, RulerH - 0.5));

        // Pick a tick step that gives roughly ≥90px spacing (frame-level steps for deep zoom).
        double step = new[] { 1.0 / 30, 0.1, 0.25, 0.5, 1, 2, 5, 10, 15, 30, 60, 120, 300, 600, 1800 }
            .FirstOrDefault(s => s * Zoom >= 90, 3600);
        double minor = step / 5.0;

        double t0 = XToTime(HeaderW), tEnd = XToTime(b.Width);
        using (ctx.PushClip(new Rect(HeaderW, 0, b.Width - HeaderW, RulerH)))
        {
            // Starts at the last minor tick at or before the left edge. Each tick time is i ×
            // minor from an integer index, so error does not build up along the row, and every
            // fifth index is a major tick on a multiple of step.
            for (long i = (long)Math.Floor(t0 / minor); i * minor <= tEnd; i++)
            {
                double t = i * minor, x = TimeToX(t);
                bool major = i % 5 == 0;
                ctx.FillRectangle(TickBrush, new Rect(x, major ? 12 : 20, 1, major ? 16 : 8));
                if (major)
                {
                    // Rounded to milliseconds; sub-second steps show seconds with decimals.
                    double r = Math.Round(t, 3);
                    // For example, step 0.5 and t = 1.5 give "1.5s". Steps of 1 s or more use
                    // Format.Duration.
                    string lbl = step < 1 ? r.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "s"
                                          : Format.Duration(r);
                    ctx.DrawText(Text(lbl, 10, LabelBrush), new Point(x + 3, 1));
                }
            }

            // Markers.
            foreach (Marker mk in _editor!.Project.Markers)
            {
                // Each marker is a small flag reaching down to the ruler's bottom, with its label
                // beside it. Markers off screen are skipped.
                double x = TimeToX(mk.Time);
                if (x < HeaderW - 2 || x > b.Width) continue;
                var g = new StreamGeometry();
                using (StreamGeometryContext gc = g.Open())
                {
                    gc.BeginFigure(new Point(x, 16), true);
                    gc.LineTo(new Point(x + 8, 16)); gc.LineTo(new Point(x + 8, 24));
                    gc.LineTo(new Point(x, RulerH)); gc.EndFigure(true);
                }
                ctx.DrawGeometry(MarkerBrush, null, g);
                if (!string.IsNullOrEmpty(mk.Label))
                    ctx.DrawText(Text(mk.Label, 9.5, MarkerBrush), new Point(x + 10, 13));
            }
        }
    }

    // ---- Hit testing ----------------------------------------------------------------------

    private (Track Track, Clip Clip, int Row)? ClipAt(Point p)
    {
        // Returns null over the header column, the ruler or empty rows. Otherwise it returns the
        // first clip in track order whose body, widened 2 px on each side, contains the point, so
        // an edge can be grabbed just outside the clip.
        int row = RowAt(p.Y);
        if (row < 0 || p.X < HeaderW) return null;
        Track track = _editor!.Project.Tracks[row];
        foreach (Clip c in track.Clips)
        {
            Rect r = ClipRect(row, c).Inflate(new Thickness(2, 0));
            if (r.Contains(p)) return (track, c, row);
        }
        return null;
    }

    /// <summary>
    /// For a 60 px clip, grab is 7 px and a press within 7 px of the left edge trims the start. The
    /// left edge is tested first, so it wins where the zones meet.
    /// </summary>
    private Mode EdgeMode(Clip c, int row, Point p)
    {
        Rect r = ClipRect(row, c);
        double grab = Math.Min(EdgeGrab, r.Width / 3);
        if (p.X <= r.X + grab) return Mode.TrimStart;
        if (p.X >= r.Right - grab) return Mode.TrimEnd;
        return Mode.Move;
    }

    // ---- Input ----------------------------------------------------------------------------

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        // A press on the ruler starts scrubbing with capture. The header column goes to
        // HeaderPressed. A right press shows a menu. A press on empty space clears the selection.
        // A modifier click toggles a clip, and a plain press on a clip starts a drag.
        base.OnPointerPressed(e);
        if (_editor == null) return;
        Focus();
        Point p = e.GetPosition(this);
        PointerPointProperties pp = e.GetCurrentPoint(this).Properties;

        if (p.Y < RulerH && p.X >= HeaderW)
        {
            _mode = Mode.Scrub;
            _editor.Seek(XToTime(p.X));
            e.Pointer.Capture(this);
            return;
        }

        int row = RowAt(p.Y);
        if (p.X < HeaderW)
        {
            if (row >= 0) HeaderPressed(row, p, pp.IsRightButtonPressed);
            return;
        }

        (Track Track, Clip Clip, int Row)? hit = ClipAt(p);

        if (pp.IsRightButtonPressed)
        {
            // A right press on an unselected clip selects it; on an already selected clip the
            // multi-selection is kept for the menu commands.
            if (hit is { } h && !_editor.Selection.Contains(h.Clip.Id))
                _editor.Select(h.Clip.Id);
            ShowClipMenu(hit.HasValue);
            return;
        }

        if (hit is null)
        {
            bool toggle = (e.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Shift | KeyModifiers.Meta)) != 0;
            if (!toggle) _editor.Select(null);
            // Only a single click seeks, so a double click on empty space does not move the
            // playhead again.
            if (e.ClickCount == 1) _editor.Seek(XToTime(p.X));
            return;
        }
        var (track, clip, _) = hit.Value;

        // Ctrl/Shift/Cmd+Click toggles the clip in/out of the selection.
        bool extend = (e.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Shift | KeyModifiers.Meta)) != 0;
        if (extend)
        {
            _editor.Select(clip.Id, additive: true);
            return;                       // no drag, so multi-select can be built up without moving
        }

        // Pressing a clip that is already part of a larger selection keeps the group and only
        // re-points SelectedClip, so the whole group can be dragged.
        if (!_editor.Selection.Contains(clip.Id) || _editor.Selection.Count == 1)
            _editor.Select(clip.Id);
        else
            _editor.SelectedClip = new ClipViewModel(_editor, clip.Id);   // re-sync, keep the group

        // A clip on a locked track can still be selected but not dragged.
        if (track.Locked) return;
        _mode = EdgeMode(clip, row, p);
        _dragClip = clip.Id;
        _dragStartTime = XToTime(p.X);
        _dragOrigStart = clip.Start;
        // Clips on locked tracks are left out, so they stay put during a group move. The group
        // branch in OnPointerMoved runs only when more than one entry remains.
        _groupOrigStarts = _editor.Selection
            .Select(id => _editor.Project.FindClip(id))
            .Where(x => x.HasValue && !x.Value.Track.Locked)
            .ToDictionary(x => x!.Value.Clip.Id, x => x!.Value.Clip.Start);
        // Opens an undo gesture. EndInteraction closes it only for Move and Trim, the same modes
        // that open it here.
        _editor.BeginGesture(_mode == Mode.Move ? "Move clip" : "Trim clip");
        e.Pointer.Capture(this);
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (_editor == null) return;
        Point p = e.GetPosition(this);

        if (_mode == Mode.None)
        {
            string? tip = null;
            if (p.X < HeaderW)
            {
                int row = RowAt(p.Y);
                if (row >= 0 && row < _editor.Project.Tracks.Count)
                    foreach (var (key, _, on, r) in HeaderButtons(_editor.Project.Tracks[row], RowY(row)))
                        if (r.Inflate(2).Contains(p)) tip = HeaderTip(key, on);
            }
            // The tooltip is reset only when it changes. The cursor shows resize arrows over the
            // trim zones of unlocked clips.
            if (!Equals(ToolTip.GetTip(this), tip)) ToolTip.SetTip(this, tip);

            (Track Track, Clip Clip, int Row)? hit = ClipAt(p);
            Cursor = hit is { } h && !h.Track.Locked && EdgeMode(h.Clip, h.Row, p) != Mode.Move
                ? new Cursor(StandardCursorType.SizeWestEast)
                : Cursor.Default;
            return;
        }

        if (_mode == Mode.Scrub)
        {
            _editor.Seek(XToTime(p.X));
            return;
        }

        Project project = _editor.Project;
        (Track track, Clip clip)? owner = project.FindClip(_dragClip);
        if (owner is null) return;
        Track curTrack = owner.Value.track;
        Clip dragged = owner.Value.clip;
        double raw = XToTime(p.X);
        // The threshold is zero when snapping is off or Alt is held; then SnapTime only rounds to
        // a frame.
        double threshold = _editor.Snapping && (e.KeyModifiers & KeyModifiers.Alt) == 0
            ? SnapPx / Zoom : 0;
        // The dragged clips are excluded so they never snap to their own edges.
        var exclude = _groupOrigStarts.Keys.Append(_dragClip).ToList();

        double SnapTime(double t)
        {
            if (threshold <= 0) return project.SnapToFrame(t);
            double snapped = TimelineOps.Snap(project, t, threshold, _editor.Playhead, exclude);
            if (Math.Abs(snapped - t) > 1e-9) _snapLine = snapped;
            return snapped;
        }
        _snapLine = null;

        switch (_mode)
        {
            case Mode.Move:
                // The new start is the original start plus the pointer's travel since the press,
                // not an increment on the last move.
                double start = _dragOrigStart + (raw - _dragStartTime);
                double s = project.SnapToFrame(start);
                if (threshold > 0)
                {
                    // Snap whichever edge of the dragged clip is nearer to a snap point.
                    double startSnap = TimelineOps.Snap(project, start, threshold, _editor.Playhead, exclude);
                    double endSnap = TimelineOps.Snap(project, start + dragged.Duration, threshold,
                        _editor.Playhead, exclude) - dragged.Duration;
                    // The start edge wins when it snaps and is no farther than the end edge. With
                    // start 4.95, ds = 0.05 and de = 0.02, the end edge wins and the guide is
                    // drawn at the clip's end.
                    double ds = Math.Abs(startSnap - start), de = Math.Abs(endSnap - start);
                    if (ds > 1e-9 && (de <= 1e-9 || ds <= de)) { s = startSnap; _snapLine = startSnap; }
                    else if (de > 1e-9) { s = endSnap; _snapLine = endSnap + dragged.Duration; }
                }
                start = s;

                // Group move: shift every selected clip by the same delta.
                // Clamp so no selected clip would go below 0.
                if (_groupOrigStarts.Count > 1)
                {
                    // The delta is clamped so the earliest selected clip stops at 0. With origins
                    // 1 and 3 and a raw delta of −2.5, the delta becomes −1 and the clips land at
                    // 0 and 2. A group move keeps every clip on its own track.
                    double delta = start - _dragOrigStart;
                    double minStart = _groupOrigStarts.Values.Min();
                    delta = Math.Max(delta, -minStart);
                    // Move in the direction of the delta so the group doesn't collide with itself.
                    foreach (var (id, origStart) in delta > 0
                        ? _groupOrigStarts.OrderByDescending(kv => kv.Value)
                        : _groupOrigStarts.OrderBy(kv => kv.Value))
                        TimelineOps.MoveClip(project, id, origStart + delta);
                }
                else
                {
                    // A single clip may change track only to an unlocked track of the same kind;
                    // otherwise it stays on its current track.
                    int row = RowAt(p.Y);
                    Track target = row >= 0 && project.Tracks[row].Kind == curTrack.Kind && !project.Tracks[row].Locked
                        ? project.Tracks[row] : curTrack;
                    TimelineOps.MoveClip(project, dragged.Id, start, target.Id);
                }
                break;
            case Mode.TrimStart: TimelineOps.TrimStart(project, dragged.Id, SnapTime(raw)); break;
            case Mode.TrimEnd: TimelineOps.TrimEnd(project, dragged.Id, SnapTime(raw)); break;
        }
        // The editor and the selected clip's view model are refreshed after every step of a drag.
        _editor.NotifyChanged();
        _editor.SelectedClip?.Refresh();
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        // Ends the interaction before releasing capture.
        EndInteraction();
        e.Pointer.Capture(null);
    }

    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        // Also covers capture taken away before a release, so an opened gesture is still closed.
        base.OnPointerCaptureLost(e);
        EndInteraction();
    }

    private void EndInteraction()
    {
        // Scrubbing never opens a gesture, so only the edit modes close one.
        if (_mode is Mode.Move or Mode.TrimStart or Mode.TrimEnd) _editor?.EndGesture();
        _mode = Mode.None;
        _snapLine = null;
        InvalidateVisual();
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        if (_editor == null) return;
        Point p = e.GetPosition(this);
        if ((e.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Meta)) != 0)
        {
            // Zoom toward the cursor.
            double t = XToTime(Math.Max(p.X, HeaderW));
            // Zooms by 1.2 per notch within 2–2000, then scrolls so the time under the cursor
            // stays under it. With the cursor 300 px into the clip area at 10 s, zooming from 80
            // to 96 gives ScrollX = 960 − 300 = 660.
            _editor.Zoom = Math.Clamp(_editor.Zoom * (e.Delta.Y > 0 ? 1.2 : 1 / 1.2), 2, 2000);
            ScrollX = t * _editor.Zoom - (p.X - HeaderW);
        }
        else
        {
            // Scrolls horizontally when Shift is held, when all tracks fit, or when the horizontal
            // delta dominates. It uses Delta.X when that is nonzero, else Delta.Y, at 60 px per
            // unit; vertical scrolling uses 40 px per unit.
            bool oneRow = ContentHeight <= Bounds.Height - RulerH;
            if ((e.KeyModifiers & KeyModifiers.Shift) != 0 || oneRow || Math.Abs(e.Delta.X) > Math.Abs(e.Delta.Y))
                ScrollX -= (Math.Abs(e.Delta.X) > 0 ? e.Delta.X : e.Delta.Y) * 60;
            else
            {
                _scrollY -= e.Delta.Y * 40;
                ClampScroll();
                InvalidateVisual();
            }
        }
        ScrollChanged?.Invoke();
        e.Handled = true;
    }

    private void HeaderPressed(int row, Point p, bool right)
    {
        // A right click opens a track menu whose delete entry holds this track's Id. A left click
        // toggles the first header button within 2 px of the pointer, using that button's key.
        Track track = _editor!.Project.Tracks[row];
        if (right)
        {
            var menu = new ContextMenu
            {
                ItemsSource = new object[]
                {
                    MenuItem("Add video track", () => _editor.AddTrack(TrackKind.Video)),
                    MenuItem("Add audio track", () => _editor.AddTrack(TrackKind.Audio)),
                    MenuItem("Add text track", () => _editor.AddTrack(TrackKind.Text)),
                    new Separator(),
                    MenuItem($"Delete \"{track.Name}\"", () => _editor.DeleteTrack(track.Id)),
                }
            };
            menu.Open(this);
            return;
        }
        // Same geometry as DrawHeader — hit-testing HeaderButtons keeps the two from drifting apart.
        foreach (var (key, _, _, r) in HeaderButtons(track, RowY(row)))
            if (r.Inflate(2).Contains(p)) { _editor.ToggleTrack(track.Id, key); break; }
    }

    private void ShowClipMenu(bool onClip)
    {
        // The mute entry appears only when the selected clip has audio, and it flips that clip
        // view model's Muted flag. Without a clip under the pointer, the menu offers adding text
        // and tracks.
        EditorViewModel ed = _editor!;
        var items = new List<object>();
        if (onClip)
        {
            items.Add(MenuItem("Split at playhead\tS", () => ed.SplitCommand.Execute(null)));
            items.Add(MenuItem("Duplicate\tCtrl+D", () => ed.DuplicateCommand.Execute(null)));
            ClipViewModel? c = ed.SelectedClip;
            if (c?.HasAudio == true)
                items.Add(MenuItem(c.Muted ? "Unmute" : "Mute", () => c.Muted = !c.Muted));
            items.Add(new Separator());
            items.Add(MenuItem("Delete\tDel", () => ed.DeleteCommand.Execute(null)));
            items.Add(MenuItem("Ripple delete\tShift+Del", () => ed.RippleDeleteCommand.Execute(null)));
        }
        else
        {
            items.Add(MenuItem("Add text at playhead", ed.AddTextCommand.Execute));
            items.Add(MenuItem("Add video track", () => ed.AddTrack(TrackKind.Video)));
            items.Add(MenuItem("Add audio track", () => ed.AddTrack(TrackKind.Audio)));
        }
        new ContextMenu { ItemsSource = items }.Open(this);
    }

    private static MenuItem MenuItem(string header, Action action)
    {
        // "Label\tShortcut"; "Del" in the shortcut becomes "Delete" for the key gesture.
        string[] parts = header.Split('\t');
        var item = new MenuItem { Header = parts[0] };
        if (parts.Length > 1)
            item.InputGesture = KeyGesture.Parse(parts[1].Replace("Del", "Delete"));
        item.Click += (_, _) => action();
        return item;
    }

    /// <summary>
    /// Adapts command Execute methods, passing null as the parameter.
    /// </summary>
    private static MenuItem MenuItem(string header, Action<object?> action)
        => MenuItem(header, () => action(null));

    // ---- Drag and drop from files / the media panel ---------------------------------------

    private void OnDragOver(object? sender, DragEventArgs e)
    {
        // Only media ids or files are accepted, as a copy. The hint is updated on every drag move
        // so the drop bar tracks the pointer.
        if (_editor == null) return;
        bool isMedia = e.Data.Contains(MediaDragFormat);
        bool isFiles = e.Data.Contains(DataFormats.Files);
        if (!isMedia && !isFiles)
        {
            e.DragEffects = DragDropEffects.None;
            return;
        }
        e.DragEffects = DragDropEffects.Copy;
        Point p = e.GetPosition(this);
        _dropHint = (RowAt(p.Y), XToTime(p.X));
        InvalidateVisual();
    }

    private async void OnDrop(object? sender, DragEventArgs e)
    {
        _dropHint = null;
        InvalidateVisual();
        if (_editor == null) return;
        Point p = e.GetPosition(this);
        // The drop time is rounded to a frame. A drop outside any row passes a null track id on to
        // AddToTimeline.
        double time = _editor.Project.SnapToFrame(XToTime(p.X));
        int row = RowAt(p.Y);
        Guid? trackId = row >= 0 ? _editor.Project.Tracks[row].Id : null;

        // A media-panel payload wins. If its id is unknown, the drop falls through to the file
        // path.
        if (e.Data.Get(MediaDragFormat) is string id && Guid.TryParse(id, out Guid mediaId))
            if (_editor.Project.FindMedia(mediaId) is { } media)
            {
                _editor.AddToTimeline(media, time, trackId);
                return;
            }

        // Files without a local path are skipped.
        List<string>? paths = e.Data.GetFiles()?
            .Select(f => f.TryGetLocalPath()).Where(path => path != null).Select(path => path!).ToList();
        if (paths is null || paths.Count == 0) return;
        foreach (MediaAsset m in await _editor.ImportFilesAsync(paths))
        {
            _editor.AddToTimeline(m, time, trackId);
            // Imported items are placed end to end, and images or items without a duration take 5
            // s. For a drop at 10 s with a 12 s video then an image, they start at 10 s and 22 s.
            time += m.Kind == MediaKind.Image || m.Duration <= 0 ? 5 : m.Duration;
        }
    }

    protected override void OnSizeChanged(Avalonia.Controls.SizeChangedEventArgs e)
    {
        base.OnSizeChanged(e);
        // A resize changes ViewWidth and the visible height, so both offsets are clamped again and
        // listeners are notified.
        ClampScroll();
        ScrollChanged?.Invoke();
    }
}
