using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using VideoCut.App.ViewModels;
using VideoCut.Core.Model;
using VideoCut.Core.Rendering;

namespace VideoCut.App.Controls;

/// <summary>
/// The preview surface. It draws the editor's composite preview bitmap, letterboxed to fit,
/// and outlines the selected layer.
///
/// Direct manipulation: click a layer in the preview to select it, drag it to move it, and use
/// the handle on its corner to scale it. Dragging snaps to the frame centre within a few pixels.
/// </summary>
public sealed class PreviewControl : Control
{
    private static readonly IBrush Backdrop = new SolidColorBrush(Color.Parse("#0B0B0D"));
    private static readonly IPen Outline = new Pen(new SolidColorBrush(Color.Parse("#8B5CF6")), 1.5);
    private static readonly IBrush HandleFill = Brushes.White;

    private enum Drag { None, Move, Scale }

    private EditorViewModel? _editor;
    private Drag _drag;
    private Point _dragStart;
    private double _startX, _startY, _startScale;
    private double _startDist;
    private Guid _dragClip;
    private Point _scaleCenter;

    public PreviewControl()
    {
        ClipToBounds = true;
        Focusable = true;
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (_editor != null)
        {
            _editor.PreviewUpdated -= InvalidateVisual;
            _editor.ProjectChanged -= InvalidateVisual;
        }
        _editor = DataContext as EditorViewModel;
        if (_editor != null)
        {
            _editor.PreviewUpdated += InvalidateVisual;
            _editor.ProjectChanged += InvalidateVisual;
        }
        InvalidateVisual();
    }

    /// <summary>The on-screen rectangle the project frame maps to (letterboxed to fit).</summary>
    private Rect FrameRect()
    {
        if (_editor is null) return default;
        var p = _editor.Project;
        var area = Bounds.Deflate(12);
        // The frame is fitted inside a 12 px margin. For example, bounds of 1000×600 give an area
        // of 976×576. A 1920×1080 project then gets scale min(0.508, 0.533) = 0.508, which is
        // 976×549, centred at y = 12 + 13.5 = 25.5.
        double scale = Math.Min(area.Width / p.Width, area.Height / p.Height);
        // A view smaller than the margin gives an empty rect, and Render then draws only the
        // backdrop.
        if (scale <= 0) return default;
        double w = p.Width * scale, h = p.Height * scale;
        return new Rect(area.X + (area.Width - w) / 2, area.Y + (area.Height - h) / 2, w, h);
    }

    /// <summary>Project pixels -> view pixels.</summary>
    private double ViewScale => _editor is null ? 1 : FrameRect().Width / _editor.Project.Width;

    private Rect ToView(SkiaSharp.SKRect r)
    {
        var frame = FrameRect();
        double s = ViewScale;
        // Clip rects are in project pixels. They are scaled to the view and offset by the
        // letterboxed frame's origin.
        return new Rect(frame.X + r.Left * s, frame.Y + r.Top * s, r.Width * s, r.Height * s);
    }

    /// <summary>The on-screen rect of a clip: its text bounds when it has no media, the layout
    /// rect of its visual media, or <c>null</c> when the media is missing or not visual.</summary>
    private Rect? ClipViewRect(Clip clip)
    {
        var p = _editor!.Project;
        if (clip.MediaId is null)
            return ToView(TextRenderer.Bounds(p, clip));

        var m = p.FindMedia(clip.MediaId);
        return m is { IsVisual: true } ? ToView(Layout.ClipRect(p, clip, m.Width, m.Height)) : null;
    }

    public override void Render(DrawingContext ctx)
    {
        ctx.FillRectangle(Backdrop, Bounds);
        if (_editor is null) return;

        var frame = FrameRect();
        if (frame.Width <= 0) return;

        // The composite of every visible layer at the playhead, as one bitmap.
        if (_editor.PreviewBitmap is { } bmp)
            ctx.DrawImage(bmp, new Rect(0, 0, bmp.PixelSize.Width, bmp.PixelSize.Height), frame);
        else
            ctx.FillRectangle(Brushes.Black, frame);

        if (_editor.FFmpegMissing)
        {
            var warn = new FormattedText(
                "FFmpeg not found — preview and export are unavailable.\n" +
                "Put ffmpeg & ffprobe in the app's 'ffmpeg' folder or on PATH.",
                System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                Typeface.Default, 13, Brushes.OrangeRed);
            ctx.DrawText(warn, new Point(frame.X + 16, frame.Y + 16));
        }

        // Selection overlay: outline + scale handle on the selected visible clip.
        if (_editor.IsPlaying) return;
        var clip = _editor.SelectedClip;
        if (clip is null || !clip.IsVisual) return;
        var found = _editor.Project.FindClip(clip.Id);
        if (found is null || !found.Value.Clip.Contains(_editor.Playhead) || found.Value.Track.Hidden)
            return;

        if (ClipViewRect(found.Value.Clip) is not { } v) return;

        // Clipping to the frame keeps the outline and handle of a layer that extends past the
        // frame out of the letterbox bars.
        using var _ = ctx.PushClip(frame);
        ctx.DrawRectangle(null, Outline, v);
        ctx.DrawRectangle(HandleFill, Outline, HandleRect(v));
    }

