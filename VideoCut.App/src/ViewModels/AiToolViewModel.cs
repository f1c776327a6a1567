/*
 * Runs one cancellable job at a time for the AI tool view models and reports how it ended in a
 * status line. A subclass passes a label and a delegate to RunAsync, which creates the token
 * source, sets IsWorking and hands the token to the delegate. When the job ends, Info or Error
 * fills Message, and until then the Cancel command triggers that token.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace VideoCut.App.ViewModels;

/// <summary>
/// Shared state for the AI tool windows: a working/cancellable local task and a status line.
/// </summary>
public abstract partial class AiToolViewModel : ObservableObject, IDisposable
{
    private CancellationTokenSource? _cts;

    [ObservableProperty] private bool _isWorking;
    [ObservableProperty] private string _workingText = "";
    [ObservableProperty] private string _message = "";
    [ObservableProperty] private bool _messageIsError;

    protected async Task RunAsync(string what, Func<CancellationToken, Task> work)
    {
        // A call made while a job is running is ignored, not queued, so _cts always belongs to the
        // job in progress.
        if (IsWorking)
            return;
        _cts = new CancellationTokenSource();
        IsWorking = true;
        WorkingText = what;
        Message = "";
        MessageIsError = false;
        try
        {
            await work(_cts.Token);
        }
        catch (OperationCanceledException)
        {
            Info("Cancelled.");
        }
        catch (Exception ex)
        {
            Error(ex.Message);
        }
        finally
        {
            // Once the source is cleared here, Cancel and Dispose have nothing to cancel until the
            // next job starts.
            IsWorking = false;
            WorkingText = "";
            _cts.Dispose();
            _cts = null;
        }
    }

    protected void Info(string text)
    {
        Message = text;
        MessageIsError = false;
    }

    protected void Error(string text)
    {
        Message = text;
        MessageIsError = true;
    }

    [RelayCommand]
    private void Cancel() => _cts?.Cancel();

    [RelayCommand]
    private void DismissMessage() => Message = "";

    public virtual void Dispose() => _cts?.Cancel();
}
