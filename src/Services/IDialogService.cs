/*
 * File open and save dialogs; each returns the chosen path or paths inside a ResultWrapper with
 * nullable data, and DefaultMediaFilter offers a ready filter for media.
 */
using MiteZo.Model;

namespace MiteZo.Services;

public interface IDialogService
{
    string DefaultMediaFilter { get; }
    Task<ResultWrapper<List<string>?>> OpenMultipleFileDialog(string title, string filter);
    Task<ResultWrapper<string?>> OpenSingleFileDialog(string title, string filter, string defaultExtension);
    Task<ResultWrapper<string?>> SaveFileDialog(string filter);
    Task<ResultWrapper<string?>> SaveFileDialog(string title, string filter, string defaultFileName, string defaultExtension);
}
