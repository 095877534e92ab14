/*
 * Supplies hard-coded model choices for each AI provider to the picker, with a default pick and
 * lookup by identifier; providers without a case get an empty list.
 */
using IxleLia.Domain.Meetings;

namespace IxleLia.App.ViewModels;

public sealed record ModelOption(string Display, string Id, bool IsCustom = false, string Subtitle = "")
{
    /// <summary>
    /// Falls back to the identifier when no subtitle is given.
    /// </summary>
    public string SubtitleOrId => string.IsNullOrEmpty(Subtitle) ? Id : Subtitle;
    /// <summary>
    /// Returning Display means any control that shows an item through ToString shows the friendly
    /// name.
    /// </summary>
    public override string ToString() => Display;
}

/// <summary>Known model identifiers per provider, surfaced in the model picker dropdown.</summary>
public static class ModelCatalog
{
    /// <summary>
    /// Builds a fresh array on every call.
    /// </summary>
    public static IReadOnlyList<ModelOption> For(AiProviderKind provider) =>
        provider switch
        {
            AiProviderKind.OpenAI => new[]
            {
                new ModelOption("GPT-5.4 mini", "gpt-5.4-mini"),
                new ModelOption("GPT-5.5", "gpt-5.5"),
                new ModelOption("GPT-5.4 nano", "gpt-5.4-nano"),
            },
            AiProviderKind.Anthropic => new[]
            {
                new ModelOption("Claude Sonnet 5", "claude-sonnet-5"),
                new ModelOption("Claude Fable 5", "claude-fable-5"),
                new ModelOption("Claude Opus 4.8", "claude-opus-4-8"),
                new ModelOption("Claude Sonnet 4.6", "claude-sonnet-4-6"),
                new ModelOption("Claude Haiku 4.5", "claude-haiku-4-5"),
            },
            AiProviderKind.Google => new[]
            {
                new ModelOption("Gemini 3.5 Flash", "gemini-3.5-flash"),
                new ModelOption("Gemini 3.1 Pro", "gemini-3.1-pro"),
                new ModelOption("Gemini 3.1 Flash-Lite", "gemini-3.1-flash-lite"),
                new ModelOption("Gemma 4 31B", "gemma-4-31b-it"),
            },
            _ => Array.Empty<ModelOption>(),
        };

    public static ModelOption Default(AiProviderKind provider)
    {
        var options = For(provider);
        // The first listed model is the default, for example GPT-5.4 mini for OpenAI; with no
        // models, a placeholder with an empty Id is returned.
        return options.Count > 0 ? options[0] : new ModelOption("Default", string.Empty);
    }

    public static ModelOption? FindById(AiProviderKind provider, string id)
    {
        // Blank ids and ids not in the list, such as custom ones, both return null, and matching
        // is exact and case-sensitive.
        if (string.IsNullOrWhiteSpace(id))
        {
            return null;
        }

        foreach (var option in For(provider))
        {
            if (option.Id == id)
            {
                return option;
            }
        }

        return null;
    }
}
