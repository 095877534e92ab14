/*
 * Keeps named secrets (provider API keys, the licence record, the trial marker) as one JSON object
 * in the settings folder, readable by the user alone where the platform has Unix file modes. Every
 * call reads the file again; storing an empty value removes the name. One lock serializes the calls
 * of the single shared instance, so licensing and the settings screen cannot lose each other's
 * writes.
 */
using System.Text.Json;
using IxleLia.Application.Contracts;

namespace IxleLia.Infrastructure.Settings;

public sealed class PlatformSecretVault : ISecretVault
{
    private readonly string _filePath = Path.Combine(AppDataPaths.GetSettingsDirectory(), "secrets.json");
    private readonly SemaphoreSlim _lock = new(1, 1);

    public async Task<string?> GetSecretAsync(string name, CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken);
        try
        {
            return (await LoadAsync(cancellationToken)).GetValueOrDefault(name);
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task StoreSecretAsync(string name, string value, CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken);
        try
        {
            var secrets = await LoadAsync(cancellationToken);
            if (string.IsNullOrEmpty(value))
            {
                secrets.Remove(name);
            }
            else
            {
                secrets[name] = value;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
            await File.WriteAllTextAsync(_filePath, JsonSerializer.Serialize(secrets), cancellationToken);
            if (!OperatingSystem.IsWindows())
            {
                File.SetUnixFileMode(_filePath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            }
        }
        finally
        {
            _lock.Release();
        }
    }

    private async Task<Dictionary<string, string>> LoadAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(_filePath)) return new();
        try
        {
            return JsonSerializer.Deserialize<Dictionary<string, string>>(
                await File.ReadAllTextAsync(_filePath, cancellationToken)) ?? new();
        }
        catch (JsonException)
        {
            return new();
        }
    }
}
