/*
 * The one folder the program keeps its own files in: the user's application-data folder plus
 * "IxleLia", the same root the recordings and the Whisper models use.
 */
namespace IxleLia.Infrastructure.Settings;

public static class AppDataPaths
{
    /// <summary>The application-data folder is created when missing; each store creates its own folder when it first writes.</summary>
    public static string GetSettingsDirectory() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "IxleLia");
}
