using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using MiteZo.Helpers;
using MiteZo.Model;
using MiteZo.Services;

namespace MiteZo.ViewModels;

public partial class PlaylistFilesVM : ObservableObject, IDisposable
{
    private readonly PlaylistPaneVM Playlist;
    private readonly StatusBarVM StatusBar;
    private readonly LicenseNoticeVM _license;
    private readonly IDialogService _dialogService;
    private readonly IMessageBoxService _messageBoxService;
    private readonly IMediaListService _playlistService;
    private readonly ISystemIOService _systemIOService;

    private readonly IPlaylistSessionService _playlistSessionService;

    /// <summary>
    /// Stops playback and preview before the playlist is replaced.
    /// </summary>
    private readonly IPlaybackOrchestratorService _playbackOrchestrator;

    /// <summary>
    /// Adds media files to the current playlist.
    /// </summary>
    private readonly IPlaylistAddWorkflowService _playlistAddWorkflowService;

    /// <summary>
    /// Opens and appends playlists.
    /// </summary>
    private readonly IPlaylistOpenWorkflowService _playlistOpenWorkflowService;

    /// <summary>The system clipboard, read on the UI thread only.</summary>
    private readonly IClipboardService _clipboardService;

    /// <summary>
    /// Asks whether live output is active, so OpenPlaylist and NewPlaylist are
    /// blocked while live is on.
    /// </summary>
    private readonly Func<string, bool> _blockedByLive;

    private readonly ILogger _logger;

    private CancellationTokenSource? _loadingCts;
    private bool _disposed;

    /// <summary>
    /// How many imports are running right now, and the single place that flag is
    /// written. A counter rather than a flag, because the starters can nest —
    /// adding files runs an append or an open from inside its own import — and a
    /// flag would have any inner finish switch the outer import's controls back on
    /// while it still ran.
    /// </summary>
    private int _importsRunning;

    /// <summary>
    /// What the running import observes: cancelled on Cancel Import, on teardown,
    /// and when ResetLoadingCts replaces the source.
    /// </summary>
    public CancellationToken LoadingToken => _loadingCts?.Token ?? CancellationToken.None;

    /// <summary>
    /// The folder to save a pasted image to, read at paste time.
    /// </summary>
    public string PastedImagesFolder { get; set; } = PastedImageFiles.DefaultFolder;

    public event Action? LicenseLimitReached;

    public event Action? PlaylistOpened;

    public event Action? NewPlaylistCreated;

    public PlaylistFilesVM(
        PlaylistPaneVM playlist,
        StatusBarVM statusBar,
        LicenseNoticeVM license,
        IDialogService dialogService,
        IMessageBoxService messageBoxService,
        IMediaListService playlistService,
        ISystemIOService systemIOService,
        IPlaylistSessionService playlistSessionService,
        IPlaybackOrchestratorService playbackOrchestrator,
        IPlaylistAddWorkflowService playlistAddWorkflowService,
        IPlaylistOpenWorkflowService playlistOpenWorkflowService,
        IClipboardService clipboardService,
        Func<string, bool> blockedByLive,
        ILogger logger)
    {
        _logger = logger;
        Playlist = playlist;
        StatusBar = statusBar;
        _license = license;
        _dialogService = dialogService;
        _messageBoxService = messageBoxService;
        _playlistService = playlistService;
        _systemIOService = systemIOService;
        _playlistSessionService = playlistSessionService;
        _playbackOrchestrator = playbackOrchestrator;
        _playlistAddWorkflowService = playlistAddWorkflowService;
        _playlistOpenWorkflowService = playlistOpenWorkflowService;
        _clipboardService = clipboardService;
        _blockedByLive = blockedByLive;
        PreviewSpinnerOverlayVisibility = Visibility.Collapsed;
    }

