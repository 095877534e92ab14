/*
 * Holds main-window view state as plain fields that the CommunityToolkit.Mvvm source generator
 * turns into public properties with change notification, so bound controls refresh whenever a
 * value is assigned. Each generated property takes the field name with its first letter
 * capitalised, for example ShowDeleteConfirm. Because the class is partial, those generated
 * properties and their On…Changed hooks join it at build time.
 */
using System.ComponentModel;
using System.Net.Http;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace IxleLia.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Assign through the generated ShowDeleteConfirm property, not this field, or no change
    /// notification is raised and the bound view stays stale.
    /// </summary>
    [ObservableProperty]
    private bool showDeleteConfirm;

    [ObservableProperty]
    private bool showCostLogDeleteConfirm;

    [ObservableProperty]
    private bool showGeneratePopup;

    [ObservableProperty]
    private bool showLoadingOverlay;

    [ObservableProperty]
    private bool hasStoredOpenAiKey;

    [ObservableProperty]
    private bool hasStoredClaudeKey;

    [ObservableProperty]
    private bool hasStoredGeminiKey;

    /// <summary>
    /// There is one reveal flag per provider, so revealing one key leaves the other two unchanged.
    /// </summary>
    [ObservableProperty]
    private bool isOpenAiKeyRevealedInSettings;

    [ObservableProperty]
    private bool isClaudeKeyRevealedInSettings;

    [ObservableProperty]
    private bool isGeminiKeyRevealedInSettings;

    [ObservableProperty]
    private bool isApiKeyOverrideVisible;

    /// <summary>True when a key is stored for the currently-selected AI provider.</summary>
    [ObservableProperty]
    private bool hasStoredKeyForSelectedProvider;

    // ── License state ──────────────────────────────────────────

    [ObservableProperty]
    private bool isLicenseGateActive;

    /// <summary>
    /// IsTrial and IsLicensed are separate booleans, so they can both be true or both be false at
    /// the same time.
    /// </summary>
    [ObservableProperty]
    private bool isTrial;

    [ObservableProperty]
    private bool isLicensed;

    [ObservableProperty]
    private bool isLicenseBusy;

    /// <summary>
    /// ShowLicenseError is a separate flag from LicenseError, so the error text and its visibility
    /// change independently.
    /// </summary>
    [ObservableProperty]
    private bool showLicenseError;

    [ObservableProperty]
    private bool showLicenseManager;

    /// <summary>
    /// Whether the user has consented to anonymous usage telemetry.
    /// </summary>
    [ObservableProperty]
    private bool telemetryEnabled;

    /// <summary>
    /// Like every bool field here, this starts false, so the notice begins hidden.
    /// </summary>
    [ObservableProperty]
    private bool showWhatsNew;
}
