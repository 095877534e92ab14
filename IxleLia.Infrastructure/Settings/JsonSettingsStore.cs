/*
 * Keeps AppSettings as one JSON file in the settings folder. A missing or unreadable file reads as
 * nothing saved; saving replaces the whole file, one save at a time (the view model starts saves
 * without awaiting them, so an overlapping one would find the file open and be lost).
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using IxleLia.Application.Contracts;

namespace IxleLia.Infrastructure.Settings;

public sealed class JsonSettingsStore : ISettingsStore
{
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly string _filePath = Path.Combine(AppDataPaths.GetSettingsDirectory(), "settings.json");
    private readonly SemaphoreSlim _lock = new(1, 1);

    public async Task<AppSettings?> LoadAsync(CancellationToken cancellationToken = default)
    {
        if (!File.Exists(_filePath)) return null;
        try
        {
            await using var stream = File.OpenRead(_filePath);
            return await JsonSerializer.DeserializeAsync<AppSettings>(stream, SerializerOptions, cancellationToken);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public async Task SaveAsync(AppSettings settings, CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
            await using var stream = File.Create(_filePath);
            await JsonSerializer.SerializeAsync(stream, settings, SerializerOptions, cancellationToken);
        }
        finally
        {
            _lock.Release();
        }
    }
}
