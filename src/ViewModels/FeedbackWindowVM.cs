/*
 * A view model for a feedback form. Bound properties collect a category, an email, the feedback
 * text and two flags for what to include. Send passes these to the feedback service, shows an
 * error or a thank-you message box, and raises CloseRequested only on success; Cancel raises it
 * directly.
 */
using System;
using System.Threading.Tasks;
using MiteZo.Model;
using MiteZo.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;

namespace MiteZo.ViewModels;

public partial class FeedbackWindowVM : ObservableObject
{
    private readonly IFeedbackService _feedbackService;
    private readonly IMessageBoxService _messageBoxService;
    private readonly ILogger<FeedbackWindowVM> _logger;

    [ObservableProperty] private string selectedCategory = string.Empty;
    [ObservableProperty] private string customerEmail = string.Empty;
    [ObservableProperty] private string feedbackText = string.Empty;
    [ObservableProperty] private bool includeSystemInfo = true;
    [ObservableProperty] private bool includeErrorLogs;

    /// <summary>
    /// Raised when the feedback has been sent or the user cancels.
    /// </summary>
    public event Action CloseRequested;

    public FeedbackWindowVM(IFeedbackService feedbackService, IMessageBoxService messageBoxService, ILogger<FeedbackWindowVM> logger)
    {
        _feedbackService = feedbackService;
        _messageBoxService = messageBoxService;
        _logger = logger;
    }

    /// <summary>
    /// Send is only enabled when feedback text is non-empty.
    /// </summary>
    public bool CanSend => !string.IsNullOrWhiteSpace(FeedbackText);

    /// <summary>
    /// The generated SendCommand checks CanSend, so text such as "   " keeps it disabled.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSend))]
    public async Task Send()
    {
        var result = await _feedbackService.SendFeedback(SelectedCategory, CustomerEmail, FeedbackText, IncludeSystemInfo, IncludeErrorLogs);

        if (!result.Success)
        {
            _messageBoxService.Show(
                "Error contacting server — feedback could not be sent. Please try again later.",
                "MiteZo", MessageButtons.Ok, MessageIcon.Error);
            // The event is not raised here, so the window stays open and the entered text is kept
            // for a retry.
            return;
        }

        _messageBoxService.Show(
            "Thank you! Your feedback has been sent.",
            "MiteZo", MessageButtons.Ok, MessageIcon.Information);
        CloseRequested?.Invoke();
    }

    [RelayCommand]
    public void Cancel()
    {
        CloseRequested?.Invoke();
    }

    partial void OnSelectedCategoryChanged(string value)
    {
        // This runs on every category change, so a user's own choice of IncludeErrorLogs is
        // overwritten, for example reset to false when leaving "Bug Report".
        IncludeErrorLogs = string.Equals(value, "Bug Report", StringComparison.OrdinalIgnoreCase);
    }

    partial void OnFeedbackTextChanged(string value)
    {
        OnPropertyChanged(nameof(CanSend));
        // CanSend is computed and has no change notification of its own, so without these calls
        // the bindings and the command would keep their old enabled state.
        SendCommand.NotifyCanExecuteChanged();
    }
}
