/*
 * Writes a meeting report to disk as a Markdown file and returns the full path written.
 * ExportAsync picks the output folder (the context's directory, else the user's Documents folder)
 * and derives a file name from the transcript path or, failing that, from the current local time
 * and topic. It then writes the text built by BuildMarkdown. BuildMarkdown takes localized
 * headings from GetSectionLabels by report language and emits the sections in a fixed order
 * through AppendParagraph and AppendList, filling any empty section with a "no evidence" line.
 */
using System.Text;
using IxleLia.Application.Contracts;
using IxleLia.Domain.Meetings;
using IxleLia.Domain.Reports;

namespace IxleLia.Infrastructure.Reports;

public sealed class MarkdownReportExporter : IReportExporter
{
    public async Task<string> ExportAsync(
        MeetingContext context,
        MeetingReport report,
        ReportCostInfo? costInfo,
        CancellationToken cancellationToken)
    {
        // A whitespace-only directory counts as unset, the same as null or empty.
        var outputDirectory = string.IsNullOrWhiteSpace(context.OutputDirectory)
            ? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
            : context.OutputDirectory;
        
        // Creates any missing parent folders and does nothing if the folder already exists, so the
        // write below has a place to land.
        Directory.CreateDirectory(outputDirectory);

        string fileName;
        if (!string.IsNullOrWhiteSpace(context.TranscriptFilePath))
        {
            // Build filename from the source transcript path (e.g. 20260512-135440.transcript.txt → 20260512-135440)
            var recordingFileName = Path.GetFileName(context.TranscriptFilePath);
            // Order matters: ".transcript.txt" is tested before ".txt", so "a.transcript.txt"
            // becomes "a" rather than "a.transcript". Only the first match is stripped, and a name
            // with none of these endings keeps its extension, e.g. "call.mp3" gives "call.mp3.md".
            foreach (var extension in new[] { ".transcript.txt", ".wav", ".txt" })
            {
                if (recordingFileName.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
                {
                    recordingFileName = recordingFileName.Substring(0, recordingFileName.Length - extension.Length);
                    break;
                }
            }
            // The same transcript always maps to the same name, so exporting it again replaces the
            // earlier report.
            fileName = recordingFileName + ".md";
        }
        else
        {
            // Fallback: timestamp + topic when there is no transcript path
            var safeTopic = string.IsNullOrWhiteSpace(context.Topic)
                ? "meeting-report"
                : string.Concat(context.Topic.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '-' : ch)).Trim();
            // Invalid file-name characters in the topic were replaced by '-', and surrounding
            // spaces were trimmed. The local-time prefix keeps these fallback names sortable by
            // creation time.
            fileName = $"{DateTimeOffset.Now:yyyyMMdd-HHmmss}-{safeTopic}.md";
        }

        var outputPath = Path.Combine(outputDirectory, fileName);
        
        // The whole Markdown text is built before writing starts, so the token can only cancel the
        // write itself. Any existing file at this path is overwritten.
        await File.WriteAllTextAsync(outputPath, BuildMarkdown(context, report, costInfo), cancellationToken);
        
        return outputPath;
    }

    private static string BuildMarkdown(MeetingContext context, MeetingReport report, ReportCostInfo? costInfo)
    {
        // The match is exact and case-sensitive, so codes such as "TR" or "tr-TR" fall through to
        // the English labels.
        var labels = GetSectionLabels(report.ReportLanguage);
        var sb = new StringBuilder();
        sb.AppendLine($"# {context.Topic}");
        sb.AppendLine();
        sb.AppendLine($"- {labels.MeetingType}: {context.MeetingMode}");
        // This time is read separately from the one in the file name, so the two can differ.
        sb.AppendLine($"- {labels.Generated}: {DateTimeOffset.Now:yyyy-MM-dd HH:mm}");
        
        if (costInfo is not null)
        {
            sb.AppendLine($"- {labels.Provider}: {costInfo.ProviderName} ({costInfo.ModelName})");
            // Unlike the other header lines, the "Tokens" label is not localized. N0 adds group
            // separators in the current culture, e.g. 12345 becomes "12,345" under en-US.
            sb.AppendLine($"- Tokens: ~{costInfo.EstimatedInputTokens:N0} input + ~{costInfo.EstimatedOutputTokens:N0} output");
            // The dollar sign is literal text before the number, and F4 rounds to four decimals,
            // e.g. 0.01236 becomes "$0.0124".
            sb.AppendLine($"- {labels.EstimatedCost}: ${costInfo.EstimatedCostUsd:F4}");
        }
        
        sb.AppendLine();
        
        AppendParagraph(sb, labels.Summary, report.Summary, labels.NoEvidence);
        AppendList(sb, labels.KeyTopics, report.MainTopics, labels.NoEvidence);
        AppendList(sb, labels.Decisions, report.Decisions, labels.NoEvidence);
        
        sb.AppendLine($"## {labels.ActionItems}");
        sb.AppendLine();
        // Action items are rendered here rather than through AppendList because each one also
        // carries an owner and a due date.
        if (report.ActionItems.Count == 0)
        {
            sb.AppendLine($"- {labels.NoActionItems}");
        }
        else
        {
            foreach (var item in report.ActionItems)
            {
                var owner = string.IsNullOrWhiteSpace(item.Owner) ? labels.Unassigned : item.Owner;
                var due = string.IsNullOrWhiteSpace(item.DueDate) ? labels.NotSpecified : item.DueDate;
                // Blank owners and due dates were replaced above, so each bullet always has all
                // three pipe-separated parts.
                sb.AppendLine($"- {item.Task} | {labels.Owner}: {owner} | {labels.Due}: {due}");
            }
        }
        
        sb.AppendLine();
        
        AppendList(sb, labels.Risks, report.RisksAndOpenQuestions, labels.NoEvidence);
        AppendList(sb, labels.FollowUp, report.FollowUpTopics, labels.NoEvidence);
        AppendList(sb, labels.ConfidenceNotes, report.ConfidenceNotes, labels.NoEvidence);
        
        // Every section ends with a blank line, so trimming drops the final one, and exactly one
        // newline is added back.
        return sb.ToString().Trim() + Environment.NewLine;
    }

