/*
 * The interface texts in the five languages beside English: switching the language through the
 * view model re-labels its pickers from that language's satellite resources, and every English key
 * has a translation in each language with the same format placeholders.
 */
using System.Collections;
using System.Globalization;
using System.Resources;
using System.Text.RegularExpressions;
using Avalonia.Headless.XUnit;
using IxleLia.App.Localization;

namespace IxleLia.Tests;

[Collection(EnvironmentCollection.Name)]
public class LocalizationTests
{
    /// <summary>
    /// English is the invariant resource set, used as the reference; these are the five satellite
    /// cultures checked against it.
    /// </summary>
    private static readonly string[] OtherLanguages = { "tr", "de", "es", "ar", "ru" };

    /// <summary>
    /// The same embedded string table the app assembly ships, used here to compute each expected
    /// label.
    /// </summary>
    private static readonly ResourceManager Strings =
        new("IxleLia.App.Localization.Strings", typeof(LocalizationManager).Assembly);

    [AvaloniaFact]
    public async Task SwitchingTheLanguage_RelabelsThePickers_InEachOfTheFiveLanguages()
    {
        using var app = await AppHarness.StartAsync();
        var vm = app.ViewModel;
        var englishMode = vm.MeetingModes[0].Label;
        // The second meeting mode is selected before any switch, so each rebuild can be checked
        // for keeping it.
        await vm.SelectMeetingModeCommand.ExecuteAsync(vm.MeetingModes[1]);
        try
        {
            foreach (var code in OtherLanguages)
            {
                vm.SelectedLanguage = vm.Languages.Single(l => l.Code == code);
                var culture = CultureInfo.GetCultureInfo(code);
                // The English label captured before any switch proves that each switch actually
                // relabelled the picker.
                Assert.NotEqual(englishMode, vm.MeetingModes[0].Label);
                Assert.Equal(
                    new[] { "OnlineMeeting", "AccuracyFast", "ReportLanguageAuto", "CustomModelOption" }.Select(k => Strings.GetString(k, culture)),
                    new[] { vm.MeetingModes[0].Label, vm.TranscriptionAccuracies[0].Label, vm.ReportLanguages[0].Label, vm.ModelOptions.Last().Display });
                // The rebuilt pickers keep the choice made before the switch.
                Assert.Same(vm.MeetingModes[1], vm.SelectedMeetingMode);
            }
        }
        finally
        {
            // English is restored in finally, so a failed assertion does not leave the view model
            // in another language.
            vm.SelectedLanguage = vm.Languages.Single(l => l.Code == "en");
        }
    }

    [Fact]
    public void EveryEnglishKey_IsTranslatedInEachLanguage_WithTheSamePlaceholders()
    {
        var english = Entries(CultureInfo.InvariantCulture);
        foreach (var code in OtherLanguages)
        {
            var translated = Entries(CultureInfo.GetCultureInfo(code));
            var missing = english.Keys.Where(k => !translated.ContainsKey(k)).ToList();
            Assert.True(missing.Count == 0, $"{code} lacks {string.Join(", ", missing)}");
            // translated[k] cannot throw here, because the missing-key assertion above has already
            // passed.
            var mismatched = english.Keys.Where(k => Placeholders(english[k]) != Placeholders(translated[k])).ToList();
            Assert.True(mismatched.Count == 0, $"{code} changes the placeholders of {string.Join(", ", mismatched)}");
        }
    }

    private static Dictionary<string, string> Entries(CultureInfo culture) =>
        (Strings.GetResourceSet(culture, true, false) ?? throw new Xunit.Sdk.XunitException($"No resources for '{culture.Name}'."))
            .Cast<DictionaryEntry>().ToDictionary(e => (string)e.Key, e => (string)e.Value!);

    /// <summary>
    /// Format items such as {0} or {1:N0} are sorted and joined, so "{1} of {0}" gives "{0},{1}":
    /// reordering passes, but dropping, adding or changing a format fails.
    /// </summary>
    private static string Placeholders(string text) =>
        string.Join(",", Regex.Matches(text, @"\{\d+[^}]*\}").Select(m => m.Value).Order());
}
