/*
 * Tests MeetingSummaryPipeline with fakes: a provider that records each structured request and
 * returns a canned reply, a factory that counts creations, and an exporter that keeps the cost
 * info it is handed. The cases cover what a single-pass prompt carries and how a messy reply is
 * parsed, and how a long OpenAI transcript is split into chunks and then merged. They also check
 * that a run with no readable transcript fails before any provider is created, and that a reply
 * that is not JSON stops before export. Context fixes the template, language and notes, so tests
 * vary only the provider, the transcript and the model.
 */
using IxleLia.Application.Contracts;
using IxleLia.Application.Pipelines;
using IxleLia.Domain.Meetings;
using IxleLia.Domain.Reports;

namespace IxleLia.Tests;

public class PipelineTests
{
    /// <summary>
    /// The reply is a function of the request, so a test can answer chunk calls and the final call
    /// differently.
    /// </summary>
    private sealed class FakeProvider(AiProviderKind kind, Func<StructuredGenerationRequest, string> reply) : IAiReportProvider
    {
        public List<StructuredGenerationRequest> Requests { get; } = new();
        public AiProviderKind ProviderKind => kind;
        /// <summary>
        /// Because the default is fixed, the model name in the cost info shows whether an override
        /// was used.
        /// </summary>
        public string DefaultModel => "default-model";

        public Task<string> GenerateStructuredJsonAsync(StructuredGenerationRequest request, CancellationToken cancellationToken = default)
        {
            Requests.Add(request);
            return Task.FromResult(reply(request));
        }
    }

    private sealed class FakeFactory(FakeProvider provider) : IAiProviderFactory
    {
        public int Created { get; private set; }
        /// <summary>
        /// Always returns the same provider and counts the calls, so a test can prove that none was
        /// created.
        /// </summary>
        public IAiReportProvider Create(AiProviderKind kind) { Created++; return provider; }
    }

    private sealed class FakeExporter : IReportExporter
    {
        public ReportCostInfo? Cost { get; private set; }
        /// <summary>
        /// Returns a path under the output directory and keeps costInfo, so a test can check that
        /// the result carries the very same object.
        /// </summary>
        public Task<string> ExportAsync(MeetingContext context, MeetingReport report, ReportCostInfo? costInfo, CancellationToken cancellationToken = default)
        {
            Cost = costInfo;
            return Task.FromResult(Path.Combine(context.OutputDirectory, "report.md"));
        }
    }

    /// <summary>
    /// OutputLanguage has spaces and capitals, and ModelOverride defaults to empty; the tests below
    /// show how both are normalized.
    /// </summary>
    private static MeetingContext Context(AiProviderKind provider, string transcript, string model = "") => new(
        MeetingMode.OnlineMeeting, "Budget review", "Focus on costs", "/tmp/out", provider,
        TranscriptFilePath: string.Empty, TranscriptText: transcript, TemplateSystemPromptOverride: "Name every owner.",
        OutputLanguage: " TR ", ModelOverride: model, UserNotes: "Ask Dana about Q3");

