/*
 * The main window's code-behind. It loads the markup and does the one thing bindings cannot: the
 * import button opens the system file picker and hands the chosen file's local path to the view
 * model's ImportFileAndReportCommand. Cancelling the picker, or a file with no local path, does
 * nothing.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using IxleLia.App.Localization;
using IxleLia.App.ViewModels;

namespace IxleLia.App.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }

    private async void OnImportClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel viewModel)
        {
            return;
        }

        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = LocalizationManager.Instance["ImportFile"],
            AllowMultiple = false,
            FileTypeFilter =
            [
                new FilePickerFileType(LocalizationManager.Instance["ImportFileTypes"])
                {
                    Patterns = ["*.txt", "*.md", "*.wav", "*.mp3", "*.m4a", "*.ogg", "*.flac"],
                },
                FilePickerFileTypes.All,
            ],
        });

        var path = files.Count > 0 ? files[0].TryGetLocalPath() : null;
        if (!string.IsNullOrEmpty(path))
        {
            await viewModel.ImportFileAndReportCommand.ExecuteAsync(path);
        }
    }
}
