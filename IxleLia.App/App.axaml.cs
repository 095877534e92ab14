/*
 * Starts the desktop app by loading its markup, then building the services, passing them all to
 * one main view model and showing the main window bound to it. Errors on the UI thread are marked
 * handled so they do not end the process. Shutdown requests, exit and window closing each call
 * ShutdownChildren, so it can run more than once.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data.Core.Plugins;
using Avalonia.Markup.Xaml;
using IxleLia.App.Services;
using IxleLia.App.ViewModels;
using IxleLia.App.Views;

namespace IxleLia.App;

public class App : Avalonia.Application
{
    public override void Initialize()
    {
        Name = "IxleLia";
        // Loads App.axaml, which sets the dark theme, palette brushes, fonts and Fluent styles.
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Every dispatcher exception is swallowed here without logging, so the app keeps running
        // after any UI-thread error.
        global::Avalonia.Threading.Dispatcher.UIThread.UnhandledException += (_, e) => { e.Handled = true; };

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Runs before the main window is created, so none of its bindings use the removed
            // validator.
            DisableAvaloniaDataAnnotationValidation();
            var services = DesktopAppComposition.Create();

            var viewModel = new MainWindowViewModel(
                services.SettingsStore,
                services.SecretVault,
                services.LiveCaptureCapabilityService,
                services.MeetingSummaryPipeline,
                services.AudioRecordingService,
                services.TranscriptionService,
                services.ReportLogStore,
                services.UpdateChecker,
                services.LicenseService,
                services.TemplateStore,
                services.ReportFormatExporter,
                services.TranscriptChatService,
                services.TelemetryService,
                services.MeetingDetector,
                services.UpdateInstaller);

            desktop.MainWindow = new MainWindow
            {
                DataContext = viewModel,
            };

            // Not awaited, so the window appears while initialization continues.
            viewModel.InitializeAsync();
            desktop.ShutdownRequested += (_, _) => viewModel.ShutdownChildren();
            desktop.Exit += (_, _) => viewModel.ShutdownChildren();
            desktop.MainWindow.Closing += (_, _) => viewModel.ShutdownChildren();
        }

        base.OnFrameworkInitializationCompleted();
    }

    private void DisableAvaloniaDataAnnotationValidation()
    {
        // Avoid duplicate validations from both Avalonia and the CommunityToolkit.
        foreach (var plugin in BindingPlugins.DataValidators.OfType<DataAnnotationsValidationPlugin>().ToArray())
        {
            // The loop walks a ToArray copy, so removing items does not change the collection
            // being enumerated.
            BindingPlugins.DataValidators.Remove(plugin);
        }
    }
}