    [Fact]
    public async Task SinglePass_SendsTranscriptWithTemplateLanguageAndNotes_AndParsesLeniently()
    {
        // The reply is wrapped in a markdown code fence and has wrong types: a numeric summary,
        // topics with a duplicate that differs only in case, a blank and a number, and decisions
        // given as a string.
        var provider = new FakeProvider(AiProviderKind.Google, _ =>
            "```json\n{\"summary\": 5, \"mainTopics\": [\"Budget\", \"budget\", \" \", 7, \"Hiring\"], " +
            "\"actionItems\": [{\"task\": \"Send numbers\", \"owner\": \"Dana\"}], \"decisions\": \"none\"}\n```");
        var exporter = new FakeExporter();
        var stages = new List<PipelineProgressUpdate>();
        var pipeline = new MeetingSummaryPipeline(new FakeFactory(provider), exporter);

        // The transcript has a double space and CRLF runs of blank lines; the prompt check below
        // shows line endings turned into \n, the runs collapsed to one blank line, and the double
        // space kept.
        var result = await pipeline.RunAsync(
            new MeetingProcessingRequest(Context(AiProviderKind.Google, "Dana: we  cut travel.\r\n\r\n\r\nLee: agreed."), "key-1"),
            new SynchronousProgress(stages), CancellationToken.None);

        var request = Assert.Single(provider.Requests);
        Assert.Equal("meeting_report", request.SchemaName);
        Assert.Equal(0.2, request.Temperature);
        Assert.Equal("key-1", request.ApiKey);
        Assert.Contains("TEMPLATE-SPECIFIC GUIDANCE:\nName every owner.", request.SystemInstruction);
        // " TR " is trimmed and lower-cased, so it becomes the "tr" code and the Turkish language
        // name.
        Assert.Contains("Turkish (Türkçe)", request.SystemInstruction);
        Assert.Contains("Set \"reportLanguage\" to \"tr\".", request.SystemInstruction);
        Assert.Contains("Meeting type: OnlineMeeting", request.UserPrompt);
        Assert.Contains("User guidance: Focus on costs", request.UserPrompt);
        Assert.Contains("Ask Dana about Q3", request.UserPrompt);
        Assert.Contains("Dana: we  cut travel.\n\nLee: agreed.", request.UserPrompt);

        // Lenient parsing: a non-string summary becomes empty, topics lose blanks, non-strings and
        // the case-insensitive duplicate (the first spelling is kept), and a non-array decisions
        // field becomes empty.
        Assert.Equal(string.Empty, result.Report.Summary);
        Assert.Equal(new[] { "Budget", "Hiring" }, result.Report.MainTopics);
        Assert.Empty(result.Report.Decisions);
        // The reply has no reportLanguage, so it defaults to "en" even though Turkish was
        // requested.
        Assert.Equal("en", result.Report.ReportLanguage);
        var item = Assert.Single(result.Report.ActionItems);
        Assert.Equal(("Send numbers", "Dana", ""), (item.Task, item.Owner, item.DueDate));

        Assert.Equal(1, result.ChunkCount);
        Assert.Equal("/tmp/out/report.md", result.OutputFilePath);
        Assert.Same(exporter.Cost, result.CostInfo);
        // With an empty override the cost info names the provider's default model.
        Assert.Equal("default-model", result.CostInfo.ModelName);
        Assert.Equal("Google", result.CostInfo.ProviderName);
        // The input estimate comes from the total character count of system instruction, user
        // prompt and schema, converted by ProviderPricing.EstimateTokens.
        var input = request.SystemInstruction.Length + request.UserPrompt.Length + request.JsonSchema.Length;
        Assert.Equal(ProviderPricing.EstimateTokens(input), result.CostInfo.EstimatedInputTokens);
        Assert.Equal(ProviderPricing.EstimateCost(AiProviderKind.Google, result.CostInfo.EstimatedInputTokens, result.CostInfo.EstimatedOutputTokens), result.CostInfo.EstimatedCostUsd);
        Assert.True(result.CostInfo.EstimatedCostUsd > 0);
        // The last progress update carries the exported path and is marked completed.
        Assert.Equal("/tmp/out/report.md", stages[^1].Status);
        Assert.True(stages[^1].IsCompleted);
    }