    private readonly string OpenPlaylistTitle = "Open Playlist";
    private readonly string OpenMediaListFilter = "Playlist (*.playlist)|*.playlist";
    private readonly List<string> importedFilesList = new List<string>();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanChangePlaylist))]
    [NotifyCanExecuteChangedFor(nameof(AddMediaFilesCommand))]
    [NotifyCanExecuteChangedFor(nameof(OpenPlaylistCommand))]
    [NotifyCanExecuteChangedFor(nameof(SavePlaylistCommand))]
    [NotifyCanExecuteChangedFor(nameof(SavePlaylistAsCommand))]
    [NotifyCanExecuteChangedFor(nameof(NewPlaylistCommand))]
    private bool isImporting;

    public bool CanChangePlaylist => !IsImporting;

    /// <summary>
    /// Turns an import on and hands back the handle whose disposal turns it off.
    /// </summary>
    private IDisposable BeginImport()
    {
        // Counted before the flag is set. Setting IsImporting raises CanExecuteChanged for the
        // five gated commands and CanChangePlaylist.
        _importsRunning++;
        IsImporting = true;
        return new ImportScope(this);
    }

    /// <summary>
    /// The refusal said wherever a command that would race the import could be
    /// driven: drop, args, and the behaviours whose commands cannot look disabled.
    /// </summary>
    private bool RefusedWhileImporting()
    {
        // Returns false without any prompt when idle. The nested starters do not call this,
        // because they run inside a scope their caller already opened.
        if (!IsImporting) return false;
        _messageBoxService.Show(
            "Please wait until the current import finishes, or click Cancel Import, then try again.",
            "MiteZo", MessageButtons.Ok, MessageIcon.Information);
        return true;
    }

    private sealed class ImportScope : IDisposable
    {
        private PlaylistFilesVM _owner;
        private bool _ended;

        public ImportScope(PlaylistFilesVM owner)
        {
            _owner = owner;
        }

        public void Dispose()
        {
            // A second Dispose of the same scope is a no-op, so one scope can never decrement
            // twice.
            if (_ended) return;
            _ended = true;

            // Clamped at zero so a stray extra decrement cannot push the count negative. The flag
            // stays true until the last open scope ends. For example, AddMediaFilesAsync plus a
            // nested AppendPlaylistAsync gives 2; the inner end leaves 1, so the controls stay
            // disabled.
            _owner._importsRunning = Math.Max(0, _owner._importsRunning - 1);
            _owner.IsImporting = _owner._importsRunning > 0;
        }
    }

    public void Dispose()
    {
        GC.SuppressFinalize(this);
        if (_disposed) return;
        _disposed = true;

        _loadingCts?.Cancel();
        _loadingCts?.Dispose();
        _loadingCts = null;
    }

    [ObservableProperty]
    private double overallProgressPercent;

    [ObservableProperty]
    private double fileProgressPercent;

    [ObservableProperty]
    private Visibility overallProgressBarVisibility = Visibility.Collapsed;

    [ObservableProperty]
    private Visibility fileProgressBarVisibility = Visibility.Collapsed;

    [ObservableProperty]
    private Visibility previewSpinnerOverlayVisibility = Visibility.Hidden;

    /// <summary>
    /// Adding files is not subordinate to unsaved changes.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanChangePlaylist))]
    public async Task AddMediaFilesAsync()
    {
        var result = await _dialogService.OpenMultipleFileDialog("Add Media Files", _dialogService.DefaultMediaFilter);
        // The reset runs before the dialog result is checked, so even a dismissed dialog replaces
        // and cancels the previous source.
        ResetLoadingCts();
        if (!result.Success)
        {
            if (!result.IsCancelled)
                _messageBoxService.Show("Unable to open the file selection dialog. Please try again.", "MiteZo", MessageButtons.Ok, MessageIcon.Error);
            return;
        }
        var filePathList = result.Data;

        // Taken after the dialog, not before: an open dialog is not an import.
        using var _ = BeginImport();

        var playlistFiles = filePathList.Where(f => MediaExtensions.Playlist.Contains(Path.GetExtension(f))).ToList();
        // Except is a set operation, so a media path chosen twice is added once.
        var mediaFiles = filePathList.Except(playlistFiles).ToList();

        // Opening, rather than appending, is reserved for the case where nothing of the current
        // playlist would be lost. The opened list then carries the file's own path and name.
        if (PlaylistFilesVM.ShouldOpenInsteadOfAppend(
            playlistFiles.Count,
            mediaFiles.Count,
            Playlist.CurrentList.MediaFileList.Count,
            Playlist.CurrentList.MediaListFileAttributes.MediaListFilePath,
            _playlistSessionService.IsPlaylistDirty))
        {
            // Index 0 exists because the rule above requires exactly one playlist. ImportMediaList
            // opens a nested scope, so the count reaches 2 here.
            await ImportMediaList(playlistFiles[0]);
            return;
        }

        // Media files go in before any playlist is appended. An index of -1 appends them at the
        // end.
        if (mediaFiles.Count > 0)
            await AddFiles(mediaFiles, -1, LoadingToken);

        foreach (var playlistFile in playlistFiles)
            await AppendPlaylistAsync(playlistFile);
    }

    /// <summary>
    /// True only for exactly one playlist, no media, an empty current list, no current file path,
    /// and no unsaved changes. For example, (1, 0, 0, null, false) gives true; (2, 0, 0, null,
    /// false) gives false.
    /// </summary>
    internal static bool ShouldOpenInsteadOfAppend(
        int playlistFileCount,
        int mediaFileCount,
        int currentItemCount,
        string? currentFilePath,
        bool currentIsDirty)
    {
        return playlistFileCount == 1 &&
            mediaFileCount == 0 &&
            currentItemCount == 0 &&
            string.IsNullOrWhiteSpace(currentFilePath) &&
            !currentIsDirty;
    }

    private async Task AppendPlaylistAsync(string playlistFilePath, int insertIndex = -1)
    {
        using var _ = BeginImport();

        var progressHandler = new Progress<ConversionProgress>(data =>
        {
            StatusBar.PreviewText = $"Importing  {data.CurrentFileName}, Page {data.CurrentPage} of {data.TotalPages}, File {data.CurrentFileIndex} of {data.TotalFiles}...";
            // Page 3 of 4 in file 2 of 5 gives a file figure of 75% and an overall figure of (1 +
            // 0.75) / 5 = 35%. A zero TotalPages or TotalFiles yields a non-finite double, not an
            // exception.
            double currentFilePercent = data.CurrentPage / (double)data.TotalPages;
            double overallPercent = ((data.CurrentFileIndex - 1) + currentFilePercent) / data.TotalFiles;
            FileProgressPercent = currentFilePercent * 100;
            OverallProgressPercent = overallPercent * 100;
        });

        // Reset before the bars are shown, so the last import's percentages are not drawn again.
        FileProgressPercent = 0; OverallProgressPercent = 0;
        OverallProgressBarVisibility = FileProgressBarVisibility = Visibility.Visible;
        PreviewSpinnerOverlayVisibility = Visibility.Visible;
        try
        {
            PlaylistOpenWorkflowResult? appendResult = null;
            var changed = await Playlist.ChangePlaylistAsync("appending the playlist", async () =>
            {
                appendResult = await _playlistOpenWorkflowService.OpenPlaylistAsync(new PlaylistOpenWorkflowRequest(
                    playlistFilePath,
                    OpenPlaylistTitle,
                    OpenMediaListFilter,
                    "playlist",
                    LoadingToken,
                    progressHandler,
                    AppendToExistingPlaylist: true,
                    Playlist.CurrentList,
                    InsertIndex: insertIndex < 0 ? null : insertIndex));

                // The service appends into the playlist it was handed; adopt it so
                // everything bound to the playlist follows.
                if (appendResult.Success) Playlist.AdoptList(Playlist.CurrentList);
            });

            // A false result, or a callback that never ran, ends the method without any status
            // text or message.
            if (!changed || appendResult is null) return;
            var appendOutcome = appendResult!;

            if (appendOutcome.Success)
            {
                if (appendOutcome.LimitReached)
                    LicenseLimitReached?.Invoke();

                // The appended items are not in the current playlist file yet, so the session
                // becomes dirty. An open, by contrast, marks it saved.
                _playlistSessionService.MarkDirty();
                StatusBar.PreviewText = $"Appended Playlist: {_systemIOService.ExtractFilename(playlistFilePath)}";
                if (appendOutcome.Warnings.Count > 0)
                    _messageBoxService.Show(
                        PlaylistLoadReport.Build("The playlist was appended, but some files could not be added.", appendOutcome.Warnings),
                        "MiteZo", MessageButtons.Ok, MessageIcon.Warning);
            }
            else if (!appendOutcome.IsCancelled)
            {
                _messageBoxService.Show(
                    appendOutcome.ErrorMessage ?? "Unable to append this playlist file. The file may be corrupted or inaccessible.",
                    "MiteZo", MessageButtons.Ok, MessageIcon.Error);
            }
        }
        finally
        {
            OverallProgressBarVisibility = FileProgressBarVisibility = Visibility.Collapsed;
            PreviewSpinnerOverlayVisibility = Visibility.Collapsed;
            // Application.Current is null outside a running WPF application, and the yield is then
            // skipped. Otherwise the method returns only after work already queued at higher
            // priority has run.
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is not null)
                await dispatcher.InvokeAsync(() => { }, DispatcherPriority.Background);
        }
    }

    public Task<bool> CanProceedWithUnsavedChanges()
    {
        return _playlistSessionService.CanProceedWithUnsavedChangesAsync(Playlist.CurrentList);
    }

    private void ResetLoadingCts()
    {
        var old = _loadingCts;
        _loadingCts = new CancellationTokenSource();

        // Cancel after replacing, so the operation still running sees the signal
        // and not the superseded source: the admin can replace in-flight work by
        // choosing the next operation instead of waiting for it or cancelling first.
        old?.Cancel();
        old?.Dispose();
    }

    /// <summary>
    /// Cancels the running import.
    /// </summary>
    [RelayCommand]
    public void CancelImport()
    {
        // Does nothing when no source exists. The cancelled source stays in place until
        // ResetLoadingCts replaces it.
        _loadingCts?.Cancel();
    }

    /// <summary>
    /// Gate: live guard → unsaved-changes. Stop playback BEFORE clearing the playlist.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanChangePlaylist))]
    public async Task OpenPlaylist()
    {
        // The live guard comes first, so the admin is not asked about unsaved changes for an
        // action that would be refused anyway.
        if (_blockedByLive("Open Playlist")) return;
        if (!await _playlistSessionService.CanProceedWithUnsavedChangesAsync(Playlist.CurrentList)) return;

        var openResult = await _dialogService.OpenSingleFileDialog(OpenPlaylistTitle, OpenMediaListFilter, "playlist");
        if (!openResult.Success)
        {
            if (!openResult.IsCancelled)
                _messageBoxService.Show("Unable to open the file selection dialog. Please try again.", "MiteZo", MessageButtons.Ok, MessageIcon.Error);
            return;
        }

        var file = openResult.Data;
        // A successful dialog with no path is treated the same as choosing nothing, so playback
        // and the playlist are left alone.
        if (file is null) return;

        // Stop first, or playback of the outgoing playlist keeps reading the files
        // the clear below releases. Only once a file was actually chosen: a
        // dismissed dialog must not tear down a playlist the admin is still using.
        _playbackOrchestrator.DoStopTasks(suppressBackgroundRestore: false);

        Playlist.ChangePlaylist("clearing the playlist", () =>
        {
            _playlistService.Initialize(Playlist.CurrentList, MediaListType.Playlist);

            // Initialize replaced CurrentList's instance, so rebind to the fresh one.
            Playlist.AdoptList(Playlist.CurrentList);
        });

        Playlist.PlaylistName = string.Empty;

        // Marked saved right after the clear, so the unsaved-changes check at the start of
        // ImportMediaList passes without asking a second time about the empty list.
        _playlistSessionService.MarkSaved();

        // Reset after the clear and before the import, so the import gets a fresh token that has
        // not been cancelled.
        ResetLoadingCts();

        await ImportMediaList(file);
    }

    public async Task ImportMediaList(string mediaListFilePath)
    {
        // Called from OpenPlaylist, this passes silently because the session was just marked
        // saved. Called from a drop or paste, this is the only prompt.
        if (!await _playlistSessionService.CanProceedWithUnsavedChangesAsync(Playlist.CurrentList)) return;

        using var _ = BeginImport();

        var progressHandler = new Progress<ConversionProgress>(data =>
        {
            StatusBar.PreviewText = $"Importing  {data.CurrentFileName}, Page {data.CurrentPage} of {data.TotalPages}, File {data.CurrentFileIndex} of {data.TotalFiles}...";
            double currentFilePercent = (double)data.CurrentPage / data.TotalPages;
            double overallPercent = ((data.CurrentFileIndex - 1) + currentFilePercent) / data.TotalFiles;
            FileProgressPercent = currentFilePercent * 100;
            OverallProgressPercent = overallPercent * 100;
            // One name is added per report, so a file that reports several pages appears several
            // times. The list is cleared at the start of each open.
            importedFilesList.Add(data.CurrentFileName);
        });

        // Captured before the replacement list is bound, so a failed, cancelled or throwing open
        // has something to restore.
        var previousList = Playlist.CurrentList;
        var previousName = Playlist.PlaylistName;

        // The name is shown before the load begins. RestorePreviousPlaylist puts the old name back
        // if the open does not succeed.
        Playlist.PlaylistName = _systemIOService.ExtractFilenameWithoutExtension(mediaListFilePath);
        importedFilesList.Clear();
        FileProgressPercent = 0;
        OverallProgressPercent = 0;
        OverallProgressBarVisibility = FileProgressBarVisibility = Visibility.Visible;
        PreviewSpinnerOverlayVisibility = Visibility.Visible;
        try
        {
            PlaylistOpenWorkflowResult? openResult = null;

            var changed = await Playlist.ChangePlaylistAsync("opening the playlist", async () =>
            {
                var replacementList = new MediaList();

                // The new list is bound before the service fills it; a cancelled or
                // failed open restores the previous playlist.
                Playlist.AdoptList(replacementList);
                Playlist.PlaylistMediaFiles = replacementList.MediaFileList;

                try
                {
                    openResult = await _playlistOpenWorkflowService.OpenPlaylistAsync(new PlaylistOpenWorkflowRequest(
                        mediaListFilePath,
                        OpenPlaylistTitle,
                        OpenMediaListFilter,
                        "playlist",
                        LoadingToken,
                        progressHandler,
                        AppendToExistingPlaylist: false,
                        TargetPlaylist: replacementList));
                }
                catch
                {
                    // The previous playlist is restored before rethrowing, so the exception
                    // propagates with the admin's playlist still bound.
                    RestorePreviousPlaylist(previousList, previousName);
                    throw;
                }

                if (openResult.Success && openResult.Playlist is not null)
                {
                    // Adopt the service's playlist only if it is not the bound one.
                    if (!ReferenceEquals(openResult.Playlist, Playlist.CurrentList))
                        Playlist.AdoptList(openResult.Playlist);
                }
                else
                {
                    RestorePreviousPlaylist(previousList, previousName);
                }
            });

            if (!changed || openResult is null) return;

            var outcome = openResult!;

            if (outcome.Success && outcome.Playlist is not null)
            {
                if (outcome.LimitReached)
                    LicenseLimitReached?.Invoke();

                PlaylistOpened?.Invoke();

                StatusBar.PreviewText = $"Opened Playlist: {_systemIOService.ExtractFilename(Playlist.CurrentList.MediaListFileAttributes.MediaListFilePath)}";
                // The list now matches the file on disk, so it counts as saved.
                _playlistSessionService.MarkSaved();
                if (outcome.Warnings.Count > 0)
                    _messageBoxService.Show(
                        PlaylistLoadReport.Build("The playlist was loaded, but some files could not be added.", outcome.Warnings),
                        "MiteZo", MessageButtons.Ok, MessageIcon.Error);
            }
            else
            {
                // Cancel vs failed: a cancelled open only reports it; a failure
                // still needs its message.
                if (outcome.IsCancelled)
                {
                    // Yielding at Background priority first lets progress reports already queued
                    // on the dispatcher run. Without it, a late report could overwrite the
                    // cancelled text set below.
                    var cancelledDispatcher = Application.Current?.Dispatcher;
                    if (cancelledDispatcher is not null)
                        await cancelledDispatcher.InvokeAsync(() => { }, DispatcherPriority.Background);
                    StatusBar.PreviewText = "Open Playlist cancelled.";
                    return;
                }

                _messageBoxService.Show(
                    outcome.ErrorMessage ?? "Unable to open this playlist file. The file may be corrupted or inaccessible.",
                    "MiteZo", MessageButtons.Ok, MessageIcon.Error);
            }
        }
        finally
        {
            PreviewSpinnerOverlayVisibility = Visibility.Collapsed;
            OverallProgressBarVisibility = FileProgressBarVisibility = Visibility.Collapsed;
            // Rebind the playlist's files on every exit.
            Playlist.PlaylistMediaFiles = Playlist.CurrentList.MediaFileList;
        }
    }

    private void RestorePreviousPlaylist(MediaList list, string name)
    {
        Playlist.AdoptList(list);
        Playlist.PlaylistMediaFiles = list.MediaFileList;
        Playlist.PlaylistName = name;
    }

    [RelayCommand(CanExecute = nameof(CanChangePlaylist))]
    public async Task SavePlaylist()
    {
        _playlistSessionService.SyncFileAttributesBeforeSave(Playlist.CurrentList);

        ResultWrapper<bool> result;

        // Check if an existing playlist file was previously opened
        if (string.IsNullOrWhiteSpace(Playlist.CurrentList.MediaListFileAttributes!.MediaListFilePath))
            result = await _playlistService.SaveMediaListAs(Playlist.CurrentList, MediaListType.Playlist);
        else
            result = await _playlistService.SaveMediaList(Playlist.CurrentList);

        if (result.Success)
        {
            StatusBar.PreviewText = $"Saved Playlist: {_systemIOService.ExtractFilename(Playlist.CurrentList.MediaListFileAttributes!.MediaListFilePath)}";
            _playlistSessionService.MarkSaved();
        }
        else
        {
            if (result.IsCancelled)
                StatusBar.PreviewText = "Save Playlist cancelled.";
            else
                _messageBoxService.Show(result.ErrorMessage ?? "", "MiteZo", MessageButtons.Ok, MessageIcon.Error);
        }
    }

    [RelayCommand(CanExecute = nameof(CanChangePlaylist))]
    public async Task SavePlaylistAs()
    {
        _playlistSessionService.SyncFileAttributesBeforeSave(Playlist.CurrentList);

        var result = await _playlistService.SaveMediaListAs(Playlist.CurrentList, MediaListType.Playlist);

        if (result.Success)
        {
            // Trigger event to update the title bar with the new saved filename
            Playlist.PlaylistName = _systemIOService.ExtractFilenameWithoutExtension(Playlist.CurrentList.MediaListFileAttributes!.MediaListFilePath);
            StatusBar.PreviewText = $"Saved Playlist: {Playlist.PlaylistName}";
            _playlistSessionService.MarkSaved();
        }
        else if (!result.IsCancelled)
        {
            _messageBoxService.Show($"Error: {result.ErrorMessage}", "MiteZo", MessageButtons.Ok, MessageIcon.Error);
        }
    }

    [RelayCommand(CanExecute = nameof(CanChangePlaylist))]
    public async Task NewPlaylist()
    {
        if (_blockedByLive("New Playlist")) return;

        if (await _playlistSessionService.CanProceedWithUnsavedChangesAsync(Playlist.CurrentList))
        {
            // Stop only with a new list to write — declining the prompt above must
            // not kill playback.
            _playbackOrchestrator.DoStopTasks(suppressBackgroundRestore: false);

            Playlist.ChangePlaylist("creating a new playlist", () =>
            {
                _playlistService.Initialize(Playlist.CurrentList, MediaListType.Playlist);

                // Same rebinding as OpenPlaylist's clear: replace CurrentList's
                // instance and publish it, so the VM stops holding the discarded one.
                Playlist.AdoptList(Playlist.CurrentList);
            });

            NewPlaylistCreated?.Invoke();
            StatusBar.PreviewText = "Created New Playlist.";
            Playlist.PlaylistName = string.Empty;

            // A fresh empty list counts as saved, so the next Open or New does not prompt about
            // it.
            _playlistSessionService.MarkSaved();
        }

    }

    public async Task AddFiles(IReadOnlyList<string> files, int index, CancellationToken ct)
    {
        // Null or empty input returns before BeginImport, so the import state never flickers.
        if (files is null || files.Count == 0) return;

        using var _ = BeginImport();

        FileProgressPercent = 0;
        OverallProgressPercent = 0;

        OverallProgressBarVisibility = FileProgressBarVisibility = Visibility.Visible;
        PreviewSpinnerOverlayVisibility = Visibility.Visible;

        // Let the progress UI render once before the heavy work starts.
        var dispatcher = Application.Current?.Dispatcher;
        // Render priority lets the bars draw, and Task.Yield then lets the caller continue before
        // the add starts.
        if (dispatcher is not null)
            await dispatcher.InvokeAsync(() => { }, DispatcherPriority.Render);
        await Task.Yield();

        var progressHandler = new Progress<ConversionProgress>(data =>
        {
            // Once cancelled, progress is no longer reported.
            if (ct.IsCancellationRequested)
                return;

            StatusBar.PreviewText = $"Importing  {data.CurrentFileName}, Page {data.CurrentPage} of {data.TotalPages}, File {data.CurrentFileIndex} of {data.TotalFiles}...";
            double currentFilePercent = (double)data.CurrentPage / data.TotalPages;
            double overallPercent = ((data.CurrentFileIndex - 1) + currentFilePercent) / data.TotalFiles;
            FileProgressPercent = currentFilePercent * 100;
            OverallProgressPercent = overallPercent * 100;
        });
        try
        {
            PlaylistAddWorkflowResult? addResult = null;
            var changed = await Playlist.ChangePlaylistAsync("adding media files", async () =>
            {
                addResult = await _playlistAddWorkflowService.AddFilesAsync(new PlaylistAddWorkflowRequest(
                    Playlist.CurrentList,
                    files,
                    index,
                    ct,
                    progressHandler));
            });

            if (!changed || addResult is null) return;

            var outcome = addResult!;
            if (outcome.LimitReached)
                LicenseLimitReached?.Invoke();

            // Every per-file failure, in the order the add recorded them.
            foreach (var (_, message) in outcome.FailedFiles)
            {
                _messageBoxService.Show(message, "MiteZo", MessageButtons.Ok, MessageIcon.Error);
            }

            if (outcome.IsCancelled)
            {
                StatusBar.PreviewText = "Import Cancelled.";
            }
            else
            {
                StatusBar.PreviewText = "Completed Processing Media File(s).";
                // Only an add that was not cancelled marks the session dirty. A cancelled add
                // leaves the dirty state as it was, even if some files were inserted.
                _playlistSessionService.MarkDirty();
            }
        }
        finally
        {
            OverallProgressBarVisibility = FileProgressBarVisibility = Visibility.Collapsed;
            PreviewSpinnerOverlayVisibility = Visibility.Collapsed;
            var doneDispatcher = Application.Current?.Dispatcher;
            if (doneDispatcher is not null)
                await doneDispatcher.InvokeAsync(() => { }, DispatcherPriority.Background);
        }
    }

    /// <summary>
    /// Inserts the clipboard after whatever's selected — index -1 when nothing is,
    /// appending. Copied files are added as they are; an image is saved first and
    /// then added from its saved file.
    /// </summary>
    public async Task PasteIntoPlaylist()
    {
        if (RefusedWhileImporting()) return;

        var index = Playlist.GetInsertIndexAfterSelected();

        IReadOnlyList<string>? pasteFiles;
        byte[]? pasteImage = null;
        try
        {
            pasteFiles = _clipboardService.GetFileDropList();
            // The image is read only when there is no file list, so copied files take precedence
            // over an image.
            if (pasteFiles is null)
                pasteImage = _clipboardService.GetImageAsPng();
        }
        catch (Exception ex)
        {
            // One paste is dropped, the admin is told, and the application carries on.
            _logger.LogWarning(ex, "Paste: the clipboard could not be read.");
            _messageBoxService.Show(
                "MiteZo could not read the clipboard. Another program may be using it; please try again.",
                "MiteZo", MessageButtons.Ok, MessageIcon.Warning);
            return;
        }

        // A non-null but empty file list also takes this branch. It adds nothing, and the image is
        // not read.
        if (pasteFiles is { } files)
        {
            // Pasted playlists are appended into a playlist in use, and are opened only when the
            // current one is empty, unnamed and clean.
            await OpenFileFromArgsAsync(files.ToList(), index, appendPlaylists: true);
            return;
        }

        if (pasteImage is null)
        {
            StatusBar.PreviewText = "Nothing to paste. Copy an image or files first.";
            return;
        }

        // Read once, so a setting changed during the paste cannot split its target.
        var folder = PastedImagesFolder;

        string savedImagePath;
        try
        {
            savedImagePath = PastedImageFiles.Save(pasteImage, folder, DateTime.Now);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Paste: the pasted image could not be saved to {Folder}.", folder);
            _messageBoxService.Show(
                $"The pasted image could not be saved to:\n{folder}\n\n{ex.Message}",
                "MiteZo", MessageButtons.Ok, MessageIcon.Error);
            return;
        }

        await OpenFileFromArgsAsync(new List<string> { savedImagePath }, index, appendPlaylists: false);
        // Set after the add, so this text replaces whatever status the add left.
        StatusBar.PreviewText = $"Pasted image saved as {savedImagePath}";
    }

    /// <summary>
    /// Adds dropped or paste-derived paths. A license file is handed to the license
    /// notice. Each .playlist file is either opened in place of the current playlist
    /// or appended to it; media files are added in batches between them, at the
    /// given index when there is one.
    /// </summary>
    public async Task OpenFileFromArgsAsync(List<string> filePaths, int index = -1, bool appendPlaylists = false)
    {
        if (filePaths is null) return;
        if (RefusedWhileImporting()) return;

        // Only the first license file is opened, but every license file is removed from the paths
        // to add.
        var licenseInputs = filePaths.Where(LicenseNoticeVM.IsLicenseFile).ToList();
        if (licenseInputs.Count > 0)
        {
            // A license file among the inputs goes to the license notice and is
            // dropped from the files to add.
            await _license.OpenLicenseFromFileAsync(licenseInputs[0]);
            filePaths = filePaths.Where(p => !LicenseNoticeVM.IsLicenseFile(p)).ToList();
            // Returning here happens before BeginImport, so a drop of license files alone never
            // shows the import state.
            if (filePaths.Count == 0) return;
        }

        var pendingMediaFiles = new List<string>();

        // Opened after the refusal and the license strip, which never reach an add.
        using var _ = BeginImport();

        // A playlist is opened unless appending was asked for and the current
        // playlist is in use; otherwise it is appended.
        var isPlaylistGesture = !appendPlaylists || PlaylistFilesVM.ShouldOpenInsteadOfAppend(
            filePaths.Count(f => MediaExtensions.Playlist.Contains(Path.GetExtension(f ?? ""))),
            filePaths.Count(f => !string.IsNullOrWhiteSpace(f) && !MediaExtensions.Playlist.Contains(Path.GetExtension(f))),
            Playlist.CurrentList.MediaFileList.Count,
            Playlist.CurrentList.MediaListFileAttributes.MediaListFilePath,
            _playlistSessionService.IsPlaylistDirty);

        foreach (var filePath in filePaths)
        {
            if (string.IsNullOrWhiteSpace(filePath))
                continue;

            // Paths that are missing, or whose existence check fails, are skipped without a
            // message.
            var fileExistsResult = await _systemIOService.FileExists(filePath);

            if (fileExistsResult.Success && fileExistsResult.Data)
            {
                string filenameExtension = _systemIOService.ExtractFileExtension(filePath);

                if (MediaExtensions.Playlist.Contains(filenameExtension ?? ""))
                {
                    // Flushing first keeps input order, so media listed before a playlist is added
                    // before it.
                    await FlushPendingMediaFilesAsync();
                    ResetLoadingCts();
                    // With several playlists and an open gesture, each open replaces the list the
                    // one before loaded.
                    if (isPlaylistGesture)
                        await ImportMediaList(filePath);
                    else
                        await AddWithIndexAsync(() => AppendPlaylistAsync(filePath, index));
                    continue;
                }

                pendingMediaFiles.Add(filePath);
            }
        }

        await FlushPendingMediaFilesAsync();

        async Task FlushPendingMediaFilesAsync()
        {
            if (pendingMediaFiles.Count == 0)
                return;

            // Copied before clearing, because the batch is handed on to AddFiles while the shared
            // list is reused for the next run.
            var batch = pendingMediaFiles.ToList();
            pendingMediaFiles.Clear();

            ResetLoadingCts();
            await AddWithIndexAsync(() => AddFiles(batch, index, LoadingToken));
        }

        // Moves the insert index past what the add inserted, so the next batch
        // lands after it.
        async Task AddWithIndexAsync(Func<Task> add)
        {
            var countBefore = Playlist.CurrentList.MediaFileList.Count;
            await add();

            // An index of -1 stays -1, meaning append. For example, index 3 with 2 files inserted
            // becomes 5. Math.Max keeps the index from moving back if the list shrank.
            if (index >= 0)
                index += Math.Max(0, Playlist.CurrentList.MediaFileList.Count - countBefore);
        }

    }

}
