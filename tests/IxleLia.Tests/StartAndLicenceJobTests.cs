/*
 * Starts the app twice: on a fresh home it expects a running trial with the gate closed, and on a
 * home whose trial.json holds only past timestamps it expects the trial ended and the licence gate
 * shown.
 */
using System.Text.Json;
using Avalonia.Headless.XUnit;
using IxleLia.Domain.Licensing;

namespace IxleLia.Tests;

[Collection(EnvironmentCollection.Name)]
public class StartAndLicenceJobTests
{
    [AvaloniaFact]
    public async Task Start_BeginsTheTrialOnAFreshFolder_AndAnEndedTrialShowsTheGate()
    {
        using (var fresh = await AppHarness.StartAsync())
        {
            Assert.True(fresh.ViewModel.IsTrial);
            Assert.False(fresh.ViewModel.IsLicenseGateActive);
        }

        var home = Directory.CreateTempSubdirectory("ixlelia-").FullName;
        var licenseDir = Path.Combine(home, ".config", "IxleLia", "license");
        Directory.CreateDirectory(licenseDir);
        var now = DateTimeOffset.UtcNow;
        // All three timestamps lie in the past, which the test expects read as an ended trial.
        await File.WriteAllTextAsync(Path.Combine(licenseDir, "trial.json"),
            JsonSerializer.Serialize(new TrialRecord(now.AddDays(-9), now.AddDays(-2), now.AddHours(-1), "device")));

        using var ended = await AppHarness.StartAsync(home: home);
        Assert.False(ended.ViewModel.IsTrial);
        Assert.True(ended.ViewModel.IsLicenseGateActive);
    }
}