    [Fact]
    public async Task LongOpenAiTranscript_IsAnalyzedPerChunkThenSynthesized()
    {
        // The 32-character sentence repeated 9,000 times with spaces gives 296,999 characters per
        // paragraph, and the second paragraph is slightly shorter; this length splits into two
        // chunks.
        var paragraph = string.Join(' ', Enumerable.Repeat("Dana reviewed the travel budget.", 9_000));
        var transcript = paragraph + "\n\n" + paragraph.Replace("Dana", "Lee");
        // Chunk calls get action items as plain strings; the final call gets a minimal object with
        // only a language and a summary.
        var provider = new FakeProvider(AiProviderKind.OpenAI, r => r.SchemaName == "chunk_analysis"
            ? "{\"summary\": \"part\", \"mainTopics\": [\"Travel budget\"], \"actionItems\": [\"Lee books rooms\"]}"
            : "{\"reportLanguage\": \"tr\", \"summary\": \"Merged\"}");
        var pipeline = new MeetingSummaryPipeline(new FakeFactory(provider), new FakeExporter());

        var result = await pipeline.RunAsync(
            new MeetingProcessingRequest(Context(AiProviderKind.OpenAI, transcript, model: " gpt-custom "), "k"), null, CancellationToken.None);

        // Paragraphs survive normalization, so the split falls between them and the second chunk
        // opens with the tail of the first as overlap.
        Assert.Equal(2, result.ChunkCount);
        // One call per chunk, then exactly one synthesis call, which is last.
        Assert.Equal(result.ChunkCount + 1, provider.Requests.Count);
        var chunkCalls = provider.Requests.SkipLast(1).ToList();
        // The chunk calls receive the model override untrimmed at temperature 0.15, while the cost
        // info further down names it trimmed.
        Assert.All(chunkCalls, r => Assert.Equal((0.15, "chunk_analysis", " gpt-custom "), (r.Temperature, r.SchemaName, r.Model)));
        Assert.Contains($"Chunk: 1 / {result.ChunkCount}", chunkCalls[0].UserPrompt);
        Assert.Contains("Chunk: 2 / 2\n", chunkCalls[1].UserPrompt);
        // The second chunk begins with the tail of the first paragraph, then a blank line, then
        // the second paragraph: this is the overlap.
        Assert.Contains("Dana reviewed the travel budget.\n\nLee reviewed", chunkCalls[1].UserPrompt);

        var final = provider.Requests[^1];
        Assert.Equal(0.35, final.Temperature);
        Assert.Contains($"from the {result.ChunkCount} chunk analyses", final.UserPrompt);
        Assert.Contains("Lee books rooms", final.UserPrompt);
        // That text occurs only inside the transcript, so the synthesis prompt is built from the
        // chunk analyses, not the raw transcript.
        Assert.DoesNotContain("travel budget. Dana reviewed", final.UserPrompt);
        // Here the reply supplies reportLanguage, and its "tr" is kept.
        Assert.Equal(("tr", "Merged"), (result.Report.ReportLanguage, result.Report.Summary));
        Assert.Equal("gpt-custom", result.CostInfo.ModelName);
    }

    [Fact]
    public async Task MissingTranscript_FailsBeforeAnyProviderIsCreated()
    {
        var factory = new FakeFactory(new FakeProvider(AiProviderKind.Anthropic, _ => "{}"));
        var pipeline = new MeetingSummaryPipeline(factory, new FakeExporter());
        // The transcript text is a single space and the file does not exist, so there is nothing
        // to read; the exception comes before factory.Create, leaving Created at 0.
        var context = Context(AiProviderKind.Anthropic, " ") with { TranscriptFilePath = "/no/such/file.txt" };

        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            pipeline.RunAsync(new MeetingProcessingRequest(context, "k"), null, CancellationToken.None));
        Assert.Equal(0, factory.Created);
    }

    [Fact]
    public async Task MalformedReply_EndsTheRunWithoutExport()
    {
        var exporter = new FakeExporter();
        var pipeline = new MeetingSummaryPipeline(new FakeFactory(new FakeProvider(AiProviderKind.Anthropic, _ => "not json")), exporter);

        // ThrowsAnyAsync also accepts subclasses of JsonException; Cost staying null shows
        // ExportAsync never ran.
        await Assert.ThrowsAnyAsync<System.Text.Json.JsonException>(() => pipeline.RunAsync(
            new MeetingProcessingRequest(Context(AiProviderKind.Anthropic, "Hello"), "k"), null, CancellationToken.None));
        Assert.Null(exporter.Cost);
    }

    /// <summary>
    /// Reports are added to the list on the calling thread, unlike Progress&lt;T&gt;, which posts
    /// them through the captured context; so every stage is present once RunAsync returns.
    /// </summary>
    private sealed class SynchronousProgress(List<PipelineProgressUpdate> sink) : IProgress<PipelineProgressUpdate>
    {
        public void Report(PipelineProgressUpdate value) => sink.Add(value);
    }
}
