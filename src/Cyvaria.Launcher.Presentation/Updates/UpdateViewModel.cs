/*
 * Presents update operations and their progress to a UI through property change notifications. The
 * check, apply and recover entry points all pass through RunAsync, which allows one operation at a
 * time under a lock and links the caller's token to an internal cancellation source. RunAsync then
 * turns the orchestrator's result or exception into a UI result. Orchestrator events for state,
 * progress, failure and completion can arrive on any thread, and they reach properties only
 * through Dispatch onto the UI dispatcher. The plan token from a check is kept between calls so a
 * later apply can use it. ShutdownAsync blocks new operations, cancels and awaits the running one,
 * and only then disposes, which unhooks the events and silences Dispatch.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Cyvaria.Launcher.Core.Client;
using Cyvaria.Launcher.Core.Errors;
using Cyvaria.Launcher.Update;

namespace Cyvaria.Launcher.Presentation.Updates;

public sealed class UpdateViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Initial status text when no orchestrator is supplied; ReadyStatus is used otherwise.
    /// </summary>
    public const string DisabledStatus = "The launcher foundation is running. Updates and client launch are disabled in this build.";
    public const string ReadyStatus = "The launcher is ready.";

    private readonly IUpdateUiDispatcher _dispatcher;
    private readonly IUpdateOrchestrator? _orchestrator;
    private readonly ILaunchAuthorizationPolicy? _launchAuthorizationPolicy;
    /// <summary>
    /// Guards _disposed, _busy, _closing, _operationFinished and _cancellation together, so
    /// starting, finishing and shutting down an operation see one consistent view.
    /// </summary>
    private readonly object _gate = new();

    private bool _disposed;
    /// <summary>
    /// True from the moment RunAsync claims the gate until its finally block ends; separate from
    /// State, which the orchestrator drives through events.
    /// </summary>
    private bool _busy;
    private bool _closing;
    /// <summary>
    /// Completes when the most recent RunAsync finishes, and ShutdownAsync awaits it. It stays
    /// completed afterwards, so a later shutdown does not wait.
    /// </summary>
    private TaskCompletionSource? _operationFinished;
    /// <summary>
    /// Linked source of the running operation, null when idle. Cancel and CanCancel read it without
    /// the lock, hence the Volatile access.
    /// </summary>
    private CancellationTokenSource? _cancellation;
    /// <summary>
    /// Plan token from the last check, handed to ApplyAsync. It is read and written with Volatile
    /// because results can arrive on pool threads after ConfigureAwait(false).
    /// </summary>
    private UpdatePlanToken? _pendingToken;
    private UpdateOrchestrationState _state;
    private string _statusText;
    private double _progressPercent;
    private long _completedBytes;
    private long _totalBytes;
    private int _completedFiles;
    private int _totalFiles;
    private string? _availableVersion;
    private string? _relativePath;
    private string? _transactionId;
    private LauncherErrorCode _errorCode;
    private bool _isRecoveryPending;
    private bool _hasPendingUpdate;

    public UpdateViewModel(
        IUpdateUiDispatcher dispatcher,
        IUpdateOrchestrator? orchestrator,
        ILaunchAuthorizationPolicy? launchAuthorizationPolicy = null)
    {
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        _orchestrator = orchestrator;
        _launchAuthorizationPolicy = launchAuthorizationPolicy;
        _statusText = orchestrator is null ? DisabledStatus : ReadyStatus;

        // Without an orchestrator the model stays disabled: nothing is subscribed and every
        // operation returns the Disabled result.
        if (orchestrator is null)
        {
            return;
        }

        orchestrator.StateChanged += OnStateChanged;
        orchestrator.ProgressChanged += OnProgressChanged;
        orchestrator.Failed += OnFailed;
        orchestrator.Completed += OnCompleted;
        // Reads the initial recovery flag. The value is set through Dispatch, so if construction
        // runs off the UI thread it is posted rather than applied at once.
        RefreshRecoveryPending();
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public bool IsOrchestratorAvailable => _orchestrator is not null;

    public UpdateOrchestrationState State
    {
        get => _state;
        private set
        {
            // SetField returns true only on an actual change, so dependent properties are raised
            // once per transition. CanLaunchClient, CanCheckForUpdates and IsProgressVisible are
            // not raised here; the handlers raise them explicitly.
            if (SetField(ref _state, value))
            {
                OnPropertyChanged(nameof(AvailableVersionText));
                OnPropertyChanged(nameof(IsBusy));
                OnPropertyChanged(nameof(CanCancel));
            }
        }
    }

    public string StatusText
    {
        get => _statusText;
        private set => SetField(ref _statusText, value);
    }

    public double ProgressPercent
    {
        get => _progressPercent;
        private set => SetField(ref _progressPercent, value);
    }

    public long CompletedBytes
    {
        get => _completedBytes;
        private set
        {
            // ProgressDetail is built from the counters and RelativePath, so each of those setters
            // raises it as well.
            if (SetField(ref _completedBytes, value))
            {
                OnPropertyChanged(nameof(ProgressDetail));
            }
        }
    }

    public long TotalBytes
    {
        get => _totalBytes;
        private set
        {
            if (SetField(ref _totalBytes, value))
            {
                OnPropertyChanged(nameof(ProgressDetail));
            }
        }
    }

    public int CompletedFiles
    {
        get => _completedFiles;
        private set
        {
            if (SetField(ref _completedFiles, value))
            {
                OnPropertyChanged(nameof(ProgressDetail));
            }
        }
    }

    public int TotalFiles
    {
        get => _totalFiles;
        private set
        {
            if (SetField(ref _totalFiles, value))
            {
                OnPropertyChanged(nameof(ProgressDetail));
            }
        }
    }

    public string? AvailableVersion
    {
        get => _availableVersion;
        private set
        {
            if (SetField(ref _availableVersion, value))
            {
                OnPropertyChanged(nameof(HasAvailableVersion));
                OnPropertyChanged(nameof(AvailableVersionText));
            }
        }
    }

    public string? RelativePath
    {
        get => _relativePath;
        private set
        {
            if (SetField(ref _relativePath, value))
            {
                OnPropertyChanged(nameof(ProgressDetail));
            }
        }
    }

    public string? TransactionId
    {
        get => _transactionId;
        private set => SetField(ref _transactionId, value);
    }

    public LauncherErrorCode ErrorCode
    {
        get => _errorCode;
        private set
        {
            if (SetField(ref _errorCode, value))
            {
                OnPropertyChanged(nameof(HasError));
                OnPropertyChanged(nameof(ErrorCodeText));
            }
        }
    }

    public bool HasError => ErrorCode != LauncherErrorCode.None;

    /// <summary>
    /// Formats as the numeric enum value, a dash and the enum name; None gives an empty string.
    /// </summary>
    public string ErrorCodeText => HasError ? $"{(int)ErrorCode} - {ErrorCode}" : string.Empty;

    public bool IsRecoveryPending
    {
        get => _isRecoveryPending;
        private set => SetField(ref _isRecoveryPending, value);
    }

    public bool HasPendingUpdate
    {
        get => _hasPendingUpdate;
        private set => SetField(ref _hasPendingUpdate, value);
    }

    public bool CanLaunchClient
    {
        get
        {
            // A supplied policy overrides every local check below, including busy state and
            // whether a client file exists on disk.
            if (_launchAuthorizationPolicy is not null)
            {
                return _launchAuthorizationPolicy.Evaluate(null).IsAllowed;
            }

            // Without a policy, launch is blocked in a busy state, after a failure that left a
            // plan pending, and while an update is waiting to be applied.
            if (IsBusyState(State))
            {
                return false;
            }

            if (State == UpdateOrchestrationState.Failed && HasPendingUpdate)
            {
                return false;
            }

            if (State == UpdateOrchestrationState.UpdateAvailable)
            {
                return false;
            }

            // With an orchestrator present the client counts as launchable; without one, the
            // answer depends on a client executable being on disk.
            return _orchestrator is not null || ClientExecutableExists;
        }
    }

    public bool CanCheckForUpdates
    {
        get
        {
            if (IsBusyState(State))
            {
                return false;
            }

            if (_orchestrator is null)
            {
                return false;
            }

            return true;
        }
    }

    /// <summary>
    /// Looks for either of two client executables in a client folder under the per-user local
    /// application data directory. Any exception from the path lookup or the file checks yields
    /// false.
    /// </summary>
    public bool ClientExecutableExists
    {
        get
        {
            try
            {
                string clientDirectory = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Cyvaria",
                    "Client");
                string dx = Path.Combine(clientDirectory, "Cyvaria_DX.exe");
                string gl = Path.Combine(clientDirectory, "Cyvaria_GL.exe");
                return File.Exists(dx) || File.Exists(gl);
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// _busy covers a call already in flight before the orchestrator has reported a busy state,
    /// which IsBusyState alone would miss.
    /// </summary>
    public bool IsBusy => _busy || IsBusyState(State);

    /// <summary>
    /// Cancellable only while a RunAsync call holds a linked source.
    /// </summary>
    public bool CanCancel => _busy && Volatile.Read(ref _cancellation) is not null;

    public bool IsProgressVisible => State != UpdateOrchestrationState.Idle;

    public bool HasAvailableVersion => !string.IsNullOrWhiteSpace(AvailableVersion);

    public string AvailableVersionText
    {
        get
        {
            if (!HasAvailableVersion)
            {
                return string.Empty;
            }

            // Example: version 2.1 in state UpdateAvailable gives "Version 2.1 available"; in any
            // other state it gives just "Version 2.1".
            return State == UpdateOrchestrationState.UpdateAvailable
                ? $"Version {AvailableVersion} available"
                : $"Version {AvailableVersion}";
        }
    }

    public string ProgressDetail
    {
        get
        {
            // Counts are shown once a file total is known. For example, 3 of 10 files with 1536 of
            // 2097152 bytes gives "3 of 10 files - 1.5 KB of 2.0 MB". Before that, the detail is
            // the current relative path or an empty string.
            if (TotalFiles > 0)
            {
                return $"{CompletedFiles} of {TotalFiles} files - {FormatBytes(CompletedBytes)} of {FormatBytes(TotalBytes)}";
            }

            return RelativePath ?? string.Empty;
        }
    }

    public Task<UpdateUiOperationResult> CheckForUpdatesAsync(CancellationToken cancellationToken = default)
    {
        if (_orchestrator is null)
        {
            return Task.FromResult(Disabled());
        }

        // Early check so a second caller gets Busy at once. RunAsync repeats the check under the
        // same lock, and that repeat decides.
        lock (_gate)
        {
            if (_busy)
            {
                return Task.FromResult(Busy());
            }
        }

        // A new check discards any plan token from an earlier check before it runs.
        return RunAsync(
            token => _orchestrator.CheckForUpdatesAsync(token),
            cancellationToken,
            clearPendingToken: true);
    }

    public Task<UpdateUiOperationResult> ApplyPendingUpdateAsync(CancellationToken cancellationToken = default)
    {
        if (_orchestrator is null)
        {
            return Task.FromResult(Disabled());
        }

        // The token is read once and captured by the lambda, so a concurrent check that clears
        // _pendingToken does not change which plan this call applies. With no token, whether never
        // checked or cleared after completion or a stale result, a stale-plan result is returned
        // without calling the orchestrator.
        UpdatePlanToken? token = Volatile.Read(ref _pendingToken);
        if (token is null)
        {
            return Task.FromResult(new UpdateUiOperationResult(
                false,
                false,
                UpdateOrchestrationState.Failed,
                "The update plan is no longer valid. Check for updates again.",
                LauncherErrorCode.UpdatePlanStale));
        }

        // The token is kept here; ApplyResult clears it on completion or on a stale-plan error.
        return RunAsync(
            cancellationToken => _orchestrator.ApplyAsync(token, cancellationToken),
            cancellationToken,
            clearPendingToken: false);
    }

    public Task<UpdateUiOperationResult> RecoverAsync(CancellationToken cancellationToken = default)
    {
        if (_orchestrator is null)
        {
            return Task.FromResult(Disabled());
        }

        // Recovery leaves any pending plan token in place.
        return RunAsync(
            token => _orchestrator.RecoverAsync(token),
            cancellationToken,
            clearPendingToken: false);
    }

    public void Cancel()
    {
        // Read without the lock, so RunAsync's finally block may dispose the source between this
        // read and Cancel; ObjectDisposedException is ignored for that reason. With no operation
        // running this does nothing.
        CancellationTokenSource? cancellation = Volatile.Read(ref _cancellation);
        if (cancellation is null)
        {
            return;
        }

        try
        {
            cancellation.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    public void Dispose()
    {
        // The flag flips under the lock, so only the first caller unhooks events and later calls
        // return at once. Once it is set, Dispatch and Invoke drop all UI updates.
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
        }

        if (_orchestrator is not null)
        {
            _orchestrator.StateChanged -= OnStateChanged;
            _orchestrator.ProgressChanged -= OnProgressChanged;
            _orchestrator.Failed -= OnFailed;
            _orchestrator.Completed -= OnCompleted;
        }

        // Exchange takes the source out of the field. RunAsync's finally then sees a different
        // reference and leaves the field alone, but still disposes the source itself.
        CancellationTokenSource? cancellation = Interlocked.Exchange(ref _cancellation, null);
        if (cancellation is not null)
        {
            try { cancellation.Cancel(); }
            catch (ObjectDisposedException) { }
        }

        // Clears the stored plan; the HasPendingUpdate update is dropped because Dispatch now sees
        // _disposed.
        SetPendingToken(null);
    }

    public async Task ShutdownAsync()
    {
        Task finished;
        lock (_gate)
        {
            // Setting _closing under the lock that RunAsync's start check uses means no operation
            // can begin after this point, so the captured task is the last one that could be
            // running.
            _closing = true;
            finished = _operationFinished?.Task ?? Task.CompletedTask;
        }

        Cancel();
        // Awaiting first lets the cancelled operation unwind through RunAsync's catch and finally
        // while events are still hooked; Dispose then unhooks them.
        await finished.ConfigureAwait(false);
        Dispose();
    }

    private async Task<UpdateUiOperationResult> RunAsync(
        Func<CancellationToken, Task<UpdateOrchestrationResult>> operation,
        CancellationToken cancellationToken,
        bool clearPendingToken = false)
    {
        CancellationTokenSource cancellation;
        TaskCompletionSource completion;

        lock (_gate)
        {
            // A closing or disposed model refuses new work with a Cancelled result whose first
            // flag is false, like the other rejections.
            if (_disposed || _closing)
            {
                return new UpdateUiOperationResult(
                    false,
                    false,
                    UpdateOrchestrationState.Failed,
                    "The launcher is shutting down.",
                    LauncherErrorCode.Cancelled);
            }

            if (_busy)
            {
                return Busy();
            }

            // Everything a concurrent Cancel, ShutdownAsync or second caller needs is published
            // inside the lock before the operation starts.
            _busy = true;
            // RunContinuationsAsynchronously keeps a ShutdownAsync that awaits this task from
            // resuming inline inside the finally block's TrySetResult.
            completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            _operationFinished = completion;
            // Linked to the caller's token, so either the caller or Cancel can stop the operation.
            cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            _cancellation = cancellation;
        }

        if (clearPendingToken)
        {
            SetPendingToken(null);
        }

        NotifyBusyChanged();

        try
        {
            // After ConfigureAwait(false) the rest may run on a pool thread, so ApplyResult
            // touches UI properties only through Dispatch.
            UpdateOrchestrationResult result = await operation(cancellation.Token).ConfigureAwait(false);
            ApplyResult(result);
            return Map(result, cancelled: false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation from either token lands here. The UI shows a failed state with the
            // Cancelled code, and the percentage drops to zero.
            Dispatch(() =>
            {
                State = UpdateOrchestrationState.Failed;
                StatusText = "The update operation was cancelled.";
                ErrorCode = LauncherErrorCode.Cancelled;
                ProgressPercent = 0;
            });

            return new UpdateUiOperationResult(
                true,
                true,
                UpdateOrchestrationState.Failed,
                "The update operation was cancelled.",
                LauncherErrorCode.Cancelled);
        }
        catch (LauncherException exception)
        {
            // Launcher errors keep their own message and code. Other exception types are not
            // caught and reach the caller after the finally block runs.
            Dispatch(() =>
            {
                State = UpdateOrchestrationState.Failed;
                StatusText = exception.Message;
                ErrorCode = exception.Code;
            });

            return new UpdateUiOperationResult(
                true,
                false,
                UpdateOrchestrationState.Failed,
                exception.Message,
                exception.Code);
        }
        finally
        {
            lock (_gate)
            {
                // Clears the field only if it still holds this run's source, since Dispose may
                // already have exchanged it out.
                if (ReferenceEquals(_cancellation, cancellation))
                {
                    _cancellation = null;
                }

                _busy = false;
            }

            // Disposed whatever the outcome; Cancel tolerates racing with this.
            cancellation.Dispose();
            NotifyBusyChanged();
            // The recovery flag is re-read after every run, whether it succeeded, failed or was
            // cancelled.
            RefreshRecoveryPending();
            // Signalled last, so a ShutdownAsync waiting on it sees _busy cleared and the source
            // disposed.
            completion.TrySetResult();
        }
    }

    private UpdateUiOperationResult Map(UpdateOrchestrationResult result, bool cancelled)
    {
        // The first flag is true for every mapped result. The second marks cancellation, either
        // from the caller or from the orchestrator's own Cancelled code.
        return new UpdateUiOperationResult(
            true,
            cancelled || result.ErrorCode == LauncherErrorCode.Cancelled,
            result.State,
            result.Message,
            result.ErrorCode);
    }

    private void ApplyResult(UpdateOrchestrationResult result)
    {
        // Token handling runs before the UI update. A completed apply or a stale-plan error drops
        // the plan; otherwise a returned token replaces the old one. A result with no token in any
        // other state leaves the existing plan untouched.
        if (result.State == UpdateOrchestrationState.Completed || result.ErrorCode == LauncherErrorCode.UpdatePlanStale)
        {
            SetPendingToken(null);
        }
        else if (result.Token is not null)
        {
            SetPendingToken(result.Token);
        }

        Dispatch(() =>
        {
            State = result.State;
            // A blank message keeps whatever status text the events already showed.
            StatusText = string.IsNullOrWhiteSpace(result.Message) ? StatusText : result.Message;
            ErrorCode = result.ErrorCode;

            if (result.Token is not null)
            {
                // The version comes from the plan token; without a token, the version shown by
                // progress events stays.
                AvailableVersion = result.Token.Version;
            }

            if (result.State == UpdateOrchestrationState.Completed)
            {
                ProgressPercent = 100;
            }

            NotifyProgressVisibleChanged();
        });
    }

    private void SetPendingToken(UpdatePlanToken? token)
    {
        // Stored immediately for ApplyPendingUpdateAsync, while the bound HasPendingUpdate flag
        // follows on the UI thread.
        Volatile.Write(ref _pendingToken, token);
        Dispatch(() => HasPendingUpdate = token is not null);
    }

    private void OnStateChanged(object? sender, UpdateStateChangedEventArgs e)
    {
        Dispatch(() =>
        {
            // Checking starts a fresh run, so counters, version, error and percentage from any
            // earlier run are cleared before the new state is shown.
            if (e.State == UpdateOrchestrationState.Checking)
            {
                ResetProgress();
            }

            State = e.State;

            if (!string.IsNullOrWhiteSpace(e.Message))
            {
                StatusText = e.Message;
            }

            // Both are computed from State but not raised by its setter, so each handler raises
            // them after a state change.
            OnPropertyChanged(nameof(CanLaunchClient));
            OnPropertyChanged(nameof(CanCheckForUpdates));
            NotifyProgressVisibleChanged();
        });
    }

    private void OnProgressChanged(object? sender, UpdateProgressEventArgs e)
    {
        Dispatch(() => ApplyProgress(e.Progress));
    }

    private void OnFailed(object? sender, UpdateFailedEventArgs e)
    {
        Dispatch(() =>
        {
            State = e.State;
            StatusText = e.Message;
            ErrorCode = e.ErrorCode;
            NotifyProgressVisibleChanged();
            OnPropertyChanged(nameof(CanLaunchClient));
            OnPropertyChanged(nameof(CanCheckForUpdates));
        });

        // Runs outside the dispatched action: the orchestrator is read on the event's thread and
        // only the result is dispatched.
        RefreshRecoveryPending();
    }

    private void OnCompleted(object? sender, UpdateCompletedEventArgs e)
    {
        Dispatch(() =>
        {
            // Unlike ApplyResult, the completion event always writes the message, even a blank
            // one, and forces the percentage to 100.
            State = e.Progress.State;
            StatusText = e.Progress.Message;
            ErrorCode = e.Progress.ErrorCode;
            ProgressPercent = 100;
            NotifyProgressVisibleChanged();
            OnPropertyChanged(nameof(CanLaunchClient));
            OnPropertyChanged(nameof(CanCheckForUpdates));
        });

        RefreshRecoveryPending();
    }

    private void ApplyProgress(UpdateProgress progress)
    {
        if (progress.State == UpdateOrchestrationState.Checking)
        {
            ResetProgress();
        }

        State = progress.State;
        OnPropertyChanged(nameof(CanLaunchClient));
        OnPropertyChanged(nameof(CanCheckForUpdates));

        if (!string.IsNullOrWhiteSpace(progress.Message))
        {
            StatusText = progress.Message;
        }

        if (!string.IsNullOrWhiteSpace(progress.Version))
        {
            AvailableVersion = progress.Version;
        }

        // Overwritten on every report, so a report without a path clears the path shown.
        RelativePath = progress.RelativePath;

        if (!string.IsNullOrWhiteSpace(progress.TransactionId))
        {
            TransactionId = progress.TransactionId;
        }

        // Totals replace earlier ones only when positive, so a report with zero totals keeps the
        // last known counts. Completed counts are clamped into 0..total, so 12 of 10 shows as 10.
        if (progress.TotalFiles > 0)
        {
            TotalFiles = progress.TotalFiles;
            CompletedFiles = Math.Clamp(progress.CompletedFiles, 0, progress.TotalFiles);
        }

        if (progress.TotalBytes > 0)
        {
            TotalBytes = progress.TotalBytes;
            CompletedBytes = Math.Clamp(progress.CompletedBytes, 0, progress.TotalBytes);
        }

        // An error persists through other states and is cleared only when a Checking or
        // Downloading report carries no error.
        if (progress.ErrorCode != LauncherErrorCode.None)
        {
            ErrorCode = progress.ErrorCode;
        }
        else if (progress.State is UpdateOrchestrationState.Checking or UpdateOrchestrationState.Downloading)
        {
            ErrorCode = LauncherErrorCode.None;
        }

        ProgressPercent = ComputePercent(progress);
        NotifyProgressVisibleChanged();

        // Terminal states refresh the recovery flag. This already runs on the UI thread, so the
        // nested Dispatch runs inline.
        if (progress.State is UpdateOrchestrationState.Failed or UpdateOrchestrationState.Completed)
        {
            RefreshRecoveryPending();
        }
    }

    private void ResetProgress()
    {
        CompletedFiles = 0;
        TotalFiles = 0;
        CompletedBytes = 0;
        TotalBytes = 0;
        AvailableVersion = null;
        RelativePath = null;
        TransactionId = null;
        ErrorCode = LauncherErrorCode.None;
        ProgressPercent = 0;
    }

    /// <summary>
    /// Bytes take precedence over files: 512 of 2048 bytes gives 25 even if files report 9 of 10.
    /// With neither total, a fixed value per state is used, so checking shows 5 and applying 60.
    /// </summary>
    private static double ComputePercent(UpdateProgress progress)
    {
        if (progress.State == UpdateOrchestrationState.Completed)
        {
            return 100;
        }

        if (progress.TotalBytes > 0)
        {
            return Clamp((double)progress.CompletedBytes * 100 / progress.TotalBytes);
        }

        if (progress.TotalFiles > 0)
        {
            return Clamp((double)progress.CompletedFiles * 100 / progress.TotalFiles);
        }

        return progress.State switch
        {
            UpdateOrchestrationState.Idle => 0,
            UpdateOrchestrationState.Checking => 5,
            UpdateOrchestrationState.UpdateAvailable => 10,
            UpdateOrchestrationState.Downloading => 15,
            UpdateOrchestrationState.Applying => 60,
            UpdateOrchestrationState.RollingBack => 80,
            UpdateOrchestrationState.Recovering => 50,
            UpdateOrchestrationState.Completed => 100,
            _ => 0
        };
    }

    private static double Clamp(double value)
    {
        return Math.Clamp(value, 0, 100);
    }

    private static bool IsBusyState(UpdateOrchestrationState state)
    {
        // Every state not listed, including Idle, UpdateAvailable, Completed and Failed, counts as
        // not busy.
        return state is UpdateOrchestrationState.Checking
            or UpdateOrchestrationState.Downloading
            or UpdateOrchestrationState.Applying
            or UpdateOrchestrationState.RollingBack
            or UpdateOrchestrationState.Recovering;
    }

    private void RefreshRecoveryPending()
    {
        if (_orchestrator is null)
        {
            return;
        }

        bool pending;
        try
        {
            // I/O, access and launcher errors while querying are treated as recovery pending;
            // other exception types propagate.
            pending = _orchestrator.HasPendingRecovery;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or LauncherException)
        {
            pending = true;
        }

        Dispatch(() => IsRecoveryPending = pending);
    }

    private void NotifyBusyChanged()
    {
        Dispatch(() =>
        {
            OnPropertyChanged(nameof(IsBusy));
            OnPropertyChanged(nameof(CanCancel));
        });
    }

    private void NotifyProgressVisibleChanged()
    {
        OnPropertyChanged(nameof(IsProgressVisible));
    }

    /// <summary>
    /// Runs the action inline when already on the UI thread and posts it otherwise. An
    /// InvalidOperationException from CheckAccess, or an InvalidOperationException or
    /// TaskCanceledException from Post, drops the action silently, as does a disposed model.
    /// </summary>
    private void Dispatch(Action action)
    {
        if (Volatile.Read(ref _disposed))
        {
            return;
        }

        bool hasAccess;
        try
        {
            hasAccess = _dispatcher.CheckAccess();
        }
        catch (InvalidOperationException)
        {
            return;
        }

        if (hasAccess)
        {
            Invoke(action);
            return;
        }

        try
        {
            _dispatcher.Post(() => Invoke(action));
        }
        catch (Exception exception) when (exception is InvalidOperationException or TaskCanceledException)
        {
        }
    }

    private void Invoke(Action action)
    {
        // Checked again because a posted action can run after Dispose. Exceptions thrown by the
        // action, apart from OutOfMemoryException, are swallowed and do not reach the dispatcher.
        if (Volatile.Read(ref _disposed))
        {
            return;
        }

        try
        {
            action();
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
        }
    }

    /// <summary>
    /// CallerMemberName supplies the property name when called from a setter. The return value
    /// tells the setter whether to raise dependent properties.
    /// </summary>
    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    private void OnPropertyChanged(string? propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Rejections built here and in Disabled set both flags to false.
    /// </summary>
    private static UpdateUiOperationResult Busy()
    {
        return new UpdateUiOperationResult(
            false,
            false,
            UpdateOrchestrationState.Failed,
            "Another update operation is already in progress.",
            LauncherErrorCode.UpdateTransactionBusy);
    }

    private static UpdateUiOperationResult Disabled()
    {
        return new UpdateUiOperationResult(
            false,
            false,
            UpdateOrchestrationState.Failed,
            "Updates are disabled in this build.",
            LauncherErrorCode.UpdateDisabled);
    }

    /// <summary>
    /// Steps by 1024 with one decimal place: 1023 gives "1023 B", 1536 gives "1.5 KB" and 1048576
    /// gives "1.0 MB". Values of 1024 MB or more are shown in GB.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        const long kibibyte = 1024;

        if (bytes < kibibyte)
        {
            return $"{bytes} B";
        }

        double value = (double)bytes / kibibyte;
        if (value < 1024)
        {
            return $"{value:0.0} KB";
        }

        double mib = value / 1024;
        if (mib < 1024)
        {
            return $"{mib:0.0} MB";
        }

        return $"{mib / 1024:0.0} GB";
    }
}