    private static void AppendParagraph(StringBuilder builder, string title, string content, string noEvidence)
    {
        builder.AppendLine($"## {title}");
        builder.AppendLine();
        // A whitespace-only summary is treated as missing and replaced by the no-evidence text.
        builder.AppendLine(string.IsNullOrWhiteSpace(content) ? noEvidence : content.Trim());
        builder.AppendLine();
    }
    
    private static void AppendList(StringBuilder builder, string title, IReadOnlyList<string> items, string noEvidence)
    {
        builder.AppendLine($"## {title}");
        builder.AppendLine();
        // Only an empty list gets the placeholder. A blank string inside the list still produces a
        // bare "- " bullet.
        if (items.Count == 0)
        {
            builder.AppendLine($"- {noEvidence}");
        }
        else
        {
            foreach (var item in items)
            {
                // Items are written unchanged, so any Markdown syntax inside them is rendered by
                // the viewer.
                builder.AppendLine($"- {item}");
            }
        }
        builder.AppendLine();
    }

    private static SectionLabels GetSectionLabels(string language)
    {
        // Arguments are positional, so each language's strings must follow the parameter order of
        // SectionLabels.
        return language switch
        {
            "tr" => new SectionLabels(
                "Toplantı türü", "Oluşturulma", "Sağlayıcı", "Tahmini maliyet",
                "Özet", "Ana Konular", "Kararlar", "Aksiyon Maddeleri", "Riskler / Açık Sorular", "Takip Konuları", "Güven Notları",
                "Atanmamış", "Belirtilmedi", "Sorumlu", "Tarih",
                "Aksiyon maddesi belirlenmedi.", "Yeterli kanıt bulunamadı."),
            "de" => new SectionLabels(
                "Besprechungstyp", "Erstellt", "Anbieter", "Geschätzte Kosten",
                "Zusammenfassung", "Hauptthemen", "Entscheidungen", "Aktionspunkte", "Risiken / Offene Fragen", "Folgethemen", "Vertrauenshinweise",
                "Nicht zugewiesen", "Nicht angegeben", "Verantwortlich", "Fällig",
                "Keine Aktionspunkte identifiziert.", "Keine ausreichenden Belege gefunden."),
            "fr" => new SectionLabels(
                "Type de réunion", "Généré", "Fournisseur", "Coût estimé",
                "Résumé", "Sujets principaux", "Décisions", "Actions à mener", "Risques / Questions ouvertes", "Sujets de suivi", "Notes de confiance",
                "Non attribué", "Non spécifié", "Responsable", "Échéance",
                "Aucune action identifiée.", "Aucune preuve suffisante trouvée."),
            "es" => new SectionLabels(
                "Tipo de reunión", "Generado", "Proveedor", "Costo estimado",
                "Resumen", "Temas principales", "Decisiones", "Elementos de acción", "Riesgos / Preguntas abiertas", "Temas de seguimiento", "Notas de confianza",
                "Sin asignar", "No especificado", "Responsable", "Fecha límite",
                "No se identificaron elementos de acción.", "No se encontró evidencia suficiente."),
            _ => new SectionLabels(
                "Meeting type", "Generated", "Provider", "Estimated cost",
                "Summary", "Key Topics", "Decisions", "Action Items", "Risks / Open Questions", "Follow-up Topics", "Confidence Notes",
                "Unassigned", "Not specified", "Owner", "Due",
                "No action items identified.", "No sufficient evidence found."),
        };
    }

    /// <summary>
    /// Holds one language's text for every heading, inline label and placeholder. Adding a field
    /// means adding a matching argument in every branch of GetSectionLabels.
    /// </summary>
    private sealed record SectionLabels(
        string MeetingType, string Generated, string Provider, string EstimatedCost,
        string Summary, string KeyTopics, string Decisions, string ActionItems, string Risks, string FollowUp, string ConfidenceNotes,
        string Unassigned, string NotSpecified, string Owner, string Due,
        string NoActionItems, string NoEvidence);
}
