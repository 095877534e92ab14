/*
 * Every call reads the custom file again, and the file path is the only state kept between calls.
 * Listing puts custom templates after the built-in ones, while saving and deleting load the whole
 * file, change the list in memory and then rewrite the file.
 */
using System.Text.Json;
using IxleLia.Application.Contracts;
using IxleLia.Domain.Templates;

namespace IxleLia.Infrastructure.Templates;

public sealed class JsonTemplateStore : ITemplateStore
{
    /// <summary>
    /// Reading and writing share these options, so the camelCase names written to the file are the
    /// same ones read back.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true
    };

    private readonly string _filePath;

    public JsonTemplateStore(string templatesDirectory)
    {
        // If the folder already exists, this does nothing. Creating it here lets File.Create in
        // PersistAsync succeed.
        Directory.CreateDirectory(templatesDirectory);
        _filePath = Path.Combine(templatesDirectory, "custom-templates.json");
    }

    public async Task<IReadOnlyList<ReportTemplate>> LoadAllAsync(CancellationToken cancellationToken)
    {
        var custom = await LoadCustomAsync(cancellationToken);
        // Built-in templates always come first. A custom template whose id matches a built-in one
        // is not filtered out.
        var all = new List<ReportTemplate>(BuiltInTemplates.All);
        all.AddRange(custom);
        return all;
    }

    public async Task SaveAsync(ReportTemplate template, CancellationToken cancellationToken)
    {
        if (template.IsBuiltIn)
        {
            throw new InvalidOperationException("Built-in templates cannot be modified.");
        }

        var custom = (await LoadCustomAsync(cancellationToken, forUpdate: true)).ToList();
        // A match is replaced at its old position and takes the new id's casing, so saving
        // "Weekly" over "weekly" stores "Weekly".
        var index = custom.FindIndex(t => string.Equals(t.Id, template.Id, StringComparison.OrdinalIgnoreCase));
        if (index >= 0)
        {
            custom[index] = template with { IsBuiltIn = false };
        }
        else
        {
            custom.Add(template with { IsBuiltIn = false });
        }

        await PersistAsync(custom, cancellationToken);
    }

    public async Task DeleteAsync(string templateId, CancellationToken cancellationToken)
    {
        var custom = (await LoadCustomAsync(cancellationToken, forUpdate: true)).ToList();
        // Every match is removed. An unknown id still rewrites the file with the same contents.
        custom.RemoveAll(t => string.Equals(t.Id, templateId, StringComparison.OrdinalIgnoreCase));
        await PersistAsync(custom, cancellationToken);
    }

    private async Task<IReadOnlyList<ReportTemplate>> LoadCustomAsync(CancellationToken cancellationToken, bool forUpdate = false)
    {
        if (!File.Exists(_filePath))
        {
            return Array.Empty<ReportTemplate>();
        }

        try
        {
            await using var stream = File.OpenRead(_filePath);
            var data = await JsonSerializer.DeserializeAsync<List<ReportTemplate>>(stream, SerializerOptions, cancellationToken);
            // If the file holds JSON null, the result is empty. The flag is reset so the file can
            // never mark a template as built-in.
            return (data?.Select(t => t with { IsBuiltIn = false }).ToArray()) ?? Array.Empty<ReportTemplate>();
        }
        catch when (!forUpdate)
        {
            // For listing, any failure, including a cancelled read, gives an empty list. Save and
            // delete get the error instead, so they never rewrite a file they could not read.
            return Array.Empty<ReportTemplate>();
        }
    }

    private async Task PersistAsync(List<ReportTemplate> templates, CancellationToken cancellationToken)
    {
        // The whole list is written to a temporary file that then replaces the old one, so a
        // failed or cancelled write leaves the previous file whole.
        var temporaryPath = _filePath + ".tmp";
        await using (var stream = File.Create(temporaryPath))
        {
            await JsonSerializer.SerializeAsync(stream, templates, SerializerOptions, cancellationToken);
        }

        File.Move(temporaryPath, _filePath, overwrite: true);
    }
}
