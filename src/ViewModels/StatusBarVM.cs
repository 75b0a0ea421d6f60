/*
 * Two text values that bindings show in the status bar.
 */
namespace MiteZo.ViewModels
{
    public partial class StatusBarVM : ObservableObject
    {
        [ObservableProperty] 
        private string previewText = string.Empty;

        [ObservableProperty] 
        private string controlText = string.Empty;

    }
}
