/*
 * Binds the feedback dialog to its view model and closes the window whenever the view model raises
 * CloseRequested.
 */
using System.Windows;
using MiteZo.Helpers;
using MiteZo.ViewModels;

namespace MiteZo.View;

public partial class FeedbackWindow : Window
{
    public FeedbackWindow(FeedbackWindowVM feedbackWindowVM)
    {
        Owner = Application.Current.MainWindow;
        DataContext = feedbackWindowVM;
        InitializeComponent();
        WindowAppearance.Attach(this);

        // Closing is driven by the view model's event, so no close logic lives in this
        // code-behind.
        feedbackWindowVM.CloseRequested += Close;
    }
}
