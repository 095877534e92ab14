/*
 * Settings, secrets, the report log and the export formats, each through the class the composition
 * creates, with the user's application-data folder (XDG_CONFIG_HOME) pointed at a temporary folder.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using IxleLia.Application.Contracts;
using IxleLia.Domain.Meetings;
using IxleLia.Domain.Reports;
using IxleLia.Infrastructure.Reports;
using IxleLia.Infrastructure.Settings;
using Xunit;

namespace IxleLia.Tests;

/// <summary>
/// This class joins the non-parallel collection because its constructor changes XDG_CONFIG_HOME for
/// the whole process, and a test running at the same time would see the temporary folder.
/// </summary>
[Collection(EnvironmentCollection.Name)]
public sealed class InfrastructureServicesTests : IDisposable
{
    /// <summary>
    /// xunit creates a new instance for each test, so each test gets its own empty temporary
    /// folder, which Dispose deletes recursively.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("ixlelia-infra-").FullName;
    /// <summary>
    /// This is read before the constructor overwrites the variable, so Dispose can put back the
    /// earlier value, including null when the variable was unset.
    /// </summary>
    private readonly string? _previousConfigHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    public InfrastructureServicesTests()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _root);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _previousConfigHome);
        Directory.Delete(_root, true);
    }

    [Fact]
    public async Task SettingsAreNullUntilSavedThenRestoredByANewStore()
    {
        // A new store is used for every call, so the assertions show that state lives on disk
        // rather than in an instance, and nothing is saved yet in the fresh folder.
        Assert.Null(await new JsonSettingsStore().LoadAsync());

        var settings = new AppSettings(MeetingMode.PhysicalMeeting, AiProviderKind.Google, "/out", "Weekly", "notes",
            "a.txt", "de", "tr", "en,de", "Google=gemini-3.1-pro", "High", false, true);
        await new JsonSettingsStore().SaveAsync(settings);

        // Assert.Equal relies on the type's Equals, so the reload has to reproduce every
        // constructor argument.
        Assert.Equal(settings, await new JsonSettingsStore().LoadAsync());
        // This confirms that the settings directory is resolved under the redirected
        // XDG_CONFIG_HOME and not the real user folder.
        Assert.StartsWith(_root, AppDataPaths.GetSettingsDirectory());
    }

    [Fact]
    public async Task SecretIsStoredReadAndRemovedByAnEmptyValue()
    {
        await new PlatformSecretVault().StoreSecretAsync("provider-OpenAI", "sk-one");
        await new PlatformSecretVault().StoreSecretAsync("provider-Google", "g-two");
        Assert.Equal("sk-one", await new PlatformSecretVault().GetSecretAsync("provider-OpenAI"));

        // Storing an empty string removes the secret, so the OpenAI key then reads as null while
        // the Google key under another name stays.
        await new PlatformSecretVault().StoreSecretAsync("provider-OpenAI", "");

        var vault = new PlatformSecretVault();
        Assert.Null(await vault.GetSecretAsync("provider-OpenAI"));
        Assert.Equal("g-two", await vault.GetSecretAsync("provider-Google"));
    }

    [Fact]
    public async Task LogEntryIsAppendedRenamedByReportBaseNameAndDeletedById()
    {
        var store = new JsonReportLogStore();
        await store.AppendAsync(Entry("20260512-135440", "Old"));
        await store.AppendAsync(Entry("20260513-090000", "Other"));

        // The rename is matched by report base name, which Entry also uses as the entry's Id.
        await store.RenameTopicAsync("20260512-135440", "New title");
        var renamed = await new JsonReportLogStore().LoadAllAsync();
        // The expected array also fixes the order: entries come back in the order they were
        // appended.
        Assert.Equal(new[] { "New title", "Other" }, renamed.Select(e => e.Topic));

        await store.DeleteAsync("20260512-135440");
        Assert.Equal("20260513-090000", Assert.Single(await new JsonReportLogStore().LoadAllAsync()).Id);
        Assert.True(File.Exists(Path.Combine(_root, "IxleLia", "reports", "log.json")));
    }

    [Fact]
    public async Task EachFormatIsWrittenBesideTheSourceAndHoldsTheSummary()
    {
        const string summary = "The team agreed to ship (v2) on Friday.";
        var source = Path.Combine(_root, "20260512-135440.md");
        var report = MeetingReport.Empty with
        {
            Summary = summary,
            // Enough lines for a second PDF page.
            MainTopics = Enumerable.Range(1, 40).Select(i => $"Topic {i}").ToArray(),
            ActionItems = new[] { new MeetingActionItem("Send notes", "Ana", null) },
        };
        // _root is passed as the output folder, so exports stay inside the temporary tree.
        var context = new MeetingContext(MeetingMode.OnlineMeeting, "Weekly sync", "", _root, AiProviderKind.OpenAI, "", "");
        var cost = new ReportCostInfo(1200, 300, 0.0012, "OpenAI", "gpt-5.4-mini");
        var exporter = new ReportFormatExporter();

        // The helper checks that each file sits beside the source with only the extension swapped,
        // for example 20260512-135440.md becomes 20260512-135440.html.
        async Task<byte[]> Export(ReportExportFormat format, string extension)
        {
            var path = await exporter.ExportAsync(context, report, cost, format, source);
            Assert.Equal(Path.ChangeExtension(source, extension), path);
            return await File.ReadAllBytesAsync(path);
        }

        var html = Encoding.UTF8.GetString(await Export(ReportExportFormat.Html, ".html"));
        Assert.Contains("<h1>Weekly sync</h1>", html);
        Assert.Contains($"<p>{summary}</p>", html);

        var json = JsonNode.Parse(await Export(ReportExportFormat.Json, ".json"))!;
        Assert.Equal(summary, (string?)json["report"]!["summary"]);
        Assert.Equal("gpt-5.4-mini", (string?)json["cost"]!["modelName"]);

        // A .docx file is a zip package, so its part names and the word/document.xml text runs can
        // be checked directly.
        using (var docx = new ZipArchive(new MemoryStream(await Export(ReportExportFormat.Docx, ".docx"))))
        {
            Assert.NotNull(docx.GetEntry("[Content_Types].xml"));
            Assert.NotNull(docx.GetEntry("_rels/.rels"));
            var document = XDocument.Load(docx.GetEntry("word/document.xml")!.Open());
            Assert.Contains(summary, document.Descendants().Where(e => e.Name.LocalName == "t").Select(e => e.Value));
        }

        var pdfBytes = await Export(ReportExportFormat.Pdf, ".pdf");
        // Latin1 maps each byte to exactly one char, so string indices equal byte offsets, which
        // the xref check below depends on.
        var pdf = Encoding.Latin1.GetString(pdfBytes);
        Assert.StartsWith("%PDF-1.4", pdf);
        Assert.EndsWith("%%EOF\n", pdf);
        // Parentheses inside a PDF literal string must be escaped with backslashes, so "(v2)"
        // appears as "\(v2\)".
        Assert.Contains("(The team agreed to ship \\(v2\\) on Friday.) Tj", pdf);
        // The 40 topic lines push the content onto a second page, so the page tree should count 2
        // pages.
        Assert.Contains("/Count 2", pdf);
        // The cross-reference table must point at each object, or readers have to repair the file.
        var xref = int.Parse(Regex.Match(pdf, @"startxref\n(\d+)").Groups[1].Value);
        Assert.StartsWith("xref", pdf[xref..]);
        // Only in-use entries ending in "n" match, which skips the free entry for object 0, so
        // offsets[i] belongs to object i + 1.
        var offsets = Regex.Matches(pdf[xref..], @"(\d{10}) 00000 n").Select(m => int.Parse(m.Groups[1].Value)).ToList();
        for (var i = 0; i < offsets.Count; i++)
        {
            Assert.StartsWith($"{i + 1} 0 obj", pdf[offsets[i]..]);
        }
    }

    /// <summary>
    /// The base name serves as both the entry's Id and its markdown file name.
    /// </summary>
    private static ReportLogEntry Entry(string baseName, string topic) =>
        new(baseName, DateTimeOffset.UtcNow, topic, "OnlineMeeting", "OpenAI", "gpt-5.4-mini",
            $"/reports/{baseName}.md", "", "", 1, 100, 25, 10, 0.001, "completed");
}
