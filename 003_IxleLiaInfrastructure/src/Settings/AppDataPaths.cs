/*
 * The one folder the program keeps its own files in: the user's application-data folder plus
 * "IxleLia", the same root the recordings and the Whisper models use.
 */
namespace IxleLia.Infrastructure.Settings;

public static class AppDataPaths
{
    /// <summary>Not created here; each store creates its folder when it first writes.</summary>
    public static string GetSettingsDirectory() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "IxleLia");
}
