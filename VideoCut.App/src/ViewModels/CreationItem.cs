using System;
using System.Globalization;
using System.IO;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;

namespace VideoCut.App.ViewModels;

/// <summary>
/// One clip or image the Creation workspace produced — an entry of the Creation panel's history.
/// Running items show the prompt, model and a status line; when the job finishes, the file it was
/// generated into is available. When it fails, the error is the status.
///
/// UI-thread owned.
/// </summary>
public partial class CreationItem : ObservableObject
{
    /// <summary>
    /// Any value other than "video" or "image" shows as AUDIO in KindText.
    /// </summary>
    public required string Kind { get; init; }      // "video" | "image" | "audio"
    public required string Prompt { get; init; }    // what was asked — also the item's title on the film
    public required string Model { get; init; }

    /// <summary>
    /// The option rows the user had set when this job went out, in the user's units. Null when they
    /// are not known.
    /// </summary>
    public CreationSettings Settings { get; init; }

    /// <summary>"running" | "done" | "failed".</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsRunning), nameof(IsDone), nameof(IsFailed))]
    private string _state = "running";

    /// <summary>Elapsed (running) / error (failed) / cost (done) — whatever the film's second line shows.</summary>
    [ObservableProperty] private string _status = "Starting…";

    /// <summary>The produced video/image, once the job is done.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasFile))] private string _path;
    /// <summary>A preview frame of the produced file; null while running or on failure.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasThumbnail))] private Bitmap _thumbnail;
    /// <summary>The clip's own duration (video only), once the job is done. 0 while running, for images,
    /// and for a file that couldn't be read.</summary>
    [ObservableProperty] private double _duration;
    /// <summary>The task's estimated cost when the host reported one.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CostText))] private double? _cost;
    /// <summary>The generation's seed, when known.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SeedText))] private long? _seed;
    /// <summary>The host's task id — what making a draft final needs.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanMakeFinal))] private string _taskId;
    /// <summary>Whether the task ran as a draft — marked on its film ("DRAFT 480p").</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanMakeFinal), nameof(KindText))] private bool _isDraft;

    /// <summary>The settings line the card shows after the date, e.g. "5s · 720p · 16:9 · sound".</summary>
    public string Details { get; init; } = "";

    /// <summary>When the item was created.</summary>
    public DateTime Created { get; init; } = DateTime.Now;

    /// <summary>Cancels the running job's request. Set by <see cref="Start"/>, cleared by <see cref="Finish"/>.</summary>
    private System.Threading.CancellationTokenSource _cts;

    /// <summary>Starts a job's lifecycle: marks it running and returns the token its call should observe.</summary>
    public System.Threading.CancellationToken Start()
    {
        // Each run gets a fresh source, so a token canceled in an earlier run never stops the new
        // one.
        _cts = new System.Threading.CancellationTokenSource();
        State = "running";
        return _cts.Token;
    }

    /// <summary>Ends the lifecycle: <paramref name="state"/> is "done" / "failed" / "canceled", <paramref name="status"/> the film's final line.</summary>
    public void Finish(string state, string status)
    {
        // State is set first. "canceled" is none of the three known states, so IsRunning, IsDone
        // and IsFailed all read false for it.
        State = state;
        Status = status;
        // Disposed and nulled together, so a Cancel after Finish meets null and does nothing
        // instead of touching a disposed source.
        _cts?.Dispose();
        _cts = null;
    }

    /// <summary>Cancels the in-flight call. A no-op once the job has finished.</summary>
    public void Cancel() => _cts?.Cancel();

    // A film's title — its prompt.
    public string Title => Prompt.Length > 140 ? Prompt[..140] + "…" : Prompt;

    // ---------------------------------------------------- display

    public bool IsRunning => State == "running";
    public bool IsDone => State == "done";
    public bool IsFailed => State == "failed";
    /// <summary>
    /// This checks the disk on every read, but change is raised only when Path is set, so a file
    /// removed later still shows until the next notification.
    /// </summary>
    public bool HasFile => Path != null && File.Exists(Path);
    public bool HasThumbnail => Thumbnail is not null;
    public bool IsVideo => Kind == "video";
    public bool IsImage => Kind == "image";
    public bool IsAudio => Kind == "audio";
    /// <summary>A draft whose host task id is known can be made final afterwards.</summary>
    public bool CanMakeFinal => IsDraft && TaskId != null;

    /// <summary>The Kind the way the film card's secondary line shows it — a draft video says so.</summary>
    public string KindText => Kind switch
    {
        "video" => IsDraft ? "VIDEO · DRAFT 480p" : "VIDEO",
        "image" => "IMAGE",
        _ => "AUDIO",
    };

    /// <summary>
    /// Invariant culture and three decimals whatever the user's locale: 1.23456 shows "$1.235", and
    /// null shows nothing.
    /// </summary>
    public string CostText => Cost is double c
        ? "$" + c.ToString("0.000", CultureInfo.InvariantCulture)
        : "";

    /// <summary>
    /// Null, 0 and negative seeds show nothing; 42 shows "seed 42".
    /// </summary>
    public string SeedText => Seed is > 0 ? $"seed {Seed}" : "";
}
