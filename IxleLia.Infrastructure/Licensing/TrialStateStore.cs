/*
 * Keeps the local trial record as one JSON file in the given folder. A missing or unreadable file
 * reads as no trial; deleting drops the file.
 */
using System.Text.Json;
using IxleLia.Domain.Licensing;

namespace IxleLia.Infrastructure.Licensing;

public sealed class TrialStateStore
{
    /// <summary>
    /// The same options are used for reading and writing. Property names match case-sensitively, as
    /// written by SaveAsync.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new() { WriteIndented = true };

    private readonly string _filePath;

    public TrialStateStore(string directory)
    {
        // The record always lives in a file named trial.json directly inside the given folder.
        _filePath = Path.Combine(directory, "trial.json");
    }

    public async Task<TrialRecord?> LoadAsync(CancellationToken cancellationToken = default)
    {
        if (!File.Exists(_filePath)) return null;
        try
        {
            await using var stream = File.OpenRead(_filePath);
            // Only JsonException is turned into "no trial"; I/O and access errors still propagate.
            // A file holding just null also reads as no trial.
            return await JsonSerializer.DeserializeAsync<TrialRecord>(stream, SerializerOptions, cancellationToken);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public async Task SaveAsync(TrialRecord record, CancellationToken cancellationToken = default)
    {
        // Creating the folder first lets the first save work before the folder exists.
        Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
        // File.Create truncates an existing file, so a shorter record leaves no old bytes behind.
        await using var stream = File.Create(_filePath);
        await JsonSerializer.SerializeAsync(stream, record, SerializerOptions, cancellationToken);
    }

    public Task DeleteAsync(CancellationToken cancellationToken = default)
    {
        // Deleting when no file exists does nothing.
        if (File.Exists(_filePath)) File.Delete(_filePath);
        return Task.CompletedTask;
    }
}
