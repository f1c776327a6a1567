/*
 * Tests local Whisper in two ways. One test places whisper-cli and a model file, then transcribes
 * spoken English and checks the words, their times, the language and the final progress. The other
 * test installs from the download host in the class fixture, which unpacks the program but rejects
 * a model that fails its SHA-256 pin. Each test ends with Uninstall, because the install folder is
 * shared across the run.
 */
using VideoCut.Core.Speech;

namespace VideoCut.Tests.Core;

/// <summary>Local Whisper: whisper.cpp's program as its stand-in runs it, and the install's pin check.</summary>
[Collection("Speech recognition")]
public class WhisperLocalTests(DownloadHostStandIn host) : IClassFixture<DownloadHostStandIn>
{
    [Fact]
    public async Task TranscribesWordsWithTheirTimesFromTheProgramsJson()
    {
        // Puts the program and a file named like the base model into the install folders, and
        // Ready is asserted right after.
        StandIn.PlaceWhisper();
        try
        {
            Assert.True(WhisperLocal.Ready);
            var reported = new List<double>();
            // SyncProgress reports on the calling thread, so reported holds every value before the
            // await returns.
            var transcript = await WhisperLocal.TranscribeAsync(
                TestMedia.Speech("So this is it. Uh, we cut the words we do not want.", "so-this-is-it"),
                new SyncProgress<double>(reported.Add), "en", CancellationToken.None);

            var words = transcript.AllWords.ToList();
            Assert.Equal("en", transcript.Language);
            Assert.Equal(3.4, transcript.Duration, 1);
            // Words come out lower-cased and without punctuation, one entry for each word the
            // program reported.
            Assert.Equal(["so", "the", "ah", "we", "got", "on", "wood", "the", "walk"], words.Select(w => w.Word));
            // DTW gives each start; a word lasts until the next one starts.
            Assert.Equal(0.03, words[0].Start, 2);
            Assert.All(words.Zip(words.Skip(1)), p => Assert.Equal(p.Second.Start, p.First.End));
            // The last report is 1.0, meaning complete.
            Assert.Equal(1.0, reported[^1]);
        }
        finally { WhisperLocal.Uninstall(); }
    }

    [Fact]
    public async Task InstallUnpacksTheProgramButRefusesAModelThatMissesItsPin()
    {
        // Points the installer at the fixture's download host; finally clears it so later tests
        // fall back to the default.
        Environment.SetEnvironmentVariable("VIDEOCUT_WHISPER_URL", host.Url);
        try
        {
            var error = await Assert.ThrowsAsync<InvalidDataException>(() =>
                WhisperLocal.InstallAsync(WhisperLocal.Models[0], new SyncProgress<string>(_ => { }), CancellationToken.None));

            Assert.Contains("doesn't match its published SHA-256", error.Message);
            // The program is still unpacked, yet the models folder is left empty, so a model that
            // fails its pin is not kept and Ready stays false.
            Assert.NotNull(WhisperLocal.FindCli());
            Assert.Empty(Directory.GetFiles(WhisperLocal.ModelsDir));
            Assert.False(WhisperLocal.Ready);
            WhisperLocal.Uninstall();
            // Uninstall removes the program as well as the models.
            Assert.Null(WhisperLocal.FindCli());
        }
        finally { Environment.SetEnvironmentVariable("VIDEOCUT_WHISPER_URL", null); }
    }

    /// <summary>Reports on the caller's thread (Progress&lt;T&gt; posts, so the last report could come late).</summary>
    private sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
    {
        /// <summary>
        /// Calls the action at once, with no posting to a synchronization context.
        /// </summary>
        public void Report(T value) => report(value);
    }
}
