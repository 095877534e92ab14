/*
 * Defines three static read-only RGB triples, with each channel from 0 to 255, for the idle,
 * active and crest wave colours.
 */
namespace IxleLia.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    private static readonly (int Red, int Green, int Blue) WaveIdleColor = (35, 42, 52);
    private static readonly (int Red, int Green, int Blue) WaveActiveColor = (46, 139, 208);
    private static readonly (int Red, int Green, int Blue) WaveCrestColor = (124, 190, 240);
}
