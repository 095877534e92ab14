/*
 * Keeps the cost log, reports/log.json under the settings folder, as one JSON array of
 * ReportLogEntry. A missing or unreadable file reads as an empty log; every change loads the whole
 * array, changes it in memory and writes it back, one call at a time.
 */
using System.Text.Json;
using IxleLia.Application.Contracts;
using IxleLia.Domain.Reports;
using IxleLia.Infrastructure.Settings;

namespace IxleLia.Infrastructure.Reports;

public sealed class JsonReportLogStore : IReportLogStore
{
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
    };

    private readonly string _filePath = Path.Combine(AppDataPaths.GetSettingsDirectory(), "reports", "log.json");
    private readonly SemaphoreSlim _lock = new(1, 1);

    public async Task<IReadOnlyList<ReportLogEntry>> LoadAllAsync(CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken);
        try
        {
            return await LoadAsync(cancellationToken);
        }
        finally
        {
            _lock.Release();
        }
    }

    public Task AppendAsync(ReportLogEntry entry, CancellationToken cancellationToken = default) =>
        UpdateAsync(entries => entries.Add(entry), cancellationToken);

    public Task DeleteAsync(string id, CancellationToken cancellationToken = default) =>
        UpdateAsync(entries => entries.RemoveAll(e => e.Id == id), cancellationToken);

    public Task RenameTopicAsync(string oldBaseName, string newTopic, CancellationToken cancellationToken = default) =>
        UpdateAsync(entries =>
        {
            for (var i = 0; i < entries.Count; i++)
            {
                if (Path.GetFileNameWithoutExtension(entries[i].ReportFilePath) == oldBaseName)
                {
                    entries[i] = entries[i] with { Topic = newTopic };
                }
            }
        }, cancellationToken);

    private async Task UpdateAsync(Action<List<ReportLogEntry>> change, CancellationToken cancellationToken)
    {
        await _lock.WaitAsync(cancellationToken);
        try
        {
            var entries = await LoadAsync(cancellationToken);
            change(entries);
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
            await using var stream = File.Create(_filePath);
            await JsonSerializer.SerializeAsync(stream, entries, SerializerOptions, cancellationToken);
        }
        finally
        {
            _lock.Release();
        }
    }

    private async Task<List<ReportLogEntry>> LoadAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(_filePath)) return new();
        try
        {
            await using var stream = File.OpenRead(_filePath);
            return await JsonSerializer.DeserializeAsync<List<ReportLogEntry>>(stream, SerializerOptions, cancellationToken) ?? new();
        }
        catch (JsonException)
        {
            return new();
        }
    }
}
