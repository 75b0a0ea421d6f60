namespace MiteZo.ViewModels;

/// <summary>
/// An async command that hands its result back to the caller: the main window's Closing handler
/// awaits MainWindowVM.CloseCommand for whether it may close. The toolkit's generated
/// AsyncRelayCommand returns a plain Task from ExecuteAsync, so it cannot carry the answer.
/// </summary>
public sealed class AsyncResultCommand<TResult>
{
    private readonly Func<Task<TResult>> _execute;

    public AsyncResultCommand(Func<Task<TResult>> execute)
    {
        _execute = execute;
    }

    public bool CanExecute(object? parameter) => true;

    public Task<TResult> ExecuteAsync(object? parameter) => _execute();
}