    private static Rect HandleRect(Rect r) => new(r.Right - 5, r.Bottom - 5, 10, 10);

    /// <summary>First visible clip under the pointer, or null.</summary>
    private Clip? HitTest(Point pt)
    {
        // Tracks and clips are searched in list order, so where visible layers overlap, the first
        // one in that order wins the click.
        foreach (var t in _editor!.Project.Tracks.Where(t => t.IsVisual && !t.Hidden))
        foreach (var c in t.Clips.Where(c => c.Contains(_editor.Playhead)))
            if (ClipViewRect(c) is { } r && r.Contains(pt)) return c;
        return null;
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (_editor is null || _editor.IsPlaying) return;                  // selection while idle only
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;

        var pt = e.GetPosition(this);
        Clip? target = null;

        // 1) Grabbing the scale handle of the already-selected clip takes priority.
        // 2) Clicking that clip's own rectangle also (re)selects it, so a layer drawn over the
        //    selected one doesn't take the click away from it. A clip on a hidden track is neither.
        var selected = _editor.SelectedClip;
        if (selected is not null && _editor.Project.FindClip(selected.Id) is { Clip: var sc, Track.Hidden: false }
                                  && sc.Contains(_editor.Playhead)
                                  && ClipViewRect(sc) is { } r)
        {
            // The 10×10 handle is grabbed anywhere in an 18×18 square around it.
            var handle = HandleRect(r).Inflate(4);
            if (handle.Contains(pt))
            {
                // Scaling is measured from the clip's on-screen centre at the moment of the press.
                StartDrag(Drag.Scale, sc, pt, r.Center);
                e.Pointer.Capture(this);
                e.Handled = true;
                return;
            }
            if (r.Contains(pt)) target = sc;
        }

        // 3) Otherwise pick the visible clip under the pointer and select it.
        target ??= HitTest(pt);

        // Clicking empty space clears the selection.
        if (target is null) { _editor.Select(null); return; }
        if (_editor.SelectedClip?.Id != target.Id) _editor.Select(target.Id);
        StartDrag(Drag.Move, target, pt, default);
        e.Pointer.Capture(this);
        e.Handled = true;
    }

    private void StartDrag(Drag kind, Clip clip, Point pt, Point center)
    {
        _drag = kind;
        _dragClip = clip.Id;
        _dragStart = pt;
        _startX = clip.X;
        _startY = clip.Y;
        _startScale = clip.Scale;
        // The start distance is at least 1, so the scale ratio never divides by zero. For a move,
        // the centre is unused.
        _startDist = Math.Max(1, Distance(pt, center));
        _scaleCenter = center;
        _editor!.BeginGesture(kind == Drag.Move ? "Move in frame" : "Scale");
    }

    private static double Distance(Point a, Point b) => Math.Sqrt(Math.Pow(a.X - b.X, 2) + Math.Pow(a.Y - b.Y, 2));

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (_drag == Drag.None || _editor is null) return;
        // The clip is looked up again by id on every move. If it has been removed, moves are
        // ignored until release.
        if (_editor.Project.FindClip(_dragClip) is not { Clip: var clip }) return;

        var pt = e.GetPosition(this);
        double s = ViewScale;

        if (_drag == Drag.Move)
        {
            // The pointer delta is in view pixels. Dividing by the view scale turns it into
            // project pixels.
            double nx = _startX + (pt.X - _dragStart.X) / s;
            double ny = _startY + (pt.Y - _dragStart.Y) / s;

            // Snap the layer's centre to the frame centre when it's close.
            if (Math.Abs(nx) * s < 6) nx = 0;
            // The snap zone is 6 view pixels, so at a view scale of 0.5 it covers 12 project
            // pixels.
            if (Math.Abs(ny) * s < 6) ny = 0;

            clip.X = Math.Round(nx);
            clip.Y = Math.Round(ny);
        }
        else
        {
            // Scale follows the ratio of the pointer's distance from the centre now to its
            // distance at the start. For example, 150 / 100 at a start scale of 1 gives 1.5. The
            // result is held to 0.05–10.
            clip.Scale = Math.Clamp(_startScale * Distance(pt, _scaleCenter) / _startDist, 0.05, 10);
        }

        _editor.NotifyChanged(light: true);
        _editor.SelectedClip?.Refresh();            // update the inspector's fields live
        _editor.RefreshPreviewLive();
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (_drag == Drag.None) return;
        // Clearing the drag first makes the capture-lost handler return early, so EndGesture runs
        // once per gesture.
        _drag = Drag.None;
        e.Pointer.Capture(null);
        _editor?.EndGesture();
    }

    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        if (_drag == Drag.None) return;
        // When capture is lost mid-drag, the gesture is still ended, so every BeginGesture is
        // paired with an EndGesture.
        _drag = Drag.None;
        _editor?.EndGesture();
    }
}
