using System.IO;
using System.Linq;
using System.Windows;
using Microsoft.Extensions.Logging;
using MiteZo.Model;
using Microsoft.Win32;

namespace MiteZo.Services;

public class DialogService : BaseService<DialogService>, IDialogService
{
    private readonly string defaultMediaFolder = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);

    /// <summary>
    /// Last-used folders for each dialog type, initialized at construction.
    /// </summary>
    private string _lastMediaFolder;
    private string _lastPlaylistFolder;

    /// <summary>
    /// The filter string is rebuilt on every access.
    /// </summary>
    public string DefaultMediaFilter => BuildDefaultMediaFilter();

    /// <summary>
    /// Builds the "All supported files" filter string from every extension list
    /// in <see cref="MediaExtensions"/>. Lives in the service (not as a property
    /// on the extensions class) because it produces a user-facing dialog filter,
    /// not a data query.
    /// </summary>
    private static string BuildDefaultMediaFilter()
    {
        var allExtensions = MediaExtensions.Video
            .Concat(MediaExtensions.Audio)
            .Concat(MediaExtensions.Photo)
            .Concat(MediaExtensions.Document)
            .Concat(MediaExtensions.Powerpoint)
            .Concat(MediaExtensions.Pdf)
            .Concat(MediaExtensions.Slideshow)
            .Concat(MediaExtensions.Playlist)
            .OrderBy(e => e)
            .ToList();

        // The description lists patterns separated by ", " and the filter part by ";". For
        // example, ".mp4" and ".png" give "*.mp4, *.png" and "*.mp4;*.png". The two parts are then
        // joined by '|'.
        var allSupportedPatterns = string.Join(", ", allExtensions.Select(e => "*" + e));
        var allSupportedFilters = string.Join(";", allExtensions.Select(e => "*" + e));

        return $"Media files ({allSupportedPatterns})|{allSupportedFilters}|" +
               "Word Documents (*.doc, *.docx, *.txt, *.rtf)|*.doc;*.docx;*.txt;*.rtf|" +
               "PDF Documents (*.pdf)|*.pdf|" +
               "Powerpoint Documents (*.pptx)|*.pptx|" +
               "MiteZo Slideshow (*.slideshow)|*.slideshow|" +
               "MiteZo Playlist (*.playlist)|*.playlist|" +
               "All files (*.*)|*.*";
    }

    public DialogService(ILogger<DialogService> logger) : base(logger)
    {
        _lastMediaFolder = defaultMediaFolder;
        _lastPlaylistFolder = defaultMediaFolder;
    }

    /// <summary>
    /// OS file dialogs are modal and take real keyboard focus. After one closes,
    /// the main window does not always regain keyboard focus. This helper forcibly
    /// re-activates the main window and gives it keyboard focus so input continues
    /// working without requiring an Alt+Tab or mouse click.
    /// </summary>
    private static void RestoreMainWindowKeyboardFocus()
    {
        if (Application.Current?.MainWindow is null)
            return;

        // Focus is queued at Input priority so it runs after the dispatcher has processed the
        // dialog's closing. It is not applied synchronously.
        Application.Current.Dispatcher.BeginInvoke(() =>
        {
            // MainWindow is read again because it may have changed or closed between queuing and
            // running.
            var mainWindow = Application.Current.MainWindow;
            if (mainWindow is null) return;
            mainWindow.Activate();
            mainWindow.Focus();
            System.Windows.Input.Keyboard.Focus(mainWindow);
        }, System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>
    /// Opens an open-file dialog that allows the user to select one or more existing files to open.
    /// </summary>
    /// <param name="title">The title of the dialog.</param>
    /// <param name="filter">
    /// A filter string that determines which files are displayed in the dialog. This filter is applied to the dialog's
    /// "Files of type" dropdown, allowing users to select file types to open. If <see langword="null"/>, all supported file types are displayed.
    /// </param>
    /// <returns>
    /// A <see cref="ResultWrapper{List}"/> containing the full paths of the selected files
    /// if the user confirms the dialog, or a cancelled result if the user cancels the operation.
    /// </returns>
    public async Task<ResultWrapper<List<string>?>> OpenMultipleFileDialog(string title, string filter)
    {
        // The dialog is shown on the dispatcher thread, so this method can be awaited from any
        // thread.
        var selectedFiles = await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            // A null filter falls back to the combined media filter, even though the parameter is
            // not declared nullable.
            filter ??= DefaultMediaFilter;
            OpenFileDialog dialog = new()
            {
                Filter = filter,
                Multiselect = true,
                InitialDirectory = _lastMediaFolder,
                Title = title,
                DefaultExt = "mp4",
                CheckFileExists = true,
                CheckPathExists = true,
                ValidateNames = true,
                DereferenceLinks = true,
                AddToRecent = true
            };

            if (dialog.ShowDialog() == true)
            {
                // Save the directory of the first selected file
                var folderPath = Path.GetDirectoryName(dialog.FileNames[0]);
                if (!string.IsNullOrEmpty(folderPath))
                {
                    _lastMediaFolder = folderPath;
                }

                return dialog.FileNames.ToList();
            }
            return null;
        });

        // Focus is restored after both confirm and cancel.
        RestoreMainWindowKeyboardFocus();

        if (selectedFiles == null)
            return ResultWrapper<List<string>?>.Cancelled("User cancelled the operation.");

        return await SafeExecuteAsync<List<string>?>(() =>
        {
            return Task.FromResult<List<string>?>(selectedFiles);
        }, "Was not able to process selected files");
    }

    public async Task<ResultWrapper<string?>> OpenSingleFileDialog(string title, string filter, string defaultExtension)
    {
        var selectedFile = await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            // This matches only the exact string "playlist". A value with a leading dot, such as
            // ".playlist", is treated as a non-playlist file.
            bool isPlaylist = defaultExtension == "playlist";
            var dialog = new OpenFileDialog
            {
                Filter = filter,
                Multiselect = false,
                // Playlists open in their own last-used folder; other files in the default media folder.
                InitialDirectory = isPlaylist ? _lastPlaylistFolder : defaultMediaFolder,
                Title = title,
                DefaultExt = defaultExtension,
                CheckFileExists = true,
                CheckPathExists = true,
                ValidateNames = true,
                DereferenceLinks = true,
                AddToRecent = true
            };

            if (dialog.ShowDialog() == true)
            {
                // Remember the folder for the next playlist dialog
                if (isPlaylist)
                {
                    var folderPath = Path.GetDirectoryName(dialog.FileName);
                    if (!string.IsNullOrEmpty(folderPath))
                    {
                        _lastPlaylistFolder = folderPath;
                    }
                }
                return dialog.FileName;
            }
            return null;
        });

        RestoreMainWindowKeyboardFocus();

        if (string.IsNullOrEmpty(selectedFile))
            return ResultWrapper<string?>.Cancelled("User cancelled the operation.");

        return await SafeExecuteAsync(() => Task.FromResult<string?>(selectedFile),
            "An error occurred while retrieving the selected file path.");
    }

    public Task<ResultWrapper<string?>> SaveFileDialog(string filter)
    {
        // An empty defaultExtension means DefaultExt is left unset in the overload below.
        return SaveFileDialog("Save As", filter, "MiteZo", string.Empty);
    }

    /// <summary>
    /// Opens a save-file dialog that lets the user pick a destination path.
    /// Only the chosen path is returned; writing the file is up to the caller.
    /// </summary>
    public async Task<ResultWrapper<string?>> SaveFileDialog(string title, string filter, string defaultFileName, string defaultExtension)
    {
        return await SafeExecuteAsync(async () =>
        {
            var selectedFile = await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                var dialog = new SaveFileDialog
                {
                    Title = title,
                    Filter = filter,
                    RestoreDirectory = true,
                    FileName = defaultFileName,
                    AddExtension = true,
                    OverwritePrompt = true
                };

                if (!string.IsNullOrWhiteSpace(defaultExtension))
                    dialog.DefaultExt = defaultExtension;

                return dialog.ShowDialog() == true ? dialog.FileName : null;
            });

            RestoreMainWindowKeyboardFocus();

            return selectedFile is null
                ? ResultWrapper<string?>.Cancelled("User cancelled the operation.")
                : ResultWrapper<string?>.Ok(selectedFile);
        }, "Could not open save dialog");
    }
}
