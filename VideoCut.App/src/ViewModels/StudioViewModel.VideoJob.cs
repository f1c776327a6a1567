/*
 * Runs one video generation as a gallery card and holds the fixed option lists the studio offers.
 * RunVideoJobAsync builds a CreationItem from the request, inserts it, then awaits the client's
 * generation, which writes its progress strings into the card's status and saves the file at a
 * generated path. On success the card takes the task's id, seed, cost and draft flag, is finished,
 * and is handed to FinishMediaAsync for placement, with its last frame saved if asked. Failure and
 * cancellation finish the card as failed instead. The saved creations are written after each run.
 */
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SkiaSharp;
using System.IO;
using System.Runtime.CompilerServices;
using VideoCut.Core.Ai;
using VideoCut.Core.Model;

namespace VideoCut.App.ViewModels;

public partial class StudioViewModel : AiToolViewModel
{
    // ---------- mode picker ----------
    public static string[] Modes { get; } = ["Video", "Image", "Audio", "B-roll", "Script to video", "Thumbnail"];

    /// <summary>Task types shown to the user; <see cref="TaskTypeIds"/> holds
    /// the matching ids sent with the request.</summary>
    public static string[] TaskTypes { get; } = ["Auto", "Use as reference", "Edit the video", "Extend the video"];
    /// <summary>
    /// Matched to TaskTypes by index, so both arrays must keep the same order and length.
    /// </summary>
    private static readonly string[] TaskTypeIds = ["auto", "reference", "edit", "extend"];
    public static string[] GalleryFilters { get; } = ["All", "Video", "Image", "Audio"];
    public static int[] SceneCounts { get; } = [3, 4, 5, 6, 8, 10, 12];

    /// <summary>One finished generation, as stored with the saved creations.</summary>
    private sealed record SavedCreation(string Kind, string Path, string Prompt, string Model,
        string Details, double? Cost, long? Seed, string TaskId, bool IsDraft, double Duration,
        DateTime Created, CreationSettings Settings);

    /// <summary>Runs one video job as a card of the gallery: submit, poll, download, then place it
    /// at <paramref name="at"/> on <paramref name="track"/> (or only in the media bin).</summary>
    private async Task RunVideoJobAsync(VideoRequest request, double at, string track, string prefix, string? details = null)
    {
        // Total of all reference media, shown as one count in the details text.
        int references = request.ReferenceImages.Count + request.ReferenceVideos.Count + request.ReferenceAudios.Count;
        // Empty parts are dropped before joining, so a 5-second request with no image, references
        // or fixed camera reads like "5s · resolution · ratio · sound".
        var item = new CreationItem
        {
            Kind = "video",
            Prompt = request.Prompt,
            Model = request.Model,
            Details = details ?? string.Join(" · ", new[]
            {
                request.AutoLength ? "auto length" : $"{request.Seconds}s",
                request.Resolution,
                request.Ratio,
                request.Image == null ? "" : request.LastFrame == null ? "first frame" : "first + last frame",
                references > 0 ? $"{references} reference(s)" : "",
                request.TaskType is { } taskType && taskType != "auto" ? taskType : "",
                request.Audio ? "sound" : "no sound",
                request.CameraFixed ? "fixed camera" : "",
            }.Where(x => x.Length > 0)),
            Settings = new CreationSettings
            {
                Prompt = request.Prompt,
                Model = request.Model,
                Seconds = request.Seconds,
                AutoLength = request.AutoLength,
                Resolution = request.Resolution,
                Ratio = request.Ratio,
                Audio = request.Audio,
                CameraFixed = request.CameraFixed,
                Seed = request.Seed,
                HighBitrate = request.HighBitrate,
            },
            IsDraft = request.Draft,
        };
        // Inserted at index 0, before the job starts, so the newest card comes first and shows
        // status while polling.
        Creations.Insert(0, item);
        var ct = item.Start();
        var path = GeneratedPath(prefix, ".mp4", request.Prompt);

        try
        {
            var task = await Client.GenerateVideoAsync(request, path,
                new Progress<string>(s => item.Status = s), PollInterval, ct);
            item.Path = path;
            item.TaskId = task.Id;
            // Keeps the seed the task reports when it is positive, otherwise falls back to the
            // requested seed.
            item.Seed = task.Seed is > 0 ? task.Seed : request.Seed;
            item.Cost = task.CostUsd;
            // A draft if either the task or the request says so.
            item.IsDraft = task.IsDraft || request.Draft;
            item.Finish("done", "Ready");

            // The last argument is true when sound was turned off in the request.
            await FinishMediaAsync(item, at, track, !request.Audio);
            // Runs only after the media is placed, and uses the same token as the job.
            if (request.ReturnLastFrame)
                await SaveLastFrameAsync(item, task.Id, ct);

            Info(item.IsDraft
                ? "Draft ready. If you like it, choose \"Make final 1080p\" on it in the results."
                : AddToTimeline
                    ? $"Video added at {Format.Timecode(at, _editor.Project.Fps)}{CostSuffix(item.Cost)}."
                    : $"Video added to the media bin{CostSuffix(item.Cost)}.");
        }
        catch (OperationCanceledException)
        {
            // Cancellation marks the card only; no error message is raised.
            item.Finish("failed", "Cancelled");
        }
        catch (Exception ex)
        {
            item.Finish("failed", ex.Message);
            Error(ex.Message);
        }
        // Reached after success and after either caught exception, so the card's final state is
        // stored in each case.
        SaveCreations();
    }
}

internal static class ExceptionExtensions
{
    /// <summary>
    /// Looks at the exception and its direct inner exception only, one level deep.
    /// </summary>
    public static bool Is<T>(this System.Exception ex) where T : System.Exception
        => ex is T || ex.InnerException is T;
}
