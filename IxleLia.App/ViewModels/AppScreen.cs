/*
 * The screens of the main window; the view model's CurrentScreen names the one shown.
 */
namespace IxleLia.App.ViewModels;

public enum AppScreen
{
    Home,
    Session,
    Reports,
    Settings,
}
